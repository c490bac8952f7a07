using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ixvanor;

// The wall of phones: its timer and rail, the apps popup and the live players over the tiles.
public partial class MainWindow
{
    DispatcherTimer? wallTimer;   // screenshots at the chosen rate, the device list every 20 s; made in PhoneInit
    int wallTick;                 // ticks since the device list was last refreshed
    TextBlock? railCount;         // the rail's count of ticked phones
    bool wallLiveOff;             // live video on the wall was blocked on this PC
    DateTime wallHotUntil;        // the hot tile (wallHot) refreshes fast until then
    DispatcherTimer? wallHotTimer;
    bool wallHotBusy;             // the hot tile's screenshot is on its way

    static readonly Brush AppTile = Palette.Make(0x2A, 0x2A, 0x36);

    // ── the apps popup (AppsPop): the state its methods share
    WallAppsPage? wallApps;       // the open page
    WallAppsView? v;              // the page as last loaded
    List<string> to = new();      // the phones the page is for
    bool inDialog;                // a file dialog is open over the popup
    readonly ConcurrentDictionary<string, string[]> LibHolders = new(); // the phones holding a wall app, by package

    // The running phones, which the install picker offers.
    IEnumerable<Device> running => Api.Devices.Where(d => d.Running);

    /// <summary>The apps page's own state, and the window's methods it calls (handed on by OpenWallApps).</summary>
    sealed partial class WallAppsPage
    {
        public MainWindow win = null!;
        public int upBusy;
        public readonly List<(int id, string title)> upDone = new();
        public Action<string, string, bool> dropNote = null!;
        public Func<bool, Task> refresh = null!;
        public Action<List<int>, string> makePick = null!;
        public Action closePick = null!;
        public Func<int, List<string>, Task> installApp = null!;

        WallAppsView? v => win.v;
        public List<string> to => win.to;
        public HashSet<string> sel => win.wallSel;
    }

    // The rail's apps: the ticked running phones' apps (every running phone's when none is ticked),
    // uploads and installs.
    async Task OpenWallApps()
    {
        to = WallTargets();
        if (to.Count == 0) to = running.Select(d => d.Name).ToList();
        v = null;
        wallApps = new WallAppsPage { win = this, dropNote = DropNote, refresh = RefreshWallApps, makePick = MakePick, closePick = ClosePick, installApp = InstallApp };
        q.Text = "";
        ClosePick();
        mine.Children.Clear();
        also.Children.Clear();
        alsoH.Visibility = alsoSv.Visibility = Visibility.Collapsed;
        mine.Children.Add(Loading(L.T("Loading…")));
        DropNote(L.T("Drop an .apk here or click to upload"), L.T("Up to 300 MB · kept in your Library"));
        AppsPop.IsOpen = true;
        await RefreshWallApps(false);
    }

    Task Upload(IEnumerable<string> files) => wallApps?.GoUploads(files) ?? Task.CompletedTask;

    // ── the rail beside the wall

    void BuildRail()
    {
        DevRailPanel.Children.Clear();
        railCount = new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        var all = new StackPanel();
        all.Children.Add(G("\uE8B3", 15));
        all.Children.Add(railCount);
        // The buttons that open a flyout hand themselves to it as its anchor.
        Button type = null!, url = null!, clip = null!, shade = null!;
        type = RailBtn(G("\uE765", 15), L.T("Type text"), () => RailTypeText(type));
        url = RailBtn(G("\uE71B", 15), L.T("Open link"), () => RailOpenLink(url));
        clip = RailBtn(G("\uE77F", 15), L.T("Clipboard"), () => RailClipboard(clip));
        shade = RailBtn(G("\uEA8F", 15), L.T("Notifications"), () => RailShade(shade));
        var restart = RailBtn(G("\uE72C", 15), L.T("Restart"), () => _ = RestartWall());
        // "sel" marks the buttons that act on the ticked phones (WallSelPaint dims them).
        foreach (var b in new[] { type, url, clip, shade, restart }) b.Tag = "sel";
        RailGroup(RailBtn(all, L.T("Select all"), WallSelAll));
        RailGroup(RailKey("\uE72B", L.T("Back"), "back"), RailKey("\uE80F", L.T("Home"), "home"), RailKey("\uE8A9", L.T("Recent apps"), "recents"));
        RailGroup(type, url, clip, shade);
        RailGroup(RailBtn(G("\uE71D", 15), L.T("Apps"), () => _ = OpenWallApps()), restart);
        WallSelPaint();
    }

