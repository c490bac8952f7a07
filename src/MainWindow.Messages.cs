/*
 * Builds and refreshes the chat column: stored runs become chats, messages become bubbles and step
 * groups, and a live run gets a timer-driven status bar. OpenRun either reuses a chat that already
 * points at the run or builds one from a user message plus a "run" marker. It then reattaches if
 * the run is live, or loads each trajectory into step and assistant messages and saves. RenderAll
 * folds runs of consecutive step messages into collapsible StepGroup rails. RestoreLive,
 * AddLiveStep and CloseLiveGroup share the liveGroup, runWait, pendingCards and groups fields so
 * that live steps land in the right group above the wait mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;

namespace Ixvanor;

public partial class MainWindow
{
    async Task OpenRun(RunInfo r)
    {
        // A chat matches when one of its "run" messages names this run directly, or when its Args
        // JSON contains the id in quotes, for example inside the devices or children arrays.
        var existing = chats.FirstOrDefault(c => c.Messages.Any(m => m.Role == "run" && (m.Content == r.Id || (m.Args ?? "").Contains("\"" + r.Id + "\""))));
        if (existing != null) { ShowView("chat"); ShowChat(existing); RefreshChats(); return; }

        // TitleOwn is true only when the run carries its own title; otherwise a title is derived
        // from the task text, and a missing creation time falls back to now.
        var chat = new Chat { Title = r.Title.Length > 0 ? r.Title : ShortTitle(r.TaskText), TitleOwn = r.Title.Length > 0, Mode = S.Mode, Device = r.Device.Length > 0 ? r.Device : null, Created = r.CreatedLocal == DateTime.MinValue ? DateTime.Now : r.CreatedLocal };
        chat.Messages.Add(new Msg { Role = "user", Content = r.TaskText, Time = chat.Created });
        var kids = r.Children;
        // The run marker's Args records the devices, with a one-element list of the single device
        // as fallback, the children, and an empty nickname per child; ToDictionary throws if a
        // child id repeats.
        var rm = new Msg { Role = "run", Content = r.Id, Model = r.Device, Stats = r.Status, Args = JsonSerializer.Serialize(new { devices = r.Devices.Count > 0 ? r.Devices : new List<string> { r.Device }, children = kids, nicks = kids.ToDictionary(k => k, _ => "") }) };
        // The chat is inserted first and shown before any trajectory loads, so the awaits below
        // fill in messages after it is already on screen.
        chat.Messages.Add(rm); chats.Insert(0, chat); ShowView("chat"); ShowChat(chat); RefreshChats();

        // Live runs are handed to Reattach; nothing below runs for them, and this method does not
        // save them.
        if (r.Live) { Reattach(chat, rm); return; }

        // When the run has children, their trajectories replace the parent's; with none, the run's
        // own id is loaded.
        var ids = kids.Count > 0 ? kids : [r.Id];
        foreach (var id in ids)
        {
            var (child, traj) = await Runs.Trajectory(id, default);
            if (child == null) continue;
            // The device suffix is added only when several trajectories are merged, so their steps
            // can be told apart.
            var ctag = ids.Count > 1 ? " · " + DevTitle(child.Device) : "";
            foreach (var st in traj)
            {
                // Done and fail steps get no row; the run's outcome goes into the assistant
                // message added after the steps.
                if (st.Tool is "done" or "fail") continue;
                if (st.Tool == "plan")
                {
                    var g = "";
                    // A malformed plan leaves g empty and falls back to "Made a plan"; subgoals
                    // ["open app","log in"] give "Plan: open app → log in".
                    try { var p = JsonDocument.Parse(st.Args).RootElement; if (p.TryGetProperty("subgoals", out var a) && a.ValueKind == JsonValueKind.Array) g = string.Join(" → ", a.EnumerateArray().Select(x => x.GetString())); } catch { }
                    chat.Messages.Add(new Msg { Role = "step", Model = "plan", Content = (g.Length > 0 ? L.T("Plan: {0}", g) : L.T("Made a plan")) + ctag, Args = st.Args, Run = id });
                    continue;
                }
                // Stats holds the reasoning, a blank line, then the result, all passed through
                // Redact.Apply; the image key "run:id:N" is set only for steps with a screenshot.
                chat.Messages.Add(new Msg { Role = "step", Model = st.Tool, Content = AgentText.Describe(st.Tool, st.Args) + ctag, Args = st.Args,
                    Stats = Redact.Apply((st.Reasoning.Length > 0 ? st.Reasoning + "\n\n" : "") + st.Result), Error = !st.Ok,
                    Run = id, N = st.N, Image = st.Shot ? $"run:{id}:{st.N}" : null });
            }
            // With several devices, each child gets its own bold-labelled reply: its answer, else
            // its error, else Runs.Word.
            if (ids.Count > 1) chat.Messages.Add(new Msg { Role = "assistant", Model = "Ixvanor AI",
                Content = "**" + DevTitle(child.Device) + "**: " + (child.Answer.Length > 0 ? child.Answer : child.Error.Length > 0 ? child.Error : Runs.Word(child)),
                Error = child.Status != "completed" || !child.Succeeded, Run = id });
        }
        if (ids.Count == 1)
        {
            // Precedence: answer, then StopMark for a cancelled run, then error, then Runs.Word;
            // the StopMark case is kept out of the error flag so a cancelled run is not tinted as
            // failed.
            var txt = r.Answer.Length > 0 ? r.Answer : r.Status == "cancelled" ? StopMark : r.Error.Length > 0 ? r.Error : Runs.Word(r);
            // Stats for Steps 3 and Seconds 12 reads "3 steps · 12 s".
            chat.Messages.Add(new Msg { Role = "assistant", Model = "Ixvanor AI", Content = txt,
                Error = (r.Status != "completed" || !r.Succeeded) && txt != StopMark,
                Stats = (r.Steps == 1 ? L.T("1 step") : L.T("{0} steps", r.Steps)) + $" · {r.Seconds} s", Run = r.Id });
        }
        Store.SaveChat(chat);
        // ShowChat ran before the messages were added, so the chat is redrawn, but only if the
        // user is still on it after the awaits.
        if (ReferenceEquals(cur, chat)) ShowChat(chat);
    }

    /// <summary>
    /// "Send a message to my mom" collapses whitespace, cuts at the first punctuation mark or
    /// spaced dash, keeps four words ("Send a message to"), drops trailing stop words ("Send a
    /// message") and upper-cases the first letter.
    /// </summary>
    internal static string ShortTitle(string task)
    {
        var t = System.Text.RegularExpressions.Regex.Replace(task.Trim(), @"\s+", " ");
        t = System.Text.RegularExpressions.Regex.Split(t, @"[.,;:!?\n(]|\s[-–—]\s")[0].Trim();
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4).ToList();
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "and", "or", "the", "a", "an", "to", "of", "in", "on", "for", "with", "my", "и", "в", "на", "с", "по", "для", "мой" };
        while (words.Count > 1 && stop.Contains(words[^1].ToLowerInvariant())) words.RemoveAt(words.Count - 1);
        t = string.Join(' ', words);
        // Nothing left after trimming yields the localized "Task".
        return t.Length > 0 ? char.ToUpperInvariant(t[0]) + t[1..] : L.T("Task");
    }


    void SetSending(bool on)
    {
        if (on) StartRunBar(); else StopRunBar();
        UpdateSendIcon();
    }

    /// <summary>
    /// The timer is created once and reused; each 60 ms tick turns the spinner 6 degrees.
    /// </summary>
    void StartRunBar()
    {
        RunBar.Visibility = Visibility.Visible;
        if (runTimer == null)
        {
            runTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            runTimer.Tick += (_, _) =>
            {
                // The live run is looked up on every tick, so switching chats shows the current
                // chat's run; with none, the tick changes nothing but the timer keeps going.
                var lv = LiveOf(cur); if (lv == null) return;
                RunSpinRot.Angle = (RunSpinRot.Angle + 6) % 360;
                var el = DateTime.Now - lv.Start;
                // 75 seconds read "1m 15s"; 9 seconds read "9s".
                var t = el.TotalMinutes >= 1 ? $"{(int)el.TotalMinutes}m {el.Seconds:00}s" : $"{el.Seconds}s";
                RunStat.Text = t + " · " + (lv.Steps == 1 ? L.T("1 step") : L.T("{0} steps", lv.Steps));
                // The spinner says "working" on its own — the label is the one place with room for the run's actual state.
                RunPhase.Text = lv.Phase;
            };
        }
        runTimer.Start();
    }

    /// <summary>
    /// The timer is only stopped, not discarded, so StartRunBar can restart it.
    /// </summary>
    void StopRunBar() { runTimer?.Stop(); RunBar.Visibility = Visibility.Collapsed; }

    void RenderAll(Chat c)
    {
        // Rendering rebuilds the column, so any live group reference is dropped; RestoreLive can
        // pick the trailing group up again.
        liveGroup = null;
        StepGroup cur = null;
        for (var i = 0; i < c.Messages.Count; i++)
        {
            var m = c.Messages[i];
            // Consecutive step messages share one group, and run markers skip ahead without
            // closing it, so a run marker between steps does not split the rail.
            if (m.Role == "step") { if (cur == null) { cur = NewGroup(); Msgs.Children.Add(cur.TL); } GroupAdd(cur, m); continue; }
            if (m.Role == "run") continue;
            // Any other message closes the open group collapsed; roles other than user and
            // assistant are then dropped.
            if (cur != null) { GroupSetOpen(cur, false); cur = null; }
            if (m.Role == "user") { Msgs.Children.Add(UserBubble(m)); continue; }
            if (m.Role != "assistant") continue;
            // A reply followed by more steps or another run is an intermediate note and is drawn
            // muted.
            var under = i + 1 < c.Messages.Count && (c.Messages[i + 1].Role is "step" or "run");
            Msgs.Children.Add(TL(AssistBubble(m, false, muted: under).Root, DotFor(m), 14));
        }
        // A group at the end of the chat is collapsed too; RestoreLive reopens it if the run is
        // still going.
        if (cur != null) GroupSetOpen(cur, false);
    }

    FrameworkElement UserBubble(Msg m)
    {
        var col = new StackPanel();
        if (m.Image != null) { var imgb = ImageFromData(m.Image); if (imgb != null) col.Children.Add(new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, m.Content.Length > 0 ? 8 : 0), Child = new System.Windows.Controls.Image { Source = imgb, MaxHeight = 260, MaxWidth = 420, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Right } }); }
        // Text attachments show their character count divided by 1024 (2048 characters read "2
        // KB"); others join whichever of kind and size are non-empty.
        if (m.Files != null) foreach (var a in m.Files) col.Children.Add(FileChip(a.Name,
            a.Text.Length > 0 ? $"{a.Text.Length / 1024.0:0.#} KB" : string.Join(" · ", new[] { a.Kind, a.Size }.Where(x => x.Length > 0)), null, new Thickness(0, 0, 0, 6)));
        // A read-only TextBox with an empty Style replaces any implicit TextBox style, so the text
        // stays selectable while looking like plain text.
        if (m.Content.Length > 0) col.Children.Add(new TextBox { Style = new Style(typeof(TextBox)), Text = m.Content, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = TextBrush, FontSize = 14, Padding = new Thickness(0),
            SelectionBrush = Md.Select });
        return new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, MaxWidth = 620, CornerRadius = new CornerRadius(16), Background = (Brush)FindResource("UserBubble"), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(80, 16, 0, 4), Child = col };
    }

    /// <summary>
    /// Handles into one reply so UpdateAssist can replace its body and footer on each streaming
    /// pass.
    /// </summary>
    record AssistView
    { public ContentControl Body; public StackPanel Footer; public TextBlock Stats; public FrameworkElement Root; public bool Muted; }
    Brush DotFor(Msg m) => m.Error ? FailBrush : DotText;
    /// <summary>
    /// The final message is passed on only when not streaming; that is what later adds the footer
    /// buttons.
    /// </summary>
    AssistView AssistBubble(Msg m, bool streaming, bool muted = false)
    {
        var v = new AssistView { Muted = muted };
        // No own bubble. The copy row stays invisible until the mouse is over this reply.
        var row = new StackPanel { Margin = new Thickness(0, 8, 0, 2), Background = System.Windows.Media.Brushes.Transparent };
        v.Body = new ContentControl();
        row.Children.Add(v.Body);
        v.Footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(-4, 6, 0, 0), Opacity = 0 };
        v.Stats = new TextBlock { Foreground = Faint, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 10, 0) };
        v.Footer.Children.Add(v.Stats);
        row.Children.Add(v.Footer);
        row.MouseEnter += (_, _) => v.Footer.Opacity = 1;
        row.MouseLeave += (_, _) => v.Footer.Opacity = 0;
        v.Root = row;
        UpdateAssist(v, m.Content, streaming, streaming ? null : m);
        return v;
    }

    void UpdateAssist(AssistView v, string content, bool streaming, Msg final = null)
    {
        // Measured before the content changes: the view follows new text only if the user was
        // within 60 pixels of the bottom.
        var wasDown = ChatScroll.VerticalOffset >= ChatScroll.ScrollableHeight - 60;
        // A cancelled run keeps what it had done and is saved with this marker. Show it as stopped, not
        // as a raw, truncated answer. While streaming the text can still be growing, so the check waits for
        // the final pass.
        var body = content;
        var stopped = !streaming && body.TrimEnd().EndsWith(StopMark);
        // "partial answer" followed by StopMark shows "partial answer" above a "Stopped" tag; a
        // body that was only the marker leaves just the tag.
        if (stopped) body = body.TrimEnd()[..^StopMark.Length].TrimEnd();
        // An empty finished body gets no markdown view; while streaming a cursor glyph is appended
        // even to empty text.
        var md = body.Length > 0 || streaming ? Md.View(body + (streaming ? " ▍" : ""), streaming) : null;
        // Emphasize errors by tinting the markdown body, not its shell — the shell is invisible.
        if (md != null && final?.Error == true) md.Document.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xf0, 0x9a, 0x9a));
        else if (md != null && v.Muted) { md.Document.Foreground = Muted; md.Document.FontSize = 13.5; md.Document.LineHeight = 20; }
        if (!stopped)
            v.Body.Content = md;
        else
        {
            var col = new StackPanel();
            if (md != null) col.Children.Add(md);
            var tag = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, md == null ? 1 : 8, 0, 0) };
            tag.Children.Add(new TextBlock { Text = "\uE71A", FontFamily = (FontFamily)FindResource("Glyphs"),
                FontSize = 9, Foreground = Faint, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 7, 0) });
            tag.Children.Add(new TextBlock { Text = L.T("Stopped"), FontSize = 13, Foreground = Faint,
                VerticalAlignment = System.Windows.VerticalAlignment.Center });
            col.Children.Add(tag);
            v.Body.Content = col;
        }
        // Messages with neither stats nor a run id get no buttons.
        if (final != null && (final.Stats != null || final.Run != null))
        {
            // Final pass: add the copy button and stats.
            while (v.Footer.Children.Count > 1) v.Footer.Children.RemoveAt(0);   // strip previous copy/retry before re-adding
            v.Footer.Children.Insert(0, SmallBtn(L.T("Copy"), "", (_, _) => { try { System.Windows.Clipboard.SetText(final.Content); Toast(L.T("Copied")); } catch { } }));
            v.Footer.Children.Insert(1, SmallBtn(L.T("Run again"), "", async (_, _) =>
            {
                // Run again is refused while the current chat has a live run or when this reply is
                // no longer the chat's last message; it then reruns the latest user message with
                // its attachments.
                if (LiveOf(cur) != null || cur.Messages.LastOrDefault() != final) { Toast(L.T("Only the last task can be run again")); return; }
                var u = cur.Messages.LastOrDefault(x => x.Role == "user"); if (u == null) return;
                await StartRun(cur, Attachments.ForModel(u), Attachments.LibIds(u));
            }));
            v.Stats.Text = final.Stats ?? "";
        }
        if (wasDown) ScrollEnd();
    }

    // Feed cards that arrived before their run (children may be ahead of the live bubble).
    void PendingAdd(Chat c, FrameworkElement el) { if (!pendingCards.TryGetValue(c.Id, out var l)) pendingCards[c.Id] = l = []; l.Add(el); }
    /// <summary>
    /// An emptied list is removed so RestoreLive's lookup finds nothing to move.
    /// </summary>
    void PendingRemove(Chat c, FrameworkElement el) { if (pendingCards.TryGetValue(c.Id, out var l)) { l.Remove(el); if (l.Count == 0) pendingCards.Remove(c.Id); } }

    /// <summary>
    /// Placeholder at the bottom of a live run; live step groups are inserted just above it.
    /// </summary>
    FrameworkElement WaitMark() => TL(new TextBlock { Text = "…", Foreground = Faint, FontSize = 16, Margin = new Thickness(0, 6, 0, 6) }, DotRun, 11);

    void RestoreLive(Chat c)
    {
        // Without live state, the chat reattaches when its last run marker has an id and a
        // non-terminal status and the chat does not already end with that run's reply; otherwise
        // the bar is switched off.
        if (LiveOf(c) == null)
        {
            // Backend still has the run (app reload / switched back) → reattach instead of showing idle.
            var rm = c.Messages.LastOrDefault(m => m.Role == "run");
            if (rm != null && !Runs.IsTerminal(rm.Stats ?? "") && rm.Content.Length > 0)
            {
                var last = c.Messages.LastOrDefault();
                if (last?.Role != "assistant" || last.Run != rm.Content) { Reattach(c, rm); return; }
            }
            SetSending(false);
            return;
        }
        // If the column ends in a step group drawn by RenderAll, it belongs to this run, so it is
        // reopened and new live steps join it.
        if (Msgs.Children.Count > 0 && Msgs.Children[^1] is Grid g && groups.TryGetValue(g, out var pg))
        { GroupSetOpen(pg, true); liveGroup = pg; }   // group turns out to be this run's
        if (pendingCards.TryGetValue(c.Id, out var early)) foreach (var p in early)
        {
            // A card is detached from any earlier panel first, since an element can sit in only
            // one panel.
            if (p.Parent is Panel pp) pp.Children.Remove(p);
            Msgs.Children.Add(p);                  // cards that arrived before this reattach
        }
        runWait = WaitMark();
        Msgs.Children.Add(runWait);
        SetSending(true);
    }

    // Actions run together: one rail mark per group; the chevron collapses the group, and the closed
    // header lists its first three actions while the step rows hide.
    StepGroup NewGroup()
    {
        // Each group starts open and is registered by its rail element so RestoreLive can find it
        // from the column's last child.
        var g = new StepGroup { Steps = new StackPanel { Margin = new Thickness(0, 2, 0, 2) } };
        g.Head = new TextBlock { Foreground = Faint, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        g.Chev = new SymbolIcon { Symbol = SymbolRegular.ChevronRight24, FontSize = 10, Foreground = Faint, Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5) };
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(g.Chev, Dock.Right); dock.Children.Add(g.Chev); dock.Children.Add(g.Head);
        var head = new Button { Style = (Style)FindResource("Subtle"), Padding = new Thickness(10, 5, 8, 5), Margin = new Thickness(-10, 1, 0, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MaxWidth = 720, Content = dock };
        head.Click += (_, _) => GroupSetOpen(g, !g.Open);
        var stack = new StackPanel(); stack.Children.Add(head); stack.Children.Add(g.Steps);
        g.TL = TL(stack, DotOk, 8);
        groups[g.TL] = g;
        GroupSetOpen(g, true);
        return g;
    }

    void GroupAdd(StepGroup g, Msg m)
    {
        // One failing step turns the whole group's rail dot to the fail brush.
        g.Items.Add(m); g.Steps.Children.Add(StepCard(m)); if (m.Error) SetDot(g.TL, FailBrush);
        GroupHead(g);
    }

    void GroupHead(StepGroup g)
    {
        // Plan and ask_user entries are not counted; a group of only those shows the first entry's
        // text, "Asked you", or "Plan" when empty.
        var all = g.Items.Where(x => x.Model is not ("plan" or "ask_user")).ToList();
        var n = all.Count;
        var cnt = n == 1 ? L.T("1 step") : L.T("{0} steps", n);
        if (n == 0) { g.Head.Text = g.Items.Count > 0 ? g.Items[0].Model == "ask_user" ? L.T("Asked you") : StepText(g.Items[0]) : L.T("Plan"); return; }
        if (g.Open) { g.Head.Text = cnt; return; }
        // A closed group of five steps reads "A · B · C …  ·  5 steps", each label cut at its
        // first " · ", which drops the device suffix.
        var head = string.Join(" · ", all.Take(3).Select(x => StepText(x).Split(" · ")[0]));
        g.Head.Text = head + (n > 3 ? " …" : "") + "  ·  " + cnt;
    }

    void GroupSetOpen(StepGroup g, bool open)
    {
        g.Open = open;
        g.Steps.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // The chevron points down (90 degrees) when open and right when closed.
        g.Chev.RenderTransform = new System.Windows.Media.RotateTransform(open ? 90 : 0);
        GroupHead(g);
    }

    void AddLiveStep(Msg m)
    {
        // The first live step creates the group just above the wait mark, so runWait must already
        // be in the column.
        if (liveGroup == null) { liveGroup = NewGroup(); InsertBefore(runWait, liveGroup.TL); }
        GroupAdd(liveGroup, m); ScrollEnd();
    }

    /// <summary>
    /// Collapses the live group and forgets it, so the next live step starts a new one.
    /// </summary>
    void CloseLiveGroup() { if (liveGroup != null) GroupSetOpen(liveGroup, false); liveGroup = null; }

    /// <summary>
    /// Null or blank input gives an empty string; otherwise the trimmed text up to the first
    /// newline.
    /// </summary>
    static string FirstLine(string s) { var t = (s ?? "").Trim(); var i = t.IndexOf('\n'); return i < 0 ? t : t[..i].TrimEnd(); }
    /// <summary>
    /// Steps without stored text are described from their tool name and args, using "{}" when args
    /// are null.
    /// </summary>
    static string StepText(Msg m) => m.Content.Length > 0 ? m.Content : AgentText.Describe(m.Model ?? "", m.Args ?? "{}");
}
