/*
 * Builds the dashboard's overview panel and a progress ring, routes dashboard actions, and runs
 * the add-funds overlay. The overview is a row of period tabs over a four-card grid, and the grid
 * is refetched and refilled in place when a tab is clicked. FundsOpen closes any earlier checkout,
 * shows FundsOverlay with a loading state and asks Cab.Funds for a checkout. It then either passes
 * the URL to FnCheckout or puts a card or a note into a frame built by FnFrame. FnFrame keeps that
 * frame in fnFrame so FnFit can size it to the window. FundsClose cancels fnCts, stops fnPoll,
 * calls FnWebDrop, empties the overlay and refreshes the balance from Account.Me into the
 * settings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using TooltipService = System.Windows.Controls.ToolTipService;
using WinBox = System.Windows.Controls.ComboBox;
using Wpf.Ui.Controls;
using NBrush = System.Windows.Media.Brush;
using NGrid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;

namespace Ixvanor;

public partial class MainWindow
{
    // The dashboard's own colours: card lines and faces, and a ring's filled part over its track.
    static readonly NBrush DashBorder = Palette.Make(0x2A, 0x2A, 0x36);
    static readonly NBrush DashSurface = Palette.Make(0x1B, 0x1B, 0x24);
    static readonly NBrush RingOn = Palette.Make(0x4A, 0xDE, 0x80);
    static readonly NBrush RingTrack = Palette.Make(0x2C, 0x2C, 0x38);

    /// <summary>
    /// Draws a 156 by 156 ring whose filled arc covers the share left/total of the circle, starting
    /// at the top and running clockwise, with txt and label stacked in its centre.
    /// </summary>
    System.Windows.Controls.Grid Ring(long left, long total, string txt, string label, double fs)
    {
        // A total of zero or less gives 0, which avoids dividing by zero and shows only the track.
        // The clamp keeps a negative left, or a left above total, inside 0 to 1.
        var frac = total > 0 ? Math.Clamp((double)left / total, 0, 1) : 0;
        var g = new NGrid
        {
            Width = 156,
            Height = 156,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // The track is needed only when the ring is not full. At 0.999 or more a whole ellipse
        // replaces the arc, because an arc whose start and end points meet draws nothing.
        if (frac < 0.999)
            g.Children.Add(new Ellipse { Stroke = RingTrack, StrokeThickness = 10.4, Margin = new System.Windows.Thickness(0) });

        if (frac >= 0.999)
        {
            var full = new Ellipse { Stroke = RingOn, StrokeThickness = 10.4 };
            g.Children.Add(full);
        }
        else if (frac > 0)
        {
            // Worked case: left 30 of total 120 gives frac 0.25 and a = π/2, so p1 is (150.8, 78).
            // That is a quarter turn clockwise from p0 at (78, 5.2).
            var a = frac * 2 * Math.PI;
            var c = 78.0;
            // The radius 72.8 is 78 minus half the 10.4 stroke, so the arc runs along the middle
            // of the full ellipse's stroke and stays inside the box.
            var r = 72.8;
            var p0 = new System.Windows.Point(c, c - r);
            // The angle is measured clockwise from the top: x grows with its sine and y falls with
            // its cosine, which matches the Clockwise sweep below.
            var p1 = new System.Windows.Point(c + r * Math.Sin(a), c - r * Math.Cos(a));
            var fig = new PathFigure { StartPoint = p0, IsClosed = false };
            // isLargeArc is set past half so the arc takes the long way round. For 0.75 it sweeps
            // 270 degrees instead of the short 90 between the same two points.
            fig.Segments.Add(new ArcSegment(p1, new System.Windows.Size(r, r), 0, frac > 0.5,
                SweepDirection.Clockwise, true));
            var path = new System.Windows.Shapes.Path
            {
                Data = new PathGeometry(new[] { fig }),
                Stroke = RingOn,
                StrokeThickness = 10.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            g.Children.Add(path);
        }
        var sp = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = txt,
            FontFamily = (FontFamily)FindResource("Mono"),
            FontSize = fs,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontFamily = (FontFamily)FindResource("Mono"),
            FontSize = 11,
            Foreground = Faint,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 2, 0, 0)
        });
        g.Children.Add(sp);
        return g;
    }

    /// <summary>
    /// Builds the overview header, with the title and one toggle tab per entry of v.Periods, above
    /// a four-column card grid filled from v. Only the tab whose code equals v.Period starts
    /// checked.
    /// </summary>
    System.Windows.Controls.StackPanel DashOverview(DashView v)
    {
        var root = new System.Windows.Controls.StackPanel() { Margin = new System.Windows.Thickness(0, 22, 0, 0) };
        var head = new System.Windows.Controls.DockPanel() { Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        var tabs = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        foreach (var (code, label) in v.Periods)
        {
            var b = new System.Windows.Controls.Primitives.ToggleButton
            {
                Style = (Style)FindResource("SegTab"),
                Content = label,
                IsChecked = code == v.Period,
                Padding = new System.Windows.Thickness(12, 4, 12, 4),
                Tag = code
            };
            var copt = code;
            // The click first checks only the clicked tab, so a re-click cannot leave it
            // unchecked. dashPeriod is set before the await, so a later click replaces it.
            b.Click += async (_, _) =>
            {
                foreach (var t in tabs.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
                    t.IsChecked = (string)t.Tag == copt;
                if (dashPeriod == copt) return;
                dashPeriod = copt;
                var nv = await Cab.Dashboard(copt);
                // The reply is dropped if it is null, if the view has left "dashboard", or if
                // another period was chosen during the wait. This stops a slow older reply from
                // overwriting a newer one.
                if (nv == null || view != "dashboard" || dashPeriod != copt) return;
                dashLast = nv;
                // The same grid is refilled in place, so the header and tabs stay as they are.
                DashCardsFill(cards, nv);
            };
            tabs.Children.Add(b);
        }
        var seg = new System.Windows.Controls.Border
        {
            Style = (Style)FindResource("SegBox"),
            Child = Slide(tabs),
            Height = BarH,
            Padding = new System.Windows.Thickness(4),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The tabs are docked right and added before the title. The title, as the DockPanel's last
        // child, then fills the rest of the row on the left.
        DockPanel.SetDock(seg, Dock.Right);
        head.Children.Add(seg);
        head.Children.Add(new System.Windows.Controls.TextBlock { Text = L.T("Overview"), FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        root.Children.Add(head);
        DashCardsFill(cards, v);
        root.Children.Add(cards);
        return root;
    }

    /// <summary>
    /// Clears the grid and adds four cards, one per column 0 to 3. This lets it be called again on
    /// the same grid when the period changes.
    /// </summary>
    void DashCardsFill(System.Windows.Controls.Primitives.UniformGrid cards, DashView v)
    {
        void Card(string glyph, string title, string num, string unit, int col)
        {
            var p = new System.Windows.Controls.StackPanel();
            var head = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = glyph,
                FontFamily = (FontFamily)FindResource("Glyphs"),
                FontSize = 14,
                Foreground = Faint,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            });
            head.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Faint, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            p.Children.Add(head);
            var val = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 14, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            val.Inlines.Add(new Run(num) { FontSize = 26, FontWeight = FontWeights.SemiBold });
            // An empty unit adds no second run, which is how the Spent card shows its figure
            // alone.
            if (unit.Length > 0)
                val.Inlines.Add(new Run(unit) { FontSize = 14, Foreground = Faint, FontWeight = FontWeights.Medium });
            p.Children.Add(val);
            cards.Children.Add(new System.Windows.Controls.Border
            {
                Background = DashSurface,
                BorderBrush = DashBorder,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14),
                Padding = new System.Windows.Thickness(20, 18, 20, 20),
                Margin = new System.Windows.Thickness(col == 0 ? 0 : 6, 0, col == 3 ? 0 : 6, 0),
                Child = p
            });
        }
        cards.Children.Clear();
        // The devices card reads as count then cap: 3 devices with a cap of 5 shows "3" large,
        // followed by "  / 5" small.
        Card("\uE8EA", L.T("Devices"), v.Devices.ToString(), "  / " + v.Cap.ToString(), 0);
        Card("\uE823", L.T("Phone minutes"), v.MinutesText, " " + L.T("min"), 1);
        Card("\uE774", L.T("Network"), v.TrafficText, " " + v.TrafficUnit, 2);
        Card("\uE8C7", L.T("Spent"), v.SpentText, "", 3);
    }

    /// <summary>
    /// Routes a dashboard action. "devices" switches the view, and "new" runs the new-device click
    /// handler. Anything else is offered to FundsFromUrl first and is opened as a site only if that
    /// returns false.
    /// </summary>
    void DashGo(string what, string href)
    {
        if (what == "devices")
        {
            ShowView("devices");
            return;
        }
        if (what == "new")
        {
            OpenNewDevice_Click(this, new System.Windows.RoutedEventArgs());
            return;
        }
        if (FundsFromUrl(href)) return;
        OpenSite(href);
    }

    /// <summary>
    /// Uses the string for key k from fnV's table when fnV is set and the entry is non-empty.
    /// Otherwise it falls back to the localized English text en.
    /// </summary>
    string FnT(string k, string en)
        => fnV?.T.TryGetValue(k, out var t) == true && t.Length > 0 ? t : L.T(en);

    /// <summary>
    /// Does nothing when signed out. Otherwise it replaces any open checkout with a new one for
    /// method and amount.
    /// </summary>
    async Task FundsOpen(string method, int amount = 0)
    {
        if (!Account.SignedIn) return;
        // FundsClose runs first so an earlier checkout's token, poll and web view are let go
        // before fnCts is replaced.
        FundsClose();
        fnCts = new CancellationTokenSource();
        FundsOverlay.Visibility = System.Windows.Visibility.Visible;
        FnLoading(L.T("Checkout"));
        CabFunds p;
        // Cancellation returns without framing anything. Any other error is logged and handled
        // like a failed reply.
        try { p = await Cab.Funds(method, amount); }
        catch (OperationCanceledException) { return; }
        catch (Exception de) { Paths.Log("funds " + method + ": " + de.Message); p = null; }
        // If the overlay was closed while the request ran, the result is dropped instead of
        // reopening the panel.
        if (FundsOverlay.Visibility != System.Windows.Visibility.Visible) return;
        if (p != null && p.Ok)
        {
            // Both embedded kinds load in FnCheckout only when fnWebOk. If FnCheckout throws, the
            // error is logged and a note takes its place. Any other kind, or these kinds without
            // fnWebOk, gets the browser card.
            if (p.Kind == "web" && fnWebOk)
            {
                try { await FnCheckout(p.Url, p.Kind); }
                catch (Exception we) { Paths.Log("funds web: " + we.Message); FnFrame(FnNote(FnT("fnNoWindow", "This sign-in uses a built-in browser window, which did not load.")), L.T("Add funds"), 460); }
            }
            else if (p.Kind == "stripe" && fnWebOk)
            {
                try { await FnCheckout(p.Url, p.Kind); }
                catch (Exception se) { Paths.Log("funds card: " + se.Message); FnFrame(FnNote(FnT("fnNoWindow", "Payment needs a browser window, which did not load.")), L.T("Add funds"), 460); }
            }
            else FnFrame(FnCard(p), L.T("Add funds"), 460);
        }
        else FnFrame(FnNote(FnT("fnFailed", "Could not start the payment. Please try again.")), L.T("Add funds"), 460);
    }

    /// <summary>
    /// The order matters: the token is cancelled and the poll stopped before the overlay is
    /// emptied, so nothing running can add to it afterwards.
    /// </summary>
    void FundsClose()
    {
        fnCts?.Cancel();
        if (fnPoll != null)
        {
            fnPoll.Stop();
            fnPoll = null;
        }
        FnWebDrop();
        FundsOverlay.Visibility = System.Windows.Visibility.Collapsed;
        FundsOverlay.Children.Clear();
        // fnPosting is reset here so the header close button of the next frame works again.
        fnPosting = false;
        fnFrame = null;
        // The balance refresh is not awaited. It catches its own errors, so closing never waits on
        // the network.
        FundsRefreshBalance();
    }

    /// <summary>
    /// Copies balance, plan, trial, minutes and data left from Account.Me into S only on status
    /// 200, then saves and redraws the profile and balance label. A non-200 reply, an error or a
    /// signed-out state leaves S alone, and the stored balance is returned either way.
    /// </summary>
    async Task<int> FundsRefreshBalance()
    {
        try
        {
            if (Account.SignedIn)
            {
                var r = await Account.Me();
                if (r.Status == 200)
                {
                    S.BalanceCents = r.BalanceCents;
                    S.PlanName = r.PlanName;
                    S.Trial = r.Trial;
                    S.MinutesLeft = r.MinutesLeft;
                    S.GbLeftBytes = r.GbLeftBytes;
                    SaveSettings();
                    FillProfile();
                    AccBalance.Text = Money(S.BalanceCents);
                }
            }
        }
        catch (Exception e)
        {
            Paths.Log("funds balance: " + e.Message);
        }
        return S.BalanceCents;
    }

    /// <summary>
    /// Wraps body in a rounded panel with a title row and a close button, then makes it the only
    /// child of FundsOverlay. The width goes into Tag for FnFit to read. The title's left inset is
    /// 24 with no left element and 12 with one.
    /// </summary>
    void FnFrame(System.Windows.UIElement body, string title, double? width = null, System.Windows.UIElement left = null, System.Windows.UIElement right = null)
    {
        var head = new System.Windows.Controls.DockPanel
        {
            Margin = new System.Windows.Thickness(left == null ? 24 : 12, 12, 12, 12),
            MinHeight = 32
        };
        var close = new System.Windows.Controls.Button
        {
            Style = (Style)FindResource("Subtle"),
            Width = 32,
            Height = 32,
            Padding = new System.Windows.Thickness(0),
            Content = G("\uE711", 12, Muted),
            ToolTip = L.T("Close"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(close, "FnClose");
        // Closing is refused while fnPosting is set, so a payment being posted cannot be torn down
        // from the header.
        close.Click += (_, _) =>
        {
            if (!fnPosting) FundsClose();
        };
        // The close button is added first so it sits at the far right. An optional right element
        // docks just inside it, and the title, added last, fills the space between.
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
        }
        if (left != null)
        {
            DockPanel.SetDock(left, Dock.Left);
            head.Children.Add(left);
        }
        head.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var col = new System.Windows.Controls.DockPanel();
        var line = new System.Windows.Controls.Border { BorderBrush = NdLine, BorderThickness = new System.Windows.Thickness(0, 0, 0, 1), Child = head };
        DockPanel.SetDock(line, Dock.Top);
        col.Children.Add(line);
        col.Children.Add(body);
        fnFrame = new System.Windows.Controls.Border
        {
            Background = (NBrush)FindResource("Pane"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 52, 66)),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ClipToBounds = true,
            Tag = width,
            Child = col,
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Opacity = 0.55 }
        };
        FundsOverlay.Children.Clear();
        FundsOverlay.Children.Add(fnFrame);
        FnFit();
    }

    /// <summary>
    /// Sizes the current frame to the window. Before layout has run, 1100 by 760 is assumed. Width
    /// is the Tag width or 620, capped at window width minus 48: a 460 frame in a 480-wide window
    /// becomes 432.
    /// </summary>
    void FnFit()
    {
        if (fnFrame == null) return;
        double ow, oh;
        var aw = ActualWidth > 0 ? ActualWidth : 1100;
        oh = ActualHeight > 0 ? ActualHeight : 760;
        if (fnFrame.Tag is double w)
            ow = w;
        else
            ow = 620;
        fnFrame.Width = Math.Min(ow, aw - 48);
        // Height is only capped here. With a web view present the frame also gets a fixed height
        // of up to 820, so 760 tall gives 712.
        fnFrame.MaxHeight = oh - 48;
        if (fnWeb != null)
        {
            fnFrame.Height = Math.Min(820, oh - 48);
        }
    }

    /// <summary>
    /// A message with its own close button. Unlike the header button, this one closes without
    /// checking fnPosting.
    /// </summary>
    System.Windows.UIElement FnNote(string text)
    {
        var c = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 22, 24, 22) };
        c.Children.Add(new System.Windows.Controls.TextBlock { Text = text, Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        var close = new System.Windows.Controls.Button { Style = (Style)FindResource("Outline"), Content = L.T("Close"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 20, 0, 0) };
        close.Click += (_, _) => FundsClose();
        c.Children.Add(close);
        return c;
    }

    // A checkout the panel can't show inside: its page opens in the browser, and the panel waits for the payment.
    System.Windows.UIElement FnCard(CabFunds p)
    {
        var c = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 22, 24, 22) };
        c.Children.Add(new System.Windows.Controls.TextBlock { Text = L.T("The payment page opens in your browser."), Foreground = Muted, FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 21 });
        var open = new System.Windows.Controls.Button { Style = (Style)FindResource("Solid"), Content = L.T("Open the payment page"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 20, 0, 0) };
        // Each click opens the page and calls FnWaiting with the same URL, so the panel moves on
        // to waiting for the payment.
        open.Click += (_, _) => { OpenUrl(p.Url); FnWaiting(p.Url); };
        c.Children.Add(open);
        return c;
    }

    /// <summary>
    /// A muted caption whose top gap the caller chooses, with a fixed 9 below.
    /// </summary>
    System.Windows.Controls.TextBlock FnCap(string text, double top) => new System.Windows.Controls.TextBlock
        { Text = text, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Muted, Margin = new System.Windows.Thickness(0, top, 0, 9) };

    /// <summary>
    /// Unpacks a 0xRRGGBB value: bits 16 to 23 are red, 8 to 15 green and the low byte blue. The
    /// byte casts drop anything higher, so 0x123456 gives 0x12, 0x34, 0x56.
    /// </summary>
    static SolidColorBrush FnRgb(uint c)
        => new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));

    // The payment methods' marks, as path data: Cash App's dollar and WeChat's bubbles on a 24 box, Pix's diamond on a 16 box.
    const string FnPathCash = "M7,5 H17 V8 H10 V10.5 H17 V19 H7 V16 H14 V13.5 H7 Z M11,2 H13 V5 H11 Z M11,19 H13 V22 H11 Z";
    const string FnPathPix = "M8,1 L15,8 L8,15 L1,8 Z M8,4.5 L4.5,8 L8,11.5 L11.5,8 Z";
    const string FnPathWeChat = "M1,10 A8,6.5 0 1 1 17,10 A8,6.5 0 1 1 1,10 Z M10,15.5 A6.5,5.3 0 1 1 23,15.5 A6.5,5.3 0 1 1 10,15.5 Z"
        + " M5,8.5 A1,1 0 1 1 7,8.5 A1,1 0 1 1 5,8.5 Z M11,8.5 A1,1 0 1 1 13,8.5 A1,1 0 1 1 11,8.5 Z";

    /// <summary>
    /// Returns a 36-pixel rounded chip for a payment code. Named codes get fixed drawings or
    /// wordmarks. Any other code is read as a coin symbol, with "crypto" treated as USDT, and gets
    /// a letter on a coloured chip plus a cached coin image when one loads.
    /// </summary>
    FrameworkElement FnIcon(string code, string title)
    {
        // Draws path data laid out on a box-by-box canvas and lets the Viewbox scale it to size.
        // The 16 box drawn at 22 comes out 1.375 times larger.
        FrameworkElement Shape(string data, double box, System.Windows.Media.Brush fill, double size)
        {
            var vb = new System.Windows.Controls.Viewbox { Width = size, Height = size };
            var cv = new System.Windows.Controls.Canvas { Width = box, Height = box };
            cv.Children.Add(new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(data), Fill = fill });
            vb.Child = cv;
            return vb;
        }
        // A wordmark or a letter, set in its own weight and centred on the chip.
        FrameworkElement Img(string text, double size, System.Windows.Media.Brush fill, FontWeight weight, bool italic)
            => new System.Windows.Controls.TextBlock { Text = text, FontSize = size, Foreground = fill, FontWeight = weight,
                FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The clip keeps square children, such as a coin image, inside the rounded corners, which
        // the border's radius alone would not do.
        var chip = new System.Windows.Controls.Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new System.Windows.CornerRadius(9),
            Background = FnRgb(2500146),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 36, 36), 9, 9)
        };
        if (code == "card")
        {
            chip.Background = System.Windows.Media.Brushes.White;
            var cards = new NGrid { Width = 24, Height = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            cards.Children.Add(new System.Windows.Shapes.Ellipse { Width = 15, Height = 15, Fill = FnRgb(15400987), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            cards.Children.Add(new System.Windows.Shapes.Ellipse { Width = 15, Height = 15, Fill = new SolidColorBrush(Color.FromArgb(224, 247, 158, 27)), HorizontalAlignment = System.Windows.HorizontalAlignment.Right });
            chip.Child = cards;
            return chip;
        }
        if (code == "cashapp")
        {
            chip.Background = System.Windows.Media.Brushes.White;
            chip.Child = Shape(FnPathCash, 24, FnRgb(54834), 36);
            return chip;
        }
        if (code == "pix")
        {
            chip.Background = FnRgb(3325101);
            chip.Child = Shape(FnPathPix, 16, System.Windows.Media.Brushes.White, 22);
            return chip;
        }
        if (code == "upi")
        {
            chip.Background = System.Windows.Media.Brushes.White;
            chip.Child = Img("UPI", 12.5, FnRgb(620857), FontWeights.ExtraBold, true);
            return chip;
        }
        if (code == "kakao_pay")
        {
            chip.Background = FnRgb(16771840);
            chip.Child = Img("pay", 13, FnRgb(1644032), FontWeights.ExtraBold, false);
            return chip;
        }
        if (code == "naver_pay")
        {
            chip.Background = FnRgb(247642);
            chip.Child = Img("N", 18, System.Windows.Media.Brushes.White, FontWeights.Black, false);
            return chip;
        }
        if (code == "samsung_pay")
        {
            chip.Background = System.Windows.Media.Brushes.Black;
            chip.BorderBrush = FnRgb(3158077);
            chip.BorderThickness = new System.Windows.Thickness(1);
            var vb = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            vb.Children.Add(Img("SAMSUNG", 6, System.Windows.Media.Brushes.White, FontWeights.Bold, false));
            vb.Children.Add(Img("Pay", 11.5, System.Windows.Media.Brushes.White, FontWeights.Bold, false));
            chip.Child = vb;
            return chip;
        }
        if (code == "alipay")
        {
            chip.Background = FnRgb(1472511);
            chip.Child = Img("支", 18, System.Windows.Media.Brushes.White, FontWeights.Bold, false);
            return chip;
        }
        if (code == "wechat_pay")
        {
            chip.Background = FnRgb(508256);
            chip.Child = Shape(FnPathWeChat, 24, System.Windows.Media.Brushes.White, 22);
            return chip;
        }
        // An unknown symbol falls back to the default chip colour and the first letter of title in
        // upper case. An empty title leaves the chip blank.
        var sym = code == "crypto" ? "USDT" : code.ToUpperInvariant();
        var (bg, letter) = sym switch
        {
            "USDT" => (2270592u, "₮"),
            "BTC" => (16225050u, "₿"),
            "ETH" => (6455018u, "Ξ"),
            "USDC" => (2586058u, "$"),
            "TRX" => (15401001u, "T"),
            "BNB" => (15972911u, "B"),
            "LTC" => (3431837u, "Ł"),
            "TON" => (39146u, "T"),
            "SOL" => (1315868u, "S"),
            _ => (2500146u, title.Length > 0 ? title.Substring(0, 1).ToUpperInvariant() : "")
        };
        chip.Background = FnRgb(bg);
        var g = new NGrid();
        g.Children.Add(Img(letter, 17, System.Windows.Media.Brushes.White, FontWeights.SemiBold, false));
        chip.Child = g;
        // The cache key keeps only letters and digits, lower-cased, so "USDT" becomes "usdt". A
        // symbol with none of these skips the image entirely.
        var key = new string(sym.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var site = "https://ixvanor.com";
        if (key.Length > 0 && site.StartsWith("https://", StringComparison.Ordinal))
        {
            // Each key is fetched at most once per window. A throw while setting up the image
            // stores null, and a later download or decode failure sets the entry to null, so later
            // chips for that key stop asking.
            if (!fnCoinPng.TryGetValue(key, out var img))
            {
                try
                {
                    img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(site.TrimEnd('/') + "/assets/coins/" + key + ".png");
                    // The image is decoded at 72 pixels wide, twice the chip's 36, which keeps it
                    // sharp at higher display scaling without holding the full image.
                    img.DecodePixelWidth = 72;
                    img.EndInit();
                    img.DownloadFailed += (_, _) => fnCoinPng[key] = null;
                    img.DecodeFailed += (_, _) => fnCoinPng[key] = null;
                }
                catch { img = null; }
                fnCoinPng[key] = img;
            }
            // The image is laid over the letter in the same grid. While it loads, or if it never
            // arrives, the letter shows through, and UniformToFill plus the chip clip fill the
            // rounded square.
            if (img != null)
                g.Children.Add(new System.Windows.Controls.Image { Source = img, Stretch = System.Windows.Media.Stretch.UniformToFill });
        }
        return chip;
    }
}
