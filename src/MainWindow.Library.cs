/*
 * Runs the library view of the main window. RenderLibrary fetches the library through Cab, trims
 * the selection and folder filter to match it, and then builds either a locked preview or a
 * toolbar with a table. The toolbar's type and folder buttons open BarPop windows filled with
 * LibPopLine rows. Each row writes a shared filter field (libKind, libOn or libFolder) and redraws
 * through RenderLibTable. PickList asks which items a batch action should cover, and PushMany
 * sends every id and extension pair through Cab.LibPush, with at most two pushes running at once
 * and progress shown as toasts. FolderManager lets the user pick a folder, and with edit on it
 * starts rename, delete or add only after closing its own dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Ixvanor;

public partial class MainWindow {

    /// A checklist of items behind the 3-state "All" switch. Returns the chosen names,
    /// or null if the dialog is backed out of. Checking "All" checks everything; unchecking
    /// "All" unchecks everything; checking the last remaining row checks "All" too.
    async Task<List<string>?> PickList(string title, string ok, string allLabel,
        IList<(string Value, string Label, string Size)> items, bool checkFirstIfOne = true)
    {
        // The dialog body holds the "All" line, a hairline, and then one checkbox per item in the
        // given order; boxes pairs each checkbox with the value it returns.
        var panel = new StackPanel { Width = 440 };
        var boxes = new List<(CheckBox Box, string Value)>();
        // The All line's figure is the item count, formatted with the invariant culture, so 1200
        // items read "1200" under any locale.
        var all = ChecklistLine(allLabel, items.Count.ToString(CultureInfo.InvariantCulture), true);
        panel.Children.Add(all);
        panel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Hair"), Margin = new Thickness(0, 4, 0, 4) });
        foreach (var it in items)
        {
            var box = ChecklistLine(it.Label, it.Size, false);
            // With exactly one item and checkFirstIfOne set, that item starts checked; otherwise
            // every row starts unchecked.
            box.IsChecked = checkFirstIfOne && items.Count == 1;
            boxes.Add((box, it.Value));
            panel.Children.Add(box);
        }

        // sync is true while the All handler pushes its state down, so the row handlers do not
        // recompute All partway through that loop.
        bool sync = false;
        all.Click += (_, _) =>
        {
            sync = true;
            // All's new state is copied to every row; a null (indeterminate) All counts as
            // unchecked, so every row clears.
            foreach (var b in boxes) b.Box.IsChecked = all.IsChecked == true;
            sync = false;
        };
        foreach (var b in boxes)
            b.Box.Click += (_, _) => { if (!sync) all.IsChecked = boxes.All(x => x.Box.IsChecked == true); };
        // The starting state of All: with no items it stays unchecked, and with a single
        // pre-checked item it starts checked.
        all.IsChecked = boxes.Count > 0 && boxes.All(x => x.Box.IsChecked == true);

        var scroll = new ScrollViewer { Content = panel, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Cancel returns null, which differs from an empty list, meaning OK was pressed with
        // nothing checked.
        if (!await Dialog(title, scroll, ok, "Cancel")) return null;
        // Values come back in item order, not in the order they were clicked.
        return boxes.Where(c => c.Box.IsChecked == true).Select(c => c.Value).ToList();
    }

    async Task<(int Done, int Fail, string Note)> PushMany(IList<int> ids, IList<string> exts, string verb)
    {
        // n is the total number of pushes; 3 ids and 2 extensions give 6, the denominator in the
        // progress toast.
        int done = 0, ok = 0, bad = 0, n = ids.Count * exts.Count;
        string why = "";
        // Build every pair first.
        var jobs = new Queue<(int Id, string Ext)>(ids.SelectMany(id => exts.Select(x => (id, x))));
        // Caps pushes in flight at two; the loop waits for a free slot before starting each task,
        // so the queue drains as pushes finish.
        var sem = new SemaphoreSlim(2);
        var tasks = new List<Task>();
        // The first toast reads 0 of n before any push starts.
        Toast(L.T("{0}… {1} of {2}", verb, 0, n));
        while (jobs.Count > 0)
        {
            // j is a fresh local on each pass, so each task captures its own pair.
            var j = jobs.Dequeue();
            await sem.WaitAsync();
            tasks.Add(Task.Run(async () =>
            {
                // Success and failure are counted atomically; why takes r.Err from each push that
                // returns, whether or not it succeeded.
                try { var r = await Cab.LibPush(j.Id, j.Ext); if (r.Ok) Interlocked.Increment(ref ok); else Interlocked.Increment(ref bad); why = r.Err; }
                finally
                {
                    // Releasing in finally frees the slot even if LibPush throws, so the loop
                    // cannot wait forever. done still counts a push that threw, although ok and
                    // bad do not.
                    sem.Release();
                    // The tasks finish off the UI thread, so the counters go up atomically and
                    // the toast is sent back to the dispatcher.
                    int d = Interlocked.Increment(ref done);
                    // d is captured per task, so each toast carries the count as it stood when
                    // that push finished.
                    Dispatcher.BeginInvoke(() => Toast(L.T("{0}… {1} of {2}", verb, d, n)));
                }
            }));
        }
        // Waits for the last running tasks; an exception thrown inside LibPush surfaces here and
        // propagates out of PushMany.
        await Task.WhenAll(tasks);
        // Only the ok and bad counts are returned; done serves just the progress toasts.
        return (ok, bad, why);
    }

    async Task RenderLibrary()
    {
        // Rows are cleared only when nothing is cached or the user is signed out; with a cached
        // library, the old rows stay visible while the fetch runs.
        if (lib is null || !Account.SignedIn) { LibList.Children.Clear(); }
        LibEmpty.Visibility = Visibility.Collapsed;
        // When signed out, the method stops here and never calls Cab.Library.
        if (!Account.SignedIn && !LibDemoActive) { LibList.Children.Add(Loading(L.T("Sign in to see the library."))); return; }
        // The loading line appears only on the first load; later refreshes keep showing the old
        // table.
        if (lib is null) LibList.Children.Add(Loading("Loading…"));
        LibView? got;
        // A fetch that throws clears the list and shows the exception message, and lib keeps its
        // previous value.
        try { got = await Cab.Library(); }
        catch (Exception ex) { LibList.Children.Clear(); LibList.Children.Add(Loading(L.T("Library: {0}", ex.Message))); return; }
        if (view != "library") return;   // the user switched away while this was loading
        LibList.Children.Clear();
        // A null result is stored as well, so the next call clears the list and shows the loading
        // line again.
        lib = got;
        if (lib is null) { LibList.Children.Add(Loading(L.T("The library lives in your Ixvanor account - sign in with it to see your files."))); return; }
        LibSub.Visibility = Visibility.Collapsed;
        // Drops selected ids that are no longer in the library, so later batch actions see only
        // existing files.
        libSel.RemoveWhere(id => !lib.Files.Any(f => f.Id == id));
        // A folder filter pointing at a folder that has gone falls back to 0, which the dropdown
        // shows as All files.
        if (lib.Folders.All(f => f.Id != libFolder)) libFolder = 0;
        // A locked library is a preview: every row stays there, dimmed and blurred,
        // so there is plainly something to open.
        if (lib.Locked) { LibList.Children.Add(LibLocked()); return; }
        LibList.Children.Add(LibBar());
        // The new table is stored in libTable before RenderLibTable fills it, and the search box
        // and dropdowns redraw through that same field.
        LibList.Children.Add(libTable = NewLibTable());
        RenderLibTable();
    }

    // The demo library is never shown, so a library that is empty (or not yet loaded)
    // reads as empty.
    static bool LibDemoActive { get { return false; } }

    /// A locked library: its files dimmed and blurred behind a card with the lock text
    /// and, if there is one, a button that opens the web page.
    System.Windows.UIElement LibLocked()
    {
        // Tall enough for the card, so a short window does not clip it.
        var holder = new Grid { MinHeight = 420 };
        // The preview rows are faded to 35%, blurred and not hit-testable, so none of them can be
        // clicked.
        var rows = new StackPanel { Opacity = 0.35, IsHitTestVisible = false, Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 6 } };
        // lib! relies on RenderLibrary, which calls this only after its null check.
        rows.Children.Add(LibPanel(lib!.Files.ToList(), false));
        holder.Children.Add(rows);

        var card = new StackPanel { Width = 380 };
        card.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("Control"),
            Child = G("\uE72E", 18, TextBrush), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14),
        });
        card.Children.Add(new TextBlock
        {
            Text = lib.LockTitle, FontSize = 16, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        card.Children.Add(new TextBlock
        {
            Text = lib.LockText, FontSize = 13, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
        });
        // The web button is added only when LockButton text is non-empty. url is copied to a
        // local, so the click opens the URL read when the card was built.
        if (lib.LockButton.Length > 0)
        {
            string url = lib.LockUrl;
            var b = new System.Windows.Controls.Button
            {
                Style = (Style)FindResource("Solid"), Content = lib.LockButton,
                Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = L.T("Opens ixvanor.com in your browser"),
            };
            b.Click += (_, _) => OpenUrl(url);
            card.Children.Add(b);
        }
        // Centring the padded card inside the Grid lays it over the rows.
        var box = Panel(card, new Thickness(28, 26, 28, 26));
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.VerticalAlignment = VerticalAlignment.Center;
        // A soft drop shadow sets the card off from the blurred rows.
        box.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = 0.6 };
        // It is added after the rows, so it draws on top of them.
        holder.Children.Add(box);
        return holder;
    }

    UIElement LibBar()
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14), LastChildFill = true };
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(LibKindDrop());
        left.Children.Add(LibFolderDrop());
        // The ring shows what the library really holds, not this view's filter.
        if (!lib!.Locked) left.Children.Add(LibRing());
        if (lib.CanUpload)
        {
            var up = BarButton("\uE74A", L.T("Upload"), true, LibUpload_Click);
            up.Height = BarH; up.Margin = new Thickness(8, 0, 0, 0);
            System.Windows.Automation.AutomationProperties.SetAutomationId(up, "LibUpload");
            left.Children.Add(up);
        }
        // Docking the right-hand group to the right and adding it before the search box, with
        // LastChildFill set, gives the search box the remaining width on the left.
        DockPanel.SetDock(left, Dock.Right);
        row.Children.Add(left);
        // Typing writes libQ and redraws only the table, not the bar.
        var search = SearchField(L.T("File name"), libQ, s => { libQ = s; RenderLibTable(); }, SearchW);
        search.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(search);

        LibSelUpdate();
        return row;
    }

    // The folder and type filters are dropdowns.
    static string KindGlyph(string k) => k switch { "video" => "\uE714", "doc" => "\uE8A5", "apk" => "\uE7B8", _ => "\uE91B" };

    System.Windows.Controls.Button LibDropBtn(string id, string glyph, string label, Action<System.Windows.Controls.Button> open)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(G(glyph, 12, Muted));
        body.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 });
        // The chevron gets its own margin afterwards through Children[2]; that cast relies on G
        // returning a TextBlock.
        body.Children.Add(G("\uE70D", 9, Muted));
        ((TextBlock)body.Children[2]).Margin = new Thickness(9, 1, 0, 0);
        var b = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("Outline"), Content = body, Height = BarH, FontSize = 14,
            Padding = new Thickness(12, 0, 11, 0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
        // The handler passes the button itself, so the opener can anchor its popup under it.
        b.Click += (_, _) => open(b);
        return b;
    }

    /// One row of a filter dropdown: label, optional count on the right, optional tick.
    Border LibPopLine(string text, bool on, Action click, string? glyph = null, string right = "",
        bool danger = false, string? id = null)
    {
        var row = new DockPanel { LastChildFill = true };
        Brush fg = danger ? Palette.Red : TextBrush;
        // The count is docked right before the label is added, so with LastChildFill the label
        // takes the remaining width and trims with an ellipsis.
        if (right.Length > 0)
        {
            var r = new TextBlock { Text = right, FontSize = 13, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(r, Dock.Right);
            row.Children.Add(r);
        }
        if (glyph is not null)
        {
            var g = G(glyph, 14, danger ? Palette.Red : Muted);
            g.Width = 16; g.Margin = new Thickness(0, 0, 13, 0);
            DockPanel.SetDock(g, Dock.Left);
            row.Children.Add(g);
        }
        var txt = new TextBlock { Text = text, FontSize = 14, Foreground = fg, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        row.Children.Add(txt);
        // Rows that are on keep the selected background through hover and leave; only rows that
        // are off show the hover colour.
        var line = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), MinHeight = 36, Background = on ? NetRowSel : Brushes.Transparent, Child = row, Cursor = Cursors.Hand };
        // Danger rows keep their red text while hovered.
        line.MouseEnter += (_, _) => { line.Background = on ? NetRowSel : AppHover; if (!danger) txt.Foreground = TextBrush; };
        line.MouseLeave += (_, _) => { line.Background = on ? NetRowSel : Brushes.Transparent; txt.Foreground = fg; };
        // The action fires on mouse-up, not on mouse-down.
        line.MouseLeftButtonUp += (_, _) => click();
        if (id is not null) System.Windows.Automation.AutomationProperties.SetAutomationId(line, id);
        return line;
    }

    /// <summary>
    /// The negative horizontal margin runs the separator through the 6-pixel padding that BarPop
    /// puts around its content.
    /// </summary>
    Border LibPopSep() => new() { Height = 1, Background = (Brush)FindResource("Hair"), Margin = new Thickness(-6, 6, -6, 6) };

    TextBlock LibPopHead(string t) => new() { Text = t, FontSize = 12.5, Foreground = Faint, Margin = new Thickness(12, 6, 12, 4) };

    System.Windows.Controls.Button LibKindDrop()
    {
        // When no kind matches, FirstOrDefault returns the default tuple with a null Kind, so the
        // check below tells whether libKind matched.
        var cur = lib!.Kinds.FirstOrDefault(k => k.Kind == libKind);
        string label = cur.Kind != null ? cur.Label : L.T("All types");
        // libOn "1" or "0" appends the phone filter to the label; an empty string appends nothing.
        if (libOn == "1") label += " · " + L.T("On phones").ToLowerInvariant();
        else if (libOn == "0") label += " · " + L.T("Not on phones").ToLowerInvariant();
        return LibDropBtn("LibKind", libKind.Length > 0 ? KindGlyph(libKind) : "\uE8A9", label, b =>
        {
            // pop is declared before the rows so their click lambdas can close it; BarPop assigns
            // it at the end, before any row can be clicked.
            Window? pop = null;
            var stack = new StackPanel();
            // The "All types" count includes only files with a nonzero Id, while each kind below
            // counts every file of that kind.
            stack.Children.Add(LibPopLine(L.T("All types"), libKind.Length == 0, () => { libKind = ""; RenderLibTable(); pop!.Close(); },
                "\uE8A9", lib.Files.Count(f => f.Id != 0).ToString(CultureInfo.InvariantCulture), false, "LibKind_all"));
            foreach (var k in lib.Kinds)
            {
                // kk copies the loop value for the closure.
                string kk = k.Kind;
                stack.Children.Add(LibPopLine(k.Label, libKind == kk, () => { libKind = kk; RenderLibTable(); pop!.Close(); },
                    KindGlyph(kk), lib.Files.Count(f => f.Kind == kk).ToString(CultureInfo.InvariantCulture), false, "LibKind_" + kk));
            }
            stack.Children.Add(LibPopSep());
            stack.Children.Add(LibPopHead(L.T("Phones")));
            // Clicking the active phone filter clears it, and clicking the other one switches to
            // it, so "1" and "0" never apply together.
            stack.Children.Add(LibPopLine(L.T("On phones"), libOn == "1", () => { libOn = libOn == "1" ? "" : "1"; RenderLibTable(); pop!.Close(); }, "\uE8EA", "", false, "LibOn_1"));
            stack.Children.Add(LibPopLine(L.T("Not on phones"), libOn == "0", () => { libOn = libOn == "0" ? "" : "0"; RenderLibTable(); pop!.Close(); }, "\uE8EA", "", false, "LibOn_0"));
            // The popup is at least 250 wide and right-aligned under the button.
            pop = BarPop(b, stack, Math.Max(b.ActualWidth, 250), true);
        });
    }

    System.Windows.Controls.Button LibFolderDrop()
    {
        var cur = lib!.Folders.FirstOrDefault(f => f.Id == libFolder);
        // The button shows a folder name only when a folder is chosen and still found; otherwise
        // it shows All files.
        return LibDropBtn("LibFolder", "\uE8B7", libFolder != 0 && cur.Name != null ? cur.Name : L.T("All files"), b =>
        {
            Window? pop = null;
            var stack = new StackPanel();
            // The All files count is every file, while each folder below counts the files whose
            // Folder equals its Id.
            stack.Children.Add(LibPopLine(L.T("All files"), libFolder == 0, () => { libFolder = 0; RenderLibTable(); pop!.Close(); },
                "", lib.Files.Count.ToString(CultureInfo.InvariantCulture), false, "LibFolder_all"));
            foreach (var f in lib.Folders)
            {
                // on16 comes from the folder tuple's third item being nonzero and is used only to
                // extend the row's accessible name.
                int id = f.Id; bool on16 = f.Item3 != 0;
                var line = LibPopLine(f.Name, libFolder == id, () => { libFolder = id; RenderLibTable(); pop!.Close(); },
                    on16 ? "" : "", lib.Files.Count(x => x.Folder == id).ToString(CultureInfo.InvariantCulture), false, "Folder_" + id);
                if (on16) System.Windows.Automation.AutomationProperties.SetName(line, f.Name + " " + L.T("on the 16 GB phone"));
                stack.Children.Add(line);
            }
            stack.Children.Add(LibPopSep());
            // When there are no folders, a hint line is shown above the manage entry.
            if (lib.Folders.Count == 0)
                stack.Children.Add(new TextBlock { Text = L.T("Makes sense after the first upload, once the phones return the file lists."), FontSize = 12.5, Foreground = Faint, Margin = new Thickness(12, 8, 12, 8), TextWrapping = TextWrapping.Wrap, MaxWidth = 280 });
            stack.Children.Add(LibPopLine(L.T("Manage folders…"), false, () =>
            {
                pop!.Close();
                // The current folder is passed on only if it still exists; otherwise 0 is passed.
                int folder = lib.Folders.Any(f => f.Id == libFolder) ? libFolder : 0;
                // The callback sets the folder and re-runs RenderLibrary, which reloads from Cab
                // instead of only redrawing the table.
                FolderManager(true, folder, id =>
                { libFolder = id; _ = RenderLibrary(); Toast(L.T("Folders changed."), true); });
            }));
            // The popup is at least 280 wide and left-aligned under the button.
            pop = BarPop(b, stack, Math.Max(b.ActualWidth, 280));
        });
    }

    // A ring gauge drawn as an arc, red once the card is over 90% full. With a figure on
    // the label but no percentage, it keeps a sliver so it does not read as empty.
    System.Windows.Controls.Button LibRing()
    {
        var g = new Grid { Width = 18, Height = 18 };
        g.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 72)), StrokeThickness = 2.5 });
        // Examples: Pct 45 gives 0.45; Pct 0 with a non-empty UsedText gives the 0.03 minimum; Pct
        // 0 with empty text gives 0 and no arc. Anything at or above 100 is capped at 0.999,
        // because an ArcSegment whose start and end points meet draws nothing.
        double frac = Math.Clamp(lib!.Pct / 100.0, lib.UsedText.Length > 0 && lib.Pct <= 0 ? 0.03 : 0, 0.999);
        if (frac > 0)
        {
            // A radius of 7.75 sits inside the 18-wide grid centred at 9, and the angle runs
            // clockwise from the top. For example, frac 0.25 gives a = π/2, so the arc ends at
            // (16.75, 9), the right edge.
            const double r = 7.75; double a = frac * 2 * Math.PI;
            var from = new System.Windows.Point(9, 9 - r);
            var to = new System.Windows.Point(9 + r * Math.Sin(a), 9 - r * Math.Cos(a));
            var arc = new System.Windows.Media.PathFigure { StartPoint = from, IsClosed = false };
            // The large-arc flag is set above one half, so 0.75 sweeps the long way round instead
            // of the short one.
            arc.Segments.Add(new System.Windows.Media.ArcSegment(to, new System.Windows.Size(r, r), 0,
                frac > 0.5, System.Windows.Media.SweepDirection.Clockwise, true));
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = new System.Windows.Media.PathGeometry(new[] { arc }),
                Stroke = frac > 0.9 ? Palette.Red : TextBrush, StrokeThickness = 2.5,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            });
        }
        var but = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("Outline"), Content = g, Width = BarH, Height = BarH,
            Padding = new Thickness(0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.T("{0} of {1} used", lib.UsedText, lib.LimitText),
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(but, "LibUsage");
        System.Windows.Automation.AutomationProperties.SetName(but, L.T("Storage"));
        but.Click += LibUsage_Click;
        return but;
    }

    // One line of a checklist: the label, and a faint figure at its right; the "All" line reads bold.
    CheckBox ChecklistLine(string label, string size, bool all)
    {
        var line = new DockPanel { LastChildFill = true };
        // The figure is docked right before the label is added, so the label fills the rest and
        // trims when long.
        var right = new TextBlock { Text = size, FontSize = 12.5, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(right, Dock.Right);
        line.Children.Add(right);
        line.Children.Add(new TextBlock { Text = label, FontSize = 13.5, FontWeight = all ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return new CheckBox { Content = line, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 0, 0), Margin = new Thickness(0, 6, 0, 6) };
    }

    // A toolbar button's dropdown: a borderless window just under the button (its right edges
    // lined up when alignRight), gone when it loses the focus or Close is called.
    Window BarPop(System.Windows.Controls.Button anchor, UIElement content, double width, bool alignRight = false)
    {
        // The anchor point is 6 below the button's bottom-left corner, or its bottom-right corner
        // when alignRight is set.
        var at = anchor.PointToScreen(new Point(alignRight ? anchor.ActualWidth : 0, anchor.ActualHeight + 6));
        // PointToScreen gives device pixels; TransformFromDevice converts them to the
        // device-independent units that Window.Left and Top use, so the popup lines up at display
        // scaling other than 100%.
        if (PresentationSource.FromVisual(anchor)?.CompositionTarget is { } ct) at = ct.TransformFromDevice.Transform(at);
        var pop = new Window
        {
            Owner = this, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.Height, Width = width,
            Left = alignRight ? at.X - width : at.X, Top = at.Y,
            Content = new Border
            {
                Child = content, Padding = new Thickness(6), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Background = (Brush)FindResource("Pane"), BorderBrush = (Brush)FindResource("PaneStroke"),
            },
        };
        // When a row closes the popup, the window deactivates while already closing; the flag
        // stops Deactivated from calling Close a second time.
        bool closing = false;
        pop.Closing += (_, _) => closing = true;
        pop.Deactivated += (_, _) => { if (!closing) pop.Close(); };
        // Show returns at once, so callers receive the window and can close it from their row
        // handlers.
        pop.Show();
        return pop;
    }

    /// The folders: pick the one to browse (folder is picked first), and with edit a folder is
    /// renamed or deleted, or a new one added, each after the manager closes.
    async void FolderManager(bool edit, int folder, Action<int> changed)
    {
        // Without a loaded library there is nothing to list.
        if (lib is null) return;
        var box = new StackPanel { Width = 400 };
        var opts = new List<(RadioButton Rb, int Id)>();
        System.Windows.Controls.Button tool(string glyph, string tip, Action act, bool danger = false)
        {
            var b = new System.Windows.Controls.Button { Style = (Style)FindResource("Subtle"), Content = G(glyph, 12, danger ? Palette.Red : Muted), Width = 28, Height = 28, Padding = new Thickness(0), ToolTip = tip };
            // Each tool ends the manager's dialog with false before starting its action, so rename
            // or delete runs with the manager already gone.
            b.Click += (_, _) => { CloseDialog(false); act(); };
            return b;
        }
        void line(string name, int id)
        {
            // All radios share the group "fm", and the one whose id matches folder starts checked.
            var rb = new RadioButton { Style = (Style)FindResource("Choice"), Content = name, GroupName = "fm", IsChecked = id == folder, VerticalAlignment = VerticalAlignment.Center };
            opts.Add((rb, id));
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // All files (id 0) never gets rename or delete tools.
            if (edit && id != 0)
            {
                var acts = new StackPanel { Orientation = Orientation.Horizontal };
                acts.Children.Add(tool("\uE70F", L.T("Rename"), () => _ = LibFolderRename(id, name)));
                acts.Children.Add(tool("\uE74D", L.T("Delete"), () => _ = LibFolderDelete(id, name), true));
                DockPanel.SetDock(acts, Dock.Right);
                row.Children.Add(acts);
            }
            row.Children.Add(rb);
            box.Children.Add(row);
        }
        // All files always comes first, with id 0.
        line(L.T("All files"), 0);
        foreach (var (id, name, _) in lib.Folders) line(name, id);
        if (edit)
        {
            var add = BarButton("\uE710", L.T("New folder"), false, (_, _) => { CloseDialog(false); _ = LibFolderAdd(); });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(add);
        }
        if (!await Dialog(L.T("Folders"), box, L.T("Open"), "Cancel")) return;
        // If no radio is checked, FirstOrDefault yields the default pair with Id 0, so changed
        // receives All files.
        changed(opts.FirstOrDefault(o => o.Rb.IsChecked == true).Id);
    }
}
