using System;
using System.Collections; using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Ixvanor;

// ══════════════════════════════════════════════════════════════════
//  MainWindow — the single window: chat fills it; the other views swap
//  the center; Settings overlays on top.
// ══════════════════════════════════════════════════════════════════
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    readonly Dictionary<string, LiveRun> live = new();
    readonly Dictionary<System.Windows.Controls.Grid, StepGroup> groups = new();
    readonly Dictionary<string, List<FrameworkElement>> pendingCards = new();
    string dashPeriod = "today";
    string fnVia = "";
    string fnErr = "";
    string fnFrom = "";
    string libKind = "";
    string libQ = "";
    string libOn = "";
    readonly HashSet<int> libSel = new();
    readonly Dictionary<int, ImageSource> libPrev = new();
    readonly Dictionary<int, DateTime> libPrevFail = new();
    string appsQ = "";
    string liveWhy = "";
    string liveDev = "";
    readonly Dictionary<string, DateTime> liveRefused = new();
    string ndKind = "cloud";
    string ndAndroid = "";
    string ndNet = "cn";
    string ndType = "";
    string ndCountry = "";
    string ndProto = "socks5";
    string ndMode = "";
    string ndModel = "";
    string ndErr = "";
    string ndErrUrl = "";
    string ndStage = "";
    string ndStageLabel = "";
    string ndNotice = "";
    string ndTz = "UTC";
    string netQ = "";
    string netSrc = "";
    string netSt = "";
    readonly HashSet<int> netSel = new();
    string netGrp = "";
    string netCc = "";
    string netUse = "";
    List<NetRow> netShown = new();
    GridLength[] netWidths = Array.Empty<GridLength>();
    List<(string, string, double, bool)> netDefs = new();
    string phoneSel = "";
    readonly System.Threading.SemaphoreSlim actLock = new(1, 1);
    DateTime lastShot = DateTime.MinValue;
    readonly Dictionary<string, byte[]> lastShots = new();
    readonly Dictionary<string, System.Windows.Controls.Image> wallImages = new();
    List<(string, string, string, string, string, string)> schedTpl = new();
    List<(string, string, bool)> schedPhones = new();
    string schedView = "your";
    readonly List<(UniformGrid, int, int, double)> shopGrids = new();
    string supTopic = "other";
    string supKind = "help";
    string supDay = "";
    string supWho = "";
    string supStatus = "";
    Dictionary<string, int> taskTypeN = new();
    Dictionary<string, int> taskStN = new();
    int taskPage = 1;
    int taskPages = 1;
    string taskQ = "";
    string taskSt = "";
    string taskTy = "";
    readonly DispatcherTimer updTimer = new() { Interval = TimeSpan.FromHours(6) };
    string updNote = "";
    readonly HashSet<string> wallSel = new();
    readonly Dictionary<string, System.Windows.Controls.Border> wallBusy = new();
    readonly Dictionary<int, (bool ins, int n, int done, int bad, string info)> appInst = new();
    readonly List<WallPlayer> wallPlayers = new();
    readonly Dictionary<string, FrameworkElement> wallScreens = new();
    readonly Dictionary<string, System.Windows.Controls.Border> wallCards = new();
    readonly Dictionary<string, DateTime> wallNoLive = new();
    readonly HashSet<string> wallIdled = new();
    string wallHot = "";
    Settings S = new Settings();
    List<Chat> chats = new List<Chat>();
    Chat cur = new Chat();
    readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    string view = "chat";
    string setTab = "account";
    double lastSideW = -1;
    readonly List<(string, string?)> hist = new();
    int histPos = -1;
    readonly HashSet<string> runningChats = new();
    readonly HashSet<string> waitingChats = new();
    readonly List<PendAtt> pending = new();
    string loginMethod = "";
    string webUrl = "";
    Action<string> webOpen = OpenUrl;

    public MainWindow()
    {
        InitializeComponent();
        SlideIn(DevViewTiles);
        SlideIn(TabRuns);
        SlideIn(TabYour);
        Md.LinkClicked += url => OpenUrl(url);
        Input.PreviewDragOver += Composer_DragOver;
        Input.PreviewDrop += Composer_Drop;
        toastTimer.Tick += (_, _) => { ToastBox.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
        Activated += (_, _) => { if (Account.SignedIn) AutoRefresh(); };
        Api.Unauthorized += () => Dispatcher.BeginInvoke(() =>
        {
            // The session may already have been dropped by another path, so a second 401 arriving
            // later must not wipe and show the login screen again.
            if (!Account.SignedIn) return;
            // The stored credentials go before the local wipe, so nothing triggered during the
            // wipe can reuse them.
            Secrets.Clear("site-token", "api-key");
            WipeLocal();
            ShowLogin(L.T("Signed out from the dashboard."));
        });
        Api.DevicesChanged += () => Dispatcher.BeginInvoke(DevicesUpdated);
        // Init runs on Loaded rather than in the constructor, so the named controls it fills
        // already exist.
        Loaded += async (_, _) => await Init();
        UpdateInit();
        // Title band follows the sidebar edge live (drag / toggle / collapse move it).
        LayoutUpdated += (_, _) => { if (Math.Abs(lastSideW - SideCol.ActualWidth) > 0.5) { lastSideW = SideCol.ActualWidth; TitleAlign(); } };
        // Keyboard (PreviewKeyDown so it still fires when the composer has
        // focus): Esc closes Settings, Ctrl+N new chat, Ctrl+B toggles the
        // sidebar, Ctrl+, settings, Ctrl+H the chat drawer, Alt+←/→ the history.
        PreviewKeyDown += (_, e) =>
        {
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
            // so Alt+Left/Right would never match without this.
            var key = e.Key == Key.System ? e.SystemKey : e.Key; // Alt is a system key
            var mods = Keyboard.Modifiers;
            // While a modal overlay is up, every shortcut is ignored, so navigation can't change
            // the view underneath it.
            if (LoginOverlay.Visibility == Visibility.Visible || Overlay.Visibility == Visibility.Visible || NewDevOverlay.Visibility == Visibility.Visible || FundsOverlay.Visibility == Visibility.Visible) return;
            // Settings takes only Esc and swallows every other shortcut until it is closed.
            if (SetOverlay.Visibility == Visibility.Visible)
            {
                if (key == Key.Escape) { SetOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
                return;
            }
            if (mods == ModifierKeys.Control && key == Key.N)
            { NewChat_Click(this, e); e.Handled = true; return; }
            if (mods == ModifierKeys.Control && key == Key.B)
            { SideToggle_Click(this, e); e.Handled = true; return; }
            // Settings isn't a title item, so it gets the one free convention.
            if (mods == ModifierKeys.Control && key == Key.OemComma)
            { ShowView("settings"); e.Handled = true; return; }
            if (mods == ModifierKeys.Control && key == Key.H)
            {
                // The drawer belongs to the chat view, so the view switches first when it isn't
                // current.
                if (view != "chat") ShowView("chat");
                ChatDrawer_Click(this, e); e.Handled = true; return;
            }
            if (mods == ModifierKeys.Alt && key == Key.Left)
            { NavGo(-1); e.Handled = true; return; }
            if (mods == ModifierKeys.Alt && key == Key.Right)
            { NavGo(1); e.Handled = true; return; }
        };
        // XButton1 and XButton2 are the mouse's side buttons, mapped the same way as
        // Alt+Left/Right.
        PreviewMouseDown += (_, e) => // mouse buttons 4/5 are the browser Back/Forward
        {
            if (e.ChangedButton == MouseButton.XButton1) { NavGo(-1); e.Handled = true; }
            else if (e.ChangedButton == MouseButton.XButton2) { NavGo(1); e.Handled = true; }
        };
        Closing += (_, _) =>
        {
            SaveWindow();
            // Each live run is cancelled so nothing keeps working after the window is gone.
            foreach (var r in live.Values) r.Cts.Cancel();
        };
    }

    // ── top-level startup ─────────────────────────────────────────
    async Task Init()
    {
        // Settings load before anything reads S, so every step below sees the saved values.
        S = Store.Load(Store.SettingsFile, new Settings());
        RestoreWindow();
        FillProfile();
        ThinkBtn.IsChecked = S.Think;
        PhoneInit();
        SupportInit();
        ChatDrawerApply();
        ApplyDevView();
        // Only the signed-in account's chats are visible: each account gets its
        // own chat home, and a missing session shows none (so signing in on a
        // shared OS account never resurrects someone else's).
        UseChatsOf(Account.SignedIn ? AccountChatKey(S.Email) : "", first: true);

        // Signed out, the post-login boot is skipped entirely and the login overlay stays up.
        if (!Account.SignedIn) { ShowLogin(null); return; }
        await AfterSignIn();
    }

    // Everything the post-login boot does, re-runnable when someone signs
    // in without a restart — first Init(), then Login().
    async System.Threading.Tasks.Task AfterSignIn()
    {
        LoginOverlay.Visibility = Visibility.Collapsed;
        TopLeft.Visibility = Visibility.Visible;
        FillProfile();
        // Verify the saved session and refresh balance/plan in the background —
        // the UI is already usable from the cached values above.
        var me = await Account.Me();
        // A 401 means the saved session is gone, so it is handled like a sign-out, wiping local
        // data, before anything else reads the account.
        if (me.Status == 401) { Secrets.Clear("site-token", "api-key"); WipeLocal(); ShowLogin(L.T("Signed out from the dashboard.")); return; }
        // Any non-200 reply still switches to the chats of the cached email, so an offline start
        // shows that account's chats.
        if (me.Status != 200) UseChatsOf(AccountChatKey(S.Email), first: false);
        // A suspended account loses its credentials but keeps local data, unlike the 401 path.
        if (me.Status == 403) { Secrets.Clear("site-token", "api-key"); ShowLogin(L.T("This account is suspended.")); return; }
        if (me.Status == 200)
        {
            // An empty email in the reply never overwrites the one already known.
            if (me.Email.Length > 0) S.Email = me.Email;
            UseChatsOf(AccountChatKey(S.Email), first: false); // learn the account; load its chats
            S.BalanceCents = me.BalanceCents;
            S.PlanName = me.PlanName;
            S.Trial = me.Trial;
            S.MinutesLeft = me.MinutesLeft;
            S.GbLeftBytes = me.GbLeftBytes;
            SaveSettings();
            FillProfile();
        }
        // Devices must be loaded before the right panel opens, since it only opens when at least
        // one device exists.
        await RefreshDevices(quiet: true);
        if (Api.Devices.Count > 0 && S.RightOpen && view == "chat" && RightPanel.Visibility != Visibility.Visible)
            OpenRight();
        SegUpdate();
        UpdateHero();
        UpdateHeader();
        ReattachAll();
        SiteContext.Get(default); // fire-and-forget: lets chats reference dashboard things by name
        Input.Focus();
    }

    // The chats are keyed to the signed-in account so each one has its own files;
    // a signed-out boot points at a throw-away home so nothing is shown.
    static string AccountChatKey(string email) => Paths.AccountKey(email);

    // Switch the chat file home to an account; the first load restores whatever
    // that account left open, later ones (if it learns more about itself) don't.
    void UseChatsOf(string key, bool first)
    {
        // Switching to the home already in use would reload it and reset the open chat, so later
        // calls skip it.
        if (!first && key == Paths.Account) return;
        // An empty key only comes up on the first, signed-out load; later it would drop a valid
        // home.
        if (!first && key.Length == 0) return; // learning it later, nothing to switch to
        Paths.UseAccount(key);
        // An empty key loads nothing, so a signed-out boot shows no chats from disk.
        chats = key.Length > 0 ? Store.LoadChats() : new List<Chat>();
        // Only a chat with at least one message can be restored; an empty one is not worth
        // reopening.
        var restored = chats.FirstOrDefault(c => c.Id == S.LastChat && c.Messages.Count > 0);
        // The last chat reopens only if it changed within six hours; otherwise a fresh chat in the
        // saved mode starts.
        var reopen = restored != null && DateTime.Now - restored.Updated < TimeSpan.FromHours(6);
        ShowChat(reopen ? restored! : new Chat { Mode = S.Mode });
        RefreshChats();
    }

    // Sign-out (or a revoked session): forget every local trace of the
    // previous account — cached dashboard summaries, attachments, and any
    // encrypted payment session — before showing the login screen.
    void WipeLocal()
    {
        // Abort anything still saving into the (now-wiped) chats.
        foreach (var lr in live.Values.ToList()) { lr.Cts.Cancel(); runningChats.Remove(lr.Chat.Id); waitingChats.Remove(lr.Chat.Id); }
        // The runs were cancelled one by one above, so clearing the map afterwards drops no run
        // that is still live.
        live.Clear();
        SiteContext.Forget();
        if (runWait != null) { Msgs.Children.Remove(runWait); runWait = null; }
        SetSending(false);
        // The account's files go before the settings are saved below, so the saved state never
        // points at a chat that no longer exists.
        Paths.WipeAccount();
        ShotCache.Clear();
        libCache = null;         // never render the next account's library
        S.SystemPrompt = "";
        S.Email = "";
        S.UserName = "";         // the next account must not inherit a display name
        S.BalanceCents = 0;
        S.PlanName = "";
        // The next checkout must never see this account's session.
        try { FnWebDrop(); var pay = System.IO.Path.Combine(Paths.Root, "webpay"); if (Directory.Exists(pay)) Directory.Delete(pay, true); }
        catch (Exception ex) { Paths.Log("webpay wipe: " + ex.Message); }
        chats = new List<Chat>();
        // A null LastChat keeps the next sign-in from restoring a chat of this account.
        S.LastChat = null;
        SaveSettings();
        ClearAttachments();
        ShowChat(new Chat { Mode = S.Mode });
        RefreshChats();
    }

    void FillProfile()
    {
        // The display name falls back from the saved name, to the part of the email before "@", to
        // a fixed word.
        var name = S.UserName.Trim().Length > 0 ? S.UserName.Trim()
                 : S.Email.Length > 0 ? S.Email.Split('@')[0] : L.T("Account");
        ProfileName.Text = name;
        ProfileSub.Text = S.Email.Length > 0 ? S.Email : L.T("not signed in");
        if (Account.SignedIn && S.Email.Length > 0)
            ProfileSub.Text = S.PlanName.Length > 0 ? S.PlanName
                : (S.BalanceCents <= 0 && S.Trial) ? L.T("Free trial") : "";
        ProfileSub.Visibility = ProfileSub.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Balance, upgrade and separator only make sense for an account, so they are shown or
        // hidden together.
        BalSep.Visibility = UpgradeBtn.Visibility = BalRow.Visibility = Account.SignedIn
            ? Visibility.Visible : Visibility.Collapsed;
        BalText.Text = Money(S.BalanceCents);
        // With an empty name the avatar shows a middle dot instead of failing on Substring.
        AvatarText.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "·";
    }

    // The plan a signed-in account is on: the named plan if there is one,
    // else a free trial, else pay as you go.
    string PlanWord() => S.PlanName.Length > 0
        ? S.PlanName : (S.BalanceCents <= 0 && S.Trial) ? L.T("Free trial") : L.T("Pay as you go");

    /// <summary>
    /// The sign goes before the dollar sign and two decimals are always shown in invariant culture,
    /// e.g. -150 gives "-$1.50" and 5 gives "$0.05".
    /// </summary>
    static string Money(int cents) => (cents < 0 ? "-" : "") + "$" + (Math.Abs(cents) / 100.0).ToString("0.00", CultureInfo.InvariantCulture);

    // ── account top-up
    void OpenFunds_Click(object sender, RoutedEventArgs e) => OpenFunds("client_account", 0);

    // ── window + sidebar chrome ───────────────────────────────────
    void RestoreWindow()
    {
        // A saved size below 900×560 is ignored and the default size is kept.
        if (S.WinW >= 900 && S.WinH >= 560)
        {
            Width = S.WinW;
            Height = S.WinH;
        }
        if (S.WinMax) WindowState = WindowState.Maximized;
        // The sidebar width is held to 200–360 so a bad saved value can't hide it or take over the
        // window.
        SideCol.Width = new GridLength(Math.Clamp(S.SideWidth, 200, 360));
    }

    void SaveWindow()
    {
        S.WinMax = WindowState == WindowState.Maximized;
        // Only a normal window records its size; a maximized or minimized one would save the
        // screen size or nothing useful.
        if (WindowState == WindowState.Normal)
        {
            S.WinW = Width;
            S.WinH = Height;
        }
        // Remember the exact size, but never a collapsed 0 — reopening with the
        // sidebar hidden and no remembered width would have no way to show it.
        if (SideCol.Width.Value > 0) S.SideWidth = SideCol.Width.Value;
        if (RightCol.Width.Value > 0) S.RightWidth = RightCol.Width.Value;
        SaveSettings();
    }

    void SideToggle_Click(object sender, RoutedEventArgs e)
    {
        var open = SideCol.Width.Value > 0;
        // Toggling back opens to the remembered width, clamped again to the same 200–360.
        SideCol.Width = new GridLength(open ? 0 : Math.Clamp(S.SideWidth, 200, 360));
    }

    void SideTop_MouseDown(object sender, MouseButtonEventArgs e) // the whole band is the window's drag strip
    {
        // Drag only on the raw empty area — not on/over the toggle button, the
        // "Ixvanor" word, or the copy-ID button (buttons are the other branch).
        if (e.OriginalSource is not (DockPanel or System.Windows.Controls.Border or StackPanel or System.Windows.Controls.TextBlock)) return;
        // A double-click toggles maximize, as on a normal title bar.
        if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return; }
        // DragMove throws if the left button is no longer down by the time it runs, so that case
        // is ignored.
        try { DragMove(); } catch { }
    }

    // ── Alt+←/→ + toolbar arrows: navigation history (VS Code-style) ────
    void NavRecord()
    {
        // Moves made by NavGo itself must not be recorded, or Back would push a new entry and
        // erase Forward.
        if (histNav) return;
        // Only a chat entry carries an id; the other views are one place each.
        var here = (view, view == "chat" ? cur.Id : null);
        // Recording the place already current would add a duplicate step.
        if (histPos >= 0 && hist[histPos] == here) return;
        // A new step after going back drops the forward entries, as in a browser.
        if (histPos < hist.Count - 1) hist.RemoveRange(histPos + 1, hist.Count - histPos - 1);
        hist.Add(here);
        histPos = hist.Count - 1;
        // History holds at most 60 entries; the oldest falls off and the position shifts down by
        // one with it.
        if (hist.Count > 60) { hist.RemoveAt(0); histPos--; }
        NavButtons();
    }

    void NavButtons()
    {
        NavBack.Opacity = histPos > 0 ? 1 : 0.35;
        NavFwd.Opacity = histPos < hist.Count - 1 ? 1 : 0.35;
    }

    void NavGo(int d)
    {
        var target = histPos + d;
        // Going out of range is a no-op, so extra presses at either end do nothing.
        if (target < 0 || target >= hist.Count) return;
        histPos = target;
        histNav = true;
        try
        {
            var (v, id) = hist[target];
            if (v == "chat")
            {
                ShowView("chat");
                // A chat deleted since it was recorded isn't found, and the view still goes to
                // chat.
                var c = chats.FirstOrDefault(x => x.Id == id);
                if (c != null && !ReferenceEquals(c, cur)) { ShowChat(c); RefreshChats(); }
            }
            else ShowView(v);
        }
        finally { histNav = false; NavButtons(); }
    }

    void NavBack_Click(object sender, RoutedEventArgs e) => NavGo(-1);
    void NavFwd_Click(object sender, RoutedEventArgs e) => NavGo(1);

    // ── title-bar "…" overflow: the rarely-used secondary destinations
    void TopMore_Click(object sender, RoutedEventArgs e)
    {
        TopMore.ContextMenu.PlacementTarget = TopMore;
        TopMore.ContextMenu.Placement = PlacementMode.Bottom;
        TopMore.ContextMenu.IsOpen = true;
    }

    // ── center view switching ─────────────────────────────────────
    void ShowView(string v)
    {
        // Settings never reaches the code below, so it doesn't change view or add a history step.
        if (v == "settings") { OpenSettings(); return; }           // Settings is an overlay/page
        if (SetOverlay.Visibility == Visibility.Visible) SetOverlay.Visibility = Visibility.Collapsed;
        if (v != "chat" && RightPanel.Visibility == Visibility.Visible) CloseRight(); // away from chat, hide the phone
        else if (v == "chat" && view != "chat" && S.RightOpen && Api.Devices.Count > 0) { view = v; OpenRight(); } // back to chat
        view = v;
        ViewChat.Visibility = v == "chat" ? Visibility.Visible : Visibility.Collapsed;
        ViewDashboard.Visibility = v == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
        ViewDevices.Visibility = v == "devices" ? Visibility.Visible : Visibility.Collapsed;
        ViewNetwork.Visibility = v == "network" ? Visibility.Visible : Visibility.Collapsed;
        ViewLibrary.Visibility = v == "library" ? Visibility.Visible : Visibility.Collapsed;
        ViewApps.Visibility = v == "apps" ? Visibility.Visible : Visibility.Collapsed;
        ViewTasks.Visibility = v == "tasks" ? Visibility.Visible : Visibility.Collapsed;
        ViewShop.Visibility = v == "shop" ? Visibility.Visible : Visibility.Collapsed;
        ViewSupport.Visibility = v == "support" ? Visibility.Visible : Visibility.Collapsed;
        NavHighlight(v);
        if (v == "support") RenderSupport(false);
        if (v == "devices") { ApplyDevView(); RenderDevices(); RefreshDevices(false); }
        if (v == "dashboard") { if (dashLast != null) PaintDashboard(dashLast); RenderDashboard(); }
        if (v == "network") RenderNetwork();
        if (v == "library") RenderLibrary();
        if (v == "apps") RenderApps();
        if (v == "shop")
        {
            if (shopLast != null) PaintShop(shopLast);
            RenderShop();
        }
        if (v == "tasks") ApplyTasksTab();
        if (v == "chat") Input.Focus();
        // The suppress flag keeps clearing the selection from being treated as the user picking a
        // chat.
        if (v != "chat") { suppress = true; ChatList.SelectedItem = null; suppress = false; }
        else RefreshChats();
        NavRecord();
        TitleAlign();
    }

    // Title-bar overflow menu handlers (Devices / Settings) — every
    // secondary destination opens the same way: from the ⋯ button.
    void MenuDevices_Click(object sender, RoutedEventArgs e) => ShowView("devices");
    void MenuTasks_Click(object sender, RoutedEventArgs e) => ShowView("tasks");
    void MenuNetwork_Click(object sender, RoutedEventArgs e) => ShowView("network");
    void MenuLibrary_Click(object sender, RoutedEventArgs e) => ShowView("library");
    void MenuApps_Click(object sender, RoutedEventArgs e) => ShowView("apps");
    void MenuSettings_Click(object sender, RoutedEventArgs e) => ShowView("settings");
    // The "Open chat" bar: back to the chat view.
    void BackToChat_Click(object sender, RoutedEventArgs e) => ShowView("chat");
    void MenuArchive_Click(object sender, RoutedEventArgs e)
    {
        showArchive = !showArchive;
        ShowView("chat");           // switches the visible list / hides the composer
        RefreshChats();
        Toast(showArchive ? L.T("Archived chats") : L.T("Active chats"), false);
    }

    void OpenSite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://ixvanor.com/app/");
    void OpenData_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("explorer.exe", Paths.Root) { UseShellExecute = true });
    void OpenNewDevice_Click(object sender, RoutedEventArgs e) => NewDevOpen();
    void Link_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) { OpenUrl(e.Uri.ToString()); e.Handled = true; }

    // Same-host links open in the browser; relative links resolve against
    // the site; anything off-site is refused.
    static void OpenSite(string href)
    {
        // A path starting with "/" is made absolute against the site; any other text must already
        // be an absolute link.
        var abs = href.StartsWith('/') ? "https://ixvanor.com" + href : href;
        if (!Uri.TryCreate(abs, UriKind.Absolute, out var u)
            || !Uri.TryCreate("https://ixvanor.com", UriKind.Absolute, out var site)) return;
        var host = u.IdnHost.ToLowerInvariant();
        var home = site.IdnHost.ToLowerInvariant();
        // The host must match the site or one of its subdomains, or stripe.com or one of its
        // subdomains; the leading dot keeps a host that only ends in the same letters from
        // passing.
        if (host == home || host.EndsWith("." + home, StringComparison.Ordinal)
            || host == "stripe.com" || host.EndsWith(".stripe.com", StringComparison.Ordinal))
            OpenUrl(abs);
        else Paths.Log("link refused: host " + host);
    }

    // Only web links may reach the OS opener — a chat reply with a file://,
    // smb:// or UNC target must never be handed to the shell.
    static void OpenUrl(string url)
    {
        // A link without a host, such as a bare file path, is refused before the scheme check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host.Length == 0) return;
        // Only https goes on; http and every other scheme are dropped without a message.
        if (u.Scheme != Uri.UriSchemeHttps) return;
        // A failure to start the browser is ignored, so a bad link never takes down the window.
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    // ── header ────────────────────────────────────────────────────
    void UpdateHeader()
    {
        ModelName.Text = "Ixvanor AI";
        ModelDot.Fill = Account.SignedIn ? Palette.Green : Palette.Amber;
        ModelBtn.ToolTip = Account.SignedIn ? L.T("The agent runs on Ixvanor servers with your account") : L.T("Sign in to use the agent");
        ModeText.Text = Modes.Title(cur.Mode);
        ModeIcon.Symbol = cur.Mode == "ask" ? Wpf.Ui.Controls.SymbolRegular.QuestionCircle20 : Wpf.Ui.Controls.SymbolRegular.ShieldTask20;
        var d = cur.Device != null ? Api.Devices.FirstOrDefault(x => x.Name == cur.Device) : null;
        // A known device shows its title, else the raw saved name; with no device the label
        // depends on how many phones there are.
        DeviceName.Text = d?.Title ?? (cur.Device ?? (Api.Devices.Count > 1 ? L.T("All phones") : L.T("Any phone")));
        ChatSub.Text = "";
    }
}
