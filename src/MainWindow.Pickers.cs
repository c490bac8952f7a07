using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Ixvanor;

public partial class MainWindow
{
    // one picker's option list, filtered by the search text: an option with an empty code always
    // shows. Picking one closes the popup, sets it and runs the picker's own reaction, or else
    // redraws the network table.
    void PickerFill(StackPanel list, Popup? pop, string name, TextBlock label, IEnumerable<(string, string)> opts,
                    Func<string> get, Action<string> set, Func<string, string?>? right, bool flags, Action? changed, string q)
    {
        list.Children.Clear();
        // An option with an empty code passes any search text, so a "none" or "any" choice stays
        // reachable while filtering.
        foreach (var d in opts.Where(o => q.Length == 0 || o.Item1.Length == 0 || o.Item2.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            // Read once per fill, so the highlight reflects the value at the time the list was
            // built, not after later picks.
            bool on = d.Item1 == get();
            var f = new DockPanel { LastChildFill = true };
            var g = right?.Invoke(d.Item1);
            if (g is { Length: > 0 })
            {
                var h = new TextBlock { Text = g, FontSize = 13, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                DockPanel.SetDock(h, Dock.Right);
                f.Children.Add(h);
            }
            // two-letter codes are countries: they get their flag
            if (flags && d.Item1.Length == 2)
            {
                var i = FlagRect(d.Item1.ToLowerInvariant());
                i.Margin = new Thickness(0, 0, 13, 0);
                DockPanel.SetDock(i, Dock.Left);
                f.Children.Add(i);
            }
            var txt = new TextBlock { Text = d.Item2, FontSize = 14, Foreground = TextBrush, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            f.Children.Add(txt);
            var line = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), MinHeight = 36,
                Background = on ? NetRowSel : Brushes.Transparent, Child = f, Cursor = Cursors.Hand,
            };
            // Hover never overrides the selected row's background; a selected row keeps NetRowSel
            // on enter and leave.
            line.MouseEnter += (_, _) => { line.Background = on ? NetRowSel : AppHover; txt.Foreground = TextBrush; };
            line.MouseLeave += (_, _) => { line.Background = on ? NetRowSel : Brushes.Transparent; txt.Foreground = TextBrush; };
            // Copied to a local so each click handler keeps its own row's code.
            var code = d.Item1;
            line.MouseLeftButtonUp += (_, _) =>
            {
                if (pop != null) pop.IsOpen = false;
                set(code);
                // Looks the label up in the full option list, not the filtered one; First throws
                // if the code isn't among opts.
                label.Text = name + ": " + opts.First(x => x.Item1 == code).Item2;
                // A picker with its own reaction skips the table redraw and keeps the current row
                // selection.
                if (changed != null) { changed(); return; }
                // Selection is cleared before the redraw, so rows picked under the old filter
                // don't stay selected.
                netSel.Clear();
                RenderNetTable();
            };
            list.Children.Add(line);
        }
        // Shown when the search leaves nothing; an option with an empty code would always prevent
        // this.
        if (list.Children.Count == 0)
            list.Children.Add(new TextBlock { Text = L.T("Nothing matches"), Foreground = Faint, FontSize = 12.5, Margin = new Thickness(10, 8, 10, 8) });
    }

    // the picker's search box refilters as the user types and takes the focus once it's shown
    void PickerSearch(TextBox q, Action<string> fill)
    {
        // Trimmed, so leading or trailing spaces alone never filter the list.
        q.TextChanged += (_, _) => fill(q.Text.Trim());
        q.Loaded += (_, _) => q.Focus();
    }

    // the columns menu's checks follow the saved columns
    void PaintNetColChecks(List<(Border, string)> rows)
    {
        // The checks are repainted from the saved setting, not toggled, so they can't drift from
        // it.
        var on = NetColsOn();
        foreach (var (c, d) in rows)
            CheckPaint((Border)c.Tag, on.Contains(d), c.IsMouseOver);
    }

    bool NetColOn(string key) => NetColsOn().Contains(key);

    // add or drop one column; the saved list keeps the order of the column definitions
    void ToggleNetCol(string key, List<(Border, string)> rows)
    {
        var on = NetColsOn();
        // Remove returns false when the key is absent, so one call either drops it or adds it.
        if (!on.Remove(key)) on.Add(key);
        // Joined in NetColDefs order, so the saved order never depends on the order of toggling;
        // keys not in the definitions are dropped.
        S.NetCols = string.Join(",", NetColDefs.Where(d => on.Contains(d.Item1)).Select(d => d.Item1));
        SaveSettings();
        RenderNetTable();
        PaintNetColChecks(rows);
    }

    // back to the default columns
    void ResetNetCols(List<(Border, string)> rows)
    {
        // An empty list stands for the default columns.
        S.NetCols = "";
        SaveSettings();
        RenderNetTable();
        PaintNetColChecks(rows);
    }

    // sale and own entries share one form: the mode box swaps the type list and the panels of each,
    // and the rot field shows only for own entries of the third type
    void OfferFormWire(ComboBox mode, ComboBox typeBox, TextBlock rotLbl, TextBox rot, StackPanel own, StackPanel net, StackPanel c3,
                       (string, string)[] ownTypes, List<(string, string)> saleTypes)
    {
        // Captured once and updated in modeChanged; rotVis reads this, so it must be set before
        // rotVis runs.
        var isOwn = mode.SelectedIndex == 1;
        void rotVis()
        {
            var v = isOwn && typeBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            rotLbl.Visibility = v;
            rot.Visibility = v;
        }
        void modeChanged()
        {
            isOwn = mode.SelectedIndex == 1;
            typeBox.Items.Clear();
            foreach (var b in isOwn ? ownTypes.ToList() : saleTypes)
                typeBox.Items.Add(b.Item2);
            // Selecting the first type fires SelectionChanged, which reruns rotVis against the new
            // list.
            typeBox.SelectedIndex = typeBox.Items.Count > 0 ? 0 : -1;
            own.Visibility = isOwn ? Visibility.Visible : Visibility.Collapsed;
            net.Visibility = isOwn ? Visibility.Collapsed : Visibility.Visible;
            c3.Visibility = isOwn ? Visibility.Visible : Visibility.Collapsed;
            // Called again because the mode may change while the type index stays at 2.
            rotVis();
        }
        mode.SelectionChanged += (_, _) => modeChanged();
        typeBox.SelectionChanged += (_, _) => rotVis();
    }

    // the schedule editor's icon button drops its icon menu below it
    void SchedIconMenu(Button icBtn, ContextMenu icMenu)
    {
        icMenu.PlacementTarget = icBtn;
        icMenu.Placement = PlacementMode.Bottom;
        icMenu.IsOpen = true;
    }

    void SchedIconShow(Button icBtn, string kk)
        => icBtn.Content = G(SchedGlyph(kk), 15, TextBrush);

    // the editor's action buttons close the dialog first, then run their action
    Button SchedButton(string t, Func<Task> act, bool danger = false)
    {
        var b = new Button { Style = (Style)FindResource("Outline"), Content = t, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5) };
        if (danger) b.Foreground = Palette.Red;
        // The dialog closes before the action runs, so the action's own feedback isn't hidden
        // behind it.
        b.Click += async (_, _) => { CloseDialog(false); await act(); };
        return b;
    }

