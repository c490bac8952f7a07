/*
 * Builds the devices page in one of two layouts, a wall of phone-screen tiles or a table with one
 * row per device, plus two async actions reached from device menus. Both layouts clear and refill
 * the shared dictionaries keyed by device name (wallImages, wallCards, wallScreens), so code that
 * later receives a screenshot finds the right Image by name. In either layout, a running device
 * with no cached shot in lastShots starts a WallShot fetch. Clicking a row or a tile's open button
 * goes through OpenDevice. InstallAppOn pushes a library APK to one phone, and DevRegion binds one
 * exit to every selected phone and then refreshes the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace Ixvanor;

public partial class MainWindow
{
    private void RenderTiles(List<Device> shown)
    {
        // Every per-tile dictionary is emptied before rebuilding, so entries for devices that are
        // no longer shown don't keep pointing at detached elements.
        DevicesWall.Children.Clear();
        wallImages.Clear();
        wallScreens.Clear();
        wallCards.Clear();
        // The stage is hidden when the account has no devices or the current filter leaves none.
        // The rail only needs the account to have at least one device.
        DevStage.Visibility = Api.Devices.Count == 0 || shown.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        DevRail.Visibility = Api.Devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tile width is clamped to 140..320 and the default screen height is 2.22 times that,
        // rounded. For example, WallSize 200 gives w=200 and h=444, and WallSize 500 gives w=320
        // and h=710.
        double w = Math.Clamp(S.WallSize, 140, 320);
        double h = Math.Round(w * 2.22);
        wallBusy.Clear();
        foreach (var d in shown)
        {
            // h0 is this tile's own screen height. It starts at the default and is replaced by
            // WallH when a cached screenshot decodes, so tiles follow their shot's shape.
            var h0 = h;
            // Stopped devices keep a faint image (opacity 0.18) under the placeholder.
            var img = new Image { Stretch = Stretch.Uniform, Width = w, HorizontalAlignment = HorizontalAlignment.Center, Opacity = d.Running ? 1 : 0.18 };
            // A cached shot is used only if ImageFromBytes returns a bitmap. Otherwise the tile
            // keeps the default height and no source.
            if (lastShots.TryGetValue(d.Name, out var bytes) && ImageFromBytes(bytes, 400) is { } bmp)
            {
                img.Source = bmp;
                h0 = WallH(w, bmp);
            }
            img.Height = h0;
            // Registering the Image by name lets later screenshot updates swap its Source without
            // rebuilding the tile.
            wallImages[d.Name] = img;

            var inner = new Grid { Background = Brushes.Transparent };
            inner.Children.Add(img);
            // Stopped devices get an icon and a "Starting…" or "Device stopped" label depending on
            // State. A running device without a shot instead gets a "Loading the screen…" text
            // tagged "loading" that ignores hit tests.
            if (!d.Running)
            {
                var ph = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                ph.Children.Add(new TextBlock { Text = "\uE7E8", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 22, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center });
                ph.Children.Add(new TextBlock { Text = d.State == "starting" ? L.T("Starting…") : L.T("Device stopped"), Foreground = Muted, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
                inner.Children.Add(ph);
            }
            else if (img.Source == null)
                inner.Children.Add(new TextBlock { Text = L.T("Loading the screen…"), Foreground = Faint, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Tag = "loading", IsHitTestVisible = false });

            // The corner open-in-chat button exists only on running tiles and stays invisible
            // (opacity 0) until the pointer enters the screen.
            if (d.Running)
            {
                var exp = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(184, 23, 23, 32)),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 8, 8, 0), Cursor = Cursors.Hand, ToolTip = L.T("Open in chat"), Opacity = 0, Tag = "exp",
                    Child = new TextBlock { Text = "\uE8A7", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 12, Foreground = TextBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                // The name is copied into a local for the handlers to capture.
                var nm0 = d.Name;
                // Both the press and the release are marked handled, so the click opens the chat
                // without also bubbling to the parent elements' mouse handlers.
                exp.MouseLeftButtonDown += (_, e) => e.Handled = true;
                exp.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenDevice(nm0); };
                inner.Children.Add(exp);
                // WallHot is called with the device name and 4 on both enter and every move.
                inner.MouseEnter += (_, _) => { exp.Opacity = 1; WallHot(nm0, 4); };
                inner.MouseMove += (_, _) => WallHot(nm0, 4);
                inner.MouseLeave += (_, _) => exp.Opacity = 0;
            }

            // A 3-pixel bar along the screen's bottom starts collapsed. It is kept in wallBusy by
            // name so other code can show it for this device.
            var bar = new Border { Height = 3, VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromRgb(74, 222, 128)), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            inner.Children.Add(bar);
            wallBusy[d.Name] = bar;

            WallScreenInput(img, d);

            // The clip rectangle uses the same w and h0 as the border, so the screenshot's corners
            // are cut to the 10-pixel radius. Changing one size without the other would misalign
            // the clip.
            var screen = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 15, 23)), CornerRadius = new CornerRadius(10), Height = h0, Width = w,
                Child = inner, Clip = new RectangleGeometry(new Rect(0, 0, w, h0), 10, 10), Margin = new Thickness(10, 0, 10, 10)
            };

            // The whole header is clickable and toggles selection (see the MouseLeftButtonUp
            // handler below).
            var hdr = new DockPanel { Margin = new Thickness(12, 10, 12, 10), Height = 20, Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var check = WallCheck(d.Name);
            DockPanel.SetDock(check, Dock.Left);
            hdr.Children.Add(check);
            // The flag is added only for a non-empty country and docks right. The title is added
            // last, so the DockPanel gives it the remaining width between checkbox and flag.
            if (d.Country.Length > 0)
            {
                var flag = FlagRect(d.Country);
                DockPanel.SetDock(flag, Dock.Right);
                flag.Margin = new Thickness(10, 0, 0, 0);
                hdr.Children.Add(flag);
            }
            hdr.Children.Add(new TextBlock { Text = d.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), ToolTip = d.Title });

            // The column is w+20 wide to hold the screen's 10-pixel left and right margins.
            var stack = new StackPanel { Width = w + 20 };
            stack.Children.Add(hdr);
            stack.Children.Add(screen);
            // The card's Tag carries the device name.
            var card = new Border { CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 12, 12), Child = stack, BorderThickness = new Thickness(1), Tag = d.Name };
            WallTilePaint(card, false);
            var nm = d.Name;
            wallCards[nm] = card;
            // Only running devices get a wallScreens entry, while every shown device gets a card.
            if (d.Running) wallScreens[nm] = screen;

            // Each click flips the name's membership in wallSel.
            hdr.MouseLeftButtonUp += (_, _) => WallSelToggle(nm, !wallSel.Contains(nm));
            card.MouseEnter += (_, _) => WallTilePaint(card, true);
            card.MouseLeave += (_, _) => WallTilePaint(card, false);
            card.ContextMenu = DeviceMenu(d);
            DevicesWall.Children.Add(card);

            // The fetch is started without awaiting, so rendering does not wait on the network.
            if (d.Running && !lastShots.ContainsKey(d.Name)) _ = WallShot(d.Name);
        }
        // The add tile is appended only when at least one device is shown, and it uses the default
        // w and h rather than any shot-derived height.
        if (shown.Count > 0) DevicesWall.Children.Add(AddDeviceTile(w, h));
        WallSelPaint();
        // WallLiveSync is queued at Loaded priority, so it runs after the new children have been
        // laid out instead of inside this call.
        Dispatcher.BeginInvoke(WallLiveSync, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The wall's "add" tile, sharing the row with the phones.</summary>
    private Border AddDeviceTile(double tw, double th)
    {
        // The content is 24 pixels narrower than the tile, leaving side room inside the dashed
        // frame.
        var inner = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Width = tw - 24,
        };
        var ring = new Grid { Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        ring.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = new SolidColorBrush(Color.FromRgb(61, 61, 75)), StrokeThickness = 1.2 });
        ring.Children.Add(new TextBlock { Text = "\uE8EA", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 16, Foreground = TextBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        ring.Children.Add(new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = TextBrush,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -2, -2),
            Child = new TextBlock { Text = "\uE710", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 8, Foreground = new SolidColorBrush(Color.FromRgb(23, 23, 32)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        inner.Children.Add(ring);
        inner.Children.Add(new TextBlock { Text = L.T("Add a device"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });
        inner.Children.Add(new TextBlock { Text = L.T("Pick Android and a network - it starts in a minute or two."), FontSize = 11.5, Foreground = Faint, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        var go = new Button { Style = (Style)FindResource("Solid"), Content = L.T("New device"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        go.Click += OpenNewDevice_Click;
        inner.Children.Add(go);
        // The frame is 26 pixels taller than the default screen height. The outer Border reuses
        // the card's 12-pixel right and bottom margin so it lines up in the wall's flow.
        var box = new Grid { Width = tw, Height = th + 26 };
        box.Children.Add(new System.Windows.Shapes.Rectangle { RadiusX = 12, RadiusY = 12, Stroke = new SolidColorBrush(Color.FromRgb(54, 54, 68)), StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 } });
        box.Children.Add(inner);
        return new Border { Padding = new Thickness(8), Margin = new Thickness(0, 0, 12, 12), Child = box };
    }

    private void RenderDeviceList(List<Device> shown)
    {
        // List mode tears down the wall's state. wallImages is then refilled with the thumbnails,
        // so screenshot updates land in the list instead.
        DevicesList.Children.Clear();
        wallImages.Clear();
        DevStage.Visibility = Visibility.Collapsed;
        DevRail.Visibility = Visibility.Collapsed;
        wallScreens.Clear();
        wallCards.Clear(); // the wall ticks find no cards in list mode
        // WallLiveSync runs right after wallScreens and wallCards are emptied, so it sees no wall
        // tiles in this mode.
        WallLiveSync();
        // With nothing shown, only the cleared list and hidden wall panels remain, with no table
        // header.
        if (shown.Count == 0) return;

        // There are eight columns, seven proportional and a fixed 64-pixel one for the menu
        // button. The order must match titles and the Put indexes below.
        GridLength[] cols =
        [
            new(2.1, GridUnitType.Star),                                        // device + preview
            new(1.1, GridUnitType.Star), new(1.3, GridUnitType.Star), // status, location
            new(1.1, GridUnitType.Star), new(1.2, GridUnitType.Star),           // network, ip
            new(0.9, GridUnitType.Star), new(0.8, GridUnitType.Star),           // android, uptime
            new(64),                                                             // menu
        ];

        var body = new StackPanel();
        DevicesList.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = NetPanelBg, BorderBrush = (Brush)FindResource("PaneStroke"), BorderThickness = new Thickness(1), ClipToBounds = true, Child = body });
        var head = RowGrid(cols);
        string[] titles = [L.T("Device"), L.T("Status"), L.T("Location"), L.T("Network"), L.T("IP address"), "Android", L.T("Uptime"), L.T("Actions")];
        // Only the last header, Actions, gets true as ColTh's second argument.
        for (int i = 0; i < titles.Length; i++) Put(head, i, ColTh(titles[i], i == titles.Length - 1));
        body.Children.Add(TableHead(head));

        for (int n = 0; n < shown.Count; n++)
        {
            var d = shown[n];
            var row = RowGrid(cols);

            var dev = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // The thumbnail is a 24×40 frame whose image fills it (UniformToFill) and is clipped
            // to it. Stopped devices show it at 0.4 opacity.
            var thumb = new Border { Width = 24, Height = 40, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(16, 16, 24)), Margin = new Thickness(0, 0, 12, 0), ClipToBounds = true };
            var pic = new Image { Stretch = Stretch.UniformToFill, Opacity = d.Running ? 1 : 0.4 };
            // The bitmap is decoded with 120 instead of the wall's 400. If decoding yields
            // nothing, the frame stays empty.
            if (lastShots.TryGetValue(d.Name, out var tb) && ImageFromBytes(tb, 120) is { } tbmp) pic.Source = tbmp;
            thumb.Child = pic;
            wallImages[d.Name] = pic;
            dev.Children.Add(thumb);
            dev.Children.Add(new TextBlock { Text = d.Title, FontWeight = FontWeights.Medium, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = d.Name });
            Put(row, 0, dev);
            Put(row, 1, StatusPill(d.StateWord, StateBrush(d)));

            // With a country code, the cell shows the flag and the localized country name. Without
            // one, it shows a faint dash.
            if (d.Country.Length > 0)
            {
                var loc = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                loc.Children.Add(Flag(d.Country, 16));
                loc.Children.Add(new TextBlock { Text = DevCountry(d.Country), FontSize = 13, Foreground = TextBrush, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                Put(row, 2, loc);
            }
            else
                Put(row, 2, Cell("—", Faint, 13.5));

            // Known network types map to labels. The "direct", "off", "host" and empty types read
            // "No internet" on a running device and a dash otherwise. Any other value is shown as
            // it comes.
            var type = d.NetType switch
            {
                "residential" => L.T("Residential"),
                "mobile" => L.T("Mobile"),
                "byo" or "own" => L.T("Custom"),
                "isp" => "ISP",
                "datacenter" => "Datacenter",
                "direct" or "off" or "host" or "" => d.Running ? L.T("No internet") : "—",
                _ => d.NetType,
            };
            // A dash result is drawn in the faint brush, anything else in normal text.
            Put(row, 3, Cell(type, type == "—" ? Faint : TextBrush, 13.5));
            Put(row, 4, Mono(d.Ip.Length > 0 ? d.Ip : "—", d.Ip.Length > 0 ? TextBrush : Faint));
            Put(row, 5, Cell(d.Android.Length > 0 ? d.Android : "—", Muted, 13.5));
            // Uptime is shown only when the device runs and reports more than zero seconds.
            Put(row, 6, Cell(d.Running && d.Uptime > 0 ? UptimeText(d.Uptime) : "—", Muted, 13.5));
            // MoreBtn receives a function that builds the device menu, while the row's context
            // menu below is built right away.
            Put(row, 7, MoreBtn(() => DeviceMenu(d)));

            // Every row but the last gets a one-pixel hairline at the bottom, so the table's
            // rounded border isn't doubled at its end.
            var rowBorder = new Border
            {
                Child = row, Cursor = Cursors.Hand, Padding = RowPad, Background = Brushes.Transparent,
                BorderBrush = (Brush)FindResource("Hair"),
                BorderThickness = new Thickness(0, 0, 0, n == shown.Count - 1 ? 0 : 1),
            };
            rowBorder.MouseEnter += (_, _) => rowBorder.Background = NetRowHover;
            rowBorder.MouseLeave += (_, _) => rowBorder.Background = Brushes.Transparent;
            var nm = d.Name;
            // A release that a child has already marked handled does not also open the device.
            rowBorder.MouseLeftButtonUp += (_, e) => { if (!e.Handled) OpenDevice(nm); };
            rowBorder.ContextMenu = DeviceMenu(d);
            body.Children.Add(rowBorder);

            // A running device with no cached shot gets a fetch here too, filling the thumbnail
            // through wallImages.
            if (d.Running && !lastShots.ContainsKey(d.Name)) _ = WallShot(d.Name);
        }
    }

    private static string DevCountry(string cc)
    {
        // The UI culture is switched to L.Culture for the lookup and restored in finally, even
        // when RegionInfo throws.
        var was = System.Globalization.CultureInfo.CurrentUICulture; // the country's NAME, in our own language every time
        try
        {
            System.Globalization.CultureInfo.CurrentUICulture = L.Culture;
            // RegionInfo throws for a code it doesn't know, and the catch then shows the
            // uppercased code, e.g. "xx" becomes "XX".
            return new System.Globalization.RegionInfo(cc.ToUpperInvariant()).DisplayName;
        }
        catch { return cc.ToUpperInvariant(); }
        finally { System.Globalization.CultureInfo.CurrentUICulture = was; }
    }

    /// <summary>A value in the code font, such as an IP address.</summary>
    private TextBlock Mono(string text, Brush fg) => new()
    {
        Text = text, FontFamily = (FontFamily)FindResource("Mono"), FontSize = 13, Foreground = fg,
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private static string UptimeText(int secs)
    {
        // Under an hour gives minutes, at least 1, so 30 s reads "1 min". Under a day gives hours
        // and minutes, so 5400 s reads "1h 30m". Otherwise it gives days and hours, so 90000 s
        // reads "1d 1h".
        if (secs < 86400) return secs < 3600 ? L.T("{0} min", Math.Max(1, secs / 60)) : L.T("{0}h {1}m", secs / 3600, secs % 3600 / 60);
        return L.T("{0}d {1}h", secs / 86400, secs % 86400 / 3600);
    }

    /// <summary>Straight into that phone's chat.</summary>
    private void OpenDevice(string name)
    {
        // The phone is selected, the right pane opened and the chat view shown in that order,
        // before the chat's device is checked.
        PhoneSelect(name, true);
        OpenRight();
        ShowView("chat");
        // A chat that's still empty takes this phone as its device.
        if (cur.Messages.Count == 0) { cur.Device = name; UpdateHeader(); }
    }

    /// <summary>Install an APK from your Ixvanor library on a running phone, pushed with the phone's own token.</summary>
    private async System.Threading.Tasks.Task InstallAppOn(Device d)
    {
        // A failed request shows its message and stops. A null result means the account isn't an
        // Ixvanor one.
        AppsView? v;
        try { v = await Cab.AppsList(); }
        catch (Exception e) { Toast(L.T("Apps: {0}", e.Message), true); return; }
        if (v == null) { Toast(L.T("Apps live in your Ixvanor account - sign in with it"), true); return; }
        // With an empty library, the user is sent to the Apps view to upload first.
        if (v.Mine.Count == 0) { Toast(L.T("No apps yet - upload an APK in Apps"), false); ShowView("apps"); return; }
        // Targets are matched by box name to the device name. A device with no match gets the
        // default tuple, whose null token stops the install.
        var t = v.Targets.FirstOrDefault(x => x.box == d.Name);
        if (t.token == null) { Toast(L.T("Start the phone first - apps install on running phones"), true); return; }

        var panel = new StackPanel { Width = 420 };
        var radios = new List<(RadioButton b, int id, string name)>();
        foreach (var (id, name, size) in v.Mine)
        {
            // The first app's radio starts checked, so a selection normally exists when the dialog
            // is confirmed.
            var b = new RadioButton { GroupName = "app", Margin = new Thickness(0, 4, 0, 4), Foreground = TextBrush, IsChecked = radios.Count == 0,
                Content = new TextBlock { Text = name + (size.Length > 0 ? "  ·  " + size : ""), TextTrimming = TextTrimming.CharacterEllipsis } };
            radios.Add((b, id, name));
            panel.Children.Add(b);
        }
        var title = L.T("Install on {0}", d.Title);
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        if (!await Dialog(title, scroll, L.T("Install"), "Cancel")) return;
        var pick = radios.FirstOrDefault(x => x.b.IsChecked == true);
        // Nothing is pushed without a checked radio or with an id of 0 or below.
        if (pick.b == null || pick.id <= 0) return;
        Toast(L.T("Installing…"), false);
        // The push uses the chosen library id and the phone's own target token, and the toast
        // reports success or the returned error.
        var r = await Cab.LibPush(pick.id, t.token);
        Toast(r.Ok ? L.T("{0} is installed on {1}", pick.name, d.Title) : L.T("Could not install: {0}", r.Err), !r.Ok);
    }

    /// <summary>The Actions menu's "Change exit": one of the account's exits, bound to every selected phone.</summary>
    private async System.Threading.Tasks.Task DevRegion(List<Device> sel)
    {
        // A failed request stops with a toast. A null view is treated as having no exits.
        NetView? net;
        try { net = await Cab.Network(); }
        catch (Exception e) { Toast(L.T("Network: {0}", e.Message), true); return; }
        // Only rows that pass Can("use") are offered.
        var exits = net?.Rows.Where(r => r.Can("use")).ToList() ?? new();
        if (exits.Count == 0) { Toast(L.T("No exits yet - add one on the Network page"), false); ShowView("network"); return; }
        var panel = new StackPanel { Width = 420 };
        var radios = new List<(RadioButton b, NetRow r)>();
        foreach (var r in exits)
        {
            var b = new RadioButton { GroupName = "exit", Margin = new Thickness(0, 4, 0, 4), Foreground = TextBrush, IsChecked = radios.Count == 0,
                Content = new TextBlock { Text = r.Name + (r.CountryName.Length > 0 ? "  ·  " + r.CountryName : ""), TextTrimming = TextTrimming.CharacterEllipsis } };
            radios.Add((b, r));
            panel.Children.Add(b);
        }
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The dialog title uses the singular or plural text depending on how many phones are in
        // sel.
        if (!await Dialog(WallPlural(sel, L.T("Change the phone's exit"), L.T("Change the exit of {n} phones")), scroll, L.T("Apply"), "Cancel")) return;
        var pick = radios.FirstOrDefault(x => x.b.IsChecked == true);
        // Without a checked radio, nothing is bound.
        if (pick.b == null) return;
        // One call binds the chosen exit's Id to every selected device by name.
        var rs = await Cab.ProxyBind(pick.r.Id, sel.Select(d => d.Name));
        Toast(rs.Ok ? L.T("Switching - time zone, locale and SIM follow the exit; a minute or two") : L.T("Could not apply: {0}", rs.Err), !rs.Ok);
        // The devices are refreshed whether the bind succeeded or failed.
        await RefreshDevices(true);
    }
}
