using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ixvanor;

/// <summary>The state colours: green runs, amber waits, red fails, gray is off.</summary>
static class Palette
{
    public static readonly SolidColorBrush Amber = Make(0xE8, 0xB9, 0x3A);
    public static readonly SolidColorBrush Faint = Make(0x8A, 0x8A, 0x99);
    public static readonly SolidColorBrush Gray = Make(0x5C, 0x5C, 0x6B);
    public static readonly SolidColorBrush Green = Make(0x4C, 0xC3, 0x8A);
    public static readonly SolidColorBrush Muted = Make(0xB4, 0xB4, 0xC0);
    public static readonly SolidColorBrush Red = Make(0xF0, 0x6C, 0x6C);

    /// <summary>A frozen brush, so every thread may read it.</summary>
    internal static SolidColorBrush Make(byte r, byte g, byte b, byte a = 0xFF)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>The agent's modes: what it does when a step is unclear (Runs.Create sends "ask" or "auto").</summary>
static class Modes
{
    public static (string Key, string Name, string Caption)[] All => new[]
    {
        ("ask", L.T("Ask"), L.T("Asks you when a step is unclear")),
        ("auto", L.T("Auto"), L.T("Decides on its own and keeps going")),
    };

    /// <summary>The mode's name; an unknown key reads as the first mode.</summary>
    public static string Title(string mode) => All.FirstOrDefault(m => m.Key == mode).Name ?? All[0].Name;
}

/// <summary>Step screenshots by their "run:&lt;id&gt;:&lt;n&gt;" reference, kept while the app runs.</summary>
static class ShotCache
{
    static readonly Dictionary<string, byte[]> Shots = new();

    public static void Put(string key, byte[] png) => Shots[key] = png;
    public static byte[]? Get(string key) => Shots.TryGetValue(key, out var png) ? png : null;
    public static void Clear() => Shots.Clear();
}

// Members that several panes share, and the window's own shell state.
public partial class MainWindow
{
    // ── colours the panes paint with
    static readonly Brush TextBrush = Palette.Make(0xEC, 0xEC, 0xF1);
    static readonly Brush Muted = Palette.Muted;
    static readonly Brush Faint = Palette.Faint;
    static readonly Brush IconBrush = Palette.Muted;
    static readonly Brush FailBrush = Palette.Red;
    static readonly Brush LineBrush = Palette.Make(0x30, 0x30, 0x3D);
    static readonly Brush LabelFg = Palette.Make(0x7C, 0x7C, 0x8A);
    static readonly Brush AppHover = Palette.Make(0xFF, 0xFF, 0xFF, 0x10);
    static readonly Brush NetPanelBg = Palette.Make(0x19, 0x19, 0x22);
    static readonly Brush NetRowHover = Palette.Make(0x20, 0x20, 0x2B);
    static readonly Brush NdLine = Palette.Make(0x2A, 0x2A, 0x36);
    static readonly Brush NdStroke = Palette.Make(0x34, 0x34, 0x42);
    static readonly Brush NdErrText = Palette.Red;
    static readonly Thickness RowPad = new(18, 10, 18, 10);

    /// <summary>Rows a page of tasks holds.</summary>
    const int TaskPer = 10;

    /// <summary>The site's app pages, opened in the browser.</summary>
    const string SiteApp = "https://ixvanor.com/app/";

    // ── state more than one pane reads
    bool suppress;            // ChatList changes made by code, not by a click
    bool showArchive;         // the chat list shows the archived chats
    FrameworkElement? runWait; // the open chat's wait mark, last in Msgs while its run goes on
    LibView? libCache;        // the library as last loaded
    DashView? dashLast;       // the dashboard as last painted
    ShopView? shopLast;       // the shop as last painted
    bool liveOn, liveOff;     // the live phone view runs; it was turned off for this PC

    // ── shell state
    bool histNav;             // NavGo is moving, so the move is not recorded again
    bool loginBusy;           // a password sign-in is on its way
    CancellationTokenSource? webCts; // the browser sign-in's wait
    TaskCompletionSource<bool>? dlg; // the open dialog's answer
    bool chatDrawer = true;   // the chats beside the conversation are shown

