/*
 * Builds the window's Installs and Shop panes and the header links that lead to them.
 * RenderInstalls fetches the list of signed-in computers and keeps the answer in installsLast.
 * PaintInstalls turns that answer into one row per computer, and InstallRevoke signs one out,
 * clears the cache and renders again. RenderShop fetches a ShopView and caches it in shopLast,
 * then PaintShop fills ShopRoot with card grids. Each grid is registered in shopGrids so that
 * ShopFit can recompute its columns whenever ShopRoot is resized.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace Ixvanor;

// The Installs and Shop panes, and their loading, paint and revoke code.
public partial class MainWindow
{
    /// <summary>
    /// Kept between renders: when the live check fails or the request throws, the previous answer
    /// is painted again; InstallRevoke sets it to null so a stale list is not shown after a
    /// sign-out.
    /// </summary>
    JsonElement? installsLast;   // the installs list as last answered
    /// <summary>
    /// Set on the first RenderShop so the SizeChanged handler is attached only once, however often
    /// the pane is opened.
    /// </summary>
    bool shopSized;              // the shop follows its width
    // The shop's card outline, and its badges' fill and outline.
    static readonly Brush ShopStrong = Palette.Make(0x3A, 0x3A, 0x48);
    static readonly Brush ShopChipBg = Palette.Make(0xFF, 0xFF, 0xFF, 0x14);
    static readonly Brush ShopChipLine = Palette.Make(0xFF, 0xFF, 0xFF, 0x24);
    // A computer, in the Glyphs font.
    const string GlyphPc = "\uE7F4";

    // A header link to the website. When signed in, shop and funds open in the app; everything else opens in the browser.
    private WpfButton SmallLink(string id, string label, string href, bool outline = false)
    {
        // An ordinal substring test, so a full URL or one with a query string still counts as the
        // shop or funds page.
        var shop  = href.Contains("/app/shop.php", StringComparison.Ordinal);
        var funds = href.Contains("/app/funds.php", StringComparison.Ordinal);
        // Signed out, even shop and funds links go to the browser and carry the external-link
        // glyph and tooltip.
        var inApp = (shop || funds) && Account.SignedIn;

        var panel = new StackPanel { Orientation = WpfOrientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        if (!inApp)
            panel.Children.Add(new TextBlock
            {
                Text = "\uE8A7", FontFamily = (FontFamily)FindResource("Glyphs"),
                FontSize = 10, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });
        var b = new WpfButton
        {
            Style = (Style)FindResource(outline ? "Outline" : "Subtle"),
            Content = panel,
            Padding = outline ? new Thickness(12, 7, 12, 7) : new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = inApp ? null : L.T("Opens ixvanor.com in your browser"),
        };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) =>
        {
            // FundsFromUrl returning true means it handled the link; when it returns false, the
            // click falls through to SiteOpen below, because shop is false for a funds link.
            if (inApp && funds && FundsFromUrl(href))
                return;
            if (inApp && shop)
            {
                // The shop lives in the window itself. Close the overlay first or the shop opens behind it.
                SetOverlay.Visibility = Visibility.Collapsed;
                ShowView("shop");
            }
            else
                SiteOpen(href);
        };
        return b;
    }


    //
    // Installs
    //


    private async Task RenderInstalls()
    {
        try
        {
            // Only a live session asks the server; otherwise the cached answer, possibly null, is
            // used as it stands.
            if (await Account.SignedInLive())
                installsLast = await Account.PostJson("/api/app/installs.php", new() { ["a"] = "list" });
        }
        catch (Exception ex) { Paths.Log("installs: " + ex.Message); }

        var d = installsLast;
        // Signed in, a missing or failed answer shows a generic network message; signed out, it
        // shows the server's message, or an empty text when there is no answer at all.
        if (d == null || !B(d.Value, "ok") == true)
            InstallsMessage(Account.SignedIn ? L.T("Could not reach ixvanor.com. Try again in a minute.") : (d == null ? "" : Str(d.Value, "message")));
        else
            PaintInstalls(d.Value);
    }

    private void InstallsMessage(string text)
    {
        // Clears the pane so that the message is its only child.
        InstallsList.Children.Clear();
        InstallsList.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13.5, Foreground = Muted, Margin = new Thickness(22, 16, 22, 16),
            TextWrapping = TextWrapping.Wrap,
        });
    }

    // device · place · signed in · out.
    private static Grid InstallsGrid()
    {
        var g = new Grid();
        // Four star columns share whatever is left after the fixed 116 px column in the ratio
        // 1.7:1.3:1:1; for example, at 516 px wide, 400 px remain, 5 stars give 80 px each, and
        // the columns are 136, 104, 80 and 80 px.
        foreach (var w in new[] { 1.7, 1.3, 1.0, 1.0 })
            g.ColumnDefinitions.Add(new() { Width = new(w, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = new(116) });
        return g;
    }

    private void PaintInstalls(JsonElement root)
    {
        InstallsList.Children.Clear();
        // Materialised once so the count check and the loop read the same rows.
        var rows = Items(root, "rows").ToList();
        if (rows.Count == 0)
        {
            InstallsMessage(Str(root, "empty"));
            return;
        }
        // A separator goes before every row except the first.
        var shade = 0;
        foreach (var r in rows)
        {
            if (shade++ > 0)
                InstallsList.Children.Add(SetLine());

            // From the right, out and place; from the left, the glyph, then device and version.
            var row = new DockPanel
            {
                Margin = new Thickness(22, 11, 22, 11), MinHeight = 36, LastChildFill = true,
                Background = Brushes.Transparent,
                ToolTip = L.T("Signed in {0}", [LocalWhen(Long(r, "created"), true)]),
            };
            var id = Int(r, "id");
            // The current computer gets a dot instead of a Sign out button, so it cannot be signed
            // out from this list.
            if (B(r, "this") == true)
            {
                var dot = new Ellipse
                {
                    Width = 8, Height = 8, Fill = TextBrush, HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0),
                    ToolTip = L.T("This computer"),
                };
                DockPanel.SetDock(dot, Dock.Right);
                row.Children.Add(dot);
            }
            else
            {
                var out_ = new WpfButton { Style = (Style)FindResource("Outline"), Content = L.T("Sign out"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(out_, "InstallOut_" + id);
                var label = Str(r, "device");
                // The id, label and button are captured per row, so each handler revokes only its
                // own install.
                out_.Click += async (_, _) => await InstallRevoke(id, label, out_);
                DockPanel.SetDock(out_, Dock.Right);
                row.Children.Add(out_);
            }
            // Docked right after the dot or button, so it sits just to their left; the glyph docks
            // left, and the device stack added last fills the space between.
            var place = new TextBlock { Text = Str(r, "place"), FontSize = 13.5, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(16, 0, 16, 0) };
            DockPanel.SetDock(place, Dock.Right);
            row.Children.Add(place);
            var glyph = SetGlyph(GlyphPc);
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new TextBlock { Text = Str(r, "device"), FontSize = 14, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            // The version line is added only when the server sends a non-empty version.
            if (Str(r, "version").Length > 0)
                left.Children.Add(new TextBlock { Text = "Ixvanor " + Str(r, "version"), FontSize = 12, Foreground = Faint, Margin = new(0, 3, 0, 0) });
            row.Children.Add(left);

            InstallsList.Children.Add(row);
        }
    }

    private async Task InstallRevoke(int id, string label, WpfButton b)
    {
        var body = new TextBlock { Text = L.T("Ixvanor on {0} will be signed out and will ask to sign in again. Phones and tasks are not affected.", [label]), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
        // Cancelling returns before anything changes, and the button stays enabled.
        if (!await Dialog(L.T("Sign out on that computer?"), body, L.T("Sign out"), "Cancel"))
            return;
        // Disabled so a second click cannot send another revoke while this one runs;
        // RenderInstalls rebuilds the row anyway.
        b.IsEnabled = false;
        // In demo mode a success toast is shown with no request and no re-render, so the button
        // stays disabled.
        if (setDemo)
        {
            Toast(L.T("The app was signed out."), false);
            return;
        }
        JsonElement? res = null;
        try { res = await Account.PostJson("/api/app/installs.php", new() { ["a"] = "revoke", ["id"] = id }); }
        catch (Exception ex) { Paths.Log("installs revoke: " + ex.Message); }

        var ok = res != null && B(res.Value, "ok") == true;
        var msg = res == null ? "" : Str(res.Value, "message");
        // The server's message wins; without one, the toast reports success or a network failure,
        // and it is flagged as an error whenever ok is not true.
        Toast(msg.Length > 0 ? msg : ok ? L.T("The app was signed out.") : L.T("Could not reach ixvanor.com. Try again in a minute."), !ok);

        // Clearing the cache means a failed refresh shows the network message rather than the list
        // that still holds the revoked row.
        installsLast = null;
        await RenderInstalls();
    }


    //
    // Shop
    //


    public void ShowShop() { ShowView("shop"); }

    private async Task RenderShop()
    {
        if (!shopSized)
        {
            shopSized = true;
            ShopRoot.SizeChanged += (_, _) => ShopFit();
        }
        // The loading box appears only when nothing is cached and the pane is empty; otherwise the
        // current content stays visible during the fetch.
        if (shopLast == null && ShopRoot.Children.Count == 0)
            ShopEmpty(true);

        ShopView? sv = null;
        // Any exception is treated like no answer.
        try { sv = await Cab.Shop(); }
        catch { }
        if (view != "shop")
            return; // The pane closed while the shop was checking, and the next open checks again.

        // A failed fetch with a cached view keeps the shop that is already painted.
        if (sv == null && shopLast != null)
            return;
        if (sv == null || !sv.Ok)
        {
            // A refused answer, or no answer with nothing cached, drops the cache and shows the
            // empty box with the server's message, if any.
            shopLast = null;
            ShopEmpty(false, sv?.Message ?? "");
            return;
        }
        shopLast = sv;
        PaintShop(sv);
    }

    private void ShopEmpty(bool loading, string msg = "")
    {
        ShopRoot.Children.Clear();
        // Cleared with the children so ShopFit never resizes grids that are no longer shown.
        shopGrids.Clear();
        var box = new StackPanel { Style = (Style)FindResource("EmptyBox") };
        box.Children.Add(new TextBlock { Text = "\uE719", Style = (Style)FindResource("EmptyGlyph") });
        box.Children.Add(new TextBlock { Text = L.T("Minutes, data and Always-on"), Style = (Style)FindResource("EmptyTitle") });
        box.Children.Add(new TextBlock { Text = loading ? L.T("Loading…") : (msg.Length > 0 ? msg : L.T("Purchases and payment happen on ixvanor.com in your browser.")), Style = (Style)FindResource("EmptyText") });
        var open = new WpfButton
        {
            Style = (Style)FindResource("Outline"), Content = L.T("Open the shop on ixvanor.com"),
            Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 18, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = L.T("Opens ixvanor.com in your browser"),
        };
        AutomationProperties.SetAutomationId(open, "ShopOpenSite");
        open.Click += (_, _) => OpenUrl("https://ixvanor.com/app/shop.php?from=client_shop");
        box.Children.Add(open);
        ShopRoot.Children.Add(box);
    }

    // The big cards first, then one titled grid per pack group, then the plans, then the payment note.
    private void PaintShop(ShopView v)
    {
        ShopRoot.Children.Clear();
        shopGrids.Clear();

        // Only the cards that are present are kept, so the top grid has one or two columns, each
        // at least 340 px wide.
        var bigs = new[] { (Card: v.Payg, Id: "payg"), (Card: v.Ao, Id: "ao") }
            .Where(x => x.Card != null).ToList();
        if (bigs.Count > 0)
        {
            var top = ShopGrid(bigs.Count, bigs.Count, 340, 26);
            foreach (var (card, cardId) in bigs)
                top.Children.Add(ShopBig(card!, cardId));
            ShopRoot.Children.Add(top);
        }

        foreach (var (kind, title, icon, items) in v.Packs)
        {
            if (items.Count == 0)
                continue;
            // The icon "globe" picks one glyph, and any other value picks the second.
            ShopRoot.Children.Add(ShopHead(icon == "globe" ? "\uE774" : "\uE823", title));
            var packs = ShopGrid(items.Count, 3, 280, 26);
            // Each pack gets a level from its position in the group, and the last pack is flagged.
            for (int n = items.Count, ix = 0; ix < n; ix++)
                packs.Children.Add(ShopPack(items[ix], kind, ShopLevel(ix, n), ix == n - 1));
            ShopRoot.Children.Add(packs);
        }

        if (v.Subs.Count > 0)
        {
            ShopRoot.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("PaneStroke"), Margin = new(0, 2, 0, 22) });
            ShopRoot.Children.Add(ShopHead("\uE787", v.SubsTitle));
            var plans = ShopGrid(v.Subs.Count, 3, 300, 20);
            foreach (var p in v.Subs)
                plans.Children.Add(ShopPlanCard(p));
            ShopRoot.Children.Add(plans);
        }

        ShopRoot.Children.Add(new TextBlock { Text = L.T("Purchases and payment happen on ixvanor.com in your browser."), FontSize = 12, Foreground = Faint, Margin = new(2, 4, 0, 0) });
        // Applied at once so the columns match the current width before any resize.
        ShopFit();
    }

    // Spreads the items of a group over levels 1 to 6, so the first lands on 1 and the last on 6.
    private static int ShopLevel(int ix, int n) => n switch
    {
        4 => new[] { 1, 3, 4, 6 }[ix],
        _ when n <= 1 => 1,
        _ => 1 + (int)Math.Round(ix * 5.0 / (n - 1), MidpointRounding.AwayFromZero),
    };

    /// <summary>
    /// The initial column count is min(n, max); the −6 side margins cancel the 6 px margin of each
    /// card so card edges line up with the pane, and the bottom margin does the same for the gap
    /// below.
    /// </summary>
    private UniformGrid ShopGrid(int n, int max, double w, double below)
    {
        var g = new UniformGrid { Columns = Math.Min(n, max), Margin = new(-6, 0, -6, below - 6) };
        // Max is held at least 1, so an empty group still allows one column in ShopFit.
        shopGrids.Add((g, n, Math.Max(1, Math.Min(max, n)), w));
        return g;
    }

    // Each grid gets the most columns the width allows that divide its own count, so a row is always even.
    private void ShopFit()
    {
        // Before the first layout ActualWidth is 0, so 900 px is assumed.
        var width = ShopRoot.ActualWidth > 0 ? ShopRoot.ActualWidth : 900;
        // The count that fits is (width + 12) / (w + 12), clamped to 1..max, and then the largest
        // divisor of n at or below it is taken. For example, at 900 px with w 280, n 4 and max 3,
        // 912/292 gives 3; 4 % 3 ≠ 0, so 2 columns. Since 1 divides every n, First always finds a
        // value.
        foreach (var (g, n, max, w) in shopGrids)
            g.Columns = Enumerable.Range(1, Math.Clamp((int)((width + 12) / (w + 12)), 1, max)).Reverse()
                .First(c => n % c == 0);
    }

    private StackPanel ShopHead(string glyph, string title)
    {
        var h = new StackPanel { Orientation = WpfOrientation.Horizontal, Margin = new(2, 0, 0, 12) };
        h.Children.Add(new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 14, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 1, 9, 0) });
        h.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return h;
    }

    // The web badge, sized and spaced by .sh-badge.
    private Border ShopChip(string text) => new()
    {
        CornerRadius = new(999), Background = ShopChipBg, BorderBrush = ShopChipLine, BorderThickness = new(1),
        Padding = new(8, 1, 8, 2), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = TextBrush },
    };

    // The price at the given size in the display face, with a small grey unit after it.
    private TextBlock ShopPrice(string price, string unit, double size)
    {
        // NoWrap with an ellipsis keeps a long price on one line.
        var t = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        t.Inlines.Add(new System.Windows.Documents.Run(price) { FontSize = size, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display") });
        if (unit.Length > 0)
            t.Inlines.Add(new System.Windows.Documents.Run("  " + unit) { FontSize = 14.5, Foreground = Faint });
        return t;
    }

    // A buy button. The purchase always happens on the site, which it opens instead of keeping its own checkout.
    private WpfButton ShopButton(ShopBtn b, string id, bool solid, bool shortMoney, double height,
        Brush? tone = null, Brush? ink = null)
    {
        // ShopTone is looked up from ShopRoot's resources, and the plain styles from the window's.
        // The button is enabled only when it is not marked disabled and has a link.
        var btn = new WpfButton
        {
            Style = tone != null ? (Style)ShopRoot.FindResource("ShopTone") : (Style)FindResource(solid ? "Solid" : "Outline"),
            Content = b.Label, Height = height,
            Padding = new(14, 0, 14, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 14, IsEnabled = !b.Disabled && b.Href.Length > 0,
        };
        // Tone and ink for cards that paint the button in their own colours.
        if (tone != null) { btn.Background = tone; btn.Foreground = ink!; }
        // Disabled buttons get no tooltip; with short funds, the note comes before the browser
        // hint.
        if (btn.IsEnabled) btn.ToolTip = shortMoney ? L.T("Not enough funds") + " · " + L.T("Opens ixvanor.com in your browser") : L.T("Opens ixvanor.com in your browser");
        // Every character that is not a letter or digit becomes an underscore, so "pack 10" gives
        // ShopBuy_pack_10.
        AutomationProperties.SetAutomationId(btn, "ShopBuy_" + new string(id.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()));
        var href = b.Href;
        // The funds handler gets the link first, and the site opens only when it declines.
        btn.Click += (_, _) => { if (!FundsFromUrl(href)) OpenSite(href); };
        return btn;
    }

    private DockPanel ShopBigHead(string title, string chip)
    {
        var dp = new DockPanel();
        // The chip is docked right before the title is added, so the title fills the remaining
        // width and is trimmed first.
        if (chip.Length > 0)
        {
            var badge = ShopChip(chip);
            DockPanel.SetDock(badge, Dock.Right);
            dp.Children.Add(badge);
        }
        dp.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        return dp;
    }

    // .sh-big.on wins: the stronger rule and the fill. The padding steps with the border, so the card keeps its size.
    private Border ShopBigFrame(UIElement child, bool on) => new()
    {
        CornerRadius = new(18),
        Margin = new(6),
        Padding = new(on ? 25 : 26, on ? 23 : 24, on ? 25 : 26, on ? 23 : 24),
        Background = (Brush)FindResource(on ? "Pane" : "CardBg"),
        BorderBrush = on ? TextBrush : ShopStrong,
        BorderThickness = new(on ? 2 : 1),
        MinHeight = 214,
        Child = child,
    };

    // A big card: title and chip, the price, a short line, then the net balance beside the buy button at the bottom.
    private Border ShopBig(ShopCard c, string id)
    {
        var left = new StackPanel();
        left.Children.Add(ShopBigHead(c.Title, c.Chip));
        var price = ShopPrice(c.Price, c.Unit, 44);
        price.Margin = new(0, 14, 0, 0);
        left.Children.Add(price);
        if (c.Sub.Length > 0)
            left.Children.Add(new TextBlock { Text = c.Sub, FontSize = 14, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) });

        var row = new Grid { Margin = new(0, 18, 0, 0) };
        // Two equal columns: the net balance on the left, and the button stretched across the
        // right half.
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        if (c.Net.Length > 0)
            row.Children.Add(new TextBlock { Text = c.Net, FontSize = 12.5, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 0, 12, 0) });
        if (c.Btn != null)
        {
            // The button is solid while it is enabled and outlined when disabled.
            var btn = ShopButton(c.Btn, id, !c.Btn.Disabled, false, 42);
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
        }
        // With a net balance, a line sets the buy row off from the text above it.
        var stack = new StackPanel();
        if (c.Net.Length > 0)
            stack.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("PaneStroke"), Margin = new(0, 14, 0, 0) });
        // With the divider above, the row sits 16 px under it instead of 18 px under the text.
        if (c.Net.Length > 0)
            row.Margin = new(0, 16, 0, 0);
        stack.Children.Add(row);
        var dp = new DockPanel();
        // Docked at the bottom and added before the text, so the buy row stays at the bottom of
        // the 214 px minimum card while the text fills the space above.
        DockPanel.SetDock(stack, Dock.Bottom);
        dp.Children.Add(stack);
        dp.Children.Add(left);
        return ShopBigFrame(dp, c.On);
    }
}
