/*
 * Builds and runs the add-funds panel. FnRender rebuilds the whole form from fnV and the current
 * choices on each change, and it reuses one amount TextBox so typing and focus survive. FnPay asks
 * FundsSite for a payment URL. A crypto URL on the site's host opens in an embedded WebView2 that
 * is locked down by its settings and event handlers; any other URL opens in the system browser.
 * While a payment is open, a five-second timer reads the account balance and passes it to FnDone
 * once it rises above fnStartBalance; a return to the site that carries a cs value goes through
 * FnReturned instead. fnWeb and fnPoll mark the current browser and timer, so handlers left on a
 * replaced one do nothing.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Ixvanor;

public partial class MainWindow
{
    // ── the add-funds panel
    FnView? fnV;                     // the panel as the site last described it
    int fnAmount;                    // the amount in dollars, picked or typed
    /// <summary>
    /// It is compared against BalanceCents and balance_cents, so it holds cents.
    /// </summary>
    int fnStartBalance;              // the balance when the panel opened; a payment shows as a rise above it
    TextBox? fnAmountBox;            // the amount field, kept across renders
    bool fnPosting;                  // a payment is being started
    bool fnKeys;                     // the panel's window handlers are attached
    Border? fnFrame;                 // the panel's frame in FundsOverlay
    WebView2? fnWeb;                 // the checkout page while it shows
    TextBlock? fnHost;               // the checkout page's host, above it
    DispatcherTimer? fnPoll;         // the balance poll while a payment is open
    CancellationTokenSource? fnCts;  // the panel's requests
    readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Imaging.BitmapImage?> fnCoinPng = new(); // coin pictures by code; null where none loads

    // The embedded browser (the WebView2 runtime) is on this PC, so a checkout can show inside the panel.
    static bool fnWebOk
    {
        // Any exception from the version lookup counts as no runtime.
        get { try { return CoreWebView2Environment.GetAvailableBrowserVersionString() != null; } catch { return false; } }
    }

    // Takes an element out of the panel that holds it, so it can join a new tree.
    static void Detach(FrameworkElement e) { if (e.Parent is Panel p) p.Children.Remove(e); }

    /// <summary>
    /// Builds one selectable tile: an icon docked left, optional right text docked right, and the
    /// title with an optional subline filling the rest; the docked children must be added before
    /// the fill child, because LastChildFill gives the last child the remaining space.
    /// </summary>
    Button FnTile(string id, string code, string title, string sub, string right, bool on, System.Action click)
    {
        DockPanel row = new() { LastChildFill = true };
        var icon = FnIcon(code, title);
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        // An empty right string leaves the tile without right-hand text.
        if (right.Length > 0)
        {
            TextBlock chev = new() { Text = right, FontFamily = (FontFamily)FindResource("Mono"), FontSize = 13, Foreground = TextBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            DockPanel.SetDock(chev, Dock.Right);
            row.Children.Add(chev);
        }
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (sub.Length > 0)
            text.Children.Add(new TextBlock { Text = sub, FontSize = 12.5, Foreground = Muted,
                Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(text);
        Button b = NdBtn(12, row, on, new Thickness(12, 0, 12, 0), id);
        b.Height = 60;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Lays buttons out row by row, with 10-unit spacer columns and rows between cells, so item i
    /// sits at grid row (i / cols) * 2 and column (i % cols) * 2; with cols 3, item 4 lands at row
    /// 2, column 2.
    /// </summary>
    static Grid FnGrid(System.Collections.Generic.IList<Button> items, int cols)
    {
        Grid g = new();
        for (var c = 0; c < cols; c++)
        {
            if (c > 0) g.ColumnDefinitions.Add(new() { Width = new(10) });
            g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        }
        for (var i = 0; i < items.Count; i++)
        {
            var r = i / cols; var c = i % cols;
            // Row definitions are added on demand: even indexes are Auto content rows and odd
            // indexes are 10-unit gaps, so the first item on a new row also adds the gap above it.
            while (g.RowDefinitions.Count <= r * 2)
                g.RowDefinitions.Add(new() { Height = g.RowDefinitions.Count % 2 == 1 ? new(10) : GridLength.Auto });
            Grid.SetRow(items[i], r * 2); Grid.SetColumn(items[i], c * 2);
            g.Children.Add(items[i]);
        }
        return g;
    }

    /// <summary>
    /// Rebuilds the entire form from fnV on each call, and does nothing until both fnV and the
    /// amount box exist; focusKeep forces focus into the box with the caret at its end.
    /// </summary>
    void FnRender(bool focusKeep)
    {
        var v = fnV;
        if (v == null || fnAmountBox == null) return;
        // Focus and caret are read before the box leaves its old tree, because they are restored
        // at the end.
        var hadFocus = fnAmountBox.IsKeyboardFocusWithin;
        var keepCaret = fnAmountBox.CaretIndex;
        // A WPF element can have only one parent, so the shared box must leave the old layout
        // before amtWrap can take it.
        Detach(fnAmountBox);
        StackPanel root = new() { Margin = new Thickness(24, 18, 24, 22) };
        StackPanel balance = new();
        balance.Children.Add(new TextBlock { Text = L.T("Balance"), FontSize = 12.5, Foreground = Muted });
        balance.Children.Add(new TextBlock { Text = v.BalanceText, FontSize = 26, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display"), Foreground = TextBrush, Margin = new Thickness(0, 2, 0, 0) });
        root.Children.Add(new Border { Background = FnRgb(0x1F1F29), BorderBrush = FnRgb(0x2A2A36), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(PopPad, 12, PopPad, 13), Child = balance });
        root.Children.Add(FnCap(L.T("Payment method"), 18));
        // Two methods get two columns and any other count gets three; picking a tile clears the
        // error and rebuilds.
        root.Children.Add(FnGrid(v.Methods.Select(m => FnTile("FnVia_" + m.Code, m.Code, m.Title, m.Sub, "", fnVia == m.Code, () => { fnVia = m.Code; fnErr = ""; FnRender(false); })).ToList(), v.Methods.Count == 2 ? 2 : 3));
        root.Children.Add(FnCap(FnT("amount", "Amount"), 20));
        Grid row = new();
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(124) });
        UniformGrid presets = new() { Rows = 1, Margin = new Thickness(-4, 0, 4, 0) };
        foreach (var d in v.Presets)
        {
            var b = NdBtn(10, new TextBlock { Text = "$" + d, FontSize = 14, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center }, fnAmount == d, new Thickness(0), "FnAmt_" + d);
            b.Height = 42; b.Margin = new Thickness(4, 0, 4, 0);
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            var val = d;
            // The picked amount is written into the shared box too, so the field and the
            // highlighted preset agree.
            b.Click += (_, _) => { fnAmount = val; fnErr = ""; fnAmountBox.Text = val.ToString(CultureInfo.InvariantCulture); FnRender(false); };
            presets.Children.Add(b);
        }
        row.Children.Add(presets);
        Grid amtWrap = new();
        amtWrap.Children.Add(fnAmountBox);
        amtWrap.Children.Add(new TextBlock { Text = "$", FontSize = 15, Foreground = Muted, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false });
        Grid.SetColumn(amtWrap, 1);
        row.Children.Add(amtWrap);
        root.Children.Add(row);
        var isCrypto = fnVia == "crypto";
        // Both bounds are inclusive: with Min 10 and Max 500, 500 passes and 501 does not.
        var ok = fnAmount >= v.Min && fnAmount <= v.Max;
        // A stored error wins; the range message appears only when the box has text, so an empty
        // box disables the button without an error.
        var err = fnErr.Length > 0 ? fnErr : (!ok && fnAmountBox.Text.Length > 0 ? FnT("range", "Amount must be between {0} and {1}.").Replace("{0}", "$" + v.Min).Replace("{1}", "$" + v.Max) : "");
        if (err.Length > 0)
            root.Children.Add(new Border { Background = NdErrBg, BorderBrush = NdErrStroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, PopPad, 0, 0), Child = new TextBlock { Text = err, Foreground = NdErrText, FontSize = 13, TextWrapping = TextWrapping.Wrap } });
        var m2 = v.Methods.FirstOrDefault(m => m.Code == fnVia);
        // The posting label takes priority over every method label.
        var label = fnPosting ? L.T("Opening the payment…")
            : fnVia == "card" ? FnT("pay_card", "Pay with Card")
            : isCrypto ? FnT("crypto", "Continue to crypto payment")
            : FnT("pay_with", "Pay with {name}").Replace("{name}", m2.Title ?? "");
        Button go = new()
        {
            Style = (Style)FindResource("Solid"),
            Content = label,
            Height = 44,
            FontSize = 14.5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 20, 0, 0),
            IsEnabled = ok && !fnPosting,
        };
        AutomationProperties.SetAutomationId(go, "FnGo");
        go.Click += async (_, _) => await FnPay();
        root.Children.Add(go);
        root.Children.Add(new TextBlock
        {
            Text = isCrypto ? L.T("The balance updates once the network confirms the transfer.") : L.T("The payment page opens in your browser."),
            FontSize = 12.5, Foreground = Faint,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8, 12, 8, 0), LineHeight = 18,
        });
        ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        FnFrame(scroll, FnT("title", "Add funds"), 620, null, null);
        // Focus comes back only if the box had it or the caller asked; the old caret is clamped to
        // the new text length.
        if (hadFocus || focusKeep)
        {
            fnAmountBox.Focus();
            fnAmountBox.CaretIndex = focusKeep ? fnAmountBox.Text.Length : System.Math.Min(keepCaret, fnAmountBox.Text.Length);
        }
    }

    /// <summary>
    /// Starts a payment for the current amount and method; fnPosting blocks a second start, and the
    /// first render shows the disabled posting state.
    /// </summary>
    async Task FnPay()
    {
        if (fnV == null || fnPosting) return;
        fnPosting = true; fnErr = ""; FnRender(false);
        var url = ""; var kind = "";
        try
        {
            var r = await FundsSite.Pay(fnAmount, fnVia, "", fnCts?.Token ?? default);
            // Only an object with ok set to true yields url and kind; any other object has its
            // message taken as the error.
            if (r is { ValueKind: JsonValueKind.Object } j)
            {
                if (j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                {
                    url = Api.J(j, "url"); kind = Api.J(j, "kind");
                }
                else fnErr = Api.J(j, "message");
            }
            // A reply with neither a URL nor a message still ends in a visible error.
            if (url.Length == 0 && fnErr.Length == 0) fnErr = L.T("Could not open the payment - try again in a minute.");
        }
        catch (System.OperationCanceledException) { return; }
        catch (System.Exception e)
        {
            Paths.Log("funds pay: " + e.Message);
            fnErr = L.T("Could not open the payment - try again in a minute.");
        }
        fnPosting = false;
        // If the overlay was closed during the request, nothing more is shown.
        if (FundsOverlay.Visibility != Visibility.Visible) return;
        // An empty or non-https URL keeps the form up with an error.
        if (url.Length == 0 || !FnUrlOk(url))
        {
            if (fnErr.Length == 0) fnErr = L.T("Could not open the payment - try again in a minute.");
            FnRender(false);
            return;
        }
        // Only a crypto URL whose host passes FnOurHost is embedded; every other URL opens in the
        // system browser while the panel waits.
        if (kind != "crypto" || !System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) || !FnOurHost(u))
        {
            OpenUrl(url);
            FnWaiting(url);
            return;
        }
        // If embedding throws, the half-built browser is dropped and the same URL opens
        // externally.
        try { await FnCheckout(url, kind); }
        catch (System.Exception e)
        {
            Paths.Log("funds webview: " + e.Message);
            FnWebDrop();
            OpenUrl(url);
            FnWaiting(url);
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs, so http links and about:blank both fail.
    /// </summary>
    static bool FnUrlOk(string url) =>
        System.Uri.TryCreate(url, System.UriKind.Absolute, out var u)
        && u.Scheme == System.Uri.UriSchemeHttps;

    /// <summary>
    /// Matches the site's host or any subdomain of it, ignoring case through lowercasing both
    /// sides.
    /// </summary>
    static bool FnOurHost(System.Uri u)
    {
        // If the constant cannot be parsed, no host counts as the site's.
        if (!System.Uri.TryCreate("https://ixvanor.example", System.UriKind.Absolute, out var h)) return false;
        var host = u.Host.ToLowerInvariant();
        var mine = h.Host.ToLowerInvariant();
        // A plain EndsWith would accept hosts such as "evilixvanor.example"; requiring the leading
        // dot limits the match to real subdomains.
        return host == mine || host.EndsWith("." + mine, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches only the exact site host, not its subdomains, and excludes paths under /pay/; a
    /// navigation matching this counts as leaving checkout.
    /// </summary>
    static bool FnOurSite(System.Uri u) =>
        System.Uri.TryCreate("https://ixvanor.example", System.UriKind.Absolute, out var h)
        && string.Equals(u.Host, h.Host, System.StringComparison.OrdinalIgnoreCase)
        && !u.AbsolutePath.StartsWith("/pay/", System.StringComparison.Ordinal);

    /// <summary>
    /// Shows url in an embedded browser with its own profile folder under Paths.Root, and starts
    /// the balance poll.
    /// </summary>
    async Task FnCheckout(string url, string kind)
    {
        var env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Paths.Root, "webpay"));
        var wv = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 255, 255, 255), Margin = new Thickness(0, 0, 0, 14) };
        fnWeb = wv;
        fnHost = new TextBlock { FontSize = 13, Foreground = Muted, FontFamily = (FontFamily)FindResource("Mono"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Button back = new() { Style = (Style)FindResource("Subtle"), Width = 32, Height = 32, Padding = new Thickness(0), Content = G("\uE72B", 12, Muted), ToolTip = L.T("Back"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(back, "FnBack");
        back.Click += (_, _) => FnBackToForm();
        StackPanel chrome = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) };
        chrome.Children.Add(G("\uE72E", 12, Muted));
        fnHost.Margin = new Thickness(7, 0, 0, 0);
        chrome.Children.Add(fnHost);
        FnHostShow(new System.Uri(url));
        // The frame appears before the browser engine is ready, so the user sees the page area
        // during startup.
        FnFrame(wv, kind == "crypto" ? L.T("Crypto payment") : L.T("Payment"), 980, back, chrome);
        await wv.EnsureCoreWebView2Async(env);
        // The user may have gone back while the engine started; a browser that is no longer
        // current is disposed and left.
        if (!ReferenceEquals(fnWeb, wv))
        {
            wv.Dispose(); return;
        }
        var core = wv.CoreWebView2;
        var s = core!.Settings;
        // The page gets no script dialogs, dev tools, context menu, host objects, web messages,
        // autofill or browser shortcuts.
        s.AreDefaultScriptDialogsEnabled = false;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreHostObjectsAllowed = false;
        s.IsWebMessageEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        // Every permission request is denied and every download is cancelled.
        core.PermissionRequested += (_, a) => a.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, a) => a.Cancel = true;
        // Pop-ups never open a window: an https link on the site's host loads in place, any other
        // https link opens externally only after a user action, and the rest are dropped.
        core.NewWindowRequested += (_, a) =>
        {
            a.Handled = true;
            if (!FnUrlOk(a.Uri) || !System.Uri.TryCreate(a.Uri, System.UriKind.Absolute, out var g)) return;
            if (FnOurHost(g)) core.Navigate(a.Uri);
            else if (a.IsUserInitiated) OpenUrl(a.Uri);
        };
        core.LaunchingExternalUriScheme += (_, a) => a.Cancel = true;
        // Frames may load only https or about: pages.
        core.FrameNavigationStarting += (_, a) => { if (!a.Uri.StartsWith("about:", System.StringComparison.OrdinalIgnoreCase) && !FnUrlOk(a.Uri)) a.Cancel = true; };
        core.SourceChanged += (_, _) => { if (System.Uri.TryCreate(core.Source, System.UriKind.Absolute, out var u)) FnHostShow(u); };
        // After a browser process failure, the panel switches to waiting, but only if this browser
        // is still current.
        core.ProcessFailed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(fnWeb, wv)) return;
            FnWebDrop();
            FnWaiting(null);
        });
        // Checks every top-level navigation in order: unparsable or non-https is cancelled,
        // another host is cancelled and opened externally only on a user action, and pages under
        // /pay/ or on a subdomain load normally.
        core.NavigationStarting += (_, a) =>
        {
            if (!System.Uri.TryCreate(a.Uri, System.UriKind.Absolute, out var u)) { a.Cancel = true; return; }
            if (u.Scheme == "about") return;
            if (!FnUrlOk(a.Uri)) { a.Cancel = true; return; }
            if (!FnOurHost(u)) { a.Cancel = true; if (a.IsUserInitiated) OpenUrl(a.Uri); return; }
            if (!FnOurSite(u)) return;
            // A navigation to the site outside /pay/ ends checkout; for example, a query of cs=abc
            // calls FnReturned with "abc".
            a.Cancel = true;
            var cs = System.Web.HttpUtility.ParseQueryString(u.Query)["cs"] ?? "";
            // The follow-up runs after this handler returns, so the browser is not disposed while
            // it is still raising the event.
            Dispatcher.BeginInvoke(() =>
            {
                if (cs.Length > 0) { _ = FnReturned(cs); return; }
                // Without cs, crypto moves on to waiting, and other kinds go back to the form.
                if (kind == "crypto") { FnWebDrop(); FnWaiting(null); } else FnBackToForm();
            });
        };
        core.Navigate(url);
        FnPollStart();
    }

    /// <summary>
    /// Only the host is shown, never the path or query.
    /// </summary>
    void FnHostShow(System.Uri u)
    {
        if (fnHost != null) fnHost.Text = u.Host;
    }

    /// <summary>
    /// Clearing fnWeb first makes handlers that compare against it stop acting; calling this again
    /// with no browser does nothing.
    /// </summary>
    void FnWebDrop()
    {
        var w = fnWeb; fnWeb = null; fnHost = null;
        if (w == null) return;
        try
        {
            // The frame's explicit height is cleared so it can size to the next content.
            if (fnFrame != null) fnFrame.ClearValue(FrameworkElement.HeightProperty);
            w.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Stops the poll, drops any browser and shows the form again with no error and posting
    /// cleared.
    /// </summary>
    void FnBackToForm()
    {
        fnPoll?.Stop(); fnPoll = null;
        FnWebDrop();
        fnErr = "";
        fnPosting = false;
        FnRender(false);
    }

    /// <summary>
    /// Replaces any running poll with a new five-second timer, which stops itself after 45 minutes,
    /// or at most 540 ticks.
    /// </summary>
    void FnPollStart()
    {
        fnPoll?.Stop();
        var started = System.DateTime.UtcNow;
        var busy = false;
        fnPoll = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };
        fnPoll.Tick += async (s, _) =>
        {
            // busy skips ticks while a previous balance request is still awaited, and
            // hidden-overlay ticks are skipped without stopping.
            if (busy || FundsOverlay.Visibility != Visibility.Visible) return;
            if (System.DateTime.UtcNow - started > System.TimeSpan.FromMinutes(45))
            {
                (s as DispatcherTimer)?.Stop();
                return;
            }
            busy = true;
            try
            {
                var me = await Account.Me();
                // The balance must exceed the opening balance, for example 3250 over 1250, and the
                // timer must still be current, so a replaced timer's late reply is ignored; failed
                // requests are ignored and the next tick tries again.
                if (me.Status == 200 && me.BalanceCents > fnStartBalance && ReferenceEquals(fnPoll, s))
                    FnDone(me.BalanceCents);
            }
            catch { }
            busy = false;
        };
        fnPoll.Start();
    }

    /// <summary>
    /// Leaves the browser for the waiting view and asks the site to settle the cs session; the poll
    /// keeps running, so it can still catch a rise this call misses.
    /// </summary>
    async Task FnReturned(string cs)
    {
        FnWebDrop();
        FnWaiting(null);
        try
        {
            var r = await FundsSite.Done(cs, fnCts?.Token ?? default);
            // FnDone runs only for an integer balance_cents above the opening balance; any other
            // reply leaves the panel waiting.
            if (r is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty("balance_cents", out var b) && b.TryGetInt32(out var c) && c > fnStartBalance)
                FnDone(c);
        }
        catch (System.Exception e)
        {
            // Failures are only logged; the panel stays in the waiting state.
            Paths.Log("funds done: " + e.Message);
        }
    }
}
