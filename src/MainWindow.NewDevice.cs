using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

#nullable enable
namespace Ixvanor;

/// <summary>Open a new device, with the choices the panel's own page offers.</summary>
public partial class MainWindow
{
    /// One open attempt at a time. Cancelled on close, so a slow page load cannot
    /// land its result on a dialog that has been thrown away.
    CancellationTokenSource? ndCts;
    /// <summary>
    /// ndPosting blocks closing while a request is in flight; ndBooting makes close report that the
    /// phone keeps starting.
    /// </summary>
    bool ndPosting, ndBooting;

    /// The page's own wording for a text, else the app's translation.
    string NdT(string k) =>
        ndV != null && ndV.T.TryGetValue(k, out var s) && s.Length > 0 ? s : L.T(k);

    async Task NewDevOpen()
    {
        // A second open while the overlay is showing is ignored.
        if (NewDevOverlay.Visibility == Visibility.Visible) return;
        NdKeysInit();
        // Any earlier load is cancelled before its token source is replaced.
        ndCts?.Cancel();
        ndCts = new CancellationTokenSource();
        var ct = ndCts.Token;
        ndV = null;
        ndErr = ndErrUrl = ndStage = ndNotice = "";
        ndPosting = ndBooting = false;
        NdFrame(NdLoading(), L.T("New device"), 880);
        NewDevOverlay.Visibility = Visibility.Visible;
        NdView? v = null;
        try { v = await NewDevSite.Load(ct); }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { Paths.Log("newdev: " + e.Message); }
        // The user may have closed the overlay while the page loaded; the result is then dropped.
        if (ct.IsCancellationRequested || NewDevOverlay.Visibility != Visibility.Visible) return;
        if (v == null)
        {  // The page did not parse as it should - send the user to the page proper.
            NdClose();
            OpenUrl("https://panel.example/app/new.php");
            return;
        }
        // A notice from the page about an earlier request is shown, and devices reload as it may
        // have changed the list.
        if (v.PendingNotice.Length > 0) { Toast(v.PendingNotice, !v.PendingOk); _ = RefreshDevices(true); }
        ndV = v;
        if (!v.Ok) { NdFrame(NdBlocked(v), v.BlockTitle.Length > 0 ? v.BlockTitle : NdT("New device"), 520); return; }
        ndKind = "cloud";
        ndAndroid = string.IsNullOrEmpty(v.AndroidValue)
            ? v.Android.FirstOrDefault(o => !o.Locked)?.Value ?? "" : v.AndroidValue;
        ndNet = v.NetCards.Any(c => c.Value == v.NetValue)
            ? v.NetValue : v.NetCards.FirstOrDefault()?.Value ?? "custom";
        ndType = string.IsNullOrEmpty(v.TypeValue)
            ? v.Types.FirstOrDefault()?.Value ?? "" : v.TypeValue;
        // The preset country is used only if it is not switched off; else the first enabled
        // country.
        ndCountry = NdCountries().FirstOrDefault(c => c.Value == v.CountryValue && !c.Off)?.Value
            ?? NdCountries().FirstOrDefault(c => !c.Off)?.Value ?? "";
        ndMode = v.PlanValue;
        ndModel = v.RealModels.FirstOrDefault()?.Value ?? "";
        ndProto = v.Protocols.FirstOrDefault()?.Value ?? "socks5";
        ndName = new TextBox { Style = (Style)FindResource("Field"), Height = 42, FontSize = 14,
            Padding = new Thickness(5, 0, 5, 0), MaxLength = v.NameMax,
            Background = (Brush)FindResource("CardBg"), BorderBrush = NdStroke };
        AutomationProperties.SetAutomationId(ndName, "NdName");
        ndNameBox = WithHint(ndName, v.NamePh);
        ndProxy = new TextBox { Style = (Style)FindResource("Field"), Height = 42, FontSize = 13.5,
            Padding = new Thickness(5, 0, 5, 0), FontFamily = (FontFamily)FindResource("Mono"),
            Background = (Brush)FindResource("CardBg"), BorderBrush = NdStroke };
        AutomationProperties.SetAutomationId(ndProxy, "NdProxy");
        ndProxyBox = WithHint(ndProxy, v.ProxyPh);
        // Drop the error as soon as the proxy text changes.
        ndProxy.TextChanged += (_, _) =>
        { if (ndErr.Length > 0 && !ndPosting) { ndErr = ndErrUrl = ""; NdRender(); } };
        NdRender();
    }