    // Ctrl+H and the title's drawer button show or hide the chats beside the conversation.
    void ChatDrawer_Click(object sender, RoutedEventArgs e) { chatDrawer = !chatDrawer; ChatDrawerApply(); }
    void ChatDrawerApply() => ChatDrawer.Visibility = chatDrawer ? Visibility.Visible : Visibility.Collapsed;

    // The devices view shows the wall of tiles unless the list was chosen.
    void ApplyDevView() { DevViewTiles.IsChecked = S.DevicesView != "list"; DevViewList.IsChecked = S.DevicesView == "list"; }

    // Tiles | List above the devices: each tab's Tag is its view; the list left under the wall goes.
    void DevView_Click(object sender, RoutedEventArgs e)
    {
        S.DevicesView = (string)((FrameworkElement)sender).Tag;
        SaveSettings();
        ApplyDevView();
        DevicesList.Children.Clear();
        RenderDevices();
    }

    // The sidebar marks the destination in front; each nav button's Tag is its view.
    void NavHighlight(string v)
    {
        var sel = (Brush)FindResource("Selected");
        foreach (var b in new[] { NavChat, NavDashboard, NavDevices, NavNetwork, NavLibrary, NavApps, NavTasks, NavSupport, NavShop })
            b.Background = (string)b.Tag == v ? sel : Brushes.Transparent;
    }

    // ── building blocks of the panes

    // A menu entry that runs act; a dangerous one reads in red.
    MenuItem Item(string header, Action act, bool danger = false)
    {
        var m = new MenuItem { Header = header };
        if (danger) m.Foreground = Palette.Red;
        m.Click += (_, _) => act();
        return m;
    }

    // A row's "…" button. The menu is made when it opens, so it shows the row as it is then.
    Button MoreBtn(Func<ContextMenu> menu)
    {
        var b = new Button
        {
            Style = (Style)FindResource("Subtle"), ToolTip = L.T("More"), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = new TextBlock { Text = "\uE712", FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 14, Foreground = IconBrush },
        };
        b.Click += (_, e) =>
        {
            var m = menu();
            m.PlacementTarget = b;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
            // The row under the button does not take the click as its own.
            e.Handled = true;
        };
        return b;
    }

    // A table row: one grid column for each width.
    static Grid RowGrid(GridLength[] cols)
    {
        var g = new Grid();
        foreach (var w in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return g;
    }

    static void Put(Grid g, int col, UIElement el)
    {
        Grid.SetColumn(el, col);
        g.Children.Add(el);
    }

    // A column title; the last column's (the actions) sits at the right.
    static TextBlock ColTh(string text, bool last = false) => new()
    {
        Text = text, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Faint,
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        HorizontalAlignment = last ? HorizontalAlignment.Right : HorizontalAlignment.Left,
    };

    // A table cell's text, cut with an ellipsis where the column ends.
    TextBlock Cell(string text, Brush fg, double size) => new()
    {
        Text = text, Foreground = fg, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0),
    };

    // The header row of a table, over a hairline.
    Border TableHead(Grid head) => new()
    {
        Child = head, Padding = RowPad, BorderBrush = (Brush)FindResource("Hair"), BorderThickness = new Thickness(0, 0, 0, 1),
    };

    // The line a pane shows while it loads, or instead of what it could not load.
    static TextBlock Loading(string text) => new()
    {
        Text = text, Foreground = Faint, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12),
    };

    // A state as a small pill: a dot in its colour, then its word.
    Border StatusPill(string word, Brush color)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = color, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        row.Children.Add(new TextBlock { Text = word, FontSize = 12.5, Foreground = TextBrush, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            Child = row, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 10, 3),
            Background = (Brush)FindResource("Control"),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // A choice tile of the new-device and add-funds panels: a rounded card, outlined bright when picked.
    Button NdBtn(double radius, UIElement content, bool selected, Thickness pad, string id)
    {
        var b = new Button
        {
            Style = (Style)FindResource("Subtle"), Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = new Border
            {
                CornerRadius = new CornerRadius(radius), Padding = pad, Child = content,
                BorderThickness = new Thickness(selected ? 1.5 : 1), BorderBrush = selected ? TextBrush : NdStroke,
                Background = (Brush)FindResource(selected ? "Selected" : "CardBg"),
            },
        };
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }
}
