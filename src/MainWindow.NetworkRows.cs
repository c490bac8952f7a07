/*
 * Builds the network table's cells and row menu and runs the exit actions: binding exits to
 * devices, rotate, check, delete and add. The same partial class also switches the Tasks tabs and
 * sets up the Phone page: screenshots, timers, frame sizing, device refresh and selection. Each
 * network action calls a Cab method, reports through Toast and then awaits RenderNetwork, so the
 * table is redrawn after a failed call too. The phone code shares phoneSel, lastShots and
 * S.LastDevice. PhoneInit wires the Api.Shot event and the timers, and DevicesUpdated picks a new
 * phone when the selected one is no longer listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Ixvanor
{
    public partial class MainWindow
    {
        /// <summary>
        /// The flag appears only when the row has a country code. The name cell always appears,
        /// with a faint dash standing in for an empty country name.
        /// </summary>
        UIElement NetLocCell(NetRow r)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (r.Country.Length > 0)
            {
                // FlagRect gets the code lowercased, and its result is cast so the 9px right
                // margin can separate the flag from the name.
                var fl = (FlagRect(r.Country.ToLowerInvariant()) as FrameworkElement)!;
                fl.Margin = new Thickness(0, 0, 9, 0);
                p.Children.Add(fl);
            }
            p.Children.Add(Cell(r.CountryName.Length > 0 ? r.CountryName : "—", r.CountryName.Length > 0 ? TextBrush : Faint, 13));
            return p;
        }

        UIElement NetDevCell(NetRow r)
        {
            // The tooltip lists each bound device by its title, falling back to DevTitle(Id) when
            // the title is blank. With no devices it shows the «Use on devices» prompt instead.
            // The badge text comes from DevicesCount, not from the list's length.
            var b = new Button { Style = (Style)FindResource("Subtle"), Padding = new Thickness(0),
                                 HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                                 ToolTip = r.Devices.Count > 0 ? string.Join("\n", r.Devices.Select(d => d.Title.Length > 0 ? d.Title : DevTitle(d.Id))) : L.T("Use on devices") };
            b.Content = new Border { MinWidth = 24, Height = 22, CornerRadius = new CornerRadius(6),
                                     BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 75)), BorderThickness = new Thickness(1),
                                     Padding = new Thickness(6, 0, 6, 0),
                                     Child = new TextBlock { Text = r.DevicesCount.ToString(), FontFamily = (FontFamily)FindResource("Mono"), FontSize = 11.5,
                                                              Foreground = r.DevicesCount > 0 ? TextBrush : Muted,
                                                              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // Marking the click handled stops it from bubbling further up the visual tree. The
            // picker opens only when the row allows "use"; otherwise the click does nothing. The
            // task is discarded because an event handler can't await it.
            b.Click += (_, e) => { e.Handled = true; if (r.Can("use")) _ = NetUseOn(r); };
            return b;
        }

        UIElement NetStatusCell(NetRow r)
        {
            // The pill's colour comes from the status code and its text from the status word. A
            // tooltip is attached only when the row has one.
            var p = StatusPill(r.StatusWord, NetStatusBrush(r.StatusCode));
            if (r.StatusTip.Length > 0) p.ToolTip = r.StatusTip;
            return p;
        }

        /// <summary>The exit's row menu.</summary>
        System.Windows.Controls.ContextMenu NetMenu(NetRow r)
        {
            var m = new System.Windows.Controls.ContextMenu();
            // Local helper so every action below lands in this same menu as an icon item.
            void Item(string icon, string text, Action act, bool danger = false) =>
                m.Items.Add(IconItem(icon, text, act, danger));
            // Items are added only for actions the row allows, in a fixed order: use, rotate,
            // check, copy, edit, then delete.
            if (r.Can("use")) Item("\uE8EA", L.T("Use on devices…"), () => _ = NetUseOn(r));
            // Rotate where allowed; otherwise a disabled item says why not.
            if (r.Can("rotate")) Item("\uE895", r.Own ? L.T("Change IP") : L.T("New IP on its devices"),
                () => _ = NetAction(L.T("New IP"), () => Cab.ProxyRotate(r.Id), L.T("New IP requested")));
            else if (r.RotateHint.Length > 0)
                m.Items.Add(new System.Windows.Controls.MenuItem { Header = L.T("New IP on its devices"), IsEnabled = false,
                                                                   ToolTip = r.RotateHint, MinWidth = 180 });
            // Check goes through NetAction, so it shows a progress toast, a result toast and then
            // redraws the table.
            if (r.Can("check")) Item("\uE73E", L.T("Check"), () => _ = NetAction(L.T("Check"), () => Cab.ProxyCheck(r.Id), L.T("Checked")));
            // Copying is offered only for your own exits that have an address. A clipboard failure
            // is swallowed, so no toast appears and nothing is thrown.
            if (r.Own && r.Address.Length > 0)
                Item("\uE8C8", L.T("Copy address"), () => { try { Clipboard.SetText(r.Address); Toast(L.T("Copied")); } catch { } });
            if (r.Can("edit")) Item("\uE70F", L.T("Edit at ixvanor.com"), () => OpenUrl(SiteApp + "network.php"));
            if (r.Can("delete"))
            {
                // The separator is added only together with Delete, which sets the destructive
                // item apart.
                m.Items.Add(new System.Windows.Controls.Separator());
                Item("\uE74D", L.T("Delete"), () => _ = NetDelete(r), danger: true);
            }
            return m;
        }

        /// <summary>«Use on devices»: a checklist, applied as the difference — new ones
        /// bind and unticked ones unbind.</summary>
        async Task NetUseOn(NetRow r)
        {
            // Ids of the devices bound now, used to compute the difference against the new pick.
            var cur = r.Devices.Select(d => d.Id).ToList();
            var picked = await PickDevices(L.T("Use «{0}» on devices", r.Name), L.T("Apply"), cur, true);
            // A null pick means the picker was dismissed, so nothing is sent and nothing is
            // redrawn.
            if (picked == null) return;
            // Example: bound {A,B} and picked {B,C} give on = {C} and off = {A}, so C is bound and
            // A is unbound.
            var on = picked.Except(cur).ToList();
            var off = cur.Except(picked).ToList();
            // An unchanged selection makes no calls and skips the redraw.
            if (on.Count == 0 && off.Count == 0) return;
            try
            {
                // Taking an exit off a phone leaves it without internet until another one is bound: confirm first.
                if (off.Count > 0 && !await Dialog(L.T("Phones without an exit"),
                        new TextBlock { Text = off.Count == 1 ? L.T("1 phone will be taken off this exit and have no internet until you bind another one.")
                                                              : L.T("{0} phones will be taken off this exit and have no internet until you bind another one.", off.Count),
                                        TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                        L.T("Continue"), "Cancel")) return;
                // Bind first, then unbind.
                if (on.Count > 0)
                {
                    // A failed bind toasts and returns from inside the try. The unbind is skipped,
                    // and so are the redraw and the device refresh at the end.
                    var rs = await Cab.ProxyBind(r.Id, on);
                    if (!rs.Ok) { Toast(L.T("Could not apply: {0}", rs.Err), true); return; }
                }
                if (off.Count > 0)
                {
                    // Unbind takes only the device ids, not this exit's id.
                    var rs = await Cab.ProxyUnbind(off);
                    // A failed unbind still redraws the table below: the bind before it went through.
                    if (!rs.Ok) throw new Exception(L.T("Could not unbind: {0}", rs.Err));
                }
                // The longer message is shown only when something was newly bound.
                Toast(on.Count > 0
                    ? L.T("Switching - time zone, locale and SIM follow the exit; a minute or two")
                    : L.T("Done"));
            }
            catch (Exception ex) { Toast(ex.Message, true); }
            // Reached after success or after a caught exception. The table is redrawn, then the
            // device list is refreshed quietly without waiting for it.
            await RenderNetwork();
            _ = RefreshDevices(quiet: true);
        }

        /// <summary>Plain calls (rotate, check, delete): one try, a toast, then redraw the table.</summary>
        async Task NetAction(string what, Func<Task<Api.Resp>> act, string done)
        {
            // The progress toast appears before the call, so the user sees something while the
            // request runs.
            Toast($"{what}…");
            // On success the toast shows the given done text. On failure it shows "what: error" as
            // an error, whether the failure came back in the response or was thrown.
            try { var rs = await act(); Toast(rs.Ok ? done : $"{what}: {rs.Err}", error: !rs.Ok); }
            catch (Exception ex) { Toast($"{what}: {ex.Message}", error: true); }
            // The redraw runs in every outcome, so the table reflects the server's state.
            await RenderNetwork();
        }

        async Task NetDelete(NetRow r)
        {
            // The confirmation adds a line about phones losing internet only when the exit has
            // devices, with singular and plural texts. Cancelling returns before any call.
            if (!await Dialog(L.T("Delete the exit?"),
                    new TextBlock { Text = L.T("«{0}» will be removed from your account.", r.Name)
                                         + (r.DevicesCount > 0 ? " " + (r.DevicesCount == 1 ? L.T("1 phone loses internet until you bind another exit.")
                                                                                            : L.T("{0} phones lose internet until you bind another exit.", r.DevicesCount)) : ""),
                                    TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                    L.T("Delete"), "Cancel")) return;
            // The delete reuses NetAction for its toasts and redraw.
            await NetAction(L.T("Delete"), () => Cab.ProxyDelete(r.Id), L.T("Deleted"));
        }

        async void NetAdd_Click(object sender, RoutedEventArgs e)
        {
            // A signed-out user gets the login screen instead of the form.
            if (!Account.SignedIn) { ShowLogin(null); return; }
            var form = new StackPanel { Width = 480 };
            // With no network data loaded, the country and type lists are empty. The Ixvanor
            // Network option is then disabled and the dialog opens in Custom mode.
            var countries = net?.AddCountries ?? new List<(string, string)>();
            var saleTypes = net?.AddTypes ?? new List<(string, string)>();
            // onSale is index-aligned with saleTypes, so the index picked in the type box maps
            // straight to the id sent to the server.
            var onSale = saleTypes.Select(t => t.Item1).ToList();
            // The order matters: index 2 ("mobile") is the one that shows and sends the rotation
            // link.
            var ownTypes = new[] { ("static", L.T("Static")), ("residential", L.T("Residential")), ("mobile", L.T("Mobile")) };

            var stack = new StackPanel();
            stack.Children.Add(FormLabel(L.T("Proxy"), 0));
            // The mode swaps which form the dialog shows.
            var mode = new ComboBox{ MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            var chItem = new ComboBoxItem { Content = "Ixvanor Network" };
            // The item stays in the list but is disabled, with a tooltip explaining why it can't
            // be chosen.
            if (onSale.Count == 0) { chItem.IsEnabled = false; chItem.ToolTip = L.T("No Ixvanor Network exits are on sale right now"); }
            mode.Items.Add(chItem);
            mode.Items.Add(new ComboBoxItem { Content = L.T("Custom") });
            stack.Children.Add(mode);

            // Proxy type and the protocol of the exit address itself.
            var grid = FormGrid();
            var typeCol = new StackPanel();
            typeCol.Children.Add(FormLabel(L.T("Type"), 12));
            var typeBox = new ComboBox{ MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            typeCol.Children.Add(typeBox);
            Grid.SetColumn(typeCol, 0); grid.Children.Add(typeCol);
            var protoCol = new StackPanel();
            protoCol.Children.Add(FormLabel(L.T("Protocol"), 12));
            var protoBox = new ComboBox{ MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            // SOCKS5 is the default. Index 1 is sent as "http" and anything else as "socks5".
            protoBox.Items.Add("SOCKS5"); protoBox.Items.Add("HTTP(S)"); protoBox.SelectedIndex = 0;
            protoCol.Children.Add(protoBox);
            Grid.SetColumn(protoCol, 2); grid.Children.Add(protoCol);
            stack.Children.Add(grid);
            form.Children.Add(stack);

            // Own proxy: name, address and an optional rotation link.
            var own = new StackPanel();
            own.Children.Add(FormLabel(L.T("Name (optional)"), 14));
            var nm = new TextBox { Style = (Style)FindResource("Field"), FontSize = 13 };
            own.Children.Add(nm);
            own.Children.Add(FormLabel(L.T("Address"), 12));
            var line = new TextBox { Style = (Style)FindResource("Field"), FontFamily = (FontFamily)FindResource("Mono"), FontSize = 13 };
            own.Children.Add(WithHint(line, "host:port:user:pass"));
            TextBlock rotLbl = FormLabel(L.T("Rotation link (optional)"), 12);
            TextBox rot = new TextBox { Style = (Style)FindResource("Field"), FontSize = 13 };
            own.Children.Add(rotLbl); own.Children.Add(rot);

            // Ixvanor Network: the country of an exit on sale.
            var pick = new StackPanel();
            pick.Children.Add(FormLabel(L.T("Country"), 14));
            var ccBox = new ComboBox { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left, IsEditable = false };
            foreach (var c in countries)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Width = 262 };
                row.Children.Add(Flag(c.Item1, 16));
                row.Children.Add(new TextBlock { Text = c.Item2, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                ccBox.Items.Add(new ComboBoxItem { Content = row });
            }
            // FindIndex gives -1 when "us" is absent, and Math.Max turns that into 0. Example:
            // countries [de, us] select index 1, while [de, fr] select de.
            if (ccBox.Items.Count > 0) ccBox.SelectedIndex = Math.Max(0, countries.FindIndex(c => c.Item1 == "us"));
            pick.Children.Add(ccBox);

            // Both forms sit in the same Grid cell, and visibility decides which one is shown.
            var stacks = new Grid();
            stacks.Children.Add(own);
            stacks.Children.Add(pick);
            form.Children.Add(stacks);

            // Captured by both handlers and read again after the dialog closes to choose which add
            // call to make.
            bool isOwn = false;
            mode.SelectionChanged += (_, _) =>
            {
                // Index 1 is «Custom». It shows the own-proxy form and the protocol column and
                // hides the country picker.
                isOwn = mode.SelectedIndex == 1;
                own.Visibility = isOwn ? Visibility.Visible : Visibility.Collapsed;
                pick.Visibility = isOwn ? Visibility.Collapsed : Visibility.Visible;
                protoCol.Visibility = isOwn ? Visibility.Visible : Visibility.Collapsed;
                typeBox.Items.Clear();
                // The type list is refilled for each mode, with display names from ownTypes or the
                // sale list. Its selection is then reset to the first entry, which in turn re-runs
                // the rotation-link check.
                foreach (var t in isOwn ? ownTypes : saleTypes.ToArray()) typeBox.Items.Add(t.Item2);
                if (typeBox.Items.Count > 0) typeBox.SelectedIndex = 0;
            };
            // The rotation link only means something for a mobile proxy of your own.
            typeBox.SelectionChanged += (_, _) =>
            {
                // Index 2 means "mobile" only in own mode. Sale types can have a different order.
                bool mob = isOwn && typeBox.SelectedIndex == 2;
                rot.Visibility = rotLbl.Visibility = mob ? Visibility.Visible : Visibility.Collapsed;
            };
            // Default by stock.
            mode.SelectedIndex = onSale.Count > 0 ? 0 : 1;

            // Cancelling the dialog returns before any request and without redrawing.
            if (!await Dialog(L.T("Add proxy"), form, L.T("Add"), "Cancel")) return;
            try
            {
                Api.Resp rp;
                if (isOwn)
                {
                    // An empty address returns from inside the try, so the table isn't redrawn.
                    if (line.Text.Trim().Length == 0) { Toast(L.T("Enter the proxy first")); return; }
                    Toast(L.T("Adding and checking…"));
                    // typeCol.Children[1] is the type box. A -1 selection is clamped to the first
                    // type. The rotation link is sent only for mobile, and the name is optional.
                    rp = await Cab.ProxyAddOwn(line.Text.Trim(), ownTypes[Math.Max(0, ((ComboBox)typeCol.Children[1]).SelectedIndex)].Item1,
                                               ((ComboBox)typeCol.Children[1]).SelectedIndex == 2 ? rot.Text.Trim() : "",
                                               nm.Text.Trim(), protoBox.SelectedIndex == 1 ? "http" : "socks5");
                    // A failed check doesn't block the add; the toast says how the proxy looked
                    // (country · IP · ISP).
                    if (rp.Ok && rp.Json is JsonElement cj && cj.TryGetProperty("check", out var ck) && ck.ValueKind == JsonValueKind.Object)
                    {
                        // The check counts as good only when "ok" is the JSON literal true. A
                        // missing or false value gives the not-responding warning, shown as an
                        // error even though the proxy was added.
                        bool good = ck.TryGetProperty("ok", out var cok) && cok.ValueKind == JsonValueKind.True;
                        Toast(good ? $"{L.T("Added")} · {Api.J(ck, "country")} {Api.J(ck, "ip")} · {Api.J(ck, "isp")}"
                                   : L.T("Added, but the proxy is not responding - check host, port, login and the allow list"), !good);
                    }
                    else Toast(rp.Ok ? L.T("Added") : L.T("Could not add: {0}", rp.Err), !rp.Ok);
                }
                else
                {
                    // Both selections are required, since they index into onSale and countries on
                    // the next line.
                    if (((ComboBox)typeCol.Children[1]).SelectedIndex < 0 || ccBox.SelectedIndex < 0) { Toast(L.T("Pick the type and the country")); return; }
                    // The type index works for onSale because in this mode the type box was filled
                    // from saleTypes in the same order.
                    rp = await Cab.ProxyAddExit(onSale[((ComboBox)typeCol.Children[1]).SelectedIndex], countries[ccBox.SelectedIndex].Item1);
                    Toast(rp.Ok ? L.T("Exit added - use it on devices from the row menu") : L.T("Could not add: {0}", rp.Err), !rp.Ok);
                }
            }
            catch (Exception ex) { Toast(ex.Message, true); }
            // The table is redrawn after any add attempt that reached a server call, or after a
            // caught exception.
            await RenderNetwork();
        }

        /// <summary>The Tasks page's tabs: one-off Runs and recurring Schedules.</summary>
        void TasksTab_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the tab name. It is saved to settings before the tab is
            // applied.
            S.TasksTab = (string)((FrameworkElement)sender).Tag;
            SaveSettings();
            ApplyTasksTab();
        }

        /// <summary>The right pane follows the active tab: Runs shows «New task» + the chats list,
        /// Schedule shows «New schedule» + its filters and list.</summary>
        void ApplyTasksTab()
        {
            // Any value other than "schedule", including null, is treated as the Runs tab.
            bool sched = S.TasksTab == "schedule";
            TabRuns.IsChecked = !sched; TabSched.IsChecked = sched;
            TasksList.Visibility = sched ? Visibility.Collapsed : Visibility.Visible;
            TasksBar.Visibility = sched ? Visibility.Collapsed : Visibility.Visible;
            SchedList.Visibility = sched ? Visibility.Visible : Visibility.Collapsed;
            TasksNewText.Text = sched ? L.T("New schedule") : L.T("New task");
            TasksNewBtn.Visibility = Visibility.Visible;
            SchedSegBox.Visibility = sched ? Visibility.Visible : Visibility.Collapsed;
            // Only the list that is now visible gets rendered.
            if (sched) RenderSchedules(); else RenderTasks();
        }

        void TasksNew_Click(object sender, RoutedEventArgs e)
        {
            // The shared «New» button acts on whichever tab is active.
            if (S.TasksTab == "schedule") NewSchedule();
            else NewChat_Click(sender, e);
        }

        void PhoneInit()
        {
            // Shots are handed to the UI thread with BeginInvoke before any control is touched.
            // Each device keeps only its latest bytes, which are shown only for the selected
            // phone, while the wall tile is updated for every device.
            Api.Shot += (dev, bytes) => Dispatcher.BeginInvoke(() =>
            {
                lastShots[dev] = bytes;
                if (dev == phoneSel) PhoneShow(bytes);
                UpdateWallTile(dev);
            });
            // A 2.5s tick drives the live sync and auto-shots. This method creates the timer but
            // does not start it.
            phoneTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            int tick = 0;
            phoneTimer.Tick += (_, _) =>
            {
                LiveSync();
                // Shots only run while the Phone page is visible: a watched phone must not cost a
                // screenshot every few seconds on the other pages.
                if (RightPanel.Visibility == Visibility.Visible
                    && PhoneAuto.IsChecked == true && !shotBusy && !liveOn) PhoneShotNow(true);
                // Every 30s: refresh the fleet.
                if (++tick % 12 == 0) _ = RefreshDevices(quiet: true);
            };
            // The auto-shot checkbox is restored from settings.
            PhoneAuto.IsChecked = S.PhoneAuto;
            // The wall timer ticks every 20s and starts right away, unlike the phone timer.
            wallTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            wallTimer.Tick += (_, _) => WallTimerTick();
            wallTimer.Start();
            WallToolsInit();
        }

        void PhoneArea_SizeChanged(object sender, SizeChangedEventArgs e) => PhoneFrameFit();

        /// <summary>Sizes the frame to the device's own screen ratio and as big as the area allows.</summary>
        void PhoneFrameFit()
        {
            var a = PhoneArea.ActualWidth; var h = PhoneArea.ActualHeight;
            // Before layout the area can measure 0, and fitting a frame to it would give a zero or
            // meaningless size.
            if (a < 10 || h < 10) return;
            // Fallback ratio when neither the device's reported screen size nor the current image
            // gives one.
            double ratio = 0.45; // portrait phone until we know better
            // A screen size reported by the device takes priority over the image's pixel size.
            if (Api.Screens.TryGetValue(phoneSel, out var d) && d.W > 0 && d.H > 0)
                ratio = (double)d.W / d.H;
            else if (PhoneImg.Source is BitmapSource bmp && bmp.PixelHeight > 0)
                ratio = (double)bmp.PixelWidth / bmp.PixelHeight;
            // The frame fills the width or the height, whichever runs out first. Example: area
            // 300×800 with ratio 0.45 gives w = min(300, 360) = 300 and hh ≈ 666.7, floored to
            // 300×666.
            double w = Math.Min(a, h * ratio), hh = w / ratio;
            // Whole pixels: at e.g. 307.17px a 1px rounded border lands on half-pixels and goes soft.
            PhoneFrame.Width = Math.Floor(w);
            PhoneFrame.Height = Math.Floor(hh);
        }

        void PhoneFrame_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Clip the screen to the frame's rounded corners.
            double rad = PhoneFrame.CornerRadius.TopLeft;
            // The clip uses the top-left radius for all four corners. It is rebuilt on every
            // resize because the geometry has a fixed size.
            PhoneFrame.Clip = new RectangleGeometry(new Rect(0, 0, PhoneFrame.ActualWidth, PhoneFrame.ActualHeight), rad, rad);
        }

        async Task RefreshDevices(bool quiet)
        {
            // Signed out, there is nothing to load, so the call returns quietly.
            if (!Account.SignedIn) return;
            try { await Api.LoadDevices(); }
            catch (Exception ex) { if (!quiet) Toast(L.T("Phones: {0}", ex.Message)); Paths.Log("devices: " + ex.Message); }
        }

        void DevicesUpdated()
        {
            // Example: 3 phones with 2 running show "2/3" in the nav and "3 phones · 2 running" as
            // the subtitle. With none, both are blank.
            int total = Api.Devices.Count, running = Api.Devices.Count(d => d.Running);
            NavDevicesCount.Text = total > 0 ? $"{running}/{total}" : "";
            DevicesSub.Text = total == 0 ? "" : (total == 1 ? L.T("1 phone") : L.T("{0} phones", total)) + " · " + L.T("{0} running", running);

            // A new phone is picked only when none is selected or the selected one is no longer
            // listed.
            if (phoneSel.Length == 0 || Api.Devices.All(d => d.Name != phoneSel))
            {
                // The last used device is preferred, then the first running one, then any. With no
                // devices nothing is selected and phoneSel is left unchanged.
                var pick = Api.Devices.FirstOrDefault(d => d.Name == S.LastDevice) ?? Api.Devices.FirstOrDefault(d => d.Running) ?? Api.Devices.FirstOrDefault();
                // shot: false avoids requesting a screenshot just because the list changed.
                if (pick != null) PhoneSelect(pick.Name, shot: false);
            }
            PhoneHeader();
            PhoneDotsRender();
            // The wall is rebuilt only while the devices view is showing.
            if (view == "devices") RenderWall();
            UpdateHeader();
            UpdateHero();
        }

        void PhoneSelect(string name, bool shot = true)
        {
            // Reselecting the current phone with a shot is a no-op. shot: false still runs, so the
            // header and image are redrawn.
            if (name == phoneSel && shot) return;
            phoneSel = name;
            // The choice is saved so DevicesUpdated can restore it later.
            S.LastDevice = name;
            SaveSettings();
            PhoneHeader();
            PhoneDotsRender();
            // A cached shot is shown right away. Without one, the empty placeholder appears and
            // the stale marker is hidden.
            if (lastShots.TryGetValue(name, out var png)) PhoneShow(png);
            else { PhoneImg.Source = null; PhoneEmpty.Visibility = Visibility.Visible; PhoneStale.Visibility = Visibility.Collapsed; }
            if (shot) PhoneShotNow(false);
        }

        /// <summary>
        /// Returns null when no listed device has the selected name, for example while phoneSel is
        /// empty.
        /// </summary>
        Device CurDevice() => Api.Devices.FirstOrDefault(d => d.Name == phoneSel);
    }
}