    Task SchedRun(SchedCard ed)
        => SchedAct("run", ed, L.T("Starting…"), L.T("Started - see the Tasks tab"));

    /// <summary>
    /// Both texts are chosen from the state before the toggle.
    /// </summary>
    Task SchedToggle(SchedCard ed)
        => SchedAct("toggle", ed, ed.Enabled ? L.T("Pausing…") : L.T("Turning on…"), ed.Enabled ? L.T("Paused") : L.T("On"));

    // open one support thread: its messages load from the start and the list redraws to mark it
    void SupOpenThread(int id)
    {
        supSel = id;
        // Resetting to 0 together with clearing the panel makes the load start from the first
        // message.
        supLastId = 0;
        SupMsgs.Children.Clear();
        SupLoadThread(true);
        // The list redraws only when thread data is already loaded.
        if (supData is { } c) SupFillList(c);
    }

    // a message's screenshot: fetched, cached under the message's image, then shown in its slot
    async Task MsgShotLoad(Border imgHost, Msg m, string[] p, int n)
    {
        // Uses p[1], so p must have at least two elements.
        var jpg = await Runs.Shot(p[1], n, CancellationToken.None);
        // A failed fetch leaves the slot as it was, with nothing cached.
        if (jpg == null) return;
        ShotCache.Put(m.Image, jpg);
        // The image is built on the UI thread because it is added to imgHost.
        await Dispatcher.InvokeAsync(() => MsgShotShow(imgHost, jpg));
    }

    void MsgShotShow(Border imgHost, byte[] jpg)
    {
        var a = ImageFromBytes(jpg, 720);
        // Bytes that don't decode keep the slot hidden.
        if (a != null)
        {
            imgHost.Child = new Image { Source = a, MaxHeight = 360, Stretch = Stretch.Uniform };
            imgHost.Visibility = Visibility.Visible;
        }
    }

    // the wall's actions on the selected phones
    string WallPlural(List<Device> sel, string one, string n)
        => sel.Count != 1 ? n.Replace("{n}", sel.Count.ToString()) : one;

    /// <summary>
    /// Fire and forget; start and restart run without confirmation, unlike stop.
    /// </summary>
    void WallStart(List<Device> sel) => _ = WallRun(sel, "start", L.T("Starting…"));

    void WallRestart(List<Device> sel) => _ = WallRun(sel, "restart", L.T("Restarting…"));

    async void WallStop(List<Device> sel)
    {
        // Only stop asks first; cancelling sends nothing.
        if (!await Dialog(WallPlural(sel, L.T("Stop the phone?"), L.T("Stop {n} phones?")),
                new TextBlock { Text = L.T("Apps and data stay; a stopped phone is parked after a while and takes a minute to come back."), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                L.T("Stop"), "Cancel"))
            return;
        await WallRun(sel, "stop", L.T("Stopping…"));
    }

    // one phone opens directly; for more the task goes out through a new chat
    void WallTask(List<Device> sel)
    {
        if (sel.Count == 1)
        {
            OpenDevice(sel[0].Name);
            return;
        }
        // With no or several phones, the task goes through a new chat; the toast tells the user to
        // name the phones there.
        NewChat_Click(this, new RoutedEventArgs());
        Toast(L.T("The task goes to all running phones - name the ones you need in it"), false);
    }
}
