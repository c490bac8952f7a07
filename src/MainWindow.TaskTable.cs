/*
 * Draws the activity table from taskRows into taskTable, with a header row, one clickable row per
 * task, a context menu per row and a pager. It also handles the update chip and its notes, and the
 * device wall's actions menu, selection painting and refresh timer. The pager's buttons change
 * taskPage and call RenderTasks, and row actions post to the server, wait, then reload through the
 * same call. Shared state is taskPage, updBusy and updNote, wallSel and wallTick, and these
 * handlers read and write it on the window's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;
using System.Net.Http;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Separator = System.Windows.Controls.Separator;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using RadioButton = System.Windows.Controls.RadioButton;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Microsoft.Web.WebView2.Core;
using Frame = System.Windows.Controls.Frame;

namespace Ixvanor;

public partial class MainWindow : FluentWindow
{
    // Column sizes of the task table: status dot | name · device | status | type | time | duration | actions
    static readonly GridLength[] TaskCols =
    {
        new(22), new(2.6, GridUnitType.Star), new(1, GridUnitType.Star), new(0.9, GridUnitType.Star),
        new(1, GridUnitType.Star), new(0.8, GridUnitType.Star), new(48),
    };

    /// <summary>
    /// Rebuilds the table from scratch on each call: every existing child is cleared, then either
    /// the empty state or the header, rows and pager are added.
    /// </summary>
    void RenderTaskTable()
    {
        // Nothing is drawn until both the host panel and the row list exist.
        if (taskTable is null || taskRows is null) return;
        taskTable.Children.Clear();
        var rows = taskRows;
        // An empty page shows only the placeholder and its New task button, with no header and no
        // pager.
        if (rows.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            empty.Children.Add(G("\uE9D9", 24, Faint));
            // taskAll of zero means there has never been any activity, while a nonzero count with
            // no rows means the current filter or page matched nothing.
            empty.Children.Add(new TextBlock { Text = taskAll == 0 ? L.T("No activity yet") : L.T("No activity found"), FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0,12,0,0) });
            empty.Children.Add(new TextBlock { Text = L.T("Tasks you give the agent show up here as they run."), FontSize = 13,
                Foreground = Muted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0,6,0,0) });
            var go = new Button { Style = (Style)FindResource("Solid"), Content = L.T("New task"),
                Margin = new Thickness(0,16,0,0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            go.Click += TasksNew_Click;
            empty.Children.Add(go);
            taskTable.Children.Add(Panel(empty, new Thickness(30,44,30,44)));
            return;
        }

        // one rounded, bordered sheet holding a header row and the tappable rows
        var inner = new StackPanel();
        // The sheet's 14 px corner radius is matched by the last row, which uses 13 px (14 minus
        // the 1 px border), so a hovered last row stays inside the rounded edge.
        taskTable.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = NetPanelBg,
            BorderBrush = (System.Windows.Media.Brush)FindResource("PaneStroke"), BorderThickness = new Thickness(1),
            Child = inner, ClipToBounds = true });

        var head = RowGrid(TaskCols);
        string[] cols = { "", L.T("Name"), L.T("Status"), L.T("Type"), L.T("Time"), L.T("Duration"), L.T("Actions") };
        // The loop starts at 1, so the status-dot column gets no header, and the second argument
        // is true only for the Actions column.
        for (int i = 1; i < cols.Length; i++)
            Put(head, i, ColTh(cols[i], i == cols.Length - 1));
        inner.Children.Add(TableHead(head));

        // Only the final row is flagged, which drops its bottom divider and rounds its lower
        // corners.
        for (int i = 0; i < rows.Count; i++)
            inner.Children.Add(TaskRowView(rows[i], i == rows.Count - 1));
        // The pager sits below the bordered sheet rather than inside it.
        taskTable.Children.Add(TaskPager());
    }

    UIElement TaskPager()
    {
        // Builds one pager button; clicking the current page does nothing, and any other page
        // scrolls to the top before RenderTasks reloads.
        Button Pg(UIElement content, int page, bool on, bool enabled, string tip)
        {
            var b = new Button { Style = (Style)FindResource(on ? "Solid" : "Outline"), Content = content,
                Height = 32, MinWidth = 32, Padding = new Thickness(10,0,10,0), FontSize = 12.5,
                Margin = new Thickness(6,0,0,0), IsEnabled = enabled, Opacity = enabled ? 1 : 0.4, ToolTip = tip };
            // The automation id comes from the tooltip with spaces removed, so "Page 3" gives
            // TaskPage_Page3.
            AutomationProperties.SetAutomationId(b, "TaskPage_" + tip.Replace(" ", ""));
            b.Click += (_, _) => { if (page == taskPage) return; taskPage = page; TasksScroll.ScrollToTop(); RenderTasks(); };
            return b;
        }
        var wrap = new DockPanel { Margin = new Thickness(2,12,0,4), LastChildFill = true };
        // With 20 tasks per page, page 3 of 45 tasks gives first = 41 and last = min(45, 60) = 45,
        // which displays as "41–45 of 45".
        var first = (taskPage - 1) * TaskPer + 1;
        var last = Math.Min(taskTotal, taskPage * TaskPer);
        // Page navigation appears only when there is more than one page; the count label is always
        // added.
        if (taskPages > 1)
        {
            var nav = new StackPanel { Orientation = Orientation.Horizontal };
            // On page 1 the Previous button targets page 0, but it is disabled, so that value is
            // never applied.
            nav.Children.Add(Pg(G("\uE76B", 10, null), taskPage - 1, false, taskPage > 1, L.T("Previous")));
            // The sorted set removes duplicates and orders the pages. On page 5 of 9 this gives
            // {1, 4, 5, 6, 9}, and an ellipsis goes before 4 and before 9.
            var shown = new SortedSet<int> { 1, taskPages, taskPage - 1, taskPage, taskPage + 1 };
            // Starting prev at 0 means page 1 never gets a leading ellipsis.
            int prev = 0;
            foreach (var n in shown.Where(n => n >= 1 && n <= taskPages))
            {
                if (n - prev > 1) nav.Children.Add(new TextBlock { Text = "…", Foreground = Faint,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,2,0) });
                nav.Children.Add(Pg(new TextBlock { Text = n.ToString() }, n, n == taskPage, true, L.T("Page {0}", n)));
                prev = n;
            }
            nav.Children.Add(Pg(G("\uE76C", 10, null), taskPage + 1, false, taskPage < taskPages, L.T("Next")));
            // The navigation is docked right and added before the label, so LastChildFill gives
            // the label the remaining width on the left.
            DockPanel.SetDock(nav, Dock.Right);
            wrap.Children.Add(nav);
        }
        // No total shows an empty label instead of "1–0 of 0".
        wrap.Children.Add(new TextBlock { Text = taskTotal > 0 ? L.T("{0}–{1} of {2}", first, last, taskTotal) : "",
            Foreground = Faint, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        return wrap;
    }

    /// <summary>
    /// Each threshold truncates, so 5400 s shows as "1 h ago". A time in the future gives negative
    /// seconds and shows "just now", and from 30 days (2,592,000 s) on, a fixed day-month-year date
    /// is shown instead.
    /// </summary>
    static string TaskAgo(System.DateTime t)
    {
        double secs = (System.DateTime.Now - t).TotalSeconds;
        return secs < 60 ? L.T("just now")
             : secs < 3600 ? L.T("{0} min ago", (int)(secs / 60))
             : secs < 86400 ? L.T("{0} h ago", (int)(secs / 3600))
             : secs < 2592000 ? L.T("{0} d ago", (int)(secs / 86400))
             : t.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Any status not listed, including null, gets the gray dot.
    /// </summary>
    static System.Windows.Media.Brush TaskDot(string st) => st switch
    {
        "running" => Palette.Green,                  // working now
        "waiting" or "stopped" => Palette.Amber,
        "failed" => Palette.Red,
        _ => Palette.Gray
    };

    /// <summary>
    /// Fills the seven TaskCols slots in order: dot, name and device, status, type, time, duration,
    /// actions. The whole row opens the task.
    /// </summary>
    Border TaskRowView(TaskRow r, bool last = false)
    {
        var g = RowGrid(TaskCols);
        // status dot
        Put(g, 0, new Ellipse { Width = 7, Height = 7, Fill = TaskDot(r.Status),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
        // name · device
        var who = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0,0,12,0),
            // the whole of what was asked, whether or not there is room for it here
            ToolTip = r.Task.Length > 0 ? r.Task : null };
        // The name is capped at 420 px with an ellipsis, so a long name cannot squeeze the device
        // label out.
        who.Children.Add(new TextBlock { Text = r.Name, FontWeight = System.Windows.FontWeights.Medium, FontSize = 14,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, MaxWidth = 420 });
        // The two leading spaces separate the device from the name, and the device is left out
        // entirely when its text is empty.
        if (r.Dev.Length > 0) who.Children.Add(new TextBlock { Text = "  " + r.Dev, FontSize = 13, Foreground = Faint,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        Put(g, 1, who);
        // Live tasks show their status in the stronger text brush and finished ones in the muted
        // brush.
        Put(g, 2, Cell(r.StatusLabel, r.Live ? TextBrush : Muted, 13.5));
        Put(g, 3, Cell(r.TypeLabel, Muted, 13.5));
        // DateTime.MinValue stands for an unknown time: it shows a dash and has no tooltip, while
        // other times show relative text with the full local date in the tooltip.
        var at = Cell(r.At == System.DateTime.MinValue ? "—" : TaskAgo(r.At), Muted, 12.5);
        at.ToolTip = r.At == System.DateTime.MinValue ? null : r.At.ToString("f");
        Put(g, 4, at);
        Put(g, 5, Cell(r.DurText.Length > 0 ? r.DurText : "—", Muted, 12.5));
        var more = MoreBtn(() => TaskMenu(r));
        more.Style = (Style)FindResource("Outline");
        (more.Width, more.Height, more.MinWidth, more.Padding) = (32, 32, 0, new Thickness(0));
        Put(g, 6, more);
        var row = new Border { Child = g, Cursor = System.Windows.Input.Cursors.Hand, Padding = RowPad, MinHeight = 62,
            Background = System.Windows.Media.Brushes.Transparent, BorderBrush = (System.Windows.Media.Brush)FindResource("PaneStroke"),
            BorderThickness = new Thickness(0,0,0,last ? 0 : 1),
            CornerRadius = last ? new CornerRadius(0,0,13,13) : new CornerRadius(0) };
        // The hover color is switched back to Transparent rather than null, so the row keeps a
        // background that receives mouse input for the click.
        row.MouseEnter += (_, _) => row.Background = NetRowHover;
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        // TaskOpen handles its own failures, so the returned task is not awaited here.
        row.MouseLeftButtonUp += (_, _) => TaskOpen(r);
        return row;
    }

    /// <summary>
    /// Run again needs the original request text, and Stop appears only for live tasks. Open and
    /// Delete are always present, with Delete drawn in the danger color.
    /// </summary>
    ContextMenu TaskMenu(TaskRow r)
    {
        var m = new ContextMenu();
        m.Items.Add(IconItem("\uE8A7", L.T("Open"), () => TaskOpen(r)));
        if (r.Task.Length > 0) m.Items.Add(IconItem("\uE72C", L.T("Run again"), () => TaskAgain(r)));
        if (r.Live) m.Items.Add(IconItem("\uE71A", L.T("Stop"), () => TaskAct("cancel", r, L.T("Stopping…"))));
        m.Items.Add(new Separator());
        m.Items.Add(IconItem("\uE74D", L.T("Delete"), () => TaskDelete(r), true));
        return m;
    }

    /// <summary>
    /// A null first item from Runs.Get means the run cannot be shown here. Any exception from the
    /// lookup or from OpenRun is reported in a toast instead of escaping.
    /// </summary>
    async System.Threading.Tasks.Task TaskOpen(TaskRow r)
    {
        try
        {
            RunInfo? info = (await Runs.Get(r.Id, default)).Item1;
            if (info is null) { Toast(L.T("This task is not available from this app"), true); return; }
            await OpenRun(info);
        }
        catch (Exception e) { Toast(L.T("Could not open the task: {0}", e.Message), true); }
    }

    /// <summary>
    /// Puts the old request in a new chat at the top of the list without sending it, with the
    /// cursor at the end so it can be edited first.
    /// </summary>
    void TaskAgain(TaskRow r)
    {
        var c = new Chat { Mode = S.Mode };
        chats.Insert(0, c);
        ShowView("chat");
        ShowChat(c);
        Input.Text = r.Task;
        Input.Focus();
        Input.CaretIndex = Input.Text.Length;
    }

    /// <summary>
    /// The busy toast shows at once. After the post, the list reloads 800 ms later whether or not
    /// the action succeeded.
    /// </summary>
    async System.Threading.Tasks.Task TaskAct(string a, TaskRow r, string busy)
    {
        Toast(busy, false);
        var j = await Account.PostForm("/api/app/tasks.php", new[]
        {
            new KeyValuePair<string, string>("a", a),
            new KeyValuePair<string, string>("id", r.Id)
        });
        // Success requires an "ok" property that is JSON true. Otherwise the server's "error" text
        // is shown if it has any, or a generic message is shown when there is no reply or no error
        // text.
        if (j is not { } o || !o.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
            Toast((j is { } v ? Api.J(v, "error") : "") is { Length: > 0 } e ? e : L.T("The site did not answer - try again"), true);
        await System.Threading.Tasks.Task.Delay(800);
        await RenderTasks();
    }

    async System.Threading.Tasks.Task TaskDelete(TaskRow r)
    {
        // Deleting happens only if the dialog is confirmed, and a live task gets an extra line
        // saying it is stopped first.
        if (await Dialog(L.T("Delete {0}?", r.Name),
            new TextBlock { Text = L.T("The task, its steps and screenshots are removed for good.")
                + (r.Live ? " " + L.T("It is stopped first.") : ""), TextWrapping = TextWrapping.Wrap,
                Foreground = Muted, Width = 380 },
            L.T("Delete"), "Cancel"))
            await TaskAct("delete", r, L.T("Deleting…"));
    }

    /// <summary>
    /// The check that finds new versions. Two jobs: check on a timer and check
    /// shortly after launch. The chip in the top bar appears only while a version
    /// is waiting. The checks and the installation themselves live in
    /// <see cref="Update"/> so the about tab and the window share one code path.
    /// </summary>
    void UpdateInit()
    {
        // Changed may be raised off the UI thread, so UpdateShow is queued onto the window's
        // dispatcher.
        Update.Changed += () => Dispatcher.BeginInvoke(UpdateShow);
        updTimer.Tick += async (_, _) => await Update.Check();
        // After load, the saved state is shown and Sweep runs, then the first check waits 30 s
        // unless Update.Now is set. The timer starts only after that check, so timed checks never
        // begin before it.
        Loaded += async (_, _) =>
        {
            UpdateShow();
            Update.Sweep();
            await System.Threading.Tasks.Task.Delay(Update.Now ? TimeSpan.Zero : TimeSpan.FromSeconds(30));
            await Update.Check();
            updTimer.Start();
        };
    }

    /// <summary>
    /// Set for the whole install attempt. It disables both update buttons and makes repeat clicks
    /// return at once.
    /// </summary>
    bool updBusy; // an update is being downloaded and checked

    /// <summary>
    /// Puts the found-version message wherever it is needed: behind the
    /// sign-in view, in the top bar and in settings, where the update has an
    /// update button. Hidden when there is nothing to offer.
    /// </summary>
    void UpdateShow()
    {
        // The chip, the settings row and the sign-in notice appear and disappear together, and
        // nothing else is updated when no version is pending.
        var u = Update.Available;
        UpdateChip.Visibility = u is not null ? Visibility.Visible : Visibility.Collapsed;
        UpdateRow.Visibility = u is not null ? Visibility.Visible : Visibility.Collapsed;
        LoginUpdate.Visibility = u is not null ? Visibility.Visible : Visibility.Collapsed;
        if (u is null) return;
        // the note survives the busy notes after a tap, so a half-made attempt
        // stays where it failed instead of vanishing under a generic message.
        LoginUpdateText.Text = updNote.Length > 0 ? updNote : L.T("Ixvanor {0} is available", u.Version);
        LoginUpdateBtn.IsEnabled = !updBusy;
        UpdateChipText.Text = u.Required ? L.T("Update required") : L.T("Update");
        UpdateChip.ToolTip = L.T("Ixvanor {0} is available", u.Version);
        AutomationProperties.SetName(UpdateChip, UpdateChipText.Text);
        UpdateText.Text = L.T("Ixvanor {0} is available", u.Version);
        UpdateBtn.IsEnabled = !updBusy;
        var lines = new List<string>();
        if (updNote.Length > 0) lines.Add(updNote);
        // The "no longer supported" warning shows only when no progress or failure note is
        // present, and the release notes always follow.
        if (u.Required && updNote.Length == 0) lines.Add(L.T("This version is no longer supported. Update to keep using Ixvanor."));
        if (u.Notes.Length > 0) lines.Add(u.Notes);
        UpdateNote.Text = string.Join("\n", lines);
        UpdateNote.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The top-bar chip selects the About tab; the installation lives in About.</summary>
    void UpdateChip_Click(object sender, RoutedEventArgs e)
    {
        setTab = "about";
        ShowView("settings");
    }

    /// <summary>
    /// Install the pending version. The window closes on success: the installer
    /// replaces files the running app holds, so it cannot go on afterwards.
    /// </summary>
    async void UpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while an install is running or when nothing is pending, and captures the
        // pending version so later changes do not affect this attempt.
        if (updBusy || Update.Available is not { } avail) return;
        updBusy = true;
        updNote = L.T("Downloading…");
        UpdateShow();
        // The Progress is created on the UI thread, so its reports run there. A reported 0.42
        // shows as "Downloading… 42%".
        var progress = new Progress<double>(p => { updNote = L.T("Downloading… {0}%", (int)(p * 100)); UpdateShow(); });
        Update.Result r;
        try { r = await Update.Install(avail, progress); }
        catch (Exception ex) { Paths.Log("update: " + ex.Message); r = Update.Result.DownloadFailed; }
        updBusy = false;
        // Only Started closes the app; any other result leaves the window open with a note.
        if (r == Update.Result.Started)
        {
            updNote = L.T("Installing… Ixvanor will open again in a moment.");
            UpdateShow();
            System.Windows.Application.Current.Shutdown();
            return;
        }
        // Every result other than DownloadFailed, including DryRun, is described as not verified.
        // DryRun updates the note but skips the error toast.
        updNote = r switch
        {
            Update.Result.DownloadFailed => L.T("The update could not be downloaded. Try again later."),
            _ => L.T("The update could not be verified"),
        };
        UpdateShow();
        if (r != Update.Result.DryRun) Toast(updNote, true);
    }

    /// <summary>
    /// The danger flag goes both to Item and to the glyph's red color, so the label and icon match.
    /// </summary>
    MenuItem IconItem(string glyph, string header, Action act, bool danger = false)
    {
        // the glyph goes into the item's own icon slot
        var m = Item(header, act, danger);
        m.Icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Glyphs"),
            FontSize = 13, Foreground = danger ? Palette.Red : Muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return m;
    }

    /// <summary>A menu item with its shortcut key shown beside it, as the chat menu's are.</summary>
    MenuItem IconItem(string header, Key key, Action act, bool danger) => ShortcutItem(header, key.ToString(), act, danger);

    void DevActions_Click(object sender, RoutedEventArgs e)
    {
        // Only selected names that still exist in Api.Devices are used, and every action below
        // works on this snapshot taken when the menu opens.
        var sel = Api.Devices.Where(d => wallSel.Contains(d.Name)).ToList();
        if (sel.Count == 0) return;
        var m = new ContextMenu { PlacementTarget = DevActions, Placement = PlacementMode.Bottom, VerticalOffset = 6 };
        // Open is offered only for a single device, because it takes one name.
        if (sel.Count == 1)
        {
            var only = sel[0].Name;
            // one selected: it can be opened from here too
            m.Items.Add(IconItem("\uE8A7", L.T("Open"), () => OpenDevice(only)));
            m.Items.Add(new Separator());
        }
        m.Items.Add(IconItem("\uE768", L.T("Start"), () => WallStart(sel)));
        m.Items.Add(IconItem("\uE71A", L.T("Stop"), () => WallStop(sel)));
        m.Items.Add(IconItem("\uE72C", L.T("Restart"), () => WallRestart(sel)));
        m.Items.Add(new Separator());
        // Naming and region changes are started without being awaited, so the menu closes right
        // away.
        m.Items.Add(IconItem("\uE70F", L.T("Name"), () => _ = NameSelected(sel, (one, n) => WallPlural(sel, one, n))));
        m.Items.Add(IconItem("\uE774", L.T("Change exit"), () => _ = DevRegion(sel)));
        m.Items.Add(IconItem("\uE945", L.T("Give a task"), () => WallTask(sel)));
        m.Items.Add(new Separator());
        m.Items.Add(IconItem("\uE74D", L.T("Delete"), () => _ = DeleteSelected(sel, (one, n) => WallPlural(sel, one, n)), true));
        m.IsOpen = true;
    }

    /// <summary>
    /// Loads the saved wall settings into the controls, keeps the tile size between 140 and 320,
    /// and applies the timer interval before the rail is built.
    /// </summary>
    void WallToolsInit()
    {
        WallLiveInit();
        DevSync.IsChecked = S.WallSync;
        DevSize.Value = Math.Clamp(S.WallSize, 140, 320);
        // a rate the menu does not offer falls back to 5 s
        if ((S.WallRate is not (0 or 2 or 5 or 10))) S.WallRate = 5;
        DevRateText.Text = RateLabel(S.WallRate);
        WallTimerApply();
        BuildRail();
    }

    void DevSync_Changed(object sender, RoutedEventArgs e)
    {
        // Changes are ignored until the window is loaded, so values set during setup are neither
        // saved nor announced.
        if (!IsLoaded) return;
        S.WallSync = DevSync.IsChecked == true;
        SaveSettings();
        Toast(S.WallSync
            ? (wallSel.Count > 0 ? L.T("Sync on: taps and swipes repeat on {0} selected", wallSel.Count) : L.T("Sync on: select devices to follow"))
            : L.T("Sync off: taps go only to the phone you touch"), false);
    }

    void DevSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;
        S.WallSize = (int)DevSize.Value;
        SaveSettings();
        // Only the tile view depends on the size, so the list view is not redrawn.
        if (view == "devices" && S.DevicesView != "list") RenderDevices();
    }

    // 0 stops the refresh.
    static string RateLabel(int r) => r == 0 ? L.T("Off") : L.T("{0} s", r);
    void DevRate_Click(object sender, RoutedEventArgs e)
    {
        var m = new ContextMenu { PlacementTarget = DevRate, Placement = PlacementMode.Bottom, VerticalOffset = 6 };
        // Each rate becomes a checkable item, with the saved rate checked, and choosing one saves
        // it and reapplies the timer at once.
        foreach (var v in new[] { 2, 5, 10, 0 })
        { int s = v; var it = Item(RateLabel(v), () => { S.WallRate = s; SaveSettings(); DevRateText.Text = RateLabel(s); WallTimerApply(); }); it.IsCheckable = true; it.IsChecked = S.WallRate == v; m.Items.Add(it); }
        m.IsOpen = true;
    }
    void WallTimerApply()
    {
        if (wallTimer is null) return;
        // Off (0) still ticks every 20 s, so the device list keeps refreshing even without
        // snapshots.
        wallTimer.Interval = TimeSpan.FromSeconds(S.WallRate > 0 ? S.WallRate : 20);
    }
    /// <summary>
    /// wallTick counts ticks until ticks times the interval reach 20 s. At 5 s that is every fourth
    /// tick, at 10 s every second tick, and at 20 s every tick.
    /// </summary>
    void WallTimerTick()
    {
        // the device list is refreshed about every twenty seconds
        if (view != "devices") { if ((++wallTick) * wallTimer.Interval.TotalSeconds >= 20) { wallTick = 0; AutoRefresh(); } return; }
        if ((++wallTick) * wallTimer.Interval.TotalSeconds >= 20) { wallTick = 0; RefreshDevices(true); }
        // Snapshots are taken only when a rate is set and tiles are showing, and devices that
        // already have a live or hot stream are skipped.
        if (S.WallRate <= 0 || S.DevicesView == "list") return;
        foreach (var d in DevicesShown().Where(x => x.Running && !WallLiveOn(x.Name) && !WallHotOn(x.Name)))
            WallShot(d.Name);
    }

    /// <summary>
    /// Every toggle repaints the whole wall so the counts and checkers stay in step.
    /// </summary>
    void WallSelToggle(string name, bool on) { if (on) wallSel.Add(name); else wallSel.Remove(name); WallSelPaint(); }
    /// <summary>
    /// Bring the wall's visible state in line with <see cref="wallSel"/>: tiles,
    /// checkers, the Actions control and the sidebar count. Called from every
    /// wall redraw and after bulk selection changes that do not rebuild tiles.
    /// </summary>
    void WallSelPaint()
    {
        // Names of devices no longer in Api.Devices are removed first, so no count below includes
        // them.
        wallSel.RemoveWhere(n => Api.Devices.All(d => d.Name != n));
        DevActions.Visibility = wallSel.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DevActionsN.Text = wallSel.Count.ToString();
        // Rail buttons tagged "sel" are dimmed to half opacity while nothing is selected.
        foreach (var r in DevRailPanel.Children.OfType<Button>().Where(x => x.Tag as string == "sel"))
            r.Opacity = wallSel.Count > 0 ? 1 : 0.5;
        if (railCount is not null)
        {
            railCount.Text = wallSel.Count > 0 ? wallSel.Count.ToString() : "";
            railCount.Visibility = wallSel.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var t in DevicesWall.Children.OfType<Border>())
        {
            // Only borders tagged with a device name are tiles, and other children are skipped.
            if (t.Tag is not string n) continue;
            WallTilePaint(t, t.IsMouseOver);
            if (FindPick(t) is { } pick) CheckPaint(pick, wallSel.Contains(n), pick.IsMouseOver);
        }
    }
}
