/*
 * Builds the right-hand panel of the new-device dialog and sends its create request. NdRight
 * stacks a header with flag and title, a footer with either a stage progress bar or a cost readout
 * plus the action button, and a phone preview that fills the rest. NdPhone stores the preview's
 * text blocks in fields, and NdClock then fills them with the chosen country's local time and
 * refreshes them on a timer. A progress timer raises ndPct toward a per-stage cap, and NdBarPaint
 * redraws the bar and percent from it. NdCreate posts the form, sets error state and re-renders
 * through NdRender, or refreshes the device list and hands off to NdBoot.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private FrameworkElement NdRight(NdView v)
    {
        var right = new DockPanel { Margin = new Thickness(24), LastChildFill = true };
        // On the "cn" network the country comes from NdCountries by ndCountry; otherwise it comes
        // from the "all" list, matched to v.Region ignoring case. If nothing matches, cur is null.
        var cur = ndNet == "cn"
            ? NdCountries().FirstOrDefault(x => x.Value == ndCountry)
            : ndV.Countries.GetValueOrDefault("all")?.FirstOrDefault(x => x.Value.Equals(v.Region, StringComparison.OrdinalIgnoreCase));
        // Falls back to "UTC" when no country matched or it has no Tz; NdClock resolves the id
        // later.
        ndTz = (cur?.Tz is { Length: > 0 } ctz) ? ctz : "UTC";

        // Cloud device panel
        var cloudHead = new DockPanel { Margin = new Thickness(0) };
        // The flag and the country subtitle only appear when a country matched.
        if (cur is not null)
        {
            var flag = FlagRect(cur.Value);
            flag.Width = 30; flag.Height = 22;
            flag.Margin = new Thickness(0, 0, 12, 0);
            flag.ToolTip = null;
            DockPanel.SetDock(flag, Dock.Left);
            cloudHead.Children.Add(flag);
        }
        var tcol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // For a physical phone the title is the label of the model matching ndModel, else generic
        // text; every other kind reads as a cloud phone.
        var dtitle = ndKind == "phys"
            ? (v.RealModels.FirstOrDefault(m => m.Value == ndModel)?.Label ?? NdT("Physical phone"))
            : NdT("Cloud phone");
        tcol.Children.Add(new TextBlock { Text = dtitle, FontSize = 16, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display"), TextTrimming = TextTrimming.CharacterEllipsis });
        if (cur is not null)
            tcol.Children.Add(new TextBlock { Text = cur.Label, FontSize = 12.5, Foreground = Muted, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        cloudHead.Children.Add(tcol);

        {
            // Docked top here and the footer docked bottom, so the preview grid, added last, fills
            // the space between through LastChildFill.
            var border = new Border
            {
                BorderBrush = NdLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 16)
            };
            border.Child = cloudHead;
            DockPanel.SetDock(border, Dock.Top);
            right.Children.Add(border);
        }

        var footer = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        // May be null, in which case the idle branch below adds nothing and only the button shows.
        var total = NdTot();

        // Progress row with stage label, bar, and counter (Create/Boot phase only)
        if (ndStage.Length > 0)
        {
            var prow = new DockPanel();
            // Added first and docked right, so the stage label takes the remaining width and trims
            // with an ellipsis.
            var pnum = new TextBlock { Text = ((int)ndPct) + "%", FontSize = 12.5, Foreground = Muted, FontFamily = (FontFamily)FindResource("Mono"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(pnum, Dock.Right);
            prow.Children.Add(pnum);
            var pstage = new TextBlock { Text = ndStageLabel, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Bottom, TextTrimming = TextTrimming.CharacterEllipsis };
            System.Windows.Automation.AutomationProperties.SetAutomationId(pstage, "NdStage");
            prow.Children.Add(pstage);
            footer.Children.Add(prow);
            var track = new Grid { Height = 4, Margin = new Thickness(0, 8, 0, 0) };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = (Brush)FindResource("Control") });
            // Starts at zero width; NdBarPaint sets the real width once the track has been laid
            // out.
            ndBar = new Border { CornerRadius = new CornerRadius(2), Background = TextBrush,
                                 HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            track.Children.Add(ndBar);
            // ActualWidth is zero until layout, so the bar is painted again whenever the track
            // gets or changes its size.
            track.SizeChanged += (_, _) => NdBarPaint(pnum);
            // The timer is kept across renders and created only once.
            ndCreep ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Removing before adding leaves exactly one subscription, so repeated renders never
            // stack duplicate ticks.
            ndCreep.Tick -= NdCreepTick;
            ndCreep.Tick += NdCreepTick;
            // Points the ticks at the label of the newest render, since each render makes a new
            // text block.
            ndCreepLabel = pnum;
            footer.Children.Add(track);
        }

        // Total readout (idle phase)
        else if (total is not null)
        {
            var hr = new Rectangle
            {
                Height = 1,
                Stroke = new SolidColorBrush(Color.FromRgb(58, 58, 72)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                SnapsToDevicePixels = true
            };
            footer.Children.Add(hr);
            var rrow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // When the total is short, the amount shows in the error colour.
            var rv = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Bottom, Foreground = total.Short ? NdErrText : TextBrush };
            rv.Inlines.Add(new Run(total.Value));
            if (total.Unit.Length > 0) rv.Inlines.Add(new Run(total.Unit) { FontSize = 12.5, FontWeight = FontWeights.Normal, Foreground = Muted });
            System.Windows.Automation.AutomationProperties.SetAutomationId(rv, "NdTotal");
            DockPanel.SetDock(rv, Dock.Right);
            rrow.Children.Add(rv);
            rrow.Children.Add(new TextBlock { Text = total.Label, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) });
            footer.Children.Add(rrow);
        }
        // Text precedence: booting, then posting ("Opening…" when the total is a payment), then a
        // funds link ("Add funds"), then the total's own button text, then the view's CreateLabel,
        // then the default.
        var go = new Button
        {
            Style = (Style)FindResource("Solid"),
            Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 16, 0, 0), FontSize = 14,
            Content = ndBooting ? NdT("Starting…")
                    : ndPosting ? ((total?.Pay ?? false) ? NdT("Opening…") : NdT("Creating…"))
                    : (ndErrUrl.Length > 0 ? NdT("Add funds") : ((total?.Button is { Length: > 0 } b) ? b : (v.CreateLabel.Length > 0 ? v.CreateLabel : NdT("Create device"))))
        };
        // Disabled while a request or boot is running, when the total says so, or when no Android
        // version is chosen.
        go.IsEnabled = !(ndPosting || ndBooting || (total?.Disabled ?? false)) && ndAndroid.Length > 0;
        System.Windows.Automation.AutomationProperties.SetAutomationId(go, "NdGo");
        // With a funds URL pending, the click opens the site instead of creating; the Task from
        // NdCreate is not awaited.
        go.Click += (_, _) => { if (ndErrUrl.Length > 0) OpenSite(ndErrUrl); else NdCreate(); };
        footer.Children.Add(go);
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(footer);

        // Visual stage: glow behind the phone preview.
        var full = new Grid();
        // A blurred glow behind the phone; it ignores hit testing so it never takes clicks.
        full.Children.Add(new Ellipse
        {
            Width = 260, Height = 200,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10),
            IsHitTestVisible = false,
            Fill = new RadialGradientBrush(
                ndKind == "phys" ? Color.FromArgb(80, 240, 138, 60) : Color.FromArgb(82, 138, 63, 252),
                Color.FromArgb(0, 59, 111, 216)),
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 40 }
        });
        full.Children.Add(NdPhone());
        right.Children.Add(full);

        // ClipToBounds keeps the glow's blur and the phone's shadow inside the panel.
        var result = new Border { BorderBrush = NdLine, BorderThickness = new Thickness(1, 0, 0, 0), Child = right, ClipToBounds = true };
        // Runs after NdPhone so the preview's time and date blocks already exist to be filled.
        NdClock();
        return result;
    }

    /// <summary>The stage fills toward its cap, paced 32/70/94, so the bar arrives nearly full and
    /// the real stage snaps it to 100. The number rounds from the bar, so the two never disagree.</summary>
    private void NdCreepTick(object? s, EventArgs e)
    {
        // Any other stage caps at 100.
        double cap = ndStage switch { "create" => 32, "boot" => 70, "check" => 94, _ => 100 };
        // Each tick moves 4% of the remaining gap, at least 0.15, and never past the cap. Example:
        // boot, ndPct 32 gives 32 + max(0.15, 38 × 0.04) = 33.52.
        if (ndPct < cap) ndPct = Math.Min(cap, ndPct + Math.Max(0.15, (cap - ndPct) * 0.04));
        NdBarPaint(ndCreepLabel);
    }

    /// <summary>Fills by width, not by margin, so the ends are round.</summary>
    private void NdBarPaint(TextBlock? pc)
    {
        // Skipped until the bar sits in a laid-out Grid; ndPct is clamped to 0–100, so a 300-wide
        // track at 33.52 gives a bar 100.56 wide.
        if (ndBar?.Parent is Grid g && g.ActualWidth > 0)
            ndBar.Width = g.ActualWidth * Math.Clamp(ndPct, 0, 100) / 100;
        // The cast truncates, so 33.52 shows as "33%".
        if (pc is not null) pc.Text = ((int)ndPct).ToString() + "%";
    }

    /// <summary>Quick Create preview - a 158x316 phone with the purple-to-blue lens and its halos;
    /// a physical phone gets a warm orange light instead, no product name anywhere.</summary>
    private FrameworkElement NdPhone()
    {
        // True selects the warm orange palette; every other kind gets the purple-to-blue one.
        bool o = ndKind == "phys";
        var g = new Grid();
        // Three stacked layers: a dark base, a glow from above the top edge, and a glow from below
        // the bottom edge.
        g.Children.Add(new Border { CornerRadius = new CornerRadius(23), Background = new SolidColorBrush(o ? Color.FromRgb(28, 18, 12) : Color.FromRgb(14, 16, 38)) });
        g.Children.Add(new Border { CornerRadius = new CornerRadius(23), Background = new RadialGradientBrush
        {
            Center = new Point(0.6, -0.08), GradientOrigin = new Point(0.6, -0.08), RadiusX = 1.5, RadiusY = 0.6,
            GradientStops = o ? new GradientStopCollection { new(Color.FromRgb(240, 138, 60), 0), new(Color.FromRgb(158, 74, 34), 0.4), new(Color.FromArgb(0, 80, 30, 10), 0.72) }
                              : new GradientStopCollection { new(Color.FromRgb(123, 63, 242), 0), new(Color.FromRgb(59, 45, 158), 0.4), new(Color.FromArgb(0, 30, 30, 90), 0.72) }
        } });
        g.Children.Add(new Border { CornerRadius = new CornerRadius(23), Background = new RadialGradientBrush
        {
            Center = new Point(0.3, 1.1), GradientOrigin = new Point(0.3, 1.1), RadiusX = 1.2, RadiusY = 0.7,
            GradientStops = o ? new GradientStopCollection { new(Color.FromRgb(224, 160, 80), 0), new(Color.FromRgb(107, 58, 29), 0.35), new(Colors.Transparent, 0.6) }
                              : new GradientStopCollection { new(Color.FromRgb(59, 111, 216), 0), new(Color.FromRgb(29, 45, 107), 0.35), new(Colors.Transparent, 0.6) }
        } });
        var hdr = new DockPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 11, 14, 0) };
        // Battery glyph: an outlined box holding a white fill 10 wide.
        var curHdr = new Border { Width = 18, Height = 9, BorderBrush = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)), BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(3), Padding = new Thickness(1) };
        curHdr.Child = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left, Width = 10 };
        DockPanel.SetDock(curHdr, Dock.Right);
        hdr.Children.Add(curHdr);
        // These fields are replaced on every build, so NdClock always writes to the newest
        // preview.
        ndPvTime = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        hdr.Children.Add(ndPvTime);
        g.Children.Add(hdr);
        var times = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 55, 0, 0) };
        ndPvDate = new TextBlock { FontSize = 11, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Center };
        ndPvClock = new TextBlock { FontSize = 50, FontWeight = FontWeights.Light, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
        times.Children.Add(ndPvDate); times.Children.Add(ndPvClock);
        g.Children.Add(times);
        // Shows the selected Android version when one is set.
        g.Children.Add(new TextBlock {
            Text = ndAndroid.Length > 0 ? "ANDROID " + ndAndroid : "ANDROID",
            FontSize = 9.5, FontFamily = (FontFamily)FindResource("Mono"),
            Foreground = new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 22) });
        // Outer frame 158×316; the 7 padding is the bezel around the inner grid's rounded screen.
        var ph = new Border
        {
            Width = 158, Height = 316, Padding = new Thickness(7), CornerRadius = new CornerRadius(30),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(Color.FromRgb(42, 42, 48), Color.FromRgb(30, 30, 38), 45),
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 52, 59)), BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 14, Opacity = .6 }
        };
        ph.Child = g;
        return ph;
    }

    private void NdClock()
    {
        // Stays UTC if the zone lookup or conversion throws.
        var now = DateTime.UtcNow;
        try
        {
            // Tries the id as a system zone, then as an IANA id mapped to a Windows id, and
            // otherwise uses UTC.
            TimeZoneInfo zone = TimeZoneInfo.TryFindSystemTimeZoneById(ndTz, out var z) ? z
                : TimeZoneInfo.TryConvertIanaIdToWindowsId(ndTz, out var w) && TimeZoneInfo.TryFindSystemTimeZoneById(w, out var z2) ? z2
                : TimeZoneInfo.Utc;
            now = TimeZoneInfo.ConvertTimeFromUtc(now, zone);
        }
        catch { }
        // Invariant culture keeps day and month names in English on any locale.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        if (ndPvClock != null) ndPvClock.Text = now.ToString("HH:mm", c);
        if (ndPvTime != null) ndPvTime.Text = now.ToString("HH:mm", c);
        if (ndPvDate != null) ndPvDate.Text = now.ToString("ddd, d MMM", c);
        // Created once; each tick calls NdClock again, which rewrites whichever preview fields are
        // current, so the shown minute lags by at most 20 seconds.
        if (ndClockTimer is null)
        {
            ndClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            ndClockTimer.Tick += (_, _) => NdClock();
        }
        if (!ndClockTimer.IsEnabled) ndClockTimer.Start();
    }

    private async Task NdCreate()
    {
        var v = ndV;
        // Guards against re-entry while a create or boot is already running.
        if (v is null || ndPosting || ndBooting) return;
        var tot = NdTot();
        // A total marked disabled blocks the request even if the button were clicked.
        if (tot?.Disabled ?? false) return;
        // One rid per tap: a retry of a dropped connection reuses it.
        string rid = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The rid is 16 random bytes as 32 lowercase hex characters, sent so the site can
        // recognise the retry below.
        var body = new Dictionary<string, object?> { ["rid"] = rid, ["kind"] = ndKind, ["android"] = ndAndroid };
        body["label"] = ndName?.Text.Trim() ?? "";
        body["net"] = ndNet; body["ntype"] = ndType; body["ncountry"] = ndCountry; body["region"] = v.Region; body["proto"] = ndProto;
        // The proxy text is only sent for the custom network; every other network sends it empty.
        body["proxy"] = ndNet == "custom" ? (ndProxy?.Text.Trim() ?? "") : "";
        body["billing_mode"] = ndMode; body["real_model"] = ndKind == "phys" ? ndModel : "";
        // Sets the posting flag and clears old errors before rendering, so the button shows
        // progress and is disabled during the request.
        ndPosting = true; ndErr = ndErrUrl = ""; NdRender();
        // Cancelling this token ends the request quietly: the posting flag is cleared and nothing
        // re-renders.
        var ct = ndCts?.Token ?? CancellationToken.None;
        JsonElement? r = null;
        // One retry on failure, with the same rid.
        for (int attempt = 0; attempt < 2 && r is null; attempt++)
        {
            // At most two attempts; the loop stops as soon as r is non-null. A null result also
            // leads to the second attempt.
            try { r = await NewDevSite.Create(body, ct); }
            catch (OperationCanceledException) { ndPosting = false; return; }
            catch (Exception e)
            {
                Paths.Log("newdev create: " + e.Message);
                // Only the first failure waits 1.5 seconds; the delay does not watch the token.
                if (attempt == 0) await Task.Delay(1500);
            }
        }
        ndPosting = false;
        // If the overlay was closed meanwhile, the result is dropped without rendering.
        if (NewDevOverlay.Visibility != Visibility.Visible) return;
        // Anything other than a JSON object, including no response at all, gets the generic
        // message.
        if (r is not { ValueKind: JsonValueKind.Object })
            { ndErr = L.T("The site did not answer - try again in a moment."); NdRender(); return; }
        // "processing" shows the site's message only; ndErrUrl stays empty from the reset above,
        // so no funds button appears.
        if (Api.J(r.Value, "error") == "processing")
        { ndErr = Api.J(r.Value, "message"); NdRender(); return; }  // no funds link
        // Success needs an "ok" property that is exactly JSON true.
        if (!r.Value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            ndErr = Api.J(r.Value, "message") is { Length: > 0 } m ? m : L.T("The site did not answer - try again in a moment.");
            ndErrUrl = Api.J(r.Value, "funds_url");
            // For a payment total the funds page opens at once; in every case a non-empty URL
            // turns the button into "Add funds".
            if (ndErrUrl.Length > 0) { if (tot?.Pay ?? false) OpenSite(ndErrUrl); }
            NdRender(); return;
        }
        string label = "", ext = "";
        // Only the first returned device supplies the name and ext passed to NdBoot.
        if (r.Value.TryGetProperty("devices", out var pv) && pv.ValueKind == JsonValueKind.Array && pv.GetArrayLength() > 0)
        { label = Api.J(pv[0], "name"); ext = Api.J(pv[0], "ext"); }
        ndNotice = Api.J(r.Value, "notice");
        if (ndNotice.Length > 0) Paths.Log("newdev: " + ndNotice);
        // Each array item becomes a string and empty ones are dropped; a missing or non-array
        // "warn" gives an empty list.
        var warn = r.Value.TryGetProperty("warn", out var wv)
            && wv.ValueKind == JsonValueKind.Array
            ? wv.EnumerateArray().Select(x => x.ToString()).Where(x => x.Length > 0).ToList()
            : [];

        // Refreshes the device list before the boot stage starts.
        RefreshDevices(true);
        await NdBoot(label, ext, warn);
    }
}
