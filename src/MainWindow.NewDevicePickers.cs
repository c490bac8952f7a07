/*
 * Builds the new-device panel's pickers: the device-kind tiles, the network switch and the plan
 * area. Each picker reads the shared fields ndKind, ndNet and ndMode to decide which button is
 * drawn as selected. Each click writes its own field, clears ndErr and ndErrUrl, then calls
 * NdRender, so the buttons keep no selection state beyond what they read when built. The chosen
 * kind also shapes the other pickers: it disables networks other than "cn" and switches plan cards
 * to their physical price or disabled state. NdPlan shows either a subscription summary tile or a
 * row of plan cards, then may add an action link.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;

namespace Ixvanor;

/// <summary>New-device panel: device kind, network and plan pickers.</summary>
public partial class MainWindow
{
    // Kind tiles: warm glass with a tilted handset outline for a physical
    // device, cool glass with a cloud outline for a hosted one.
    private Button NdKindTile(NdOpt k)
    {
        // The same test drives the art's opacity and the state passed to NdRadio and NdBtn, so a
        // tile's art, radio and frame always agree.
        var selected = ndKind == k.Value;
        var phys = k.Value == "phys";
        // Unselected art is dimmed to 45% so the chosen tile stands out. Hit testing is off so the
        // decoration never takes mouse input itself.
        var viz = new Grid { Opacity = selected ? 1 : 0.45, IsHitTestVisible = false };
        if (phys)
        {
            // Warm wash that stays transparent up to 35% of the way along, then brightens toward
            // the far end. The end point (1, 0.6) tilts the gradient slightly downward.
            viz.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Color.FromArgb(0x00, 0xFF, 0x8C, 0x50), 0.35),
                        new(Color.FromArgb(0x29, 0xFF, 0x8C, 0x50), 1),
                    }, new Point(0, 0), new Point(1, 0.6)),
            });
            // Glow centred 88% across and 40% down. Its radius is narrow across (0.28) and tall
            // (1.1), so it reads as a vertical band near the right edge, behind the handset.
            viz.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = new RadialGradientBrush(Color.FromArgb(0x59, 0xFF, 0xAA, 0x5A),
                                                     Color.FromArgb(0x00, 0xFF, 0xAA, 0x5A))
                {
                    Center = new Point(0.88, 0.4), GradientOrigin = new Point(0.88, 0.4),
                    RadiusX = 0.28, RadiusY = 1.1,
                },
            });
            // Tilted handset outline with a small bar near its bottom edge.
            viz.Children.Add(new Border
            {
                Width = 26, Height = 44, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1.3),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xDC, 0xBE)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, PopPad + 12, 0),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-12),
                Child = new Border { Width = 7, Height = 1.3, Background =
                    new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xDC, 0xBE)),
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 4) },
            });
        }
        else
        {
            // Cool wash with three stops: transparent until 30%, blue by 80%, and violet at the
            // far end.
            viz.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Color.FromArgb(0x00, 112, 120, 255), 0.3),
                        new(Color.FromArgb(0x47, 112, 120, 255), 0.8),
                        new(Color.FromArgb(0x4D, 168, 130, 255), 1),
                    }, new Point(0, 0), new Point(1, 0.6)),
            });
            // A cloud in line-art.
            viz.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M17.5,19 a4.5,4.5 0 1 0 -1.4,-8.8 A6,6 0 0 0 4.5,12.5 A3.5,3.5 0 0 0 6,19 z"),
                Stretch = Stretch.Uniform, Width = 64, Height = 44,
                Stroke = new SolidColorBrush(Color.FromArgb(0x99, 0xCD, 0xC8, 0xFF)),
                StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, PopPad, 0),
            });
        }
        // LastChildFill lets the text stack take all the width left after the radio. The side
        // margins are PopPad - 2.
        var cardBody = new DockPanel { LastChildFill = true,
                                       Margin = new Thickness(PopPad - 2, 0, PopPad - 2, 0) };
        var radio = NdRadio(selected);
        radio.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(radio, Dock.Left);
        cardBody.Children.Add(radio);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = k.Label, FontSize = 14.5, FontWeight = FontWeights.SemiBold });
        // The price and unit share one line, with the unit in a smaller run after a space. The
        // unit is added even when empty, which leaves only a trailing space.
        var price = new TextBlock { FontSize = 13, Foreground = Muted, Margin = new Thickness(0, 2, 0, 0) };
        price.Inlines.Add(new Run(k.Price) { FontWeight = FontWeights.Medium });
        price.Inlines.Add(new Run(" " + k.Unit) { FontSize = 12 });
        text.Children.Add(price);
        cardBody.Children.Add(text);
        // Layered inside the button.
        var content = new Grid();
        // Grid draws later children on top, so adding the art first is what keeps it behind the
        // text.
        content.Children.Add(viz);     // under the card text
        content.Children.Add(cardBody);
        // Zero padding lets the art run to the button's edges. The automation id is "NdKind_" plus
        // the option value.
        var b = NdBtn(12, content, selected, new Thickness(0), "NdKind_" + k.Value);
        // Stretch alignment makes the layered grid fill the fixed 62-high button, so the art's
        // right-aligned margins measure from the button's own edge.
        b.Height = 62;
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        b.VerticalContentAlignment = VerticalAlignment.Stretch;
        // Copied into a local so the click handler keeps this tile's value.
        var value = k.Value;
        // Only the kind changes here, while ndNet and ndMode keep their values. The network and
        // plan pickers reread ndKind when NdRender runs.
        b.Click += (_, _) => { ndKind = value; ndErr = ndErrUrl = ""; NdRender(); };
        return b;
    }

    /// <summary>
    /// Builds a segmented switch with one equal-width button per network card, inside a rounded
    /// frame.
    /// </summary>
    private Border NdNetSwitch(NdView v)
    {
        var grid = new Grid();
        // n cards need 2n - 1 columns: star columns with 3-pixel gaps between them. With 3 cards
        // the columns are star, 3, star, 3, star, and card i goes to column 2i (0, 2, 4).
        for (var i = 0; i < v.NetCards.Count; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var i = 0; i < v.NetCards.Count; i++)
        {
            var o = v.NetCards[i];
            var selected = ndNet == o.Value;
            // Despite its name, this flag marks a card to disable. It is true only when the kind
            // is "phys" and the card is not "cn".
            var phys = ndKind == "phys" && o.Value != "cn"; // physical devices only on the "cn" network
            var content = new StackPanel { Orientation = Orientation.Horizontal,
                                           HorizontalAlignment = HorizontalAlignment.Center };
            // The icon choice depends only on whether the card is "cn". The icon and label both
            // switch between TextBrush and Muted with selection.
            content.Children.Add(G(o.Value == "cn" ? "\uE774" : "\uE8D7", 15,
                                   selected ? TextBrush : Muted));
            content.Children.Add(new TextBlock { Text = o.Label, FontSize = 14,
                FontWeight = FontWeights.Medium, Foreground = selected ? TextBrush : Muted,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            // Only the selected segment gets the "Selected" background and a faint border. Others
            // are transparent, so the shared outer frame shows through. A tooltip appears only
            // when Sub is non-empty.
            var item = new Button
            {
                Template = NdTpl(7),
                Content = content,
                Padding = new Thickness(12, 0, 12, 0),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null, // keyboard focus mustn't read as selection
                Foreground = TextBrush,
                Background = selected ? (Brush)FindResource("Selected") : Brushes.Transparent,
                BorderBrush = selected ? new SolidColorBrush(Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF)) : Brushes.Transparent,
                Tag = "on",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsEnabled = !phys,
                ToolTip = o.Sub.Length > 0 ? o.Sub : null,
            };
            // The automation id is "NdNet_" plus the value, for example "NdNet_cn".
            AutomationProperties.SetAutomationId(item, "NdNet_" + o.Value);
            var value = o.Value;
            item.Click += (_, _) => { ndNet = value; ndErr = ndErrUrl = ""; NdRender(); };
            Grid.SetColumn(item, i * 2);
            grid.Children.Add(item);
        }
        // The 3-pixel padding insets the segments inside the 42-high frame.
        return new Border { Height = 42, Padding = new Thickness(3), BorderBrush = NdStroke,
                            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                            Background = (Brush)FindResource("CardBg"), Child = grid };
    }

    /// <summary>
    /// Stacks the plan label, then either a subscription tile or a row of option cards, then an
    /// optional action button.
    /// </summary>
    private FrameworkElement NdPlan(NdView v)
    {
        var panel = new StackPanel();
        panel.Children.Add(NdLabel(v.PlanLabel));
        // The tile is used only for mode "sub" or "sub_off" with a non-null Sub. Otherwise the
        // option cards are shown if there are any. With neither, only the label and possibly the
        // action remain.
        if ((v.PlanMode == "sub" || v.PlanMode == "sub_off") && v.Sub is { } o)
        {
            // Subscription: one summary tile.
            var body = new StackPanel();
            var top = new DockPanel();
            // The price is docked right and added before the name, so the name fills the rest. It
            // is omitted when the option's Value is empty.
            if (o.Value.Length > 0)
            {
                var p = new TextBlock { Text = o.Price, FontFamily = (FontFamily)FindResource("Mono"),
                                        FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(p, Dock.Right);
                top.Children.Add(p);
            }
            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Inlines.Add(new Run(o.Label) { FontWeight = FontWeights.SemiBold, FontSize = 14.5 });
            name.Inlines.Add(new Run("  " + o.Note) { FontSize = 12.5, Foreground = Muted });
            top.Children.Add(name);
            body.Children.Add(top);
            // Allowance in use, shown even at 0%.
            if (o.Value.Length > 0 && double.TryParse(o.Unit, out var pct))
            {
                // A grey track with a fill on top. The fill starts at zero width with the parsed
                // percentage stored in Tag. For example, a 300-wide track and Unit "42.5" give a
                // fill of 127.5, while "130" clamps to the full 300. A Unit that fails to parse
                // shows no bar. The fill turns amber when Off.
                var bar = new Grid { Height = 4, Margin = new Thickness(0, 10, 0, 0) };
                bar.Children.Add(new Border { CornerRadius = new CornerRadius(2),
                                              Background = (Brush)FindResource("Control") });
                bar.Children.Add(new Border { CornerRadius = new CornerRadius(2),
                    Background = o.Off ? Palette.Amber : TextBrush,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 0, Tag = pct }); // percentage, applied once the bar has a width
                // Sized from the track's width whenever the track resizes.
                bar.SizeChanged += (_, _) => { if (bar.Children[1] is Border b && b.Tag is double f)
                    b.Width = bar.ActualWidth * Math.Clamp(f, 0, 100) / 100; };
                body.Children.Add(bar);
            }
            // The explanatory Sub text is shown only for an Off subscription that has some.
            if (o.Off && o.Sub.Length > 0)
                body.Children.Add(new TextBlock { Text = o.Sub, FontSize = 12.5, Foreground = Muted,
                                                  TextWrapping = TextWrapping.Wrap,
                                                  Margin = new Thickness(0, 8, 0, 0) });
            // An Off subscription swaps the usual stroke for an amber-tinted border.
            panel.Children.Add(new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                BorderBrush = o.Off ? new SolidColorBrush(Color.FromArgb(0x66, 0xE8, 0xB9, 0x3A)) : NdStroke,
                Background = (Brush)FindResource("CardBg"),
                Padding = new Thickness(14, 12, 14, 12), Child = body });
        }
        else if (v.PlanOptions.Count > 0)
        {
            // RowGrid receives one equal star length per option, and Put places card i at index i.
            var grid = RowGrid(v.PlanOptions.Select(_ => new GridLength(1, GridUnitType.Star)).ToArray());
            for (var i = 0; i < v.PlanOptions.Count; i++) Put(grid, i, NdPlanCard(v.PlanOptions[i]));
            panel.Children.Add(grid);
        }
        // Action link below the plan, unless an error link or a payment is pending.
        if (v.ActionLabel.Length > 0 && v.ActionUrl.Length > 0 && ndErrUrl.Length == 0
            && NdTot() is not { Pay: true })
        {
            // The button needs both a label and a URL. It is hidden while ndErrUrl is set or when
            // NdTot returns a result with Pay true; a null NdTot result still shows it.
            var a = new Button { Style = (Style)FindResource("Outline"), Content = v.ActionLabel,
                                 Height = 34, Padding = new Thickness(PopPad - 2, 0, PopPad - 2, 0),
                                 HorizontalAlignment = HorizontalAlignment.Left,
                                 Margin = new Thickness(0, 12, 0, 0) };
            // Captured so the handler opens the URL from when the panel was built.
            var url = v.ActionUrl;
            a.Click += (_, _) => OpenSite(url);
            AutomationProperties.SetAutomationId(a, "NdPlanAction");
            panel.Children.Add(a);
        }
        return panel;
    }

    private Button NdPlanCard(NdOpt o)
    {
        // For a physical device the option's own price and unit apply where it
        // has them; an option unavailable to physical devices stays listed but
        // disabled.
        var phys = ndKind == "phys" && o.HasPhys;
        var selected = ndMode == o.Value;
        // When HasPhys is false, the kind is ignored entirely: normal price, normal unit, always
        // enabled.
        var off = phys && o.PhysOff;
        // The physical price applies only when PhysPrice is non-empty. In that case the unit comes
        // from PhysUnit even if that is empty, which drops the unit run.
        var price = phys && o.PhysPrice.Length > 0 ? o.PhysPrice : o.Price;
        var unit = phys && o.PhysPrice.Length > 0 ? o.PhysUnit : o.Unit;
        // Name and price share a line, price on the right; the name trims with
        // an ellipsis instead of pushing into the price.
        var grid = new DockPanel { LastChildFill = true };
        var radio = NdRadio(selected);
        radio.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(radio, Dock.Left);
        grid.Children.Add(radio);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var head = new DockPanel { LastChildFill = true };
        // Docked right and added before the name, so the name (the last child) fills what is left
        // and trims with an ellipsis instead of overlapping the price.
        var priceBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Bottom,
                                         Margin = new Thickness(8, 0, 0, 0) };
        priceBlock.Inlines.Add(new Run(price) { FontSize = 14.5, FontWeight = FontWeights.SemiBold });
        if (unit.Length > 0)
            priceBlock.Inlines.Add(new Run(" " + unit) { FontSize = 12, Foreground = Muted });
        DockPanel.SetDock(priceBlock, Dock.Right);
        head.Children.Add(priceBlock);
        head.Children.Add(new TextBlock { Text = o.Label, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                                          VerticalAlignment = VerticalAlignment.Bottom,
                                          TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(head);
        if (o.Note.Length > 0)
            text.Children.Add(new TextBlock { Text = o.Note, FontSize = 12.5, Foreground = Muted,
                                              Margin = new Thickness(0, 4, 0, 0),
                                              TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(text);
        var b = NdBtn(12, grid, selected, new Thickness(14, 10, 14, 10), "NdPlan_" + o.Value);
        // MinHeight rather than the kind tiles' fixed height, so a card with a note line can grow.
        b.MinHeight = 62;
        // A disabled card is still drawn as selected if ndMode already equals its value.
        b.IsEnabled = !off;
        var value = o.Value;
        b.Click += (_, _) => { ndMode = value; ndErr = ndErrUrl = ""; NdRender(); };
        return b;
    }
}
