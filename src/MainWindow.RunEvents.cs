/*
 * Runs three flows on the main window: the add-funds overlay, streamed run events, and the
 * installs list in the security settings. The funds panel shows a loading frame, awaits a view,
 * then falls back to the web, shows a note, or builds an amount field and renders. Run events
 * change a live run's chat, phase and marker. A newer funds load cancels an older one through
 * fnCts, fnKeys makes handler wiring happen once, and installsLast keeps the last good installs
 * result on screen when a refresh fails.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // The panel's frame while it loads.
    void FnLoading(string title)
    {
        var loading = new Grid { Height = 380 };
        loading.Children.Add(new TextBlock { Text = L.T("Loading…"), Foreground = Faint, FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        FnFrame(loading, title, 620, null, null);
    }

    async Task OpenFunds(string from, int amount)
    {
        // A repeated call while the overlay is open is ignored, so the load already in flight is
        // neither cancelled nor restarted.
        if (FundsOverlay.Visibility == Visibility.Visible) return;
        // The window-level handlers are attached once, guarded by fnKeys; without the flag each
        // open would stack another Escape, resize and backdrop-click handler.
        if (!fnKeys)
        {
            fnKeys = true;
            PreviewKeyDown += (_, e) =>
            {
                // Escape does nothing while a payment is posting, so a submit in progress is not
                // closed under it.
                if (FundsOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape && !fnPosting)
                {
                    FundsClose();
                    e.Handled = true;
                }
            };
            FundsOverlay.IsVisibleChanged += (_, _) => LiveCover();
            FundsOverlay.MouseLeftButtonDown += (_, e) =>
            {
                // Only a click on the backdrop itself closes the panel, not a click inside its
                // content, and not while posting or while fnWeb is set.
                if (e.OriginalSource == FundsOverlay && !fnPosting && fnWeb is null) FundsClose();
            };
            SizeChanged += (_, _) => FnFit();
        }

        // The earlier token is cancelled before it is replaced, so a superseded load ends in the
        // OperationCanceledException branch or at the staleness check below.
        fnCts?.Cancel();
        fnCts = new CancellationTokenSource();
        var ct = fnCts.Token;
        // Per-open state is reset so an error, view or posting flag from the previous open does
        // not carry over.
        fnV = null;
        fnErr = "";
        fnPosting = false;
        fnFrom = from;
        FnLoading(L.T("Add funds"));
        FundsOverlay.Visibility = Visibility.Visible;

        FnView? v = null;
        try { v = await FundsSite.Load(from, ct); }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { Paths.Log("funds: " + e.Message); }

        // The result is dropped if this load was cancelled or the overlay was closed during the
        // await.
        if (ct.IsCancellationRequested || FundsOverlay.Visibility != Visibility.Visible) return;
        if (v is null)
        {
            // A null view means the load threw, which was logged above, or returned nothing; the
            // web page opens instead, with from escaped and amount added only when positive.
            FundsClose();
            OpenUrl("https://ixvanor.example/app/funds.php?from=" + Uri.EscapeDataString(from) + (amount > 0 ? "&amount=" + amount : ""));
            return;
        }

        fnV = v;
        // When Ok is false the server message is shown; when Ok is true but there are no methods a
        // "coming soon" note is shown instead.
        if (!v.Ok || v.Methods.Count == 0)
        {
            FnFrame(FnNote(v.Ok ? FnT("soon", "Payments are coming soon.") : v.Message), FnT("title", "Add funds"), 480, null, null);
            return;
        }

        fnVia = v.Methods[0].Item1;
        // A positive caller amount wins over the view's default, then both are clamped: amount 0,
        // default 25, range 5 to 500 gives 25; amount 1000 gives 500.
        fnAmount = Math.Clamp(amount > 0 ? amount : v.Amount, v.Min, v.Max);
        fnStartBalance = v.BalanceCents;
        fnAmountBox = new TextBox
        {
            Style = (Style)FindResource("Field"),
            Height = 42,
            FontSize = 15,
            Padding = new Thickness(14, 0, 10, 0),
            MaxLength = 6,
            Text = fnAmount.ToString(CultureInfo.InvariantCulture),
            Background = (Brush)FindResource("CardBg"),
            BorderBrush = NdStroke
        };
        AutomationProperties.SetAutomationId(fnAmountBox, "FnAmount");
        // Typing accepts digits only, and the pasting handler cancels non-string or non-digit
        // pastes; with MaxLength 6 the value stays at or below 999999, so int parsing cannot
        // overflow.
        fnAmountBox.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        DataObject.AddPastingHandler(fnAmountBox, (_, e) =>
        {
            if (e.DataObject.GetData(typeof(string)) is not string text || !text.All(char.IsDigit)) e.CancelCommand();
        });
        fnAmountBox.TextChanged += (_, _) =>
        {
            // An empty box fails to parse and gives 0, which is stored unclamped; text such as
            // "025" parses to the current value and skips a redundant render.
            int.TryParse(fnAmountBox.Text, out var p);
            if (p == fnAmount) return;
            fnAmount = p;
            fnErr = "";
            FnRender(false);
        };
        FnRender(true);
    }

    async Task ApplyRunEvent(string rid, LiveRun l, RunEvent ev)
    {
        if (!live.ContainsValue(l)) return;     // queued on the dispatcher after Finish removed the run
        // The run marker message for this rid keeps the highest event number seen; the value only
        // moves upward.
        foreach (var m in l.Chat.Messages)
            if (m.Role == "run" && m.Content == rid && m.N < ev.N) m.N = ev.N;

        var chat = l.Chat;
        var d = ev.Data;
        switch (ev.Type)
        {
            case "status":
            {
                var status = Api.J(d, "status");
                // Unknown statuses use the default wording, which depends on whether any step has
                // arrived yet.
                l.Phase = status switch
                {
                    "paused" => L.T("Waiting for you"),
                    "cancelling" => L.T("Stopping…"),
                    "queued" => L.T("Waiting for the phone…"),
                    _ => l.Steps == 0 ? L.T("Thinking…") : L.T("Thinking about the next step…")
                };
                if (status.Length > 0 && !l.Multi) l.Marker.Stats = status;
                break;
            }
            case "plan":
            {
                var title = Api.J(d, "title").Trim();
                // The title is only set when the chat does not already own one; the first letter
                // is upper-cased, so "open settings" becomes "Open settings".
                if (title.Length > 0 && !chat.TitleOwn)
                {
                    chat.Title = char.ToUpperInvariant(title[0]) + title[1..];
                    chat.TitleOwn = true;
                    if (cur == chat) ChatTitle.Text = chat.Title;
                    RefreshChats();
                }
                // The step is skipped when there is no non-empty subgoals array or when a plan
                // step for this run already exists, so a replayed plan is not added twice.
                if (!d.TryGetProperty("subgoals", out var goals) || goals.ValueKind != JsonValueKind.Array || goals.GetArrayLength() <= 0
                    || chat.Messages.Any(m => m.Role == "step" && m.Model == "plan" && m.Run == rid)) break;
                var plan = new Msg
                {
                    Role = "step",
                    Model = "plan",
                    Content = L.T("Plan: {0}", string.Join(" → ", goals.EnumerateArray().Select(x => x.GetString()))) + On(l, rid),
                    Args = d.GetRawText(),
                    Run = rid
                };
                chat.Messages.Add(plan);
                if (cur == chat) AddLiveStep(plan);
                break;
            }
            case "step":
            {
                var s = RunStep.From(d);
                // Steps are deduplicated by run and step number, and steps numbered zero or below
                // are dropped.
                if (s.N <= 0 || chat.Messages.Any(m => m.Role == "step" && m.Run == rid && m.N == s.N)) break;
                if (s.Tool is "plan" or "done" or "fail") break;
                l.Steps++;
                l.Phase = s.Tool is "done" or "fail" ? L.T("Finishing…") : L.T("Thinking about the next step…");
                var msg = new Msg { Role = "step", Model = s.Tool, Content = AgentText.Describe(s.Tool, s.Args) + On(l, rid), Args = s.Args };
                // The reasoning and the result are joined by a blank line and passed through
                // Redact before display.
                msg.Stats = Redact.Apply((s.Reasoning.Length > 0 ? s.Reasoning + "\n\n" : "") + s.Result);
                msg.Error = !s.Ok;
                msg.Run = rid;
                msg.N = s.N;
                if (s.Shot)
                {
                    // The key "run:{rid}:{N}" identifies the screenshot in ShotCache; when the
                    // device is empty, publishing is skipped.
                    msg.Image = $"run:{rid}:{s.N}";
                    var device = l.Multi ? DeviceOfRun(l, rid) : l.Devices.FirstOrDefault() ?? "";
                    var png = await Runs.Shot(rid, s.N, l.Cts.Token);
                    if (png != null)
                    {
                        ShotCache.Put(msg.Image, png);
                        if (device.Length > 0) Api.PublishShot(device, png);
                    }
                }
                // The step is added and saved even when no screenshot came back.
                chat.Messages.Add(msg);
                if (cur == chat) AddLiveStep(msg);
                chat.Updated = DateTime.Now;
                Store.SaveChat(chat);
                break;
            }
            case "card":
            {
                var card = RunCard.From(d);
                // A card with no id, or the card already shown, is ignored.
                if (card.Id.Length == 0 || card.Id == l.CardId) break;
                l.CardId = card.Id;
                l.Phase = L.T("Waiting for you");
                ShowCard(l, rid, card);
                break;
            }
            case "message":
                // Echoes from the user and blank texts are not added to the chat.
                if (Api.J(d, "from") == "user" || Api.J(d, "text").Trim().Length <= 0) break;
                AddAgentText(chat, Api.J(d, "text").Trim(), false);
                break;
            case "answer":
                RemoveCard(l);
                break;
            case "log":
                if (Api.J(d, "text").Length > 0) l.Phase = Cut(Api.J(d, "text"), 80);
                break;
        }

        if (cur == chat && runWait is not null) ScrollEnd();
    }

    async Task LoadInstalls()
    {
        // The loading message appears only when no list has been shown yet, so a refresh keeps the
        // old list visible.
        if (installsLast is null) InstallsMessage(L.T("Loading…"));
        JsonElement? result = null;
        try
        {
            // In demo mode the result is an empty object; it has no ok flag, so it takes the
            // unavailable branch.
            result = setDemo
                ? JsonDocument.Parse("{}").RootElement.Clone()
                : await Account.GetJson("/api/app/installs.php", default);
        }
        catch (Exception e) { Paths.Log("installs: " + e.Message); }

        // The result is discarded if the settings overlay closed or the tab changed during the
        // await.
        if (SetOverlay.Visibility != Visibility.Visible || setTab != "security") return;
        if (result is { } c && c.ValueKind == JsonValueKind.Object && B(c, "ok") == true)
        {
            installsLast = c;
            PaintInstalls(c);
            return;
        }
        // On failure an earlier list stays on screen, and the message replaces the content only
        // when there is nothing to show.
        if (installsLast is null)
            InstallsMessage(L.T("The list is not available in the app right now. It is also in the dashboard under Settings → Account."));
    }
}
