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
using System.Windows.Threading;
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
    NdView? ndV;                           // the page as loaded
    TextBox? ndName, ndProxy;              // made once per open, so what is typed outlives a redraw
    Grid? ndNameBox, ndProxyBox;           // the same with their hints
    Border? ndFrame;                       // the card on the overlay
    FrameworkElement? ndBody;              // the card's body, which NdFit sizes
    DispatcherTimer? ndClockTimer, ndCreep; // the preview's clock; the progress bar's creep
    Border? ndBar;                         // the progress bar's fill
    TextBlock? ndCreepLabel;               // its percent
    double ndPct;                          // how far the new phone is, 0-100
    TextBlock? ndPvTime, ndPvDate, ndPvClock; // the preview's status-bar time, date and clock
    static readonly Brush NdErrBg = Palette.Make(0xF0, 0x6C, 0x6C, 0x1A);
    static readonly Brush NdErrStroke = Palette.Make(0xF0, 0x6C, 0x6C, 0x59);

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
            CornerRadius = new CornerRadius(16), HorizontalAlignment = HorizontalAlignment.Center,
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

    /// <summary>
    /// Draws the panel from the state: the choices on the left, the preview, total and button on
    /// the right. Every pick draws it again.
    /// </summary>
    void NdRender()
    {
        var v = ndV;
        if (v == null || !v.Ok || NewDevOverlay.Visibility != Visibility.Visible) return;
        var left = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        if (v.Kinds.Count > 0) left.Children.Add(FnGrid(v.Kinds.Select(NdKindTile).ToList(), v.Kinds.Count));
        var model = v.RealModels.FirstOrDefault(m => m.Value == ndModel);
        if (ndKind == "phys") NdChips(left, NdT("Model"), v.RealModels, ndModel, x => ndModel = x, "NdModel_");
        // A physical model offers only its own Android versions.
        NdChips(left, v.AndroidLabel, v.Android, ndAndroid, x => ndAndroid = x, "NdAndroid_",
            o => ndKind == "phys" && model != null && !model.Android.Contains(o.Value));
        left.Children.Add(NdLabel(v.NetLabel));
        left.Children.Add(NdNetSwitch(v));
        if (ndNet == "cn")
        {
            NdChips(left, v.TypeLabel, v.Types, ndType, x =>
            {
                // Another type may list other countries: the country stays if the new list has it.
                ndType = x;
                if (NdCountries().All(c => c.Value != ndCountry || c.Off)) ndCountry = NdCountries().FirstOrDefault(c => !c.Off)?.Value ?? "";
            }, "NdType_");
            var cc = new ComboBox { Height = 42, FontSize = 14 };
            AutomationProperties.SetAutomationId(cc, "NdCountry");
            foreach (var c in NdCountries())
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(Flag(c.Value, 16));
                row.Children.Add(new TextBlock { Text = c.Label, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                cc.Items.Add(new ComboBoxItem { Content = row, Tag = c.Value, IsEnabled = !c.Off });
                if (c.Value == ndCountry) cc.SelectedIndex = cc.Items.Count - 1;
            }
            cc.SelectionChanged += (_, _) => { if (cc.SelectedItem is ComboBoxItem { Tag: string t }) { ndCountry = t; NdRender(); } };
            left.Children.Add(NdLabel(v.CountryLabel));
            left.Children.Add(cc);
        }
        if (ndNet == "custom")
        {
            NdChips(left, v.ProtoLabel, v.Protocols, ndProto, x => ndProto = x, "NdProto_");
            left.Children.Add(NdLabel(v.ProxyLabel));
            left.Children.Add(NdKeep(ndProxyBox!));
            if (v.ProxyFormats.Length > 0)
                left.Children.Add(new TextBlock { Text = v.ProxyFormats, FontSize = 12, Foreground = Faint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        }
        left.Children.Add(NdLabel(v.NameLabel));
        left.Children.Add(NdKeep(ndNameBox!));
        left.Children.Add(NdPlan(v));
        if (ndErr.Length > 0)
            left.Children.Add(new Border { Background = NdErrBg, BorderBrush = NdErrStroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, PopPad, 0, 0),
                Child = new TextBlock { Text = ndErr, Foreground = NdErrText, FontSize = 13, TextWrapping = TextWrapping.Wrap } });

        // The choices stay scrolled where they were when the panel is drawn again.
        var was = (ndBody as Grid)?.Children.OfType<ScrollViewer>().FirstOrDefault()?.VerticalOffset ?? 0;
        var sv = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        sv.Loaded += (_, _) => sv.ScrollToVerticalOffset(was);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        body.Children.Add(sv);
        var right = NdRight(v);
        Grid.SetColumn(right, 1);
        body.Children.Add(right);
        ndBody = body;
        NdFrame(body, v.Title.Length > 0 ? v.Title : NdT("New device"), 880);
    }

    // A row of option tiles under their label; a pick sets the value and draws the panel again.
    // A locked option opens its page on the site instead.
    void NdChips(StackPanel into, string label, List<NdOpt> opts, string cur, Action<string> set, string id, Func<NdOpt, bool>? off = null)
    {
        if (opts.Count == 0) return;
        into.Children.Add(NdLabel(label));
        var tiles = new List<Button>();
        foreach (var o in opts)
        {
            var b = NdBtn(10, new TextBlock { Text = o.Label, FontSize = 13.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, o.Value == cur, new Thickness(8, 0, 8, 0), id + o.Value);
            b.Height = 40;
            b.IsEnabled = !(off?.Invoke(o) ?? false);
            if (o.Locked) b.Opacity = 0.6;
            var value = o.Value;
            var url = o.Url;
            b.Click += (_, _) =>
            {
                if (o.Locked) { if (url.Length > 0) OpenSite(url); return; }
                set(value); ndErr = ndErrUrl = ""; NdRender();
            };
            tiles.Add(b);
        }
        into.Children.Add(FnGrid(tiles, Math.Min(4, tiles.Count)));
    }

    // A section's label in the panel.
    TextBlock NdLabel(string text) => FnCap(text, 18);

    // A box kept across redraws leaves the panel drawn before, so the new one can take it.
    static UIElement NdKeep(Grid box)
    {
        (box.Parent as Panel)?.Children.Remove(box);
        return box;
    }

    // A round choice mark: a ring, with a dot when chosen.
    FrameworkElement NdRadio(bool on)
    {
        var g = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = on ? TextBrush : Muted, StrokeThickness = 1.5 });
        if (on) g.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = TextBrush });
        return g;
    }

    // A button drawn as a rounded box of its own background, border and padding around its content.
    static ControlTemplate NdTpl(double radius)
    {
        var box = new FrameworkElementFactory(typeof(Border));
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        box.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        box.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        box.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        box.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        box.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = box };
    }

    /// <summary>The chosen network type's countries: the list the type names, else "all".</summary>
    List<NdOpt> NdCountries()
    {
        if (ndV == null) return new();
        var list = ndV.Types.FirstOrDefault(t => t.Value == ndType)?.List is { Length: > 0 } l ? l : "all";
        return ndV.Countries.GetValueOrDefault(list) ?? new();
    }

    /// <summary>The chosen plan's total, or null when the page gives none.</summary>
    NdTotal? NdTot() => ndV?.Totals.GetValueOrDefault(ndMode);

    // Why no device can be made now, with the page's button (a plan, funds...).
    UIElement NdBlocked(NdView v)
    {
        var c = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        c.Children.Add(new TextBlock { Text = v.BlockText, Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        if (v.BlockBtn.Length > 0 && v.BlockUrl.Length > 0)
        {
            var b = new Button { Style = (Style)FindResource("Solid"), Content = v.BlockBtn, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            var url = v.BlockUrl;
            b.Click += (_, _) => { NdClose(); OpenSite(url); };
            c.Children.Add(b);
        }
        return c;
    }

    /// <summary>
    /// Follows the new phone's start (NewDevSite.Boot) until it runs: the bar creeps toward each
    /// stage's cap and moves on when the site tells the next stage. Closed meanwhile, the phone
    /// starts on its own.
    /// </summary>
    async Task NdBoot(string label, string ext, List<string> warn)
    {
        ndBooting = true;
        ndPct = 0;
        NdStage("create");
        ndCreep?.Start();
        var ct = ndCts?.Token ?? CancellationToken.None;
        for (var until = DateTime.UtcNow.AddMinutes(5); ext.Length > 0 && DateTime.UtcNow < until;)
        {
            JsonElement? r = null;
            try
            {
                await Task.Delay(2000, ct);
                r = await NewDevSite.Boot(ext, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { Paths.Log("newdev boot: " + e.Message); }
            if (!ndBooting) return;
            if (r is not { ValueKind: JsonValueKind.Object } j) continue;
            if (Api.J(j, "done") == "true")
            {
                ndBooting = false;
                NdClose();
                Toast(warn.Count > 0 ? string.Join(" ", warn) : L.T("{0} is ready", label.Length > 0 ? label : L.T("The phone")), false);
                _ = RefreshDevices(true);
                return;
            }
            if (Api.J(j, "stage") is { Length: > 0 } st && st != ndStage) NdStage(st);
        }
        // No end in sight: the panel closes and says the phone keeps starting.
        if (ndBooting) NdClose();
    }

    // A stage reached: the bar takes at least the cap of the stage before (create 32, boot 70, check 94).
    void NdStage(string st)
    {
        ndPct = Math.Max(ndPct, ndStage switch { "create" => 32, "boot" => 70, "check" => 94, _ => 0 });
        ndStage = st;
        ndStageLabel = st switch
        {
            "create" => NdT("Creating the phone…"), "boot" => NdT("Starting Android…"),
            "check" => NdT("Checking the network…"), _ => NdT("Almost ready…"),
        };
        NdRender();
    }
}