    // A rail flyout with one text box; Enter or Send hands the text to send.
    void RailInput(Button anchor, string title, string note, string hint, int max, Func<string, Task> send)
    {
        var tb = new TextBox { Style = (Style)FindResource("Field"), MaxLength = max };
        var go = new Button { Style = (Style)FindResource("Solid"), Content = L.T("Send"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var body = new StackPanel();
        body.Children.Add(WithHint(tb, hint));
        body.Children.Add(go);
        var pop = RailFly(anchor, title, note, body);
        go.Click += (_, _) => _ = RailInputSubmit(tb, pop, send);
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = RailInputSubmit(tb, pop, send); };
        tb.Loaded += (_, _) => tb.Focus();
    }

    // ── stills: the tile the user works on (hovers, taps) refreshes every second for a while

    void WallHot(string name, int secs)
    {
        wallHot = name;
        wallHotUntil = DateTime.UtcNow.AddSeconds(secs);
        if (wallHotTimer == null)
        {
            wallHotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            wallHotTimer.Tick += async (_, _) =>
            {
                if (!WallHotOn(wallHot)) { wallHotTimer.Stop(); return; }
                // A live tile needs no stills; one shot at a time.
                if (WallLiveOn(wallHot) || wallHotBusy) return;
                wallHotBusy = true;
                await WallShotFresh(wallHot);
                wallHotBusy = false;
            };
        }
        wallHotTimer.Start();
    }

    bool WallHotOn(string name) => name.Length > 0 && name == wallHot && DateTime.UtcNow < wallHotUntil;

    // A new still of the phone's screen, not the one the server took last.
    async Task WallShotFresh(string name)
    {
        try { await Api.Screenshot(name, 360); }
        catch { }
    }

    // ── live video on the wall: a few players laid over the tiles the user works on

    const int WallLiveMax = 4;

    // The overlays a player (a native window, above all WPF content) must not show through.
    UIElement[] Overlays => new UIElement[] { Overlay, LoginOverlay, NewDevOverlay, SetOverlay, FundsOverlay };

    void WallLiveInit()
    {
        // The players follow their tiles as the wall scrolls and resizes, and hide under the overlays.
        DevScroll.ScrollChanged += (_, _) => WallLivePlace();
        DevStage.SizeChanged += (_, _) => WallLivePlace();
        foreach (var o in Overlays) o.IsVisibleChanged += (_, _) => WallLivePlace();
        ViewDevices.IsVisibleChanged += (_, _) => WallLiveSync();
    }

    bool WallLiveOn(string dev) => wallPlayers.Any(p => p.On && p.Dev == dev);

    // The user works on this tile: its video starts in a free player, a new one, or the one touched longest ago.
    async void WallLiveWant(string dev)
    {
        var d = Api.Devices.FirstOrDefault(x => x.Name == dev);
        if (wallLiveOff || liveOff || d is not { Running: true, CanStream: true } || !wallScreens.ContainsKey(dev)) return;
        // A phone the gateway refused stays on stills for a minute.
        if (wallNoLive.TryGetValue(dev, out var no) && (DateTime.UtcNow - no).TotalSeconds < 60) return;
        var p = wallPlayers.FirstOrDefault(x => x.Dev == dev);
        if (p != null) { p.Touched = DateTime.UtcNow; return; }
        p = wallPlayers.FirstOrDefault(x => x.Dev.Length == 0);
        if (p == null && wallPlayers.Count < WallLiveMax) wallPlayers.Add(p = new WallPlayer());
        if (p == null) WallLiveStop(p = wallPlayers.OrderBy(x => x.Touched).First(), true);
        p.Dev = dev;
        p.Touched = p.Opened = DateTime.UtcNow;
        try
        {
            if (!p.Ready)
            {
                p.Ready = true;
                p.View = await LivePlayer(DevStage);
                p.View.HorizontalAlignment = HorizontalAlignment.Left;
                p.View.VerticalAlignment = VerticalAlignment.Top;
                var h = new WallPlayerEvents { loaded = new TaskCompletionSource<bool>(), win = this, p = p };
                p.View.NavigationCompleted += h.OnNavigated;
                p.View.CoreWebView2.WebMessageReceived += h.OnMessage;
                p.View.CoreWebView2.ProcessFailed += h.OnProcessFailed;
                await LiveLoad(p.View, h.loaded);
            }
        }
        catch (Exception e)
        {
            // No player on this PC: the wall stays on stills.
            Paths.Log("wall live: player did not start - " + e.Message);
            wallLiveOff = true;
            WallLiveSync();
            return;
        }
        // Another tile may have taken the player while it started.
        if (p.Dev != dev) return;
        var ice = await LiveIce(dev);
        if (p.Dev != dev) return;
        p.Lock = AgentBusyOn(dev);
        WallLivePost(p, "{\"t\":\"open\",\"ice\":" + ice + ",\"jb\":" + LiveJitter(dev).ToString()
                        + ",\"lock\":" + (p.Lock ? "true" : "false") + "}");
    }

    void WallLivePost(WallPlayer p, string json)
    {
        // Best effort, as LivePost: before the player exists the message is dropped.
        try { p.View?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    // Closes a player's video; with still, the tile gets a fresh screenshot in its place.
    void WallLiveStop(WallPlayer p, bool still)
    {
        var dev = p.Dev;
        WallLivePost(p, "{\"t\":\"close\"}");
        p.On = false;
        p.Dev = "";
        WallLivePlace();
        if (still && dev.Length > 0) _ = WallShotFresh(dev);
    }

    // Players whose tile is gone, whose phone stopped, or that were left alone for two minutes close;
    // the agent's lock reaches the others.
    void WallLiveSync()
    {
        foreach (var p in wallPlayers.Where(x => x.Dev.Length > 0).ToList())
        {
            var d = Api.Devices.FirstOrDefault(x => x.Name == p.Dev);
            if (wallLiveOff || view != "devices" || d is not { Running: true } || !wallScreens.ContainsKey(p.Dev)
                || (DateTime.UtcNow - p.Touched).TotalMinutes > 2)
            {
                WallLiveStop(p, true);
                continue;
            }
            var busy = AgentBusyOn(p.Dev);
            if (busy != p.Lock) { p.Lock = busy; WallLivePost(p, busy ? "{\"t\":\"lock\",\"on\":true}" : "{\"t\":\"lock\",\"on\":false}"); }
        }
        WallLivePlace();
    }

    // Lays each playing player over its tile's screen; one whose screen is scrolled out of sight or
    // covered by an overlay hides (the player is a native window, above all WPF content).
    void WallLivePlace()
    {
        var covered = Overlays.Any(o => o.Visibility == Visibility.Visible);
        foreach (var p in wallPlayers)
        {
            if (p.View == null) continue;
            var r = Rect.Empty;
            if (p.On && !covered && view == "devices" && wallScreens.TryGetValue(p.Dev, out var scr) && scr.IsVisible)
            {
                r = scr.TransformToAncestor(DevStage).TransformBounds(new Rect(scr.RenderSize));
                if (r.Top < 0 || r.Left < 0 || r.Bottom > DevStage.ActualHeight || r.Right > DevStage.ActualWidth) r = Rect.Empty;
            }
            if (r != p.Placed && !r.IsEmpty)
            {
                p.View.Margin = new Thickness(r.Left, r.Top, 0, 0);
                p.View.Width = r.Width;
                p.View.Height = r.Height;
            }
            p.Placed = r;
            p.View.Visibility = r.IsEmpty ? Visibility.Hidden : Visibility.Visible;
        }
    }
}
