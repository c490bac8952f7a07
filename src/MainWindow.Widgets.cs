/*
 * Builds the main window's hand-made widgets in code: the add-funds waiting and done cards, the
 * handling of funds links, the language picker with its restart action, and reusable pieces such
 * as search fields, bar buttons, flags, hint overlays, glyphs, panels and drop zones. On the funds
 * path, FnWaiting shows a waiting card and starts polling through fnPoll if no poll is running.
 * FnDone later stops and clears that poll and reports the change from fnStartBalance. FillLang and
 * LangPick work as a pair: picking saves the setting, then the list is rebuilt from it. The flag
 * helpers share two static caches, so each country code's image lookup happens once per process.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Replaces the funds overlay's content with a waiting card. When again is non-null, a second
    /// button reopens that address. Polling starts only if fnPoll is null, so calling this again
    /// for a new address does not start a second poll.
    /// </summary>
    void FnWaiting(string? again = null)
    {
        // Returns before building anything or starting a poll when the overlay is already hidden,
        // so a card can never reappear after the user closed it.
        if (FundsOverlay.Visibility != Visibility.Visible) return;
        var c = new StackPanel { Margin = new Thickness(28, 34, 28, 30), HorizontalAlignment = HorizontalAlignment.Center };
        c.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 38, 50)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = G("\uE823", 22, TextBrush)
        });
        c.Children.Add(new TextBlock
        {
            Text = L.T("Waiting for the payment"), FontSize = 18, FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)FindResource("Display"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0)
        });
        c.Children.Add(new TextBlock
        {
            Text = L.T("The balance updates here as soon as the payment arrives. You can close this window - nothing is lost."),
            FontSize = 13.5, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, MaxWidth = 380, LineHeight = 20,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var btn = new Button { Style = (Style)FindResource("Outline"), Content = L.T("Close"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0), MinWidth = 120 };
        btn.Click += (_, _) => FundsClose();
        c.Children.Add(btn);
        // Without an address there is nothing to reopen, so the card then has only the Close
        // button.
        if (again != null)
        {
            var reopen = new Button
            {
                Style = (Style)FindResource("Subtle"),
                Content = new TextBlock { Text = L.T("Open the page again"), FontSize = 13, Foreground = Muted },
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(10, 5, 10, 5)
            };
            // A fixed automation id lets UI automation find this button even though its text
            // changes with the language.
            AutomationProperties.SetAutomationId(reopen, "FnAgain");
            reopen.Click += (_, _) => OpenUrl(again);
            c.Children.Add(reopen);
        }
        // The card goes through FnFrame under the title that FnT gives for the key "title" and the
        // text "Add funds", the same call FnDone makes, so both cards share one frame.
        FnFrame(c, FnT("title", "Add funds"));
        if (fnPoll == null) FnPollStart();
    }

    /// <summary>
    /// Stops and clears the poll and calls FnWebDrop before the visibility check, so background
    /// work ends even when the overlay was already closed. Only after that is the result card
    /// drawn.
    /// </summary>
    void FnDone(int balanceCents)
    {
        fnPoll?.Stop();
        fnPoll = null;
        FnWebDrop();
        if (FundsOverlay.Visibility != Visibility.Visible) return;
        // Shows the gain against the balance recorded in fnStartBalance. For example, a start of
        // 500 and a new balance of 1500 give 1000, shown as Money(1000) added. If added is zero or
        // negative, only the balance line is shown.
        int added = balanceCents - fnStartBalance;
        var c = new StackPanel { Margin = new Thickness(28, 34, 28, 30), HorizontalAlignment = HorizontalAlignment.Center };
        c.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = TextBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = G("\uE73E", 22, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 28)))
        });
        c.Children.Add(new TextBlock
        {
            Text = L.T("Payment received"), FontSize = 18, FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)FindResource("Display"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0)
        });
        c.Children.Add(new TextBlock
        {
            Text = added > 0 ? L.T("{0} added. Balance: {1}", Money(added), Money(balanceCents)) : L.T("Balance: {0}", Money(balanceCents)),
            FontSize = 14, Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
        });
        var btn = new Button
        {
            Style = (Style)FindResource("Solid"),
            Content = L.T("Done"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0),
            MinWidth = 140, Height = 40
        };
        AutomationProperties.SetAutomationId(btn, "FnDoneBtn");
        btn.Click += (_, _) => FundsClose();
        c.Children.Add(btn);
        FnFrame(c, FnT("title", "Add funds"));
    }

    /// <summary>
    /// Returns false, touching nothing, unless the link contains "/app/funds.php" and the account
    /// is signed in. Otherwise it opens the funds flow from the link and returns true to mark the
    /// link as handled.
    /// </summary>
    bool FundsFromUrl(string url)
    {
        if (url.IndexOf("/app/funds.php", StringComparison.Ordinal) < 0 || !Account.SignedIn) return false;
        // Only the text after the first '?' is parsed. A link without '?' parses an empty string,
        // so every key below reads as null.
        var q = System.Web.HttpUtility.ParseQueryString(url.Contains('?') ? url[(url.IndexOf('?') + 1)..] : "");
        // A missing or non-numeric amount fails TryParse and leaves amt at 0. For example,
        // "?amount=25&from=menu" gives 25 and "menu".
        int.TryParse(q["amount"], out int amt);
        string? from = q["from"];
        // A missing or empty "from" value falls back to "client_funds".
        OpenFunds(from is { Length: > 0 } ? from : "client_funds", amt);
        return true;
    }

    // The languages' names in English, shown under their own names (English itself needs none).
    static readonly Dictionary<string, string> LangEn = new()
    {
        ["es"] = "Spanish", ["id"] = "Indonesian", ["pt"] = "Portuguese", ["ru"] = "Russian",
        ["vi"] = "Vietnamese", ["zh"] = "Chinese (Simplified)", ["zh-tw"] = "Chinese (Traditional)",
    };

    /// <summary>
    /// Rebuilds the language list from scratch each time. The first row has the empty code, and
    /// each entry of L.Langs follows with its English name from LangEn, or an empty string when
    /// LangEn has none.
    /// </summary>
    void FillLang()
    {
        LangList.Children.Clear();
        string cur = S.Lang ?? "";
        var rows = new List<(string Code, string Name, string En)>
        {
            ("", L.T("Auto (system language)"), L.T("Same as Windows"))
        };
        foreach (var (c, n) in L.Langs)
            rows.Add((c, n, LangEn.TryGetValue(c, out var e) ? e : ""));
        // A stored code that is not offered is treated as the empty code, so the first row is
        // checked rather than none.
        if (!rows.Exists(r => r.Code == cur)) cur = "";
        for (int i = 0; i < rows.Count; i++)
        {
            // Separators go between rows only, never above the first.
            if (i > 0) LangList.Children.Add(SetLine());
            string code = rows[i].Code;
            // Ids are "SetLang_" plus the code with '-' changed to '_', or "auto" for the empty
            // code. For example, "zh-tw" gives "SetLang_zh_tw".
            LangList.Children.Add(RadioRow("SetLang_" + (code.Length > 0 ? code.Replace('-', '_') : "auto"),
                rows[i].Name, rows[i].En, code == cur, () => LangPick(code)));
        }
        // The restart notice appears while L.Resolve of the selection differs from L.Lang, and it
        // hides again when the user picks back a code that resolves to L.Lang.
        LangRestart.Visibility = L.Resolve(cur) != L.Lang ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// S.Lang must be set before FillLang runs, because FillLang reads it to choose the checked row
    /// and to decide whether the restart notice shows.
    /// </summary>
    void LangPick(string code)
    {
        S.Lang = code;
        Store.Save(Store.SettingsFile, S);
        FillLang();
    }

    /// <summary>
    /// Launches a new process from ProcessPath, then shuts this one down. If ProcessPath is null or
    /// empty, the app only shuts down and nothing relaunches.
    /// </summary>
    void LangRestart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string exe = Environment.ProcessPath ?? "";
            if (exe.Length > 0)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // If Process.Start throws, Shutdown is never reached. The app stays open, logs the
            // message and asks the user to restart by hand.
            Paths.Log("restart: " + ex.Message);
            Toast(L.T("Close the app and open it again"), true);
        }
    }

    // A search box's outline, and its outline while it has the keyboard.
    static readonly System.Windows.Media.Brush SearchStroke = Palette.Make(0x2A, 0x2A, 0x36);
    static readonly System.Windows.Media.Brush SearchStrokeOn = Palette.Make(0x4A, 0x4A, 0x5A);

    /// <summary>
    /// Setting Style to null drops the TextBox's own look, so only bare text sits inside the
    /// Border, which draws the outline and background. The changed callback runs on every edit but
    /// not for the initial text.
    /// </summary>
    Border SearchField(string hint, string text, Action<string> changed, double width = SearchW)
    {
        var tb = new TextBox
        {
            Style = null!, Text = text, FontSize = 14, FontWeight = FontWeights.Medium,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = TextBrush, CaretBrush = TextBrush,
            VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0)
        };
        var h = new TextBlock
        {
            Text = hint, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Faint,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            Visibility = text.Length > 0 ? Visibility.Collapsed : Visibility.Visible
        };
        // The hint hides as soon as there is any text and returns when the box is emptied.
        tb.TextChanged += (_, _) => { h.Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible; changed(tb.Text); };
        // Both share one grid cell. The TextBox is added last so it lies on top, and the hint
        // passes clicks through because IsHitTestVisible is false.
        var stack = new Grid();
        stack.Children.Add(h);
        stack.Children.Add(tb);
        var dock = new DockPanel();
        var icon = new TextBlock
        {
            Text = "\uE721", FontFamily = (FontFamily)FindResource("Glyphs"),
            FontSize = 14, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The icon is docked left, and the last child, the text stack, fills the remaining width.
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        dock.Children.Add(stack);
        var box = new Border
        {
            Width = width,
            Height = MainWindow.BarH, CornerRadius = new CornerRadius(10),
            Background = (System.Windows.Media.Brush)FindResource("Pane"),
            BorderBrush = SearchStroke, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0, 12, 0), Child = dock, VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.IBeam
        };
        // Click anywhere in the box lands on the input, not only on its thin text line
        box.MouseLeftButtonUp += (_, _) => tb.Focus();
        // The outline switches to the brighter brush only while the input has keyboard focus.
        tb.GotKeyboardFocus += (_, _) => box.BorderBrush = SearchStrokeOn;
        tb.LostKeyboardFocus += (_, _) => box.BorderBrush = SearchStroke;
        return box;
    }

    /// <summary>
    /// primary chooses the Solid style, otherwise Outline. Height is BarH, the same height
    /// SearchField uses, so the two line up in a bar.
    /// </summary>
    Button BarButton(string glyph, string label, bool primary, System.Windows.RoutedEventHandler click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = (FontFamily)FindResource("Glyphs"),
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button
        {
            Style = (Style)FindResource(primary ? "Solid" : "Outline"),
            Content = content,
            Height = BarH, FontSize = 14,
            Padding = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        b.Click += click;
        return b;
    }

    // Flag pictures by lowercase country code, round and rectangular; null where the app has none.
    static readonly Dictionary<string, System.Windows.Media.ImageSource?> FlagCache = new();
    static readonly Dictionary<string, System.Windows.Media.ImageSource?> FlagRectCache = new();

    /// <summary>
    /// The code is lowercased first, so "US" and "us" share one cache entry.
    /// </summary>
    FrameworkElement Flag(string cc, double size)
    {
        cc = cc.ToLowerInvariant();
        // Missing flags are cached as null too, so a code without a picture is not looked up
        // again.
        if (!FlagCache.TryGetValue(cc, out System.Windows.Media.ImageSource? src))
        {
            src = null;
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/flags/" + cc + ".png");
                if (System.Windows.Application.GetResourceStream(uri) != null)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage(uri);
                    // A frozen bitmap can be shared by every element that shows this flag, and
                    // across threads.
                    bmp.Freeze();
                    src = bmp;
                }
            }
            catch { }
            // If the resource lookup yields no stream or throws, null is stored and the chip below
            // is used from then on.
            FlagCache[cc] = src;
        }
        // UniformToFill crops the picture to fill the circle without distortion.
        if (src != null)
            return new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
                Fill = new System.Windows.Media.ImageBrush(src) { Stretch = System.Windows.Media.Stretch.UniformToFill },
                ToolTip = cc.ToUpperInvariant() };
        // Unknown flag: plain code chip
        return new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderBrush = (System.Windows.Media.Brush)FindResource("PaneStroke"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 0, 4, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = cc.ToUpperInvariant(), FontFamily = (FontFamily)FindResource("Mono"), FontSize = 10.5, Foreground = Muted }
        };
    }

    /// <summary>
    /// Uses its own cache for the rectangular set. When that set has no picture for the code, it
    /// falls back to Flag at size 14, which may be a round flag or the text chip.
    /// </summary>
    FrameworkElement FlagRect(string cc)
    {
        cc = cc.ToLowerInvariant();
        if (!FlagRectCache.TryGetValue(cc, out System.Windows.Media.ImageSource? src))
        {
            src = null;
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/flags/rect/" + cc + ".png");
                if (System.Windows.Application.GetResourceStream(uri) != null)
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage(uri);
                    bmp.Freeze();
                    src = bmp;
                }
            }
            catch { }
            FlagRectCache[cc] = src;
        }
        if (src is not { }) return Flag(cc, 14);
        return new Border
        {
            Width = 20, Height = 14, CornerRadius = new CornerRadius(3),
            Background = new System.Windows.Media.ImageBrush(src) { Stretch = System.Windows.Media.Stretch.UniformToFill },
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            ToolTip = cc.ToUpperInvariant()
        };
    }

    /// <summary>
    /// The hint is added after the TextBox so it draws on top. Its margin of 13 is a first guess,
    /// corrected by TextOffset once the box has a size.
    /// </summary>
    Grid WithHint(TextBox tb, string hint)
    {
        var h = new TextBlock
        {
            Text = hint, Foreground = Faint, FontSize = tb.FontSize,
            FontFamily = tb.FontFamily, IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(13, 0, 13, 0),
            Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible
        };
        tb.TextChanged += (_, _) => h.Visibility = tb.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        var g = new Grid();
        g.Children.Add(tb);
        g.Children.Add(h);
        // Applying the template on load makes sure PART_ContentHost exists before TextOffset looks
        // for it.
        tb.Loaded += (_, _) => tb.ApplyTemplate();
        tb.SizeChanged += (_, _) => TextOffset(h, tb);
        return g;
    }

    // Puts a hint where its box's text starts: the text area's place in the box, and the text's own two-pixel inset.
    static void TextOffset(TextBlock hint, TextBox tb)
    {
        // For example, a content host at X = 11 inside the box gives the hint a left margin of 13.
        // While the host is missing or hidden, the previous margin stays.
        if (tb.Template?.FindName("PART_ContentHost", tb) is FrameworkElement host && host.IsVisible)
            hint.Margin = new Thickness(host.TranslatePoint(new Point(0, 0), tb).X + 2, 0, hint.Margin.Right, 0);
    }

    /// <summary>
    /// Returns a centred glyph in the "Glyphs" font. With no brush given, it uses IconBrush.
    /// </summary>
    TextBlock G(string glyph, double size = 13, System.Windows.Media.Brush? fg = null) => new()
    {
        Text = glyph, FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = size,
        Foreground = fg ?? IconBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Wraps a child in the rounded card used across the window, with the caller's padding.
    /// </summary>
    Border Panel(UIElement child, Thickness pad) => new()
    {
        CornerRadius = new CornerRadius(14),
        Background = (System.Windows.Media.Brush)FindResource("Pane"),
        BorderBrush = (System.Windows.Media.Brush)FindResource("PaneStroke"),
        BorderThickness = new Thickness(1),
        Padding = pad,
        Child = child
    };

    /// <summary>
    /// When height is above 90, the layout stacks vertically with margins below and above. At the
    /// default of 70, the icon, title and subtitle sit in one row with side margins instead.
    /// </summary>
    FrameworkElement DropZone(string title, string sub, Action click, double height = 70)
    {
        var g = new Grid { Height = height, Cursor = System.Windows.Input.Cursors.Hand };
        // Without this transparent fill, the empty parts of the grid would not receive mouse
        // events, so hover and click would work only over the dashes and text.
        g.Background = System.Windows.Media.Brushes.Transparent;
        var dash = new Rectangle
        {
            RadiusX = 12, RadiusY = 12,
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(61, 61, 75)),
            StrokeThickness = 1.2,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }
        };
        g.Children.Add(dash);
        var panel = new StackPanel
        {
            Orientation = height > 90 ? Orientation.Vertical : Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = (System.Windows.Media.Brush)FindResource("Control"),
            Child = G("\uE74A", 12, TextBrush),
            Margin = height > 90 ? new Thickness(0, 0, 0, 10) : new Thickness(0, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = sub, FontSize = 12, Foreground = Faint,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = height > 90 ? new Thickness(0, 4, 0, 0) : new Thickness(12, 1, 0, 0)
        });
        g.Children.Add(panel);
        // Each hover change creates a new brush, and leaving restores the same colour the
        // rectangle starts with.
        g.MouseEnter += (_, _) => dash.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 94));
        g.MouseLeave += (_, _) => dash.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(61, 61, 75));
        // The action runs on the left button's release anywhere in the zone.
        g.MouseLeftButtonUp += (_, _) => click();
        return g;
    }
}
