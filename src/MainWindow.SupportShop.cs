/*
 * Runs the support screen and builds the shop's cards for the main window. A 10 s timer polls
 * while signed in: it reloads the open conversation, or now and then calls RenderSupport, which
 * fetches the conversation list, keeps it in supData and updates the nav badge, and draws only
 * while the support view shows. The open/closed tabs redraw from that cached list without a new
 * fetch, and SlideIn puts a sliding pill behind the checked tab. ShopPack and ShopPlanCard build
 * the cards, with tier pictures loaded once through ShopArt. All of it runs on the UI thread,
 * sharing the sup* fields.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;

namespace Ixvanor;

public partial class MainWindow
{
    // ── support
    int supSel;                       // the open conversation's id, 0 while the new-message form shows
    int supLastId;                    // the newest message of it on screen
    JsonElement? supData;             // the conversation list as last fetched
    bool supClosedTab;                // the list shows the closed conversations
    bool supTopicsFromSite;           // the topic box holds the site's topics
    System.Windows.Threading.DispatcherTimer? supTimer; // the 10 s poll
    /// <summary>
    /// SupTab_Click sets this around its own IsChecked changes and returns at once while it is
    /// true.
    /// </summary>
    bool supTabBusy;                  // the tabs are being set by code
    bool supBusy;                     // a list fetch is on its way
    bool supReady;                    // a list has been fetched
    bool supTabsReady;                // the tabs' sliding marker is in place

    // The four kinds of message: each one's colour, and its icon as stroked path data on a 24 box.
    static readonly Dictionary<string, Brush> SupKindColor = new()
    {
        ["bug"] = Palette.Red, ["help"] = Palette.Muted, ["idea"] = Palette.Amber, ["praise"] = Palette.Green,
    };
    /// <summary>
    /// Each string is WPF path markup, parsed by SupKindsFill, which reads the entry for every
    /// kind, so these keys must match SupKindColor and SupKindList.
    /// </summary>
    static readonly Dictionary<string, string> SupKindArt = new()
    {
        ["bug"] = "M8,9 A4,4 0 0 1 16,9 V14 A4,4 0 0 1 8,14 Z M12,9 V18 M4,12 H8 M16,12 H20 M5,7 L8,9 M19,7 L16,9 M5,18 L8,16 M19,18 L16,16",
        ["help"] = "M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 Z M9.5,9.5 A2.5,2.5 0 1 1 13,11.8 C12.3,12.1 12,12.7 12,13.5 V14 M12,17 V17.01",
        ["idea"] = "M9,18 H15 M10,21 H14 M12,3 A6,6 0 0 0 8.5,13.9 C9,14.3 9,14.9 9,15.5 V16 H15 V15.5 C15,14.9 15,14.3 15.5,13.9 A6,6 0 0 0 12,3 Z",
        ["praise"] = "M12,20 C12,20 5,15.6 5,10 A4,4 0 0 1 12,7.4 A4,4 0 0 1 19,10 C19,15.6 12,20 12,20 Z",
    };

    // ── shop
    static readonly Dictionary<string, BitmapImage> shopArt = new(); // the tier pictures that loaded
    // The pictures are drawn at this share of their size (206 × 170).
    const double ShopArtScale = 0.85;
    // The buy buttons of the best packs: teal for data, gold for minutes, each with its ink.
    static readonly Brush ShopTeal = Palette.Make(0x3C, 0xC8, 0xB4);
    /// <summary>
    /// Used only on the highlighted pack buttons.
    /// </summary>
    static readonly Brush ShopTealInk = Palette.Make(0x0B, 0x2A, 0x26);
    static readonly Brush ShopGold = Palette.Amber;
    static readonly Brush ShopGoldInk = Palette.Make(0x2A, 0x1F, 0x05);
    // The sliding marker behind the checked tab.
    static readonly Brush SlideBg = Palette.Make(0x2E, 0x2E, 0x3A);

    // One picture per tier: signal-1..6 and coins-1..6. No picture for other codes or a missing file.
    static BitmapImage? ShopArt(string code, int lv)
    {
        // Any code other than "gb" or "min" gives a key starting with '-', and the level is
        // clamped, so ("gb", 9) gives "signal-6" and ("min", 0) gives "coins-1".
        string key = (code == "gb" ? "signal" : code == "min" ? "coins" : "") + "-" + Math.Clamp(lv, 1, 6);
        if (key.StartsWith('-')) return null;
        if (shopArt.TryGetValue(key, out var hit)) return hit;
        // A missing pack resource throws while loading, so the catch turns it into "no picture".
        try
        {
            hit = new BitmapImage();
            hit.BeginInit();
            hit.UriSource = new Uri("pack://application:,,,/Assets/shop/" + key + ".png");
            // OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap read-only
            // so one cached instance can sit on every card.
            hit.CacheOption = BitmapCacheOption.OnLoad;
            hit.EndInit();
            hit.Freeze();
        }
        catch { hit = null; }
        if (hit != null) shopArt[key] = hit; // a missing file is re-tried next time, not cached as null
        return hit;
    }

    /// <summary>
    /// Builds one pack card: an optional picture at the back, with the price row, name and a
    /// bottom-docked buy button laid over it.
    /// </summary>
    Border ShopPack(ShopItem it, string code, int lv, bool last)
    {
        var art = new Grid { ClipToBounds = true };
        // the picture hugs the right edge and may be cut off - price and button stay fully inside
        if (ShopArt(code, lv) is { } bmp)
        {
            // 175.1 × 144.5 is 206 × 170 at ShopArtScale, and the margins 3.4 and -22.1 are 4 and
            // 26 at the same scale; the negative right margin pushes the picture past the edge,
            // where the Grid's ClipToBounds cuts it.
            var pic = new Image { Source = bmp, Width = 175.1, Height = 144.5, Stretch = Stretch.Uniform,
                IsHitTestVisible = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3.4, -22.1, 0) };
            RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
            art.Children.Add(pic);
        }
        var body = new DockPanel { Margin = new Thickness(18, 17, 18, 17) };
        // A pack with no Btn gets no button and no bottom gap.
        if (it.Btn != null)
        {
            // The last pack and any Best pack get coloured buttons: teal when the code is "gb",
            // gold for every other code.
            var btn = last || it.Best ? ShopButton(it.Btn, it.Id, true, it.Short, 36, code == "gb" ? ShopTeal : ShopGold,
                code == "gb" ? ShopTealInk : ShopGoldInk) : ShopButton(it.Btn, it.Id, true, it.Short, 36);
            btn.Margin = new Thickness(0, 14, 0, 0);
            // The docked button is added before the content so it claims the bottom, and the last
            // child added fills what is left.
            DockPanel.SetDock(btn, Dock.Bottom);
            body.Children.Add(btn);
        }
        var inner = new StackPanel();
        var row = new DockPanel();
        if (it.Off.Length > 0)
        {
            // The chip is docked right before the price is added, so the price takes the rest of
            // the row and is trimmed with an ellipsis rather than pushing the chip out.
            var chip = ShopChip(it.Off);
            DockPanel.SetDock(chip, Dock.Right);
            row.Children.Add(chip);
        }
        var price = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        price.Inlines.Add(new Run(it.UnitPrice) { FontSize = 13.5, FontWeight = FontWeights.Medium, Foreground = Muted });
        if (it.Unit.Length > 0) price.Inlines.Add(new Run("  " + it.Unit) { FontSize = 13.5, Foreground = Faint });
        row.Children.Add(price);
        inner.Children.Add(row);
        inner.Children.Add(new TextBlock { Text = it.Name, FontSize = 25, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display"),
            Margin = new Thickness(0, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(inner);
        // Added after the picture, so the text and button draw above it.
        art.Children.Add(body);
        return new Border { CornerRadius = new CornerRadius(14), Margin = new Thickness(6), MinHeight = 172,
            Background = (Brush)FindResource("CardBg"), BorderBrush = (Brush)FindResource("PaneStroke"), BorderThickness = new Thickness(1), Child = art };
    }

    /// <summary>
    /// Builds a subscription card: heading, large price, one icon/label/value line per included
    /// item, and a bottom-docked button.
    /// </summary>
    Border ShopPlanCard(ShopPlan p)
    {
        var inner = new StackPanel();
        inner.Children.Add(ShopBigHead(p.Title, p.Chip));
        var price = ShopPrice(p.Price, p.Unit, 42);
        price.Margin = new Thickness(0, 14, 0, 4);
        inner.Children.Add(price);
        foreach (var (kind, label, value) in p.Inc)
        {
            var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // The kind "globe" picks one glyph, and every other kind shares the other.
            line.Children.Add(new TextBlock { Text = kind == "globe" ? "\uE774" : "\uE823", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 15,
                Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 0) });
            line.Children.Add(new TextBlock { Text = label, FontSize = 13.5, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            line.Children.Add(new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(line);
        }
        var body = new DockPanel();
        if (p.Btn != null)
        {
            // Plan buttons carry "sub_" before the plan id and are enabled unless the server
            // marked the button disabled.
            var btn = ShopButton(p.Btn, "sub_" + p.Id, !p.Btn.Disabled, p.Short, 40);
            btn.Margin = new Thickness(0, 22, 0, 0);
            DockPanel.SetDock(btn, Dock.Bottom);
            body.Children.Add(btn);
        }
        body.Children.Add(inner);
        var card = ShopBigFrame(body, p.On);
        // Clears whatever minimum height ShopBigFrame set, so the card is as tall as its content.
        card.MinHeight = 0;
        return card;
    }

    // === sliding marker
    //
    // A pill that glides behind whichever ToggleButton is checked.
    Grid Slide(Panel tabs)
    {
        // the panel leaves its Border first, so it can join the new grid
        if (tabs.Parent is Border b && b.Child == tabs) b.Child = null;
        // The marker goes in first, so it draws behind the tabs; SlideTo finds it as child 0.
        var g = new Grid();
        var marker = new Border
        {
            CornerRadius = new CornerRadius(6), Background = SlideBg,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, IsHitTestVisible = false,
            Width = 0, RenderTransform = new TranslateTransform(), Opacity = 0,
        };
        g.Children.Add(marker);
        g.Children.Add(tabs);
        foreach (var t in tabs.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
        {
            // Checking a tab glides the marker, while a size change of the checked tab snaps it so
            // it keeps up with relayout.
            t.Checked += (_, _) => SlideTo(g, t, true);
            t.SizeChanged += (_, _) => { if (t.IsChecked == true) SlideTo(g, t, false); };
        }
        // Once loaded, the marker snaps under whichever tab was already checked before any Checked
        // event fired.
        g.Loaded += (_, _) =>
        {
            if (tabs.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>()
                .FirstOrDefault(x => x.IsChecked == true) is { } t) SlideTo(g, t, false);
        };
        return g;
    }

    // Puts the sliding marker behind the tab set that holds anyTab, in place inside its Border.
    void SlideIn(System.Windows.Controls.Primitives.ToggleButton anyTab)
    {
        // Only a tab set that is a Panel sitting directly in a Border is handled, and anything
        // else is left untouched.
        if (anyTab.Parent is not Panel tabs || tabs.Parent is not Border b) return;
        // A WPF element can have one parent, so the Border gives the panel up before the new grid
        // takes it.
        b.Child = null; // this Border owns it until now - hand it over cleanly
        b.Child = Slide(tabs);
    }

    /// <summary>
    /// Moves the marker under tab t, either at once or with a 220 ms glide.
    /// </summary>
    static void SlideTo(Grid g, FrameworkElement t, bool anim)
    {
        if (g.Children.Count == 0 || g.Children[0] is not Border marker || marker.RenderTransform is not TranslateTransform tr) return;
        // A tab with no width has not been laid out yet, so there is nothing to line up with.
        if (t.ActualWidth <= 0) return;
        double x;
        // TranslatePoint throws when t and g share no visual tree, for example while the tab is
        // detached.
        try { x = t.TranslatePoint(new Point(0, 0), g).X; }
        catch { return; }
        // The marker is at most 24 px tall: a 30 px tab gives 24, a 20 px tab gives 20, and an
        // unmeasured tab gives 24.
        marker.Height = t.ActualHeight > 0 ? Math.Min(t.ActualHeight, 24) : 24;
        marker.VerticalAlignment = VerticalAlignment.Center;
        if (!anim || marker.Opacity == 0)
        {
            // Running animations would override the local values set below, so they are cleared
            // first.
            tr.BeginAnimation(TranslateTransform.XProperty, null);
            marker.BeginAnimation(WidthProperty, null);
            tr.X = x;
            marker.Width = t.ActualWidth;
            marker.Opacity = 1;
            return;
        }
        // 220 ms glide, cubic ease-out
        var dur = new Duration(TimeSpan.FromMilliseconds(220));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each animation sets only a target, so it starts from the marker's current, possibly
        // mid-glide, position and width, and a quick second click continues smoothly.
        tr.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(x, dur) { EasingFunction = ease });
        marker.BeginAnimation(WidthProperty, new DoubleAnimation(t.ActualWidth, dur) { EasingFunction = ease });
    }

    private void MenuSupport_Click(object sender, RoutedEventArgs e) => ShowView("support");

    private void MenuShop_Click(object sender, RoutedEventArgs e) => ShowShop();

    void SupportInit()
    {
        // The timer starts here and runs for the window's lifetime, but each tick returns early
        // while signed out.
        supTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        int tick = 0;
        supTimer.Tick += (_, _) =>
        {
            if (!Account.SignedIn) return; // nothing to fetch while logged out
            // The counter only counts signed-in ticks. With a conversation open on the support
            // screen, it reloads that conversation every tick; otherwise tick 3 or 6 on the
            // support screen, and tick 9 on any screen, refresh the list.
            tick++;
            if (view == "support" && supSel > 0) SupLoadThread(false);
            else if (tick % 9 == 0 || (view == "support" && tick % 3 == 0)) _ = RenderSupport(true); // every 90 s, every 30 s on the support screen
        };
        supTimer.Start();
        // Supplies two status lines, built fresh each time the diagnostics ask.
        Diag.Window = () => new[]
        {
            "Video: " + (liveOn ? "live" : liveOff ? "snapshots - live video is off on this PC (" + liveWhy + ")" : "snapshots" + (liveWhy.Length > 0 ? " - " + liveWhy : "")),
            $"Screen: {view} · phones {Api.Devices.Count} (running {Api.Devices.Count(d => d.Running)}) · window {(int)ActualWidth}x{(int)ActualHeight}",
        };
    }

    // a quiet poll that fails leaves the screen as it was
    async Task RenderSupport(bool quiet = false)
    {
        // A call that arrives while a fetch is in flight is dropped, not queued.
        if (supBusy) return;
        supBusy = true;
        try
        {
            var data = await Account.GetJson("/api/app/support.php");
            // A null reply or one whose "ok" is not true counts as offline; only a loud call on
            // the visible screen shows that.
            if (data is not { } dd || !(dd.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)) { if (!quiet && view == "support") SupOffline(); return; }
            supData = data;
            supReady = true;
            // A missing or non-numeric "unread" counts as zero, and a count of 12 shows as "9+".
            int unread = dd.TryGetProperty("unread", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : 0;
            NavSupportBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            NavSupportCount.Text = unread > 9 ? "9+" : unread.ToString();
            // The badge above is updated on every screen, but the list is drawn only while the
            // support view is open.
            if (view != "support") return; // kept warm for the next visit, not drawn now
            SupFillList(dd);
            // Once topics have come from the site, later refreshes leave the topic box alone.
            if (!supTopicsFromSite) SupFillTopics(dd);
            // The tab marker is installed once, on the first drawn refresh.
            if (!supTabsReady) { supTabsReady = true; SlideIn(SupTabOpen); }
            if (supSel == 0) SupShowForm(); // nothing open any more -> back to the blank form
        }
        catch (Exception ex) { Paths.Log("support: " + ex.Message); if (!quiet && view == "support") SupOffline(); }
        finally { supBusy = false; }
    }

    /// <summary>
    /// Empties the list and shows its empty note, and shows the blank form only when no
    /// conversation is open.
    /// </summary>
    void SupOffline()
    {
        SupList.Children.Clear();
        SupListEmpty.Visibility = Visibility.Visible;
        if (supSel == 0) SupShowForm();
    }

    /// <summary>
    /// Per kind: key, glyph, tile label, tile caption, form heading, subject hint, body hint and
    /// send-button text. A new array is built on each read.
    /// </summary>
    static (string kind, string icon, string label, string cap, string head, string subja, string hint, string go)[] SupKindList => new[]
    {
        ("bug", "\uEBE8", L.T("Bug"), L.T("Something is broken"), L.T("Report a problem"), L.T("What went wrong?"), L.T("What did you do, what happened, what did you expect?"), L.T("Report bug")),
        ("help", "\uE897", L.T("Help"), L.T("I have a question"), L.T("Ask for help"), L.T("What do you need help with?"), L.T("Tell us what you are trying to do."), L.T("Ask for help")),
        ("idea", "\uEA80", L.T("Idea"), L.T("Suggest something"), L.T("Share an idea"), L.T("What should we build?"), L.T("What would it help you do?"), L.T("Share idea")),
        ("praise", "\uEB51", L.T("Praise"), L.T("Something we got right"), L.T("Send praise"), L.T("What did we get right?"), L.T("Tell us what works well for you."), L.T("Send praise")),
    };
    static (string val, string label)[] SupTopicList => new[] { ("device", L.T("Device")), ("billing", L.T("Billing & payments")), ("network", L.T("Network & internet")), ("apps", L.T("Apps")), ("account", L.T("Account & team")), ("other", L.T("Something else")) };

    void SupKindsFill()
    {
        SupKinds.Children.Clear();
        foreach (var (key, iconGlyph, label, cap, head, subja, hint, go) in SupKindList)
        {
            // Every tile is rebuilt on each call, so only the current supKind is drawn selected.
            bool on = key == supKind;
            var ink = SupKindColor[key];
            // 1.5 unit stroke, round joins/caps, shown at 20 px
            var icon = new Path
            {
                Data = System.Windows.Media.Geometry.Parse(SupKindArt[key]),
                Stroke = new SolidColorBrush(on ? Color.FromRgb(0xEC, 0xEC, 0xF1) : Color.FromRgb(0xB4, 0xB4, 0xC0)),
                StrokeThickness = 1.5,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Width = 24, Height = 24,
            };
            // The 24-unit icon canvas sits in a 20 px Viewbox, which scales the drawing down to 20
            // px.
            var bm = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            bm.Children.Add(new Viewbox
            {
                Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
                Child = new Canvas { Width = 24, Height = 24, Children = { icon } },
            });
            bm.Children.Add(new TextBlock { Text = label, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center });
            var row = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(bm);
            row.Children.Add(new TextBlock { Text = cap, FontSize = 12.5, Foreground = Faint, Margin = new Thickness(0, 7, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            string snap = key;
            var tile = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 12, 12, 12),
                Margin = new Thickness(6, 0, 6, 0), Height = 76, Cursor = System.Windows.Input.Cursors.Hand,
                Child = row,
                Background = new SolidColorBrush(on ? Color.FromRgb(0x22, 0x22, 0x2D) : Color.FromRgb(0x1C, 0x1C, 0x26)),
                BorderThickness = new Thickness(on ? 1.5 : 1),
                BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0xEC, 0xEC, 0xF1) : Color.FromRgb(0x2A, 0x2A, 0x36)),
            };
            // A click selects the kind, rebuilds all tiles and the form texts, and moves focus to
            // the message body.
            tile.MouseLeftButtonUp += (_, _) => { supKind = snap; SupKindsFill(); SupBody.Focus(); };
            SupKinds.Children.Add(tile);
        }
        // First throws unless supKind is one of the four keys.
        var k = SupKindList.First(x => x.kind == supKind);
        SupHead.Text = k.head;
        SupGoText.Text = k.go;
        SupSubjHint.Text = k.subja;
        SupBodyHint.Text = k.hint;
    }

    /// <summary>
    /// Each placeholder shows only while its box is empty, and the counter reads, for example, "120
    /// / 6000" for 120 characters.
    /// </summary>
    void SupHint_Changed(object sender, TextChangedEventArgs e)
    {
        SupSubjHint.Visibility = SupSubj.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SupBodyHint.Visibility = SupBody.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SupInputHint.Visibility = SupInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SupLen.Text = SupBody.Text.Length + " / 6000";
    }

    void SupTopic_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only a ComboBoxItem with a string Tag changes the topic, and any other selection keeps
        // the last one.
        if (SupTopicBox.SelectedItem is ComboBoxItem it && it.Tag is string v) supTopic = v;
    }

    void SupTab_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || supTabBusy) return;
        supTabBusy = true;
        // A Tag of "closed" picks the closed list, and any other tag picks the open one.
        supClosedTab = (string)((FrameworkElement)sender).Tag == "closed";
        SupTabOpen.IsChecked = !supClosedTab;
        SupTabClosed.IsChecked = supClosedTab;
        supTabBusy = false;
        // Redraws from the last fetched list and does nothing before the first successful fetch.
        if (supData is { } d) SupFillList(d);
    }

    void SupTopicsLocal()
    {
        // A topic box that is already filled, from the site or an earlier call, is kept as it is.
        if (SupTopicBox.Items.Count > 0) return;
        foreach (var (val, label) in SupTopicList)
        {
            // The entry matching the current supTopic starts selected.
            var item = new ComboBoxItem { Content = label, Tag = val, IsSelected = val == supTopic };
            SupTopicBox.Items.Add(item);
        }
    }
}
