/*
 * Runs the support panel: a list of conversations, one open conversation shown as chat bubbles,
 * and a form to start a new one. SupFillList builds the list from the site's thread data, and
 * clicking a row sets supSel and calls SupLoadThread, which fetches only messages newer than
 * supLastId and appends a bubble for each. SupBubble reads and updates supDay and supWho to decide
 * when to add a date divider or a speaker name, so SupLoadThread resets them on a first load.
 * Sending, solving and creating all post to the same support endpoint and then reload the thread
 * through SupLoadThread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FontWeights = System.Windows.FontWeights;
using TextBox = System.Windows.Controls.TextBox;

namespace Ixvanor;

public partial class MainWindow
{
    // --------- the support thread list

    private void SupFillList(JsonElement d)
    {
        // The list is rebuilt from scratch on every call, so calling it again after a selection
        // change only moves the highlight.
        SupList.Children.Clear();
        SupListEmpty.Visibility = Visibility.Collapsed;
        // Without a threads array the empty panel shows and the open and closed counters keep
        // whatever they showed before.
        if (!d.TryGetProperty("threads", out var thr) || thr.ValueKind != JsonValueKind.Array) { SupListEmpty.Visibility = Visibility.Visible; return; }
        int open = 0, closed = 0;
        // Both tabs are counted from every thread: only the status "closed" counts as closed, so
        // "answered" and any other status count as open.
        foreach (var th in thr.EnumerateArray()) { if (Api.J(th, "status") == "closed") closed++; else open++; }
        // A zero count is shown as blank, not "0".
        SupOpenN.Text = open > 0 ? open.ToString() : "";
        SupClosedN.Text = closed > 0 ? closed.ToString() : "";
        foreach (var th in thr.EnumerateArray())
        {
            bool isClosed = Api.J(th, "status") == "closed";
            // Only threads that belong to the tab now shown (supClosedTab) become rows.
            if (isClosed != supClosedTab) continue;
            // Each thread must carry an integer id, because GetProperty and GetInt32 throw if it
            // is missing or of another kind.
            int id = th.GetProperty("id").GetInt32();
            // A missing, non-numeric or zero unread value reads as read.
            bool unread = th.TryGetProperty("unread", out var un) && un.ValueKind == JsonValueKind.Number && un.GetInt32() > 0;
            // First line: the subject and how long ago. The dot says whose turn it is. The time is
            // there so a returning person can tell a conversation from last year from one from an
            // hour ago, before they open it.
            string st = Api.J(th, "status");
            // The checks run in order, so unread wins: an unread closed thread gets green, not
            // gray; a read "answered" thread gets muted, and any other status gets amber.
            var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Fill = unread ? Palette.Green : st == "closed" ? Palette.Gray : st == "answered" ? Palette.Muted : Palette.Amber };
            dot.ToolTip = Api.J(th, "status_label");
            // RoundtripKind keeps the offset in the timestamp before conversion to local time;
            // today shows hours and minutes, older days show day and short month in L.Culture, and
            // an unparseable value shows nothing.
            string when = DateTime.TryParse(Api.J(th, "last_at"), null, DateTimeStyles.RoundtripKind, out var w)
                        ? (w.ToLocalTime().Date == DateTime.Today ? w.ToLocalTime().ToString("HH:mm") : w.ToLocalTime().ToString("d MMM", L.Culture)) : "";
            var meta = new DockPanel();
            var lt = new TextBlock { Text = when, FontSize = 11.5, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // The time is docked right and added before the subject so the subject, the
            // DockPanel's last child, takes the rest of the width.
            DockPanel.SetDock(lt, Dock.Right); meta.Children.Add(lt);
            string last = Api.J(th, "preview");
            // The speaker prefix is added only to a non-empty preview, so a thread without one
            // shows no "You:" label.
            if (last.Length > 0) last = Api.J(th, "last_who") == "admin" ? L.T("Support: {0}", last) : L.T("You: {0}", last);
            meta.Children.Add(new TextBlock { Text = SupShort(Api.J(th, "subject"), 72), FontSize = 13.5, FontWeight = unread ? FontWeights.SemiBold : FontWeights.Medium, Foreground = TextBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            var row2 = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            DockPanel.SetDock(dot, Dock.Right); row2.Children.Add(dot);
            row2.Children.Add(new TextBlock { Text = last, FontSize = 12.5, Foreground = Faint, TextTrimming = TextTrimming.CharacterEllipsis });
            var stack = new StackPanel(); stack.Children.Add(meta); stack.Children.Add(row2);
            // The row of the selected thread (id equal to supSel) gets the Selected background.
            var b = new System.Windows.Controls.Button { Style = (Style)FindResource("Subtle"), Content = stack, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 4), Background = id == supSel ? (Brush)FindResource("Selected") : System.Windows.Media.Brushes.Transparent };
            // supLastId is reset and the bubbles cleared before the load, so no message of the
            // previous thread stays; the load is not awaited, and the list is redrawn from the
            // cached supData so the highlight follows the click.
            b.Click += (_, _) => { supSel = id; supLastId = 0; SupMsgs.Children.Clear(); _ = SupLoadThread(true);
                if (supData is { } sd) SupFillList(sd); };
            SupList.Children.Add(b);
        }
        // Two different empty states: nothing here yet, vs. the Closed tab is simply empty.
        if (SupList.Children.Count == 0)
        {
            SupListEmpty.Visibility = Visibility.Visible;
            // The title and text depend on the tab, so an empty Closed tab is not mistaken for
            // having no conversations at all.
            SupListEmptyTitle.Text = supClosedTab ? L.T("No closed conversations") : L.T("No conversations yet");
            SupListEmptyText.Text = supClosedTab ? L.T("Conversations you mark as solved move here.")
                                                 : L.T("Write to us with New message - your conversations stay here.");
        }
    }

    private void SupFillTopics(JsonElement d)
    {
        // An absent or empty topics array returns before clearing, so the topics already in the
        // box stay and supTopicsFromSite is not set.
        if (!d.TryGetProperty("topics", out var tp) || tp.ValueKind != JsonValueKind.Array || tp.GetArrayLength() == 0) return;
        SupTopicBox.Items.Clear();
        foreach (var t in tp.EnumerateArray())
            SupTopicBox.Items.Add(new ComboBoxItem { Content = Api.J(t, "label"), Tag = Api.J(t, "key"), IsSelected = Api.J(t, "key") == supTopic });
        supTopicsFromSite = true;
    }

    private void SupShowForm()
    {
        // Starting a new conversation: leave the old one selected-but-forgotten. It is still in the
        // list if it is wanted, and a reply to it still reaches us.
        supSel = 0;
        SupChat.Visibility = Visibility.Collapsed; SupForm.Visibility = Visibility.Visible;
        SupErr.Text = "";
        SupWebBtn.Visibility = Visibility.Collapsed;
        // The topic box, the kinds and the hint are refilled each time the form opens; the hint
        // handler is called with null event arguments to bring it in line with the current input.
        SupTopicsLocal();
        SupKindsFill();
        SupHint_Changed(this, null);
    }

    private void SupNew_Click(object sender, RoutedEventArgs e)
    {
        SupShowForm();
        // Redrawing after SupShowForm set supSel to 0 removes the highlight from the previously
        // open conversation.
        if (supData is { } d) SupFillList(d);
        SupBody.Focus();
    }

    private void SupWeb_Click(object sender, RoutedEventArgs e) => OpenSupport_Click(sender, e);

    private async Task SupLoadThread(bool first)
    {
        // The selection is captured before the await so the answer can be checked against it
        // afterwards.
        int id = supSel;
        if (id <= 0) return;
        try
        {
            // A first load asks from 0 for the whole history; later loads pass supLastId, for
            // example since=41, to get only newer messages.
            var d = await Account.GetJson($"/api/app/support.php?t={id}&since={(first ? 0 : supLastId)}", default);
            // An answer for a thread that is no longer selected, or without ok set to true, is
            // dropped.
            if (id != supSel || d is not { } r || !r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return;

            SupForm.Visibility = Visibility.Collapsed; SupChat.Visibility = Visibility.Visible;
            if (r.TryGetProperty("thread", out var th))
            {
                SupTitle.Text = SupShort(Api.J(th, "subject"), 72);
                SupTitle.ToolTip = Api.J(th, "subject");
                SupStatus.Text = Api.J(th, "status_label");
                SupTopicLine.Text = Api.J(th, "topic_label");
                string st = Api.J(th, "status"); supStatus = st;
                // Here "answered" is green, unlike the list, where green means unread and
                // "answered" is muted.
                SupStatusDot.Fill = st == "answered" ? Palette.Green : st == "closed" ? Palette.Gray : Palette.Amber;
                SupTopicChip.Visibility = SupTopicLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // A closed thread cannot be answered or marked again - show a "Closed" panel instead of
                // the composer and the button, and the message list is all that is left of it.
                bool closed = st == "closed";
                SupSolveBtn.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
                SupInputBox.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
                SupClosedBox.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
            }
            // Resetting supDay and supWho makes the first bubble carry a date divider and a
            // speaker name again.
            if (first) { SupMsgs.Children.Clear(); supLastId = 0; supDay = ""; supWho = ""; }
            bool added = false;
            if (r.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                foreach (var m in msgs.EnumerateArray())
                {
                    int mid = m.GetProperty("id").GetInt32();
                    // Messages at or below supLastId are skipped, so a repeated poll adds nothing
                    // twice: with supLastId 41 and ids 40, 42, 43, only 42 and 43 are added and
                    // supLastId ends at 43.
                    if (mid <= supLastId) continue;
                    supLastId = mid; added = true;
                    SupMsgs.Children.Add(SupBubble(Api.J(m, "who") == "admin", Api.J(m, "body"), Api.J(m, "created_at")));
                }
            if (added)
            {
                // Scrolling happens only when something was appended, so a poll without news
                // leaves the reader's scroll position alone.
                SupScroll.ScrollToEnd();
                if (!first) _ = RenderSupport(true); // the reply already chimed in the poll; the icon follows on screen
            }
            // A first load always refreshes the support view and puts the cursor in the reply box.
            if (first) { SupInput.Focus(); _ = RenderSupport(true); }
        }
        catch (Exception ex) { Paths.Log("support thread: " + ex.Message); }
    }

    // A conversation's title should fit the list. Someone writes a whole paragraph into the subject,
    // so it is cut at a sentence end if there is one early enough, and otherwise at a word.
    private static string SupShort(string text, int max = 56)
    {
        // Runs of whitespace, including line breaks, become single spaces; null becomes an empty
        // string.
        string t = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        // The search for a sentence end starts at index 12, or at the end of a shorter text, where
        // it finds nothing and returns -1.
        int cut = t.IndexOfAny(new[] { '.', '!', '?' }, Math.Min(12, t.Length));
        // "The app crashes on start. It began after…" has its period at index 24, between 12 and
        // max, so the title becomes "The app crashes on start".
        if (cut >= 12 && cut < max) t = t[..cut];
        // A text that fits loses trailing punctuation and spaces and gets no ellipsis.
        if (t.Length <= max) return t.TrimEnd('.', ',', ';', ':', '-', ' ');
        // Reached only when the text is longer than max, so index max is valid; this finds the
        // last space at or before it.
        int sp = t.LastIndexOf(' ', max);
        // A space past half of max is used as the cut: with max 56, a space at 40 gives 40
        // characters plus "…", while a last space at 20 gives a hard cut at 56.
        return ((sp > max / 2 ? t[..sp] : t[..max])).TrimEnd('.', ',', ';', ':', '-', ' ') + "…";
    }

    // A reply: a date divider when the day changes, then runs of one speaker, the way the reference
    // app groups messages - the name is said once, not on every bubble.
    private FrameworkElement SupBubble(bool admin, string body, string at)
    {
        // An unparseable timestamp is placed at the current time.
        var when = DateTime.TryParse(at, null, DateTimeStyles.RoundtripKind, out var w) ? w.ToLocalTime() : DateTime.Now;
        var box = new StackPanel();
        string day = when.ToString("yyyy-MM-dd");
        // A new day also clears supWho, so the first message after a divider always shows its
        // speaker's name.
        if (day != supDay)
        {
            supDay = day; supWho = "";
            box.Children.Add(new Border { Background = (Brush)FindResource("Selected"), CornerRadius = new CornerRadius(11), Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, PopPad),
                Child = new TextBlock { Text = when.ToString("dddd, d MMMM", L.Culture), FontSize = 11.5, Foreground = Muted } });
        }
        string who = admin ? "admin" : "user";
        // The name appears only when the speaker changes: user, user, admin gives "You" once, then
        // "Ixvanor support".
        if (who != supWho)
        {
            supWho = who;
            box.Children.Add(new TextBlock { Text = admin ? L.T("Ixvanor support") : L.T("You"), FontSize = 12,
                Foreground = Faint, Margin = new Thickness(4, 8, 4, 6), HorizontalAlignment = admin ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right });
        }
        // One reply, not a row of buttons that appears when you look at it: its own bubble, which
        // right-clicks into Copy. Nothing on a bubble can be dismissed by mistake.
        var bubble = new Border
        {
            Background = new SolidColorBrush(admin ? Color.FromRgb(34, 34, 45) : Color.FromRgb(236, 236, 241)),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(PopPad, 10, 14, 8),
            HorizontalAlignment = admin ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
            MaxWidth = 560, Margin = new Thickness(0, 0, 0, 4),
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap,
            Foreground = admin ? TextBrush : new SolidColorBrush(Color.FromRgb(25, 25, 34)), FontSize = 13.5, LineHeight = 20 });
        stack.Children.Add(new TextBlock { Text = when.ToString("HH:mm"), FontSize = 11, Foreground = admin ? Faint : new SolidColorBrush(Color.FromRgb(110, 110, 122)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(PopPad, 4, 0, 0) });
        bubble.Child = stack;
        var copy = new MenuItem { Header = L.T("Copy") };
        // Clipboard.SetText can throw when another process holds the clipboard; the exception is
        // ignored and nothing is copied.
        copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText(body); } catch { } };
        bubble.ContextMenu = new ContextMenu { Items = { copy } };
        box.Children.Add(bubble);
        // The returned panel holds an optional divider, an optional name and the bubble, in that
        // order.
        return box;
    }

    private async void SupSolve_Click(object sender, RoutedEventArgs e)
    {
        int id = supSel;
        // No selected thread, or one already closed, means there is nothing to mark.
        if (id <= 0 || supStatus == "closed") return;
        if (!await Dialog(L.T("Mark as solved?"),
            new TextBlock { Text = L.T("The conversation will be closed. You will not be able to reopen it - for a new question, start a new message."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 440 },
            L.T("Mark solved"), "Cancel")) return;
        // The button stays disabled until the request and both reloads finish, and finally enables
        // it again even after an error.
        SupSolveBtn.IsEnabled = false;
        try
        {
            // The post's answer is not read; the reload that follows shows whatever status the
            // site now reports.
            await Account.PostJson("/api/app/support.php", new { action = "close", t = id });
            // An incremental load refreshes the header, which hides the composer for a closed
            // thread, and RenderSupport then refreshes the list.
            await SupLoadThread(false);
            await RenderSupport(true);
        }
        catch (Exception ex) { Paths.Log("support status: " + ex.Message); }
        finally { SupSolveBtn.IsEnabled = true; }
    }

    private async void SupSend_Click(object sender, RoutedEventArgs e)
    {
        string body = SupInput.Text.Trim();
        int id = supSel;
        // A thread must be selected; whitespace-only input is never sent, nor a message again
        // while it is being sent.
        if (body.Length == 0 || id <= 0 || !SupSendBtn.IsEnabled) return;
        SupSendBtn.IsEnabled = false;
        try
        {
            var d = await Account.PostJson("/api/app/support.php", new { action = "send", t = id, body });
            if (d is { } r && r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            { SupInput.Text = ""; await SupLoadThread(false); return; }
            // The site's own error text is preferred over the generic one.
            Toast(d is { } e2 && Api.J(e2, "error").Length > 0 ? Api.J(e2, "error") : L.T("The message was not sent - try again."), true);
        }
        catch (Exception ex) { Paths.Log("support send: " + ex.Message); Toast(L.T("The message was not sent - try again."), true); }
        finally { SupSendBtn.IsEnabled = true; }
    }

    // Enter sends, shift+enter is a new line
    private void SupInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers equal to zero means no modifier at all, so Shift+Enter and Ctrl+Enter fall
        // through to the text box.
        if (e.Key == Key.Enter && Keyboard.Modifiers == 0)
        {
            e.Handled = true;
            SupSend_Click(sender, e);
        }
    }

    private async void SupCreate_Click(object sender, RoutedEventArgs e)
    {
        string body = SupBody.Text.Trim();
        // Fewer than three characters after trimming are rejected before anything is sent.
        if (body.Length < 3) { SupErr.Text = L.T("Write a few words about it."); return; }
        SupCreateBtn.IsEnabled = false; SupErr.Text = "";
        try
        {
            // With the box ticked the last 14 diagnostic lines go along, otherwise an empty list.
            var diag = SupDiag.IsChecked == true ? Diag.Lines(14) : new List<string>();
            // An empty subject is made from the body with SupShort's default length of 56.
            string subj = SupSubj.Text.Trim().Length > 0 ? SupSubj.Text.Trim() : SupShort(body);
            var d = await Account.PostJson("/api/app/support.php",
                new { action = "new", kind = supKind, topic = supTopic, subject = subj, body, diag });
            if (d is { } r && r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && r.TryGetProperty("thread", out var th))
            {
                SupBody.Text = ""; SupSubj.Text = "";
                // The new thread becomes the selection and loads with first set to true, which
                // swaps the form for the chat.
                supSel = th.GetProperty("id").GetInt32(); supLastId = 0;
                await SupLoadThread(true);
                return;
            }
            // A stated error is shown on its own, without the button that opens support on the
            // web.
            if (d is { } r2 && Api.J(r2, "error").Length > 0) { SupErr.Text = Api.J(r2, "error"); return; }
            // No answer or no error text leads to the web button as the other way to reach
            // support.
            SupErr.Text = L.T("Support is not answering here right now.");
            SupWebBtn.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Paths.Log("support new: " + ex.Message); SupErr.Text = L.T("Support is not answering here right now."); SupWebBtn.Visibility = Visibility.Visible; }
        finally { SupCreateBtn.IsEnabled = true; }
    }

    private void DiagCopy_Click(object sender, RoutedEventArgs e)
    {
        // A failed copy is only logged; no toast appears.
        try { System.Windows.Clipboard.SetText(Diag.Text()); Toast(L.T("Diagnostics copied"), false); } catch (Exception ex) { Paths.Log("diag copy: " + ex.Message); }
    }

    // "Report a problem" anywhere sends here with the diag ticked and nothing typed.
    private void DiagReport_Click(object sender, RoutedEventArgs e)
    {
        // The view is shown first, then the form, which clears supSel; the diagnostics box is
        // ticked after that, so the form's setup does not change it.
        ShowView("support");
        SupShowForm();
        SupDiag.IsChecked = true;
        SupBody.Focus();
    }
}
