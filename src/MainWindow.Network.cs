/*
 * Builds the network pane of the main window: summary cards, a toolbar with search, filters and
 * actions, and a table of proxies. RenderNetwork fetches the page through Cab.Network, keeps it in
 * net, and rebuilds the cards, the toolbar and an empty table holder; RenderNetTable then filters
 * net.Rows by the filter fields and the search text and draws them in the columns that are on. The
 * selection is the id set netSel; ticks, select-all and row clicks change it, and NetSelPaint
 * trims it to the loaded rows, shows or hides the Actions button and resizes the search box.
 * Picking a filter reloads the whole page, while typing in the search only redraws the table.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // Network: a row of summary cards, each laid out the same way - a small
    // chip at the top opposite the title, then a count with its unit underneath, then a
    // note where there is one, and whatever buttons say somewhere with more to show.
    UIElement NetCards(List<NetCard> cards)
    {
        // The bottom margin keeps the toolbar that follows the cards away from them.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 22) };
        // Cards and gaps alternate in the grid: three cards give five columns (star, 14, star, 14,
        // star), so cards land in columns 0, 2 and 4 and each gap is a fixed 14 wide.
        for (var i = 0; i < cards.Count; i++) { if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
        // Steps by two for each card so every card skips the gap column after it.
        var col = 0;
        foreach (var c in cards)
        {
            var body = new StackPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The chip is docked right and added before the title, so the title fills whatever
            // width the chip leaves. An empty chip text adds no chip at all.
            if (c.Chip.Length > 0) { var chip = new Border { CornerRadius = new CornerRadius(999), Background = (Brush)FindResource("Control"), Padding = new Thickness(9, 2, 9, 3), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = c.Chip, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = TextBrush } }; DockPanel.SetDock(chip, Dock.Right); head.Children.Add(chip); }
            head.Children.Add(new TextBlock { Text = c.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(head);
            // The count and its unit stay on one line; a long count is not wrapped.
            var big = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            big.Inlines.Add(new Run(c.Big) { FontSize = 30, FontWeight = FontWeights.SemiBold, FontFamily = (FontFamily)FindResource("Display") });
            big.Inlines.Add(new Run("  " + c.Unit) { FontSize = 13, Foreground = Faint });
            body.Children.Add(big);
            // The sub line is red when SubBad is set and muted otherwise; an empty one is left
            // out.
            if (c.Sub.Length > 0) body.Children.Add(new TextBlock { Text = c.Sub, FontSize = 12.5, Foreground = c.SubBad ? Palette.Red : Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (c.Note.Length > 0)
            {
                // A hairline divider goes in only when there is a note, so a card without one has
                // no stray rule.
                body.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Hair"), Margin = new Thickness(0, 14, 0, 10) });
                body.Children.Add(new TextBlock { Text = c.Note, FontSize = 11.5, Foreground = Faint });
            }
            // Every card gets a button row, even with no buttons, so the card layout stays the
            // same.
            var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, PopPad, 0, 0) };
            // The buttons open ixvanor.com, so their tooltip says so.
            foreach (var (label, url, primary) in c.Buttons)
            {
                // A link starting with "/" is taken as a path on the site and gets its address
                // prefixed; anything else is opened as given.
                var link = url.StartsWith("/") ? "https://ixvanor.com" + url : url;
                // A primary button takes the Solid style, the rest Outline.
                var b = new Button { Style = (Style)FindResource(primary ? "Solid" : "Outline"), Content = label, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0), ToolTip = L.T("Opens ixvanor.com in your browser") };
                // The lambda captures this iteration's link, so each button opens its own address.
                b.Click += (_, _) => OpenUrl(link);
                acts.Children.Add(b);
            }
            // A card marked On gets a fixed lighter stroke instead of the theme's pane stroke.
            var card = new Border { CornerRadius = new CornerRadius(14), Background = (Brush)FindResource("Pane"), BorderThickness = new Thickness(1), BorderBrush = c.On ? new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x52)) : (Brush)FindResource("PaneStroke"), Padding = new Thickness(20, 18, 20, 18) };
            var inner = new DockPanel();
            // The buttons are docked bottom and added before the body, so the body fills the rest
            // and the buttons stay at the card's foot whatever the body's height.
            DockPanel.SetDock(acts, Dock.Bottom);
            inner.Children.Add(acts);
            inner.Children.Add(body);
            card.Child = inner;
            Grid.SetColumn(card, col);
            grid.Children.Add(card);
            // Moves past this card and the 14-wide gap after it.
            col += 2;
        }
        return grid;
    }

    // One toolbar filter: a dropdown that says what it is filtering by and what is picked.
    Button NetFilter(string glyph, string name, (string Value, string Shown)[] opts,
                     System.Func<string> get, System.Action<string> set, bool flags = false,
                     System.Action? changed = null, System.Func<string, string>? right = null)
    {
        // Trimmed at 200 so a long picked value cannot widen the toolbar without limit.
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 };
        // Paint is a local function defined below; this call fills in the label before the button
        // is shown.
        Paint();
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(G(glyph, 12, Muted));
        content.Children.Add(label);
        // The trailing chevron marks the button as a dropdown.
        content.Children.Add(G("\uE70D", 9, Muted));
        ((TextBlock)content.Children[0]).Margin = new Thickness(0, 0, 8, 0);
        ((TextBlock)content.Children[2]).Margin = new Thickness(9, 1, 0, 0);

        // Height BarH matches the other toolbar buttons so the row lines up.
        var btn = new Button { Style = (Style)FindResource("Outline"), Content = content, Height = BarH, FontSize = 14, Padding = new Thickness(12, 0, 11, 0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // The automation id is built from the shown name, so it follows whatever L.T gives back
        // for that name.
        AutomationProperties.SetAutomationId(btn, "NetF_" + name);
        // The menu is built again on each click, so its ticks read the current value from get.
        btn.Click += (_, _) =>
        {
            // Opens just under the button, 6 below its edge.
            var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 6 };
            foreach (var (val, txt) in opts)
            {
                // Tag holds the raw value so the multi-pick refresh below can recompute each
                // item's tick.
                var it = new MenuItem
                {
                    Header = val.Length == 0 ? L.T("All") : txt, // the All choice wears its own name, wherever the filter is used
                    IsCheckable = true, IsChecked = On(val), Tag = val,
                    StaysOpenOnClick = flags, // countries come 25 at a time, so you can tick several
                    Icon = new TextBlock { Text = "", FontFamily = Ico, FontSize = 11, Foreground = Muted },
                };
                ((TextBlock)it.Icon).Visibility = On(val) ? Visibility.Visible : Visibility.Hidden;
                // Only real choices get a note on the right; the All item never does, and an empty
                // note leaves the plain text.
                if (val.Length > 0 && right != null && right(val) is var r && r.Length > 0)
                    it.Header = ComboText(txt + "    ", r);
                // Each item closes over its own val, so a click knows which choice it stands for.
                it.Click += (_, _) =>
                {
                    // Multi-pick: the click toggles one value in the comma list instead of
                    // replacing it.
                    if (flags)
                    {
                        // Empty entries are dropped, so an empty value gives an empty list, not
                        // one empty item.
                        var cur = get().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                        // All clears the list; any other value is removed if present or appended
                        // if not. With "DE,FR", picking FR leaves "DE"; then picking US gives
                        // "DE,US".
                        if (val.Length == 0) cur.Clear(); else if (!cur.Remove(val)) cur.Add(val);
                        set(string.Join(",", cur));
                        // Every item is rechecked because picking All, or a last country, changes
                        // the All item's tick as well.
                        foreach (MenuItem o in menu.Items)
                        {
                            o.IsChecked = On((string)o.Tag);
                            ((TextBlock)o.Icon).Visibility = o.IsChecked ? Visibility.Visible : Visibility.Hidden;
                        }
                        // The optional callback runs after the value is stored and before the page
                        // reloads.
                        changed?.Invoke();
                        // Not awaited: the reload runs on while the menu stays usable.
                        _ = RenderNetwork();
                        // Repaints this button's label now, since the reload is still running.
                        Paint();
                        // The menu stays open for multi-pick, so every item's tick and icon are
                        // refreshed here rather than by rebuilding the menu.
                        return;
                    }
                    // Picking the current value again does nothing and skips the reload.
                    if (get() == val) return;
                    set(val);
                    // The optional callback runs after the new value is stored and before the page
                    // reloads.
                    changed?.Invoke();
                    // A new filter value refetches and rebuilds the whole page, this toolbar
                    // included.
                    _ = RenderNetwork();
                    // Repaints this button's label now, since the reload is still running.
                    Paint();
                };
                // Items keep the order of opts, so the All entry first in the arrays passed below
                // comes first.
                menu.Items.Add(it);
            }
            // Opening is the last step, after every item has been added.
            menu.IsOpen = true;
        };
        // In multi-pick a real value is ticked when it is in the comma list; the empty All value,
        // and every value in single-pick, is ticked only when it equals the whole current value.
        // So All shows ticked exactly when nothing is picked.
        bool On(string v) => flags && v.Length > 0 ? get().Split(',').Contains(v) : get() == v;
        // Multi-pick with picks shows a count, e.g. "DE,US" shows 2 selected. Otherwise the option
        // with the current value gives its shown text; with none matching, FirstOrDefault gives a
        // default tuple whose Shown is null, and the label falls back to All.
        void Paint() { label.Text = name + ": " + (flags && get().Length > 0 ? L.T("{0} selected", get().Split(',').Length) : opts.FirstOrDefault(o => o.Value == get()).Shown ?? L.T("All")); }
        return btn;
    }

    /// <summary>
    /// Builds the toolbar again on every page load and stores its parts in fields so NetSelPaint
    /// can work on them later.
    /// </summary>
    UIElement NetFilters()
    {
        // The bottom margin spaces the toolbar from the table under it.
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };

        // Search first, then the filters, each behind its own dropdown, then the
        // actions.
        var search = SearchField(L.T("Name, address or IP"), netQ, v => { netQ = v; RenderNetTable(); }, SearchW);
        // the left part is centred in the row
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The search changes only netQ and redraws the table from the loaded rows, without a
        // refetch.
        left.Children.Add(search);
        var nets = net.Rows;
        // Groups are compared and sorted without case, so "Work" and "work" give one choice.
        var grps = nets.Select(r => r.Group).Where(g => g.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
        // The Group filter shows only when some row has a group. "__none" is a marker that
        // RenderNetTable reads as rows without a group.
        if (grps.Count > 0) left.Children.Add(NetFilter("\uE8B7", L.T("Group"), new[] { ("", L.T("All")) }.Concat(grps.Select(g => (g, g))).Concat(new[] { ("__none", L.T("None")) }).ToArray(), () => netGrp, v => netGrp = v));
        // In RenderNetTable "own" keeps rows with Own set, and any other non-empty value keeps
        // rows without it.
        left.Children.Add(NetFilter("\uE753", L.T("Source"), new[] { ("", L.T("All")), ("own", L.T("Custom")), ("ixvanor", "Ixvanor Network") }, () => netSrc, v => netSrc = v));
        // One choice per country code, shown by the first row's country name or by the code when
        // that is empty, and sorted by the shown text.
        var ccs = nets.Where(r => r.Country.Length > 0).GroupBy(r => r.Country).Select(g => (g.Key, g.First().CountryName.Length > 0 ? g.First().CountryName : g.Key)).OrderBy(x => x.Item2).ToList();
        // The only multi-pick filter: netCc holds a comma list of codes.
        left.Children.Add(NetFilter("\uE774", L.T("Country"), new[] { ("", L.T("All")) }.Concat(ccs).ToArray(), () => netCc, v => netCc = v, flags: true));
        // Each value is compared as is with a row's StatusCode.
        left.Children.Add(NetFilter("\uE9D9", L.T("Status"), new[] { ("", L.T("All")), ("active", L.T("Active")), ("nodata", L.T("No data")), ("offline", L.T("Not responding")), ("paused", L.T("Paused")), ("expired", L.T("Expired")), ("new", L.T("Not checked")) }, () => netSt, v => netSt = v));
        // "1" keeps rows with at least one device, "0" rows with none.
        left.Children.Add(NetFilter("\uE71B", L.T("Binding"), new[] { ("", L.T("All")), ("1", L.T("Bound")), ("0", L.T("Unbound")) }, () => netUse, v => netUse = v));

        // Shows the selection count inside the dark badge; NetSelPaint fills it in.
        netSelText = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x17, 0x20)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var actInner = new StackPanel { Orientation = Orientation.Horizontal };
        actInner.Children.Add(G("\uE9E9", 12, null));
        actInner.Children.Add(new TextBlock { Text = L.T("Actions"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        // MinWidth 18 keeps a one-digit badge round, and longer counts widen it.
        actInner.Children.Add(new Border { Background = TextBrush, CornerRadius = new CornerRadius(9), MinWidth = 18, Height = 18, Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Child = netSelText });
        actInner.Children.Add(G("\uE70D", 9, Muted));
        // Same height and style as the filter buttons so the row lines up.
        var actBtn = new Button { Style = (Style)FindResource("Outline"), Content = actInner, Height = BarH, FontSize = 14, Padding = new Thickness(12, 0, 10, 0), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(actBtn, "NetActions");
        // The menu's actions all work on the current selection.
        actBtn.Click += (_, _) =>
        {
            // Nothing selected, no menu; the button is hidden then anyway by NetSelPaint.
            if (netSel.Count == 0) return;
            var menu = new ContextMenu { PlacementTarget = actBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 6 };
            // Not awaited: the menu closes while the bulk call runs and reports through its
            // toasts.
            var spread = IconItem("\uE8C4", L.T("One per phone"), () => _ = NetBulk("spread", null, L.T("Giving phones a proxy each…")), false);
            spread.ToolTip = L.T("Phones without a proxy get one each, in phone order");
            menu.Items.Add(spread);
            menu.Items.Add(IconItem("\uE8B7", L.T("Group…"), () => NetGroupDialog(), false));
            menu.Items.Add(IconItem("\uE9D9", L.T("Check"), () => _ = NetBulk("check", null, L.T("Checking…")), false));
            menu.Items.Add(new Separator());
            // Delete is the one entry that asks first.
            menu.Items.Add(IconItem("\uE74D", L.T("Delete"), async () =>
            {
                // Read when the item is clicked, so the question gives the count at that moment.
                var c = netSel.Count;
                // Singular or plural wording by the count; declining ends here with nothing sent.
                if (!await Dialog(c == 1 ? L.T("Delete the proxy?") : L.T("Delete {0} proxies?", c),
                    new TextBlock { Text = L.T("They are removed from your account. Proxies that devices still use are kept - move the devices off first."), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 }, L.T("Delete"), "Cancel")) return;
                // Runs only after the dialog is confirmed.
                await NetBulk("delete", null, L.T("Deleting…"));
            }, true));
            menu.IsOpen = true;
        };
        // netBatch wraps the Actions button so NetSelPaint can collapse it while nothing is
        // selected.
        netBatch = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { actBtn } };
        left.Children.Add(netBatch);

        // Columns and Add sit on the right, so the column leaving doesn't shift
        // the buttons you're about to use
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // A square Columns button, then Usage and Add; all stay put when a column
        // leaves the table, so nothing reflows.
        var colsBtn = new Button { Style = (Style)FindResource("Outline"), Width = BarH, Height = BarH, Padding = new Thickness(0), Content = G("\uE8FD", 13, null), ToolTip = L.T("Columns"), Margin = new Thickness(8, 0, 0, 0) };
        // The Columns menu is built on each click.
        colsBtn.Click += (_, _) => NetColumnsMenu(colsBtn);
        AutomationProperties.SetAutomationId(colsBtn, "NetCols");

        var usageInner = new StackPanel { Orientation = Orientation.Horizontal };
        usageInner.Children.Add(G("\uE9D2", 12, null));
        usageInner.Children.Add(new TextBlock { Text = L.T("Usage"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        usageInner.Children.Add(G("\uE70D", 9, Muted));
        ((TextBlock)usageInner.Children[2]).Margin = new Thickness(9, 1, 0, 0);
        // The Usage menu reads net at click time.
        var usage = new Button { Style = (Style)FindResource("Outline"), Content = usageInner, Height = BarH, FontSize = 14, Padding = new Thickness(12, 0, 11, 0), Margin = new Thickness(8, 0, 0, 0) };
        // NetUsageMenu shows the values from the last loaded page.
        usage.Click += (_, _) => NetUsageMenu(usage);
        AutomationProperties.SetAutomationId(usage, "NetUsage");
        // BarButton builds the Add button and wires it to NetAdd_Click.
        var add = BarButton("\uE710", L.T("Add"), true, NetAdd_Click);
        AutomationProperties.SetAutomationId(add, "NetAddBtn");
        add.Margin = new Thickness(8, 0, 0, 0);

        // Order here is left to right within the right-hand group.
        right.Children.Add(colsBtn);
        right.Children.Add(usage);
        right.Children.Add(add);
        // The right group is docked right and added before the left one, so the left part, as the
        // DockPanel's last child, takes the rest of the row.
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(left);

        // One row: the search takes whatever width the other parts leave, at least
        // 160, measured again whenever the row changes size.
        netBar = bar;
        netRight = right;
        netSearch = search;
        netLeft = left;
        // Each resize of the row measures the search width again.
        bar.SizeChanged += (_, _) => NetSelPaint();
        // Sets the Actions badge and visibility now; the width part waits until the row has an
        // actual width.
        NetSelPaint();
        return bar;
    }

    // The search box flexes to whatever width its neighbours leave, so it can't be
    // clamped until the row is laid out; the batch-count button next to it is only
    // as wide as its digit, so a selection can narrow space the filters don't
    // account for.
    void NetSelPaint()
    {
        // Ids no longer among the loaded rows, such as deleted proxies, leave the selection, so
        // the count only counts rows that exist.
        if (net != null) netSel.IntersectWith(net.Rows.Select(r => r.Id));
        // Collapsed rather than hidden, so it gives its width back to the row.
        if (netBatch != null) netBatch.Visibility = netSel.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (netSelText != null) netSelText.Text = netSel.Count.ToString();
        // Before the first layout ActualWidth is 0, and the width is left alone until a size
        // change brings this back.
        if (netBar != null && netLeft != null && netRight != null && netSearch != null && netBar.ActualWidth > 0)
        {
            var inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Resets to the full width first so the measure starts from the same size every time.
            netSearch.Width = SearchW;
            // Measured with no limit, so DesiredSize is the width each part wants.
            netLeft.Measure(inf);
            netRight.Measure(inf);
            // The shortfall of the row, with 8 spare. If both parts want 100 more than the row
            // has, the search loses 100.
            var over = netLeft.DesiredSize.Width + netRight.DesiredSize.Width + 8 - netBar.ActualWidth;
            // never below the minimum, even in a window too narrow to fit it
            netSearch.Width = over > 0 ? Math.Max(160, SearchW - over) : SearchW;
        }
    }

    // One click on the phone table's batch button and the proxies move, with a toast
    // before and after - all in one place, where the list is.
    async Task NetBulk(string a, string? grp, string busy)
    {
        // Nothing selected, nothing sent.
        if (netSel.Count == 0) return;
        // The busy toast shows while the call is in flight.
        Toast(busy);
        // All the selected ids are sent in one call, copied into a new collection.
        var (ok, msg) = await Cab.NetBulk(a, [.. netSel], grp);
        // The reply's own message wins; with none, success says Done and failure says to try
        // again; !ok is passed along with it.
        Toast(msg.Length > 0 ? msg : ok ? L.T("Done") : L.T("The site did not answer - try again in a moment."), !ok);
        // Deleted ids are gone from the account, so the selection is cleared; after a failed
        // delete it stays for a retry.
        if (ok && a == "delete") netSel.Clear();
        // Reloads even after a failure, so the table shows what the account now holds.
        await RenderNetwork();
        // Spreading gives phones proxies, so the phone list is refreshed as well.
        if (a == "spread") RefreshDevices(true);
    }

    // ── the network pane: the page as last loaded, its toolbar parts and the table under them
    NetView? net;
    /// <summary>
    /// These fields are set by NetFilters and point at the newest toolbar.
    /// </summary>
    DockPanel? netBar;
    /// <summary>
    /// netTable is the holder RenderNetTable clears and fills.
    /// </summary>
    StackPanel? netLeft, netRight, netBatch, netTable;
    Border? netSearch;
    TextBlock? netSelText;
    /// <summary>
    /// One shared brush for selected rows, used on render and on mouse-leave.
    /// </summary>
    static readonly Brush NetRowSel = Palette.Make(0x26, 0x26, 0x32);
    /// <summary>
    /// Read from the resources each time it is used.
    /// </summary>
    FontFamily Ico => (FontFamily)FindResource("Glyphs");

    // The columns the table can show: key, title, star width, shown by default. The name and the
    // row's menu are always there.
    static (string, string, double, bool)[] NetColDefs => new[]
    {
        ("type", L.T("Type"), 1.0, true), ("loc", L.T("Location"), 1.3, true), ("addr", L.T("Address"), 1.6, false),
        ("devices", L.T("Devices"), 0.8, true), ("status", L.T("Status"), 1.1, true), ("traffic", L.T("Traffic"), 0.9, false),
        ("price", L.T("Price"), 1.0, false), ("group", L.T("Group"), 1.0, false), ("added", L.T("Added"), 0.9, false),
    };

    // The saved columns; none saved means the default ones.
    List<string> NetColsOn() => S.NetCols.Length > 0
        ? S.NetCols.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
        : NetColDefs.Where(d => d.Item4).Select(d => d.Item1).ToList();

    /// <summary>
    /// Loads the page and rebuilds the pane; filter picks and bulk actions all come back through
    /// here.
    /// </summary>
    async Task RenderNetwork()
    {
        // Signed out: a message in place of the pane and no fetch.
        if (!Account.SignedIn) { ViewNetwork.Children.Clear(); ViewNetwork.Children.Add(Loading(L.T("Sign in to see your network."))); return; }
        // The old page stays up while it reloads; the first load says it is loading.
        if (net is null) { ViewNetwork.Children.Clear(); ViewNetwork.Children.Add(Loading("Loading…")); }
        // The fetch goes into a local, so net keeps the old page until the result is known to be
        // wanted.
        NetView? got;
        // A failed fetch replaces the pane with the error message.
        try { got = await Cab.Network(); }
        catch (Exception ex) { ViewNetwork.Children.Clear(); ViewNetwork.Children.Add(Loading(L.T("Network: {0}", ex.Message))); return; }
        // A result that arrives after the user left the view is dropped, and the pane is left as
        // it was.
        if (view != "network") return;   // the user switched away while this was loading
        // Cleared only here, after the fetch, so a reload swaps the page in one step.
        ViewNetwork.Children.Clear();
        net = got;
        // A null page means no account data to show, so a message replaces it.
        if (net is null) { ViewNetwork.Children.Add(Loading(L.T("The network lives in your Ixvanor account - sign in with it to see it."))); return; }
        var page = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        // Cards, toolbar, then table, top to bottom in one scrolling page.
        page.Children.Add(NetCards(net.Cards));
        page.Children.Add(NetFilters());
        // The holder is kept in netTable so a search or selection change can redraw just the
        // table.
        page.Children.Add(netTable = new StackPanel());
        ViewNetwork.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Fills the table from the page just loaded.
        RenderNetTable();
    }

    // The rows the filters and the search let through, in the columns that are on.
    void RenderNetTable()
    {
        // Before the first load there is nothing to draw into or from.
        if (netTable is null || net is null) return;
        netTable.Children.Clear();
        // Trimmed, so a search of only spaces matches everything.
        var q = netQ.Trim();
        // A row passes when every filter is empty or matches; the search looks at name and
        // address, ignoring case.
        netShown = net.Rows.Where(r =>
            (netGrp.Length == 0 || (netGrp == "__none" ? r.Group.Length == 0 : string.Equals(r.Group, netGrp, StringComparison.OrdinalIgnoreCase)))
            && (netSrc.Length == 0 || (netSrc == "own") == r.Own)
            && (netCc.Length == 0 || netCc.Split(',').Contains(r.Country))
            && (netSt.Length == 0 || r.StatusCode == netSt)
            && (netUse.Length == 0 || (netUse == "1") == (r.DevicesCount > 0))
            && (q.Length == 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Address.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Keys saved but not in NetColDefs are ignored, since only the definitions are walked.
        var on = NetColsOn();
        // Columns keep the order of NetColDefs, whatever order the saved list has.
        netDefs = NetColDefs.Where(d => on.Contains(d.Item1)).ToList();
        // Widths: 38 for the tick, 2.2 stars for the name, each column's own stars, 48 for the row
        // menu. With the four default columns that is seven widths.
        netWidths = new[] { new GridLength(38), new GridLength(2.2, GridUnitType.Star) }
            .Concat(netDefs.Select(d => new GridLength(d.Item3, GridUnitType.Star))).Append(new GridLength(48)).ToArray();
        // Empty values show a faint dash instead of a blank cell.
        UIElement text(string t) => Cell(t.Length > 0 ? t : "—", t.Length > 0 ? TextBrush : Faint, 13);

        var body = new StackPanel();
        // ClipToBounds keeps the rows inside the rounded corners.
        netTable.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = NetPanelBg, BorderBrush = (Brush)FindResource("PaneStroke"), BorderThickness = new Thickness(1), ClipToBounds = true, Child = body });
        var head = RowGrid(netWidths);
        var shown = netShown;
        // Worked out once for this drawing: true only when there are rows and each one shown is
        // selected.
        bool all = shown.Count > 0 && shown.All(r => netSel.Contains(r.Id));
        Put(head, 0, NetCheck("NetSelAll", L.T("Select all"), () => all, () =>
        {
            // Works on the shown rows only: selections hidden by the filters stay. All selected
            // clears the shown ones, otherwise the shown ones are all added.
            if (all) netSel.ExceptWith(shown.Select(r => r.Id)); else netSel.UnionWith(shown.Select(r => r.Id));
            // Updates the badge first, then the table redraws its ticks.
            NetSelPaint();
            RenderNetTable();
        }));
        Put(head, 1, ColTh(L.T("Name")));
        // Header titles go in columns 2 and on, following the name.
        for (int i = 0; i < netDefs.Count; i++) Put(head, i + 2, ColTh(netDefs[i].Item2));
        body.Children.Add(TableHead(head));
        // An empty table tells apart no proxies at all from none left after filtering.
        if (shown.Count == 0)
            body.Children.Add(new Border { Padding = new Thickness(16, 22, 16, 22), Child = new TextBlock { Text = net.Rows.Count == 0 ? L.T("No proxies yet - add one to use it on your phones.") : L.T("Nothing matches the filters."), Foreground = Faint, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center } });
        for (int n = 0; n < shown.Count; n++)
        {
            var r = shown[n];
            var g = RowGrid(netWidths);
            // The tick box reads the set on each repaint, so it follows later changes.
            Put(g, 0, NetCheck("NetPick_" + r.Id, L.T("Select {0}", r.Name), () => netSel.Contains(r.Id), () => NetToggle(r.Id)));
            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            name.Children.Add(new TextBlock { Text = r.Name, FontSize = 14, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = r.Name });
            // The kind line goes in only when there is one.
            if (r.Kind.Length > 0) name.Children.Add(new TextBlock { Text = r.Kind, FontSize = 11.5, Foreground = Faint, TextTrimming = TextTrimming.CharacterEllipsis });
            Put(g, 1, name);
            for (int i = 0; i < netDefs.Count; i++)
                Put(g, i + 2, netDefs[i].Item1 switch
                {
                    "loc" => NetLocCell(r),
                    "devices" => NetDevCell(r),
                    "status" => NetStatusCell(r),
                    "type" => text(r.TypeLabel),
                    "addr" => text(r.Address),
                    "traffic" => text(r.TrafficText),
                    "price" => text(r.PriceText),
                    "group" => text(r.Group),
                    _ => text(DateTime.TryParse(r.Added, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? TaskAgo(at) : r.Added),
                });
            // The row menu goes in the last column, after all the data columns.
            Put(g, netDefs.Count + 2, MoreBtn(() => NetMenu(r)));
            // The last row has no bottom line, so the panel's border is not doubled.
            var row = new Border
            {
                Child = g, Cursor = Cursors.Hand, Padding = RowPad, Background = netSel.Contains(r.Id) ? NetRowSel : Brushes.Transparent,
                BorderBrush = (Brush)FindResource("Hair"), BorderThickness = new Thickness(0, 0, 0, n == shown.Count - 1 ? 0 : 1),
            };
            AutomationProperties.SetAutomationId(row, "NetRow_" + r.Id);
            // A selected row keeps its own background under the pointer.
            row.MouseEnter += (_, _) => { if (!netSel.Contains(r.Id)) row.Background = NetRowHover; };
            // Leaving restores the selection colour or clears the hover.
            row.MouseLeave += (_, _) => row.Background = netSel.Contains(r.Id) ? NetRowSel : Brushes.Transparent;
            // A click anywhere on the row flips its selection; the tick box stops its own click
            // from reaching here.
            row.MouseLeftButtonUp += (_, _) => NetToggle(r.Id);
            // Right-click opens the same menu as the row's button, placed on the row; Handled
            // stops the event from going further.
            row.MouseRightButtonUp += (_, e) => { var m = NetMenu(r); m.PlacementTarget = row; m.IsOpen = true; e.Handled = true; };
            body.Children.Add(row);
        }
    }

    // A row's selection flips; the Actions button follows.
    void NetToggle(int id)
    {
        // Remove returns false for an id not in the set, which is then added, so one call flips
        // it.
        if (!netSel.Remove(id)) netSel.Add(id);
        // Badge first, then the table is drawn again with the new ticks and backgrounds.
        NetSelPaint();
        RenderNetTable();
    }

    /// <summary>
    /// Codes outside these, "paused" among them, are gray.
    /// </summary>
    static Brush NetStatusBrush(string code) => code switch
    {
        "active" => Palette.Green,
        "nodata" or "new" => Palette.Amber,
        "offline" or "expired" => Palette.Red,
        _ => Palette.Gray,
    };

    // A tick box in a table or a list: it reads its state from on and flips it with toggle.
    Border NetCheck(string id, string name, Func<bool> on, Action toggle)
    {
        // The tick glyph is always there; CheckPaint is what decides how the box looks for its
        // state.
        var cb = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = "\uE73E", FontFamily = Ico, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(20, 20, 28)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The id and name make each box findable by UI automation.
        AutomationProperties.SetAutomationId(cb, id);
        AutomationProperties.SetName(cb, name);
        // Painted once from the state now; the mouse handlers repaint from on each time.
        CheckPaint(cb, on(), false);
        cb.MouseEnter += (_, _) => CheckPaint(cb, on(), true);
        cb.MouseLeave += (_, _) => CheckPaint(cb, on(), false);
        // Handled, so the row under the box does not flip it back.
        cb.MouseLeftButtonUp += (_, e) => { e.Handled = true; toggle(); CheckPaint(cb, on(), true); };
        return cb;
    }

    // A menu line: the text, then a fainter note after it.
    static TextBlock ComboText(string text, string note)
    {
        // Two runs in one block, so the note follows the text on the same line.
        var t = new TextBlock();
        t.Inlines.Add(new Run(text));
        t.Inlines.Add(new Run(note) { Foreground = Faint });
        return t;
    }

    // The traffic of the Ixvanor Network: what is left and used, and where to buy more.
    void NetUsageMenu(Button anchor)
    {
        // With no page loaded there is nothing to show.
        if (net is null) return;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 6 };
        // Disabled items are shown only for reading; an empty value shows a dash.
        menu.Items.Add(new MenuItem { Header = ComboText(L.T("Left") + "    ", net.UseLeft.Length > 0 ? net.UseLeft : "—"), IsEnabled = false });
        // The percentage is shown as it comes, after the used amount.
        menu.Items.Add(new MenuItem { Header = ComboText(L.T("Used") + "    ", (net.UseUsed.Length > 0 ? net.UseUsed : "—") + " · " + net.UsePct + "%"), IsEnabled = false });
        if (net.BuyUrl.Length > 0)
        {
            // A path starting with "/" gets the site's address prefixed, as on the cards.
            var link = net.BuyUrl.StartsWith("/") ? "https://ixvanor.com" + net.BuyUrl : net.BuyUrl;
            menu.Items.Add(new Separator());
            menu.Items.Add(IconItem("\uE719", L.T("Buy traffic"), () => OpenUrl(link)));
        }
        menu.IsOpen = true;
    }

    // The selected proxies go into one group; an empty name takes them out of theirs.
    async void NetGroupDialog()
    {
        // Starts empty whatever groups the proxies have now; the title counts the selection.
        var grp = await AskName(netSel.Count == 1 ? L.T("Group the proxy") : L.T("Group {0} proxies", netSel.Count), "", L.T("Save"));
        // Null means the dialog was backed out of, and nothing is sent.
        if (grp is null) return;
        await NetBulk("group", grp, L.T("Grouping…"));
    }

    // Which columns the table shows: a line each, ticked when on, and a way back to the defaults.
    void NetColumnsMenu(Button anchor)
    {
        // Collected so the toggle and reset handlers can reach every line; they run on click,
        // after the list is filled.
        var rows = new List<(Border, string)>();
        var stack = new StackPanel();
        foreach (var d in NetColDefs)
        {
            // Copied to a local so each lambda keeps its own key.
            var key = d.Item1;
            // Every defined column gets a line, whether on or not.
            var row = PickRow(d.Item2, false, () => NetColOn(key), () => ToggleNetCol(key, rows), null);
            rows.Add((row, key));
            stack.Children.Add(row);
        }
        stack.Children.Add(LibPopSep());
        stack.Children.Add(LibPopLine(L.T("Default columns"), false, () => ResetNetCols(rows), "\uE777"));
        // Opens the list as a popup at the Columns button.
        BarPop(anchor, stack, 240, true);
    }

    // The add-proxy form's pieces: a field's title, and two columns with a gap between them.
    static TextBlock FormLabel(string text, double top) => new()
    {
        Text = text, FontSize = 12.5, Foreground = Muted, Margin = new Thickness(0, top, 0, 6),
    };

    /// <summary>
    /// Two equal columns with a fixed 14 between them, so a child set to column 2 sits on the
    /// right.
    /// </summary>
    static Grid FormGrid()
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return g;
    }

    /// Phones to tick, those in cur ticked already. Returns the ticked names, or null if the
    /// dialog is backed out of; with many false, ticking one phone unticks the others.
    async Task<List<string>?> PickDevices(string title, string ok, List<string> cur, bool many)
    {
        // A fixed width keeps the dialog from resizing with long names.
        var panel = new StackPanel { Width = 440 };
        var boxes = new List<(CheckBox Box, string Name)>();
        // A phone in cur that the list doesn't know (yet) is still offered, so it isn't dropped unseen.
        var phones = Api.Devices.Select(d => (d.Name, d.Title, d.Spec))
            .Concat(cur.Where(n => Api.Devices.All(d => d.Name != n)).Select(n => (n, n, "")));
        foreach (var (name, label, spec) in phones)
        {
            // Each box starts unticked, then takes its tick from cur.
            var box = ChecklistLine(label, spec, false);
            box.IsChecked = cur.Contains(name);
            // Single pick: ticking a box unticks every other one. Unticking is still allowed, so
            // the result can be empty.
            if (!many) box.Checked += (_, _) => { foreach (var b in boxes) if (b.Box != box) b.Box.IsChecked = false; };
            boxes.Add((box, name));
            panel.Children.Add(box);
        }
        // With no phones and nothing in cur, a message takes the list's place.
        if (boxes.Count == 0) panel.Children.Add(Loading(L.T("No phones yet.")));
        // The list scrolls past 380 high.
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Backing out gives null, which tells it apart from an empty pick.
        if (!await Dialog(title, scroll, ok, "Cancel")) return null;
        // Names come back in the list's order, not in the order they were ticked.
        return boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Name).ToList();
    }

    // One line of a tick list: the box, the title and, for a phone, what it is. The line's Tag is
    // its box, so a list can repaint the boxes when its picks change.
    Border PickRow(string title, bool all, Func<bool> on, Action toggle, Device? d)
    {
        // The automation id uses the phone's name when there is a phone, else the title.
        var cb = NetCheck("PickRow_" + (d?.Name ?? title), title, on, toggle);
        cb.Margin = new Thickness(0, 0, 12, 0);
        var dp = new DockPanel();
        DockPanel.SetDock(cb, Dock.Left);
        dp.Children.Add(cb);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The all line, when marked, is shown in semi-bold.
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = all ? FontWeights.SemiBold : FontWeights.Normal, Foreground = TextBrush, TextTrimming = TextTrimming.CharacterEllipsis });
        if (d != null) text.Children.Add(new TextBlock { Text = d.Spec, FontSize = 11.5, Foreground = Faint, TextTrimming = TextTrimming.CharacterEllipsis });
        dp.Children.Add(text);
        // Tag carries the box so a list can find and repaint it.
        var row = new Border { Child = dp, Tag = cb, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6), Background = Brushes.Transparent, Cursor = Cursors.Hand };
        // Hovering the line also shows the box in its hover look.
        row.MouseEnter += (_, _) => { row.Background = AppHover; CheckPaint(cb, on(), true); };
        row.MouseLeave += (_, _) => { row.Background = Brushes.Transparent; CheckPaint(cb, on(), false); };
        // A click anywhere on the line flips it; the box marks its own click handled, so one click
        // never toggles twice.
        row.MouseLeftButtonUp += (_, _) => { toggle(); CheckPaint(cb, on(), true); };
        return row;
    }
}
