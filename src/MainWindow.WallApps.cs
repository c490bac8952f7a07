/*
 * Builds the apps panel: a list of uploaded apps and a grid of library apps, both drawn from the
 * view cached in v and narrowed by the search box. RefreshWallApps fetches a new view from Cab and
 * redraws. InstallApp pushes one app to the chosen devices and records its progress in appInst by
 * app id; RenderWallApps reads that entry to draw a spinner or a status line. MakePick swaps the
 * main panel for a device picker, and ClosePick swaps it back. The drop zone and the file dialog
 * pass .apk paths to Upload, and inDialog stops the popup from closing while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvanor;

public partial class MainWindow : FluentWindow
{
    void RenderWallApps()
    {
        // Nothing is drawn until RefreshWallApps has stored a view, so the panels keep their
        // current contents.
        if (v == null) return;
        // The text is trimmed and lowercased once, and the same AppSearch goes to both lists and
        // to every row, so they all filter alike.
        var s = q.Text.Trim().ToLowerInvariant();
        var f = new AppSearch { s = s, page = wallApps! };
        // The search box shows only when both lists hold more than eight apps together: 5 uploaded
        // plus 3 library keeps it hidden, and 9 in all shows it.
        qBox.Visibility = v.Mine.Count + v.Apps.Count > 8 ? Visibility.Visible : Visibility.Collapsed;
        mine.Children.Clear();
        if (v.Mine.Count == 0) mine.Children.Add(Loading(L.T("Apps you upload show up here.")));
        else
        {
            var shown = v.Mine.Where(f.MatchesApp).ToList();
            if (shown.Count == 0) mine.Children.Add(Loading(L.T("Nothing matches")));
            foreach (var app in shown)
            {
                var lr = new AppRow { filter = f };
                // When there is no entry, TryGetValue leaves ins at its default, so every read of
                // ins is guarded by instOn.
                appInst.TryGetValue(app.id, out var ins);
                var instOn = appInst.ContainsKey(app.id);
                // partial is true when an entry exists but its run has finished, because
                // InstallApp keeps the entry after clearing the flag.
                var partial = instOn && !ins.ins;
                // While a run is going, "done" counts the pushes that worked plus those that
                // failed: with n=5, done=2 and bad=1 it shows "3 of 5". After a run with failures
                // it shows "2 of 5 installed · error text", after a run without failures
                // "Installed on 2", and with no entry it shows app.info.
                var status = instOn && ins.ins
                    ? L.T("Installing… {0} of {1}", ins.done + ins.bad, ins.n)
                    : partial
                        ? ins.bad > 0 ? L.T("{0} of {1} installed", ins.done, ins.n) + " · " + ins.info
                                      : L.T("Installed on {0}", ins.done)
                        : app.info;

                var row = new DockPanel { LastChildFill = true };
                var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // While an install is running the spinner replaces both buttons, so neither Open
                // nor Install can start again.
                if (instOn && ins.ins)
                    acts.Children.Add(new ProgressRing { IsIndeterminate = true, Width = 16, Height = 16, Margin = new Thickness(6, 0, 6, 0) });
                else
                {
                    // Open appears only when the app has a file name and n is above zero.
                    if (app.file.Length > 0 && app.n > 0)
                    {
                        var open = MiniButton(L.T("Open"), false);
                        open.Click += (_, _) =>
                        {
                            // The download goes to LocalApplicationData\Ixvanor\apps and keeps the
                            // server file's own name.
                            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvanor", "apps");
                            Directory.CreateDirectory(dir);
                            var fn = System.IO.Path.GetFileName(app.file);
                            // ChangeExtension replaces any other extension, so "tool.zip" becomes
                            // "tool.apk" and "tool" becomes "tool.apk", and the shell opens the
                            // file as an APK.
                            if (!fn.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) fn = System.IO.Path.ChangeExtension(fn, ".apk");
                            var tmp = System.IO.Path.Combine(dir, fn);
                            Cab.GetAppFile(app.file, tmp, 0, default)
                                .ContinueWith(tt =>
                                {
                                    // Dispatcher.Invoke runs the continuation's work on the UI
                                    // thread, so Toast and Process.Start happen there.
                                    Dispatcher.Invoke(() =>
                                    {
                                        // Any failed download is reported as the file being gone
                                        // from the server, and a failure to launch the file is
                                        // ignored.
                                        if (tt.IsFaulted) Toast(L.T("That app file is no longer on the server"), true);
                                        else try { Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true }); } catch { }
                                    });
                                });
                        };
                        acts.Children.Add(open);
                    }
                    // Install shows when n is 0 or is below v.Phones.
                    if (app.n == 0 || app.n < v.Phones)
                    {
                        var inst = MiniButton(L.T("Install"), true);
                        AutomationProperties.SetAutomationId(inst, "AppInstall_" + app.id);
                        inst.Click += new UploadedApp { app = app, row = lr }.Install;
                        acts.Children.Add(inst);
                    }
                }
                DockPanel.SetDock(acts, Dock.Right);
                row.Children.Add(acts);
                row.Children.Add(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = {
                        new TextBlock { Text = app.name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = app.name },
                        new TextBlock { Text = status, FontSize = 12, Foreground = (partial && ins.bad > 0) ? Palette.Red : Faint,
                            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) }
                    }
                });
                // The Transparent background, unlike a null one, lets the whole row take mouse
                // hover.
                var line = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 7, 6, 7), Background = Brushes.Transparent, Child = row };
                lr.line = line;
                // The install state is read from appInst when the mouse enters, not from the
                // captured ins, so a run that starts after drawing also suppresses the hover
                // colour.
                line.MouseEnter += (_, _) => { if (!(appInst.TryGetValue(app.id, out var i) && i.ins)) line.Background = AppHover; };
                line.MouseLeave += lr.OnLeave;
                mine.Children.Add(line);
            }
        }

        // The grid is rebuilt from scratch on every render, like the uploaded list.
        also.Children.Clear();
        // The library grid uses the same filter as the uploaded list (the name or the package),
        // and its header and scroller hide when nothing matches.
        var library = v.Apps.Where(f.MatchesRunning).ToList();
        // The header and the scroller share one visibility, so the section disappears as a whole.
        alsoH.Visibility = alsoSv.Visibility = library.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var app in library)
        {
            var name = new TextBlock { Text = app.name, FontSize = 11.5, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), MaxWidth = 66 };
            var cell = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(2, 8, 2, 6), Margin = new Thickness(3), Background = Brushes.Transparent, Cursor = Cursors.Hand,
                ToolTip = app.name,
                Child = new StackPanel { Children = { AppIcon(v, app.icon, app.name), name } }
            };
            // The close button starts Hidden rather than Collapsed, so it keeps its layout space
            // in the cell's corner.
            var x = new Button { Style = (Style)FindResource("Outline"), Width = 20, Height = 20, MinWidth = 0, Padding = new Thickness(0),
                Content = G("\uE711", 7), ToolTip = L.T("Close {0}", app.name),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 6, 0), Visibility = Visibility.Hidden };
            x.Click += async (_, _) =>
            {
                // A failed remove call is ignored, and the app still leaves the local view, so it
                // disappears at once even if the server kept it.
                try { await Cab.WallApp(app.id, "remove", default); } catch { }
                LibHolders.TryRemove(app.id, out _);
                // A new view is built with every field copied except Apps, which loses only this
                // id, and the grid is then redrawn from it.
                if (v != null) v = new WallAppsView { Phones = v.Phones, CanUpload = v.CanUpload, Site = v.Site, Apps = new(v.Apps.Where(a => a.id != app.id)), Mine = v.Mine, Ext = v.Ext };
                RenderWallApps();
            };
            // The Grid stacks the close button over the top-right corner of the cell.
            var dock = new Grid();
            dock.Children.Add(cell);
            dock.Children.Add(x);
            var k = new LibraryAppCell { app = app, cell = cell, name = name, x = x, filter = f };
            dock.MouseEnter += k.OnEnter;
            dock.MouseLeave += k.OnLeave;
            cell.MouseLeftButtonUp += k.Open;
            also.Children.Add(dock);
        }
    }

    /// <summary>
    /// Every keystroke rebuilds both lists.
    /// </summary>
    void q_TextChanged(object sender, TextChangedEventArgs ev) => RenderWallApps();

    async Task RefreshWallApps(bool fresh)
    {
        WallAppsView? r = null;
        // An empty target list is sent as the single entry "-". Any exception leaves r null.
        try { r = await Cab.WallApps([.. to.Count > 0 ? to : ["-"]], fresh); } catch { }
        // A failed fetch keeps the last view on screen, and "No answer" appears only when no view
        // was ever loaded.
        if (r == null) { if (v == null) { mine.Children.Clear(); mine.Children.Add(Loading(L.T("No answer from the server"))); } return; }
        v = r;
        // The drop zone shows only when the server allows uploads.
        drop.Visibility = v.CanUpload ? Visibility.Visible : Visibility.Collapsed;
        RenderWallApps();
    }

    async Task InstallApp(int id, List<string> phones)
    {
        appInst.TryGetValue(id, out var cur);
        // A second install of an app whose run is still going is ignored.
        if (v == null || cur.ins) return;
        // Chosen devices map to their Ext values, and names that are missing or map to an empty
        // value are dropped: with three chosen and one not in Ext, two targets remain.
        var dest = phones.Select(p => v.Ext.TryGetValue(p, out var e) ? e : "").Where(e => e.Length > 0).ToList();
        if (dest.Count == 0) { Toast(L.T("None of the chosen devices is running"), true); return; }
        // The entry is a tuple of running flag, target count, successes, failures and last error,
        // reset for this run.
        appInst[id] = (true, dest.Count, 0, 0, "");
        RenderWallApps();
        // Targets are pushed two at a time in parallel, with a redraw after each pair: five
        // targets give pairs of 2, 2 and 1, and so three redraws.
        foreach (var part in dest.Chunk(2))
        {
            var rs = await Task.WhenAll(part.Select(new AppPush { id = id }.Push));
            var x = appInst[id];
            // info becomes the first non-empty error of this pair, or else keeps the earlier one.
            appInst[id] = (true, x.n, x.done + rs.Count(r => r.Ok), x.bad + rs.Count(r => !r.Ok),
                rs.FirstOrDefault(r => !r.Ok)?.Err is { Length: > 0 } e ? e : x.info);
            RenderWallApps();
        }
        var done = appInst[id];
        // The entry stays after the flag is cleared, so rows can still show the final count and
        // error.
        appInst[id] = (false, done.n, done.done, done.bad, done.info);
        Toast(done.bad > 0 ? done.info : L.T("Installed on {0}", done.done), done.bad > 0);
        // A fresh fetch follows so the app's counts come from the server.
        await RefreshWallApps(true);
    }

    void ClosePick()
    {
        pick.Visibility = Visibility.Collapsed;
        main.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Replaces the main panel with a device picker for the given app ids, under the caller's
    /// title («Install …»).
    /// </summary>
    void MakePick(List<int> ids, string title)
    {
        // The running devices are copied into a new list, so the picker works on one fixed set.
        var pool = running.ToList();
        var pk = new InstallPicker { pool = pool, page = wallApps!, ids = ids };
        pick.Children.Clear();
        // The header's close action is ClosePick, the same as Cancel and Escape.
        var head = AppsHeader(title, "", ClosePick);
        head.Margin = new Thickness(0, -2, 0, 12);
        pick.Children.Add(head);
        pick.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Hair"), Margin = new Thickness(-14, 0, -14, 12) });
        pick.Children.Add(new TextBlock
        {
            Text = pool.Count > 0 ? L.T("Choose the devices to install it on") : L.T("Start a device to install the app. The file stays in your Library."),
            FontSize = 12.5, Foreground = Faint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        // The devices ticked on the wall start selected, and so does a lone running device.
        var on = new HashSet<string>(pool.Where(pk.Preselected).Select(d => d.Name));
        var go = new Button { Style = (Style)FindResource("Solid"), Height = 32, Padding = new Thickness(14, 0, 14, 0), FontSize = 12.5, Margin = new Thickness(8, 0, 0, 0) };
        AutomationProperties.SetAutomationId(go, "AppsPickGo");
        var count = new TextBlock { FontSize = 12.5, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center };
        var rows = new List<(Border row, string name)>();
        // The picker keeps these controls so its toggle handlers can repaint them.
        pk.on = on; pk.go = go; pk.count = count; pk.rows = rows;
        Border? allRow = null;

        if (pool.Count > 0)
        {
            var list = new StackPanel();
            // A "Select all" row appears only when there are two or more devices.
            if (pool.Count >= 2)
            {
                allRow = pk.allRow = PickRow(L.T("Select all"), true, pk.AllOn, pk.ToggleAll, null);
                allRow.Margin = new Thickness(4, 4, 4, 4);
                list.Children.Add(allRow);
                list.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Hair") });
            }
            // The right margin widens to 12 when there are more than five rows, where the 198-high
            // scroller may show its bar.
            var items = new StackPanel { Margin = new Thickness(4, 4, pool.Count > 5 ? 12 : 4, 4) };
            foreach (var d in pool)
            {
                var n = d.Name;
                var pr = new InstallPickerRow { n = n, picker = pk };
                var row = PickRow(d.Title, false, pr.IsOn, pr.Toggle, d);
                rows.Add((row, n));
                items.Children.Add(row);
            }
            list.Children.Add(new ScrollViewer
            {
                Content = items, MaxHeight = 198,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly
            });
            pick.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Color.FromRgb(48, 48, 61)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(25, 25, 34)),
                Child = list,
                ClipToBounds = true
            });
        }

        var cancel = new Button { Style = (Style)FindResource("Outline"), Content = L.T("Cancel"), Height = 32, Padding = new Thickness(14, 0, 14, 0), FontSize = 12.5 };
        cancel.Click += (_, _) => ClosePick();
        go.Click += pk.Go;
        pick.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Hair"), Margin = new Thickness(-14, 14, -14, 12) });
        var foot = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, -2) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.Children.Add(cancel);
        btns.Children.Add(go);
        DockPanel.SetDock(btns, Dock.Right);
        foot.Children.Add(btns);
        foot.Children.Add(count);
        pick.Children.Add(foot);
        // Every pick repaints the boxes, the button (disabled until a device is chosen) and the count.
        pk.paint();
        // The panels swap only after the picker is fully built and painted.
        main.Visibility = Visibility.Collapsed;
        pick.Visibility = Visibility.Visible;
    }

    void PickBack_Click(object a, RoutedEventArgs e) => ClosePick();

    void DropNote(string t, string m, bool bad = false)
    {
        // A bad note turns the title and the dashed border red, and otherwise uses the normal
        // colours.
        dropT.Text = t;
        dropM.Text = m;
        dropT.Foreground = bad ? Palette.Red : TextBrush;
        dash.Stroke = new SolidColorBrush(bad ? Color.FromRgb(240, 108, 108) : Color.FromRgb(68, 68, 83));
    }

    void LibPick(object a, MouseButtonEventArgs ev)
    {
        var ofd = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Android app (*.apk)") + "|*.apk", Multiselect = true };
        // inDialog is true while the modal dialog is open, because its focus would otherwise
        // trigger PopDeactivated and close the popup.
        inDialog = true;
        var ok = ofd.ShowDialog(this).GetValueOrDefault();
        inDialog = false;
        // Upload is started without being awaited, so the dialog handler returns at once.
        if (ok) _ = Upload(ofd.FileNames);
    }
    /// <summary>
    /// Copy is offered only for a file drop while uploads are allowed, and the highlight shows in
    /// either case.
    /// </summary>
    void LibDrag(object a, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && (v?.CanUpload ?? false) ? DragDropEffects.Copy : DragDropEffects.None; DropHighlight(dash, drop, true); e.Handled = true; }
    void LibLeave(object a, DragEventArgs e) => DropHighlight(dash, drop, false);
    void LibDrop(object a, DragEventArgs e) { DropHighlight(dash, drop, false); if (e.Data.GetData(DataFormats.FileDrop) is string[] fs) _ = Upload(fs); }

    void PopShade_Up(object a, MouseButtonEventArgs e) => AppsPop.IsOpen = false;

    void PopDeactivated(object a, EventArgs e)
    {
        // Losing focus closes the popup unless the file dialog caused it.
        if (!inDialog) AppsPop.IsOpen = false;
    }

    void PopKey(object a, KeyEventArgs e)
    {
        // Escape closes the picker first if it is open, and only a second Escape closes the popup.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (pick.Visibility == Visibility.Visible) { ClosePick(); return; }
            AppsPop.IsOpen = false;
        }
    }
}
