/*
 * Builds the device wall's input pieces: tick boxes that select devices, painting for ticks and
 * tiles, mouse gestures on screenshots, and the side rail's buttons and flyouts. A press on a
 * screenshot becomes a tap, long press or swipe body whose coordinates are fractions of the image.
 * WallGesture then either sends that body to one device through Api.Quick or passes it to
 * WallSend, which fans commands out to several devices. WallSend and the rail actions read the
 * ticked names in wallSel through WallTargets. The busy badges in wallBusy are shown while a
 * command is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>Finds the first pick overlay (a Border tagged "pick") below the given element.</summary>
    private static Border? FindPick(DependencyObject root)
    {
        // Depth-first search: a child is tested before its own descendants, and the next sibling
        // only after that whole subtree, so the first match in that order wins.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            // A non-string Tag gives null from the cast and never matches.
            if (child is Border border && border.Tag as string == "pick")
                return border;
            Border? found = FindPick(child);
            if (found != null)
                return found;
        }
        // Reached when nothing in the subtree is tagged, including when the root has no visual
        // children.
        return null;
    }

    /// <summary>Names of the devices ticked on the wall that are running.</summary>
    private List<string> WallTargets() =>
        Api.Devices.Where(d => wallSel.Contains(d.Name) && d.Running).Select(d => d.Name).ToList();

    /// <summary>The wall's tick box for one device.</summary>
    private Border WallCheck(string name)
    {
        var tick = new TextBlock
        {
            Text = "\uE73E",
            FontFamily = (FontFamily)FindResource("Glyphs"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(20, 20, 28)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The "pick" tag is what FindPick looks for, and the tick glyph is the Border's only
        // child, which CheckPaint shows or hides.
        var cb = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "pick",
            Child = tick,
            ToolTip = L.T("Select")
        };
        // The device name makes the automation id unique per tick box.
        AutomationProperties.SetAutomationId(cb, "Pick_" + name);
        CheckPaint(cb, wallSel.Contains(name), false);
        // Both hover handlers re-read wallSel on each event, so they paint the current selection
        // rather than the one at creation time.
        cb.MouseEnter += (_, _) => CheckPaint(cb, wallSel.Contains(name), true);
        cb.MouseLeave += (_, _) => CheckPaint(cb, wallSel.Contains(name), false);
        return cb;
    }

    /// <summary>
    /// A ticked box ignores hover for its border; only unticked boxes change between the hover and
    /// idle border colours.
    /// </summary>
    private static void CheckPaint(Border cb, bool on, bool hover)
    {
        cb.Background = on
            ? new SolidColorBrush(Color.FromRgb(237, 237, 237))
            : new SolidColorBrush(Color.FromRgb(22, 22, 31));
        cb.BorderBrush = on
            ? new SolidColorBrush(Color.FromRgb(237, 237, 237))
            : hover
                ? new SolidColorBrush(Color.FromRgb(154, 154, 161))
                : new SolidColorBrush(Color.FromRgb(68, 68, 83));
        // The Child check guards boxes that were built without a tick glyph.
        UIElement tick = cb.Child;
        if (tick != null)
            tick.Visibility = on ? Visibility.Visible : Visibility.Hidden;
    }

    private void WallTilePaint(Border card, bool hover)
    {
        // The card's Tag carries the device name; a missing or non-string Tag paints the tile as
        // unselected.
        bool selected = card.Tag is string name && wallSel.Contains(name);
        card.Background = new SolidColorBrush(selected ? Color.FromRgb(31, 31, 41) : Color.FromRgb(25, 25, 34));
        card.BorderBrush = new SolidColorBrush(
            selected ? Color.FromRgb(154, 154, 161)
            : hover ? Color.FromRgb(54, 54, 68)
            : Color.FromRgb(42, 42, 54)
        );
    }

    /// <summary>Turns presses on a wall screenshot into tap, long press or swipe gestures.</summary>
    private void WallScreenInput(FrameworkElement screen, Device d)
    {
        // These locals are captured by both handlers, so each screenshot keeps its own press
        // state.
        Point down = default;
        DateTime at = default;
        bool pressed = false;
        screen.MouseLeftButtonDown += (_, e) =>
        {
            // A double click opens the device instead of gesturing; clearing pressed stops the
            // button-up that follows from sending a gesture.
            if (e.ClickCount == 2)
            {
                pressed = false;
                OpenDevice(d.Name);
                e.Handled = true;
                return;
            }
            // Presses on a device that is not running are neither recorded nor marked handled.
            if (!d.Running)
                return;
            down = e.GetPosition(screen);
            at = DateTime.UtcNow;
            pressed = true;
            // Capture makes the button-up arrive here even if the pointer leaves the screenshot
            // before release.
            screen.CaptureMouse();
            e.Handled = true;
        };
        screen.MouseLeftButtonUp += async (_, e) =>
        {
            if (!pressed)
                return;
            pressed = false;
            screen.ReleaseMouseCapture();
            e.Handled = true;
            Point up = e.GetPosition(screen);
            // Max(1, …) avoids dividing by zero before the element has been laid out.
            double w = Math.Max(1, screen.ActualWidth);
            double h = Math.Max(1, screen.ActualHeight);
            // Positions become fractions of the displayed size, clamped because a captured release
            // can land outside. Example: a press at (150, 300) on a 300×600 image gives fx 0.5, fy
            // 0.5.
            double fx = Math.Clamp(down.X / w, 0, 1);
            double fy = Math.Clamp(down.Y / h, 0, 1);
            double fx2 = Math.Clamp(up.X / w, 0, 1);
            double fy2 = Math.Clamp(up.Y / h, 0, 1);
            int ms = (int)(DateTime.UtcNow - at).TotalMilliseconds;
            Dictionary<string, object> body;
            // Movement of at most 10 units counts as staying in place. Held 800 ms, that sends
            // long_press with ms 800. Held 3000 ms, ms is capped at 2000.
            if ((up - down).Length <= 10)
            {
                if (ms < 600)
                    body = new Dictionary<string, object>
                    {
                        ["op"] = "tap",
                        ["fx"] = fx,
                        ["fy"] = fy
                    };
                else
                    body = new Dictionary<string, object>
                    {
                        ["op"] = "long_press",
                        ["fx"] = fx,
                        ["fy"] = fy,
                        ["ms"] = Math.Clamp(ms, 600, 2000)
                    };
            }
            else
            {
                // Swipe duration is clamped to 120–1200 ms, so a 50 ms flick is sent as 120.
                body = new Dictionary<string, object>
                {
                    ["op"] = "swipe",
                    ["fx"] = fx,
                    ["fy"] = fy,
                    ["fx2"] = fx2,
                    ["fy2"] = fy2,
                    ["ms"] = Math.Clamp(ms, 120, 1200)
                };
            }
            await WallGesture(d, body, fx, fy, fx2, fy2);
        };
    }

    /// <summary>
    /// Recipients start with the pressed device. With WallSync on, the other ticked running devices
    /// are added, and the pressed one is not listed twice.
    /// </summary>
    private async Task WallGesture(Device d, Dictionary<string, object> body, double fx, double fy, double fx2, double fy2)
    {
        var to = new List<string> { d.Name };
        if (S.WallSync)
            to.AddRange(WallTargets().Where(n => n != d.Name));
        WallLiveWant(d.Name);
        // The direct path is taken only for a single recipient the agent is not using, and never
        // for long presses. Every other case goes through WallSend, which filters out agent-busy
        // devices and reports them.
        if (to.Count == 1 && !AgentBusyOn(d.Name) && body["op"] as string != "long_press")
        {
            WallBusy(d.Name, true);
            WallHot(d.Name, 6);
            try
            {
                // The body is copied into a new dictionary, so Api.Quick receives its own
                // instance.
                var (ok, error) = await Api.Quick(d.Name, new Dictionary<string, object>(body));
                if (!ok)
                    Toast(error, true);
            }
            catch (Exception e)
            {
                // Exceptions become an error toast; the finally block hides the busy badge whether
                // the call succeeded, failed or threw.
                Toast(L.T("Failed: {0}", e.Message), true);
            }
            finally
            {
                WallBusy(d.Name, false);
            }
            WallHot(d.Name, 6);
            return;
        }
        // quiet is true, so a success gives no toast, while failures and partial results still do.
        await WallSend(body, to, true);
    }

    /// <summary>Sends one command to the given devices, skipping those the agent is working on.</summary>
    private async Task WallSend(Dictionary<string, object> body, List<string> to, bool quiet = false, string? done = null)
    {
        // Devices the agent is working on are removed up front and reported in a single toast with
        // their count.
        List<string> busy = to.Where(AgentBusyOn).ToList();
        to = to.Except(busy).ToList();
        if (busy.Count > 0)
            Toast(
                busy.Count == 1
                    ? L.T("The agent is working on this phone - stop the task first")
                    : L.T("The agent is working on {0} phones - stop the task first", busy.Count),
                false
            );
        // With nothing left to send to, the tick-devices hint appears only when no device was
        // busy; otherwise the busy toast already explains it.
        if (to.Count == 0)
        {
            if (busy.Count == 0)
                Toast(L.T("Select running devices first - tick them on the wall"), false);
            return;
        }
        // Badges go up for every remaining device before the await and come down in finally, even
        // when WallAct throws.
        foreach (string name in to)
            WallBusy(name, true);
        try
        {
            // A partial result is reported as an error, e.g. 3 of 5 gives "Done on 3 of 5
            // devices". The success toast, or the caller's done text, appears only when quiet is
            // false.
            var (ok, error, succeeded, total) = await Cab.WallAct(body, to, default);
            if (!ok)
                Toast(error.Length > 0 ? error : L.T("The command did not go through"), true);
            else if (succeeded < total)
                Toast(L.T("Done on {0} of {1} devices", succeeded, total), true);
            else if (!quiet)
                Toast(done ?? (total == 1 ? L.T("Done") : L.T("Done on {0} devices", total)), false);
        }
        catch (Exception e)
        {
            Toast(L.T("Failed: {0}", e.Message), true);
        }
        finally
        {
            foreach (string name in to)
                WallBusy(name, false);
        }
        // A single device gets WallHot with 6. With several, only devices without a live view get
        // a fresh screenshot.
        if (to.Count == 1)
            WallHot(to[0], 6);
        else
            foreach (string name in to.Where(n => !WallLiveOn(n)))
                WallShotFresh(name);
    }

    private void WallBusy(string name, bool on)
    {
        // Names without a badge entry are skipped silently.
        if (!wallBusy.TryGetValue(name, out Border? badge))
            return;
        badge.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private Button RailKey(string glyph, string tip, string key)
    {
        // WallTargets is evaluated inside the click lambda, so each click sends the key to
        // whatever is ticked at that moment. Errors are handled inside WallSend, so the task is
        // discarded.
        Button b = RailBtn(
            G(glyph, 15, null),
            tip,
            () => _ = WallSend(new Dictionary<string, object> { ["op"] = "key", ["key"] = key }, WallTargets(), true)
        );
        b.Tag = "sel";
        return b;
    }

    private Button RailBtn(UIElement content, string tip, Action click)
    {
        // A square 40×40 rail button. Its tooltip opens to the left, its automation name matches
        // the tooltip, and a click simply runs the given action.
        var c = new Button
        {
            Style = (Style)FindResource("Subtle"),
            Width = 40,
            Height = 40,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 1, 0, 1),
            Content = content,
            ToolTip = tip,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ToolTipService.SetPlacement(c, PlacementMode.Left);
        AutomationPropertiesName(c, tip);
        c.Click += (_, _) => click();
        return c;
    }

    private static void AutomationPropertiesName(FrameworkElement e, string name)
    {
        AutomationProperties.SetName(e, name);
    }

    /// <summary>Opens a flyout left of the rail, with a hint how many devices the action goes to.</summary>
    private Popup RailFly(FrameworkElement anchor, string title, string note, UIElement body, bool hint = true)
    {
        // Title, note, body and count hint stack in that order; the note's negative top margin
        // pulls it up toward the title.
        var stack = new StackPanel { MinWidth = 300 };
        if (title.Length > 0)
        {
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14.5 });
            stack.Children.Add(head);
        }
        if (note.Length > 0)
            stack.Children.Add(
                new TextBlock
                {
                    Text = note,
                    Foreground = Faint,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, -6, 0, 10)
                }
            );
        stack.Children.Add(body);
        // The count is read once when the flyout opens, so the hint does not follow selection
        // changes made while it is open.
        int count = WallTargets().Count;
        if (hint)
            stack.Children.Add(
                new TextBlock
                {
                    Text = count switch
                    {
                        0 => L.T("Tick running devices on the wall first"),
                        1 => L.T("Goes to 1 selected device"),
                        _ => L.T("Goes to {0} selected devices", count)
                    },
                    Foreground = count == 0 ? Palette.Amber : Faint,
                    FontSize = 11.5,
                    Margin = new Thickness(0, 10, 0, 0)
                }
            );
        // StaysOpen false closes the popup on an outside click. It is opened before returning, and
        // the caller keeps the Popup in order to close it.
        var pop = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Left,
            HorizontalOffset = -10,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade
        };
        pop.Child = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 40)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 52, 66)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.5 }
        };
        pop.IsOpen = true;
        return pop;
    }

    private void RailShade(FrameworkElement anchor)
    {
        var grid = new UniformGrid { Columns = 3 };
        // pop is still null while the buttons are built. The click handlers read the variable at
        // click time, after RailFly has assigned it, so each click closes the flyout before
        // sending.
        Popup? pop = null;
        foreach (
            var (glyph, label, op) in new[]
            {
                ("\uEA8F", L.T("Open"), "notifications_open"),
                ("\uE711", L.T("Close"), "notifications_close"),
                ("\uE74D", L.T("Clear all"), "notifications_clear")
            }
        )
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(G(glyph, 15, null));
            content.Children.Add(
                new TextBlock
                {
                    Text = label,
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            );
            var button = new Button
            {
                Style = (Style)FindResource("Outline"),
                Content = content,
                Height = 62,
                Margin = new Thickness(3, 0, 3, 0)
            };
            button.Click += (_, _) =>
            {
                if (pop != null)
                    pop.IsOpen = false;
                // Each of the three buttons sends its own notifications op to the devices ticked
                // when it is clicked.
                _ = WallSend(new Dictionary<string, object> { ["op"] = op }, WallTargets(), true);
            };
            grid.Children.Add(button);
        }
        pop = RailFly(anchor, L.T("Notifications"), "", grid, true);
    }

    /// <summary>
    /// A compact button styled Solid when primary and Outline otherwise; it has no click handler,
    /// so callers attach their own.
    /// </summary>
    private Button MiniButton(string text, bool primary)
    {
        return new Button
        {
            Style = (Style)FindResource(primary ? "Solid" : "Outline"),
            Content = text,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(11, 0, 11, 0),
            FontSize = 12.5,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