    void NdClose()
    {
        ndCts?.Cancel();
        ndClockTimer?.Stop();
        ndCreep?.Stop();
        NewDevOverlay.Visibility = Visibility.Collapsed;
        NewDevOverlay.Children.Clear();
        bool boot = ndBooting;
        ndBooting = ndPosting = false;
        if (boot) { Toast(L.T("The phone keeps starting - it shows up in Devices in a minute or two."), false); _ = RefreshDevices(true); }
    }

    bool ndKeys;
    void NdKeysInit()
    {
        // Handlers attach once per window; without this flag each open would stack another set.
        if (ndKeys) return;
        ndKeys = true;
        PreviewKeyDown += (_, e) =>
        {
            if (NewDevOverlay.Visibility != Visibility.Visible) return;
            if (e.Key == Key.Escape && !ndPosting) { NdClose(); e.Handled = true; return; }
        };
        NewDevOverlay.IsVisibleChanged += (_, _) => LiveCover();
        NewDevOverlay.MouseLeftButtonDown += (_, e) =>
        { if (ReferenceEquals(e.OriginalSource, NewDevOverlay) && !ndPosting && !ndBooting) NdClose(); };
        SizeChanged += (_, _) => NdFit();
    }

    void NdFrame(UIElement body, string title, double width)
    {
        var head = new DockPanel { Margin = new Thickness(24, PopPad, PopPad, PopPad) };
        var x = new Button { Style = (Style)FindResource("Subtle"), Width = 32, Height = 32, Padding = new Thickness(0),
            Content = G("\uE711", 12, Muted), ToolTip = NdT("Close"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(x, "NdClose");
        x.Click += (_, _) => { if (!ndPosting) NdClose(); };
        DockPanel.SetDock(x, Dock.Right); head.Children.Add(x);
        head.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)FindResource("Display"), VerticalAlignment = VerticalAlignment.Center });
        var panel = new DockPanel();
        var top = new Border { BorderBrush = NdLine, BorderThickness = new Thickness(0, 0, 0, 1), Child = head };
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        panel.Children.Add(body);
        ndFrame = new Border { Background = (Brush)FindResource("Pane"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x34, 0x34, 0x42)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(PopPad), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true, Child = panel, Tag = width,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 40, ShadowDepth = 8, Opacity = 0.55 } };
        // A new body that is not the sized body stops NdFit from resizing the old one.
        if (!ReferenceEquals(body, ndBody)) ndBody = null;
        NewDevOverlay.Children.Clear();
        NewDevOverlay.Children.Add(ndFrame);
        NdFit();
    }

    /// Fits the card inside the window with 24 px to spare on each side.
    void NdFit()
    {
        // Skipped when there is no card, or when the overlay is hidden and the card is detached.
        if (ndFrame == null || (NewDevOverlay.Visibility != Visibility.Visible && ndFrame.Parent == null)) return;
        var sw = ActualWidth > 0 ? ActualWidth : 1100;
        var sh = ActualHeight > 0 ? ActualHeight : 760;
        // The card width comes from Tag, 880 if unset; example: a 900 px window gives min(880,
        // 852) = 852.
        ndFrame.Width = Math.Min(ndFrame.Tag is double w ? w : 880, sw - 48);
        ndFrame.MaxHeight = sh - 48;
        // 66 leaves room for the header; example: a 760 px window gives 646, clamped to 600.
        if (ndBody != null) ndBody.Height = Math.Clamp(sh - 48 - 66, 440, 600);
    }

    UIElement NdLoading()
    {
        var g = new Grid { Height = 560 };
        g.Children.Add(new TextBlock { Text = L.T("Loading…"), Foreground = Faint, FontSize = 13.5,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return g;
    }
}
