/*
 * Builds the device rail and wall actions of the main window, along with helpers for the apps
 * view. The rail's text, link and clipboard buttons hand RailInput a callback that sends one op to
 * the devices from WallTargets(). Restart, rename, delete and power actions ask for confirmation
 * where needed, call the API, then call RefreshDevices(true) to reload the list. The wallSel set
 * of device names is the shared selection: WallSelAll toggles it and DeleteSelected clears it.
 * AppsHeader and AppIcon build the header row and the letter or image tiles of the apps view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    void WallSelAll()
    {
        // Only devices currently shown count, so the toggle ignores hidden devices. With 3 shown
        // and all 3 selected, the set is cleared, which also drops hidden names. With 2 of 3
        // selected, the third is added. The Count check stops an empty list from counting as all
        // selected.
        var names = DevicesShown().Select(d => d.Name).ToList();
        // Header tap is a toggle: tapping it again clears (when ALL are
        // already on), otherwise it selects the rest.
        if (names.Count > 0 && names.All(wallSel.Contains)) wallSel.Clear();
        else foreach (var n in names) wallSel.Add(n);
        RenderDevices();
    }

    // A thin separator between groups of rail buttons.
    void RailGroup(params UIElement[] items)
    {
        // The separator goes in only when the panel already has children, so it appears between
        // groups and never above the first.
        if (DevRailPanel.Children.Count > 0)
            DevRailPanel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromRgb(46, 46, 59)),
                Margin = new Thickness(6),
            });
        foreach (var c in items) DevRailPanel.Children.Add(c);
    }

    void RailTypeText(Button type)
    {
        // WallTargets() runs inside the callback, so the targets are the selection at send time,
        // not when the button was built.
        RailInput(type, L.T("Type text"), L.T("Goes into the field in focus"), L.T("Text to type"), 500,
                  t => WallSend(new() { ["op"] = "text", ["text"] = t }, WallTargets(), false, L.T("Typed")));
    }

    void RailOpenLink(Button url)
    {
        RailInput(url, L.T("Open link"), "", "https://", 500,
                  t => WallSend(new() { ["op"] = "url", ["url"] = t.Contains("://") ? t : "https://" + t },
                                WallTargets(), false, L.T("Link opened")));
    }

    void RailClipboard(Button clip)
    {
        RailInput(clip, L.T("Clipboard"), L.T("Paste it on the phone with a long press"), L.T("Text for the clipboard"), 2000,
                  t => WallSend(new() { ["op"] = "clipboard_set", ["text"] = t }, WallTargets(), false, L.T("On the clipboard")));
    }

    async Task RestartWall()
    {
        // The targets are taken once, so the count in the dialog matches the devices that get the
        // restart.
        var to = WallTargets();
        if (to.Count == 0)
        {
            Toast(L.T("Select running devices first - tick them on the wall"), false);
            return;
        }
        // Comparing with true treats both a cancelled dialog and a null result as no.
        if (await Dialog(to.Count == 1 ? L.T("Restart the phone?") : L.T("Restart {0} phones?", to.Count), new TextBlock
        {
            Text = L.T("Apps and data stay. The phone is back in about a minute."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        }, L.T("Restart")) != true) return;
        await WallSend(new() { ["op"] = "restart" }, to, false, L.T("Restarting"));
        await RefreshDevices(true);
    }

    // Sends the rail input's text: empty input is ignored, the popup closes first.
    async Task RailInputSubmit(TextBox tb, Popup? pop, Func<string, Task> send)
    {
        // Whitespace-only input trims to empty and sends nothing.
        var t = tb.Text.Trim();
        if (t.Length == 0) return;
        // The popup closes before the awaited send, so it does not stay open while the request
        // runs.
        if (pop is not null) pop.IsOpen = false;
        await send(t);
    }

    /// <summary>
    /// title receives the singular and plural texts and returns the one to show.
    /// </summary>
    async Task NameSelected(List<Device> sel, Func<string, string, string> title)
    {
        // Plain box whose value is part of the payload.
        var box = new System.Windows.Controls.TextBox
        {
            Style = (Style)FindResource("Field"),
            Width = 420,
            MaxLength = 36,
            Text = sel.Count == 1 ? sel[0].Label : "",
        };
        // Preselect the name once the box is laid out so the first
        // keystroke replaces it instead of having to clear.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        var hint = sel.Count == 1
            ? L.T("A name people and agents can tell apart. Empty = back to Phone #N.")
            : L.T("The {0} phones get this name and a number: “Name 1”, “Name 2”… Empty = back to Phone #N.", sel.Count);
        var panel = new StackPanel();
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock
        {
            Text = hint,
            Foreground = Faint,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        if (await Dialog(title(L.T("Name the phone"), L.T("Name {n} phones")), panel, L.T("Save")) != true) return;
        // One call per device, a number suffix when naming several. Empty
        // keeps clearing (back to the default name).
        var name = box.Text.Trim();
        var okN = 0;
        var i = 0;
        foreach (var d in sel)
        {
            i++;
            // The number follows list order. Naming 3 phones "Lab" gives "Lab 1", "Lab 2", "Lab
            // 3"; an empty name sends "" to every device.
            var val = name.Length == 0 ? "" : sel.Count == 1 ? name : $"{name} {i}";
            // Requests run one after another, unlike the parallel deletes, and okN counts only the
            // ones that succeed.
            if ((await Api.Request("POST", $"/devices/{Uri.EscapeDataString(d.Name)}/label",
                JsonSerializer.Serialize(new { label = val }), default, 60)).Ok) okN++;
        }
        // The second argument flags the toast as an error whenever any rename failed.
        Toast(okN == sel.Count ? L.T("Renamed") : L.T("Renamed {0} of {1}", okN, sel.Count), okN != sel.Count);
        await RefreshDevices(true);
    }

    async Task DeleteSelected(List<Device> sel, Func<string, string, string> title)
    {
        if (await Dialog(title(L.T("Delete the phone?"), L.T("Delete {n} phones?")), new TextBlock
        {
            Text = L.T("Phones go to Trash for 14 days - you can restore them in the dashboard; a trial phone is deleted at once. Billing for them stops now."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        }, L.T("Delete")) != true) return;
        Toast(L.T("Deleting…"), false);
        // All deletes start at once and WhenAll waits for every result.
        var rs = await Task.WhenAll(sel.Select(d => Api.Request("DELETE", $"/devices/{Uri.EscapeDataString(d.Name)}", null, default, 120)));
        var okN = rs.Count(r => r.Ok);
        Toast(okN == rs.Length ? (rs.Length == 1 ? L.T("Moved to Trash") : L.T("{0} phones moved to Trash", okN))
            : L.T("Deleted {0} of {1}", okN, rs.Length), okN != rs.Length);
        // The selection is cleared even when some deletes failed.
        wallSel.Clear();
        await RefreshDevices(true);
    }

    async Task WallRun(List<Device> sel, string op, string busy)
    {
        Toast(busy, false);
        // Item1 of each power result is the success flag. Only failures get a second toast: 5
        // devices with 2 failures shows "Done on 3 of 5 devices", while full success leaves just
        // the busy toast.
        var rs = await Task.WhenAll(sel.Select(d => Api.Power(d.Name, op)));
        var fails = rs.Count(r => !r.Item1); if (fails > 0) Toast(L.T("Done on {0} of {1} devices", rs.Length - fails, rs.Length), true);
        await RefreshDevices(true);
    }

    // Header row of the apps view: a back button or a faint note on the right.
    DockPanel AppsHeader(string title, string right, Action? close)
    {
        // LastChildFill makes the title, added last, take the space left after the right-docked
        // button or note.
        var head = new DockPanel { LastChildFill = true };
        // A back button wins over the note; the note appears only when there is no close action
        // and the text is not empty.
        if (close is not null)
        {
            var back = new Button
            {
                Style = (Style)FindResource("Subtle"),
                Width = 26,
                Height = 26,
                Padding = new Thickness(0),
                Content = G("\uE711", 10),
                ToolTip = L.T("Back"),
            };
            back.Click += new ClickClose { close = close }.OnClick;
            DockPanel.SetDock(back, Dock.Right);
            head.Children.Add(back);
        }
        else if (right.Length > 0)
        {
            var note = new TextBlock
            {
                Text = right,
                Foreground = Faint,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(10, 0, 0, 1),
            };
            DockPanel.SetDock(note, Dock.Right);
            head.Children.Add(note);
        }
        head.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return head;
    }

    void DropHighlight(Rectangle dash, Border dropBg, bool on)
    {
        // The lighter stroke and hover background mark the drop area while on is true and return
        // to the dim look when it is false.
        dash.Stroke = new SolidColorBrush(on ? Color.FromRgb(154, 154, 161) : Color.FromRgb(68, 68, 83));
        dropBg.Background = on ? AppHover : Brushes.Transparent;
    }

    // App tile: the server's icon when the path is a plain asset, else the first letter.
    UIElement AppIcon(WallAppsView? view, string url, string title)
    {
        var tile = new Border
        {
            Width = BarH,
            Height = BarH,
            CornerRadius = new CornerRadius(10),
            Background = AppTile,
            HorizontalAlignment = HorizontalAlignment.Center,
            ClipToBounds = true,
        };
        // The pattern allows only an image file directly under /assets/apps/ with a name of 3 to
        // 120 safe characters. The ".." check is needed because the character class allows dots.
        if (view is not null && Regex.IsMatch(url, @"^/assets/apps/[A-Za-z0-9._-]{3,120}\.(png|webp|jpe?g)$") && !url.Contains(".."))
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // The path is joined to a fixed host, so only that server's assets are loaded.
                img.UriSource = new Uri("https://ixvanor.com" + url);
                // Decoding at 76 pixels wide keeps the bitmap small for a tile of this size.
                img.DecodePixelWidth = 76;
                img.EndInit();
                tile.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
                return tile;
            }
            catch { }
        }
        // The first character of the title is uppercased, and "?" is used when the title is empty.
        tile.Child = new TextBlock
        {
            Text = (title.Length > 0 ? title.Substring(0, 1) : "?").ToUpperInvariant(),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return tile;
    }
}
