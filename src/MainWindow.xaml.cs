/*
 * Builds parts of the main window in code: expandable step rows for a list of messages, and the
 * dashboard view. A step row is a button that builds its detail panel on the first click and then
 * toggles it; the panel shows the tool input, pretty-printed as JSON, and the output, with a
 * screenshot taken from ShotCache or loaded in the background. RenderDashboard awaits
 * Cab.Dashboard, drops the result if the user has left the view, and saves each successful result
 * in dashLast. PaintDashboard then rebuilds DashRoot from that result with DashHero, which embeds
 * DashRings and draws over the tiled DotGrid brush.
 */
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;
using Color = System.Windows.Media.Color;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvanor;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Builds one step row: a status dot, the step text, an error reason and screenshot glyph when
    /// present, and a chevron, all inside a button that expands. Steps whose model is "ask_user"
    /// instead get a plain padded border with no button, so they never expand.
    /// </summary>
    FrameworkElement StepCard(Msg m)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Ellipse { Width = 5, Height = 5,
            Fill = m.Error ? FailBrush : new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x52)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 0) });
        if (m.Model == "ask_user")
        {
            row.Children.Add(new TextBlock { Text = L.T("Asked: {0}", m.Content), FontSize = 13, Foreground = Muted,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420, VerticalAlignment = VerticalAlignment.Center });
            // Stats carries the answer; when its first line is empty the row shows the "no answer"
            // text in the faint brush instead.
            string? a = FirstLine(m.Stats);
            row.Children.Add(new TextBlock { Text = a.Length > 0 ? "  →  " + a : "  →  " + L.T("no answer"), FontSize = 13,
                Foreground = a.Length > 0 ? TextBrush : Faint, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300, VerticalAlignment = VerticalAlignment.Center });
            return new Border { Padding = new Thickness(0, 4, 10, 4), Child = row };
        }
        // StepText supplies the label, and error steps switch it from Muted to FailBrush.
        row.Children.Add(new TextBlock { Text = StepText(m), FontSize = 13, Foreground = m.Error ? FailBrush : Muted,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center });
        if (m.Error)
        {
            // For error steps the first line of Stats is added after a dash as the reason, capped
            // at 360 pixels with an ellipsis.
            var why = FirstLine(m.Stats);
            if (why.Length > 0 && m.Model != "fail") // "fail" already names the reason
                row.Children.Add(new TextBlock { Text = " — " + why, FontSize = 13, Foreground = FailBrush,
                    Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center });
        }
        // Only a glyph marks here that the step has an image; the picture itself is shown in the
        // detail panel.
        if (m.Image != null)
            row.Children.Add(new TextBlock { Text = "\uE91B", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 11, Foreground = Faint,
                Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = L.T("Screenshot inside - click to open") });
        // Chevron always shown: the card expands into the detail below.
        var chev = new SymbolIcon { Symbol = SymbolRegular.ChevronRight12, FontSize = 9, Foreground = Faint,
            Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5), Opacity = 0.7 };
        row.Children.Add(chev);
        // The click handler captures detail, which stays null until the first click, so
        // StepDetail, and any screenshot load, runs only for steps the user actually opens.
        FrameworkElement? detail = null;
        var col = new StackPanel();
        col.Children.Add(row);
        // The -10 left margin cancels the 10 left padding, so the row text lines up with content
        // that has no padding.
        var btn = new Button { Style = (Style)FindResource("Subtle"), Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(-10, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Left, Content = col };
        btn.Click += (_, _) =>
        {
            // The first click builds the detail, collapsed, and appends it under the row. The
            // button is then stretched so the panel can use the full width, and the toggle below
            // opens it on that same click.
            if (detail == null)
            {
                detail = StepDetail(m);
                detail.Margin = new Thickness(15, 8, 0, 4);
                detail.Visibility = Visibility.Collapsed;
                col.Children.Add(detail);
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            // open is true whenever the detail is currently hidden; the chevron turns 90 degrees
            // while open and back to 0 while closed.
            bool open = detail.Visibility != Visibility.Visible;
            detail.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chev.RenderTransform = new RotateTransform(open ? 90 : 0);
        };
        return btn;
    }

    // The tool call inside a step: the JSON it was handed and the screen it acted on.
    FrameworkElement StepDetail(Msg m)
    {
        // Captions sit top-aligned in the narrow left column, so they stay level with the first
        // line of tall content.
        TextBlock Label(string t) => new() { Text = t, FontFamily = Md.Mono, FontSize = 10.5, Foreground = LabelFg,
            Margin = new Thickness(12, 10, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        // Column 0 is a fixed 46 pixels for the captions. The three auto rows hold IN, a 1-pixel
        // separator and OUT.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A null or empty Args is parsed as "{}" and re-serialized indented; relaxed escaping
        // leaves non-ASCII and HTML-sensitive characters readable. For example {"x":1} becomes
        // three lines. If parsing fails, the catch keeps the raw Args text unchanged.
        var input = m.Args ?? "";
        try { input = JsonSerializer.Serialize(JsonDocument.Parse(input.Length > 0 ? input : "{}").RootElement,
            new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }); }
        catch { }
        grid.Children.Add(Label("IN"));
        var inBox = SelText(input);
        inBox.Margin = new Thickness(0, 8, 12, 8);
        Grid.SetColumn(inBox, 1);
        grid.Children.Add(inBox);

        var sep = new Border { Height = 1, Background = BoxStroke };
        Grid.SetRow(sep, 1);
        Grid.SetColumnSpan(sep, 2);
        grid.Children.Add(sep);

        var outLabel = Label("OUT");
        Grid.SetRow(outLabel, 2);
        grid.Children.Add(outLabel);
        var outCol = new StackPanel();
        // The screenshot lives inside its tool call: up top, above what the screen read back.
        var imgHost = new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        outCol.Children.Add(imgHost);
        // Only images that start with "run:" are looked up. A cache hit is shown at once.
        // Otherwise the reference must split into exactly three parts with an integer third:
        // "run:abc:3" gives p = ["run","abc","3"] and n = 3. Any other form shows no image.
        if (m.Image != null && m.Image.StartsWith("run:"))
        {
            var cached = ShotCache.Get(m.Image);
            if (cached != null) MsgShotShow(imgHost, cached);
            else
            {
                var p = m.Image.Split(':');
                if (p.Length == 3 && int.TryParse(p[2], out int n))
                    _ = Task.Run(async () =>
                    {
                        // The load runs on the thread pool and any exception is swallowed, so a
                        // failed load leaves the image host as it was.
                        try { await MsgShotLoad(imgHost, m, p, n); }
                        catch { }
                    });
            }
        }
        // A null Stats shows as empty text below the image host.
        outCol.Children.Add(SelText(m.Stats ?? ""));
        var outBox = new Border { Background = OutBg, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 7, 8, 8), Child = outCol };
        Grid.SetRow(outBox, 2);
        Grid.SetColumn(outBox, 1);
        grid.Children.Add(outBox);

        return new Border { Background = BoxBg, BorderBrush = BoxStroke, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = grid };
    }

    void MenuDashboard_Click(object sender, RoutedEventArgs e) => ShowView("dashboard");

    async Task RenderDashboard()
    {
        // First paint when there is nothing on screen yet. After that tab switches
        // keep the last figures and refresh them quietly: emptying the view for a
        // second on every switch is what made the dashboard feel unreliable.
        if (dashLast == null && DashRoot.Children.Count == 0) DashRoot.Children.Add(new TextBlock { Text = L.T("Loading…"), Foreground = Faint, FontSize = 13, Margin = new Thickness(2, 6, 0, 0) });
        // Any exception from the fetch is treated the same as no data.
        DashView? v = null;
        try { v = await Cab.Dashboard(dashPeriod); } catch { }
        // The await may finish after the user has switched views; returning here stops a late
        // response from repainting a view that is no longer shown, and it also leaves dashLast
        // unchanged.
        if (view != "dashboard") return;
        if (v == null)
        {
            if (dashLast != null) return; // offline: keep what we drew
            // This path runs only when no fetch has ever succeeded. It replaces the Loading text
            // with the sign-in empty state.
            DashRoot.Children.Clear();
            var box = new StackPanel { Style = (Style)FindResource("EmptyBox") };
            box.Children.Add(new TextBlock { Text = "\uE80F", Style = (Style)FindResource("EmptyGlyph") });
            box.Children.Add(new TextBlock { Text = L.T("Dashboard lives in your Ixvanor account"), Style = (Style)FindResource("EmptyTitle") });
            box.Children.Add(new TextBlock { Text = L.T("Sign in with your account to see your plan, minutes and network here."), Style = (Style)FindResource("EmptyText") });
            DashRoot.Children.Add(box);
            return;
        }
        // Once set, dashLast suppresses both the Loading placeholder and the empty state on later
        // calls, so a failed refresh keeps the earlier figures.
        dashLast = v;
        PaintDashboard(v);
    }

    void PaintDashboard(DashView v)
    {
        // Every refresh rebuilds both sections from scratch, and nothing from the old children is
        // reused.
        DashRoot.Children.Clear();
        DashRoot.Children.Add(DashHero(v));
        DashRoot.Children.Add(DashOverview(v));
    }

    Border DashHero(DashView v)
    {
        // Three columns: the text at 1.1 star, a fixed 36-pixel gap, and the rings card at 1 star
        // with a 380-pixel minimum.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 380 });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = v.H1, FontSize = 34, FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)FindResource("Display"), TextWrapping = TextWrapping.Wrap });
        left.Children.Add(new TextBlock { Text = v.Sub, FontSize = 15, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0), LineHeight = 22 });
        var ctas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
        // Each Cta tuple yields one button. An arrow selects the Solid style and adds an arrow
        // glyph; otherwise the button is Outline. A path of "web" adds the browser tooltip, and
        // the click passes path and style to DashGo.
        foreach (var (label, style, arrow, path) in v.Cta)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            if (arrow) inner.Children.Add(new TextBlock { Text = "\uE72A", FontFamily = (FontFamily)FindResource("Glyphs"),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 1, 0, 0) });
            var btn = new Button { Style = (Style)FindResource(arrow ? "Solid" : "Outline"), Content = inner,
                Margin = new Thickness(0, 0, 10, 0), Height = BarH, Padding = new Thickness(18, 0, 18, 0),
                ToolTip = path == "web" ? L.T("Opens in your browser") : null };
            btn.Click += (_, _) => DashGo(path, style);
            ctas.Children.Add(btn);
        }
        left.Children.Add(ctas);
        g.Children.Add(left);
        var rings = DashRings(v);
        Grid.SetColumn(rings, 2);
        g.Children.Add(rings);
        var card = new Grid(); // dot grid with a subtle green halo behind the hero
        // The halo is not hit-testable, so it never takes clicks meant for the buttons. Its radial
        // gradient is centred near the top-right corner at (0.86, 0.05) and fades from alpha 0x1f
        // through 0x0c at the midpoint to fully transparent.
        card.Children.Add(new Border { IsHitTestVisible = false, Background = new RadialGradientBrush
        {
            Center = new Point(0.86, 0.05), GradientOrigin = new Point(0.86, 0.05), RadiusX = 0.55, RadiusY = 1.1,
            GradientStops = new GradientStopCollection { new(Color.FromArgb(0x1f, 0x4a, 0xde, 0x80), 0), new(Color.FromArgb(0x0c, 0x4a, 0xde, 0x80), 0.5), new(Color.FromArgb(0x00, 0x4a, 0xde, 0x80), 1) }
        } });
        // The halo and the padded content share one grid cell, and the content is added second so
        // it draws on top.
        card.Children.Add(new Border { Padding = new Thickness(40, 36, 40, 36), Child = g });
        return new Border { CornerRadius = new CornerRadius(16), BorderBrush = DashBorder, BorderThickness = new Thickness(1),
            ClipToBounds = true, Background = DotGrid(), Child = card };
    }

    /// <summary>
    /// Each tile is a 22-by-22 dark square with a dot of radius 0.9 at its centre. Absolute
    /// viewport and viewbox units repeat the tile every 22 device-independent pixels whatever the
    /// size of the element it fills.
    /// </summary>
    static Brush DotGrid()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x28)), null, new RectangleGeometry(new Rect(0, 0, 22, 22))));
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x3d)), null, new EllipseGeometry(new Point(11, 11), 0.9, 0.9)));
        return new DrawingBrush(group) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 22, 22), ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 22, 22), ViewboxUnits = BrushMappingMode.Absolute };
    }

    Border DashRings(DashView v)
    {
        var col = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(22, 14, 22, 14) };
        // CardSide is docked right before CardHead is added, so the head text fills the space that
        // remains on the left.
        if (v.CardSide.Length > 0)
        {
            var side = new TextBlock { Text = v.CardSide, FontSize = 13, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(side, Dock.Right);
            head.Children.Add(side);
        }
        head.Children.Add(new TextBlock { Text = v.CardHead, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        col.Children.Add(head);
        col.Children.Add(new Border { Height = 1, Background = DashBorder });

        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cols.ColumnDefinitions.Add(new ColumnDefinition());
        // Scale the ring to the longest label.
        int lmax = v.Rings.Count == 0 ? 1 : v.Rings.Max(r => r.Item3.Length);
        double ringW = lmax > 3 ? (lmax > 4 ? (lmax > 5 ? 19 : 22) : 26) : 30;
        // At most the first two rings are drawn; i * 2 places them in columns 0 and 2, around the
        // divider column, and any further entries are ignored.
        for (int i = 0; i < v.Rings.Count && i < 2; i++)
        {
            var (trail, start, arc, pct, data, name) = v.Rings[i];
            var block = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(16, 24, 16, 22) };
            block.Children.Add(Ring(trail, start, arc, pct, ringW * 1.3));
            block.Children.Add(new TextBlock { Text = data, FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) });
            block.Children.Add(new TextBlock { Text = name, FontSize = 13, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(block, i * 2);
            cols.Children.Add(block);
        }
        // The divider is added even when fewer than two rings exist.
        var div = new Border { Width = 1, Background = DashBorder };
        Grid.SetColumn(div, 1);
        cols.Children.Add(div);
        col.Children.Add(cols);
        return new Border { CornerRadius = new CornerRadius(18), BorderBrush = new SolidColorBrush(Color.FromRgb(0x34, 0x34, 0x42)), BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(Color.FromRgb(0x20, 0x20, 0x2a), Color.FromRgb(0x1b, 0x1b, 0x24), 90), Child = col };
    }
}
