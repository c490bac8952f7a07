/*
 * Plays a selected device's screen live in a WebView2 player page laid over the phone screenshot,
 * and talks to that page by JSON web messages. LiveSync decides whether to open, close or lock the
 * player. LiveOpen starts the player once, fetches TURN servers and posts "open". The page then
 * sends an SDP offer, which is relayed to the gateway, and the answer is posted back. The "live",
 * "down" and "blocked" messages switch between the stream and screenshots. Because the player is a
 * native window, LiveCover hides it whenever WPF overlays would otherwise sit beneath it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Appearance;

#nullable enable
namespace Ixvanor;

public partial class MainWindow
{
    // ------------------ live phone view ------------------

    bool LiveWanted()
    {
        // liveOff is set when the player fails to start or the page reports WebRTC blocked, and it
        // turns live view off.
        if (liveOff || !S.PhoneAuto || phoneSel.Length == 0 || !Api.Configured) return false;
        if (RightPanel.Visibility != Visibility.Visible || WindowState == WindowState.Minimized) return false;
        var d = CurDevice();
        if (d == null || !d.Running || !d.CanStream) return false;
        // A refused device is skipped for 30 seconds. Example: refused 12 s ago gives 12 < 30, so
        // it is not wanted; at 31 s it is wanted again.
        return !(liveRefused.TryGetValue(phoneSel, out var at) && (DateTime.Now - at).TotalSeconds < 30);
    }

    void LiveSync()
    {
        // The player is closed only when something is open, so the close message and header redraw
        // are not repeated on every sync.
        if (!LiveWanted()) { if (liveDev.Length > 0) LiveClose(); return; }
        if (liveDev != phoneSel) { _ = LiveOpen(phoneSel); return; }
        var busy = AgentBusyOn(phoneSel);
        // The lock message is posted only when the agent's hold on the phone changes.
        if (busy != liveLock) { liveLock = busy; LivePost(busy ? "{\"t\":\"lock\",\"on\":true}" : "{\"t\":\"lock\",\"on\":false}"); }
        LiveCover();
    }

    async Task LiveOpen(string dev)
    {
        // Closing first and then setting liveDev marks this open as the current one; each check
        // after an await drops the open if another device was chosen meanwhile.
        LiveClose();
        liveDev = dev;
        // liveInit is shared: the first open starts LiveInit, and later opens await the same task.
        try { await (liveInit ??= LiveInit()); }
        catch (Exception e)
        {
            // A failed start turns live view off and clears liveInit, so the screen stays on
            // screenshots.
            liveOff = true; liveDev = ""; liveInit = null;
            liveWhy = "no player: " + e.GetType().Name;
            Paths.Log("live: player did not start - " + e.Message);
            return;
        }
        if (liveDev != dev) return;
        var ice = await LiveIce(dev);
        if (liveDev != dev) return;
        liveLock = AgentBusyOn(dev);
        // ice is raw JSON, either an array or null, and is spliced in unquoted, as is the jitter
        // number.
        LivePost("{\"t\":\"open\",\"ice\":" + ice + ",\"jb\":" + LiveJitter(dev).ToString()
                 + ",\"lock\":" + (liveLock ? "true" : "false") + "}");
    }

    /// <summary>Fresh TURN credentials for this device, straight from the gateway, as JSON.</summary>
    static async Task<string> LiveIce(string dev)
    {
        // The string "null" is sent to the page when the gateway gives no servers or the request
        // throws.
        var ice = "null";
        try
        {
            var r = await Api.Request("GET", "devices/" + Uri.EscapeDataString(dev) + "/ice", null, default, 15);
            if (r.Ok && r.Json is JsonElement j && j.TryGetProperty("ice_servers", out var s)
                && s.ValueKind == JsonValueKind.Array && s.GetArrayLength() > 0) ice = s.GetRawText();
        }
        catch { }
        return ice;
    }

    /// <summary>Jitter buffer for the player, in ms: physical phones get one, cloud devices none.</summary>
    static int LiveJitter(string dev)
    {
        var d = Api.Devices.FirstOrDefault(x => x.Name == dev);
        // Devices not found in the list, and any Kind other than "physical", get no buffer.
        if (d?.Kind != "physical") return 0;
        return 120;
    }

    void LiveClose()
    {
        var was = liveOn;
        // Clearing liveDev makes any pending open or offer reply for the old device drop its
        // result.
        liveDev = ""; liveOn = false;
        LivePost("{\"t\":\"close\"}");
        LiveCover();
        // The header is redrawn only if the stream had been playing.
        if (was) PhoneHeader();
    }

    void LivePost(string json)
    {
        // Nothing is posted before the player exists, and errors from a view that is not ready are
        // swallowed.
        try { liveView?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    bool LiveKey(string key)
    {
        // Keys are refused while not playing or while the agent holds the phone; false tells the
        // caller the key was not sent.
        if (!liveOn || liveLock) return false;
        // Android key codes for back, home and recents; any other name is not sent.
        int code = key switch { "back" => 4, "home" => 3, "recents" => 187, _ => 0 };
        if (code == 0) return false;
        LivePost("{\"t\":\"key\",\"code\":" + code.ToString() + "}");
        return true;
    }

    /// <summary>The WebView2 is a native child window, so it sits above WPF
    /// content; hide it while any overlay covers the screen.</summary>
    void LiveCover()
    {
        if (liveView == null) return;
        // The player shows only while it plays the selected device, the right panel is shown, and
        // no overlay, busy or stale cover lies over the phone.
        var v = liveOn && liveDev.Length > 0 && liveDev == phoneSel
                && Overlay.Visibility != Visibility.Visible && LoginOverlay.Visibility != Visibility.Visible
                && NewDevOverlay.Visibility != Visibility.Visible
                && SetOverlay.Visibility != Visibility.Visible && FundsOverlay.Visibility != Visibility.Visible
                && PhoneBusy.Visibility != Visibility.Visible
                && PhoneStale.Visibility != Visibility.Visible && RightPanel.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Hidden;
        if (liveView.Visibility != v) liveView.Visibility = v;
    }

    Task<CoreWebView2Environment>? liveEnv;

    /// <summary>
    /// The environment is created once and cached. Its data lives under Paths.Root/webview, and its
    /// flags allow autoplay without a user gesture and turn off the SmartScreen feature.
    /// </summary>
    Task<CoreWebView2Environment> LiveEnv() => liveEnv ??=
        CoreWebView2Environment.CreateAsync(null, Path.Combine(Paths.Root, "webview"),
            new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection"));

    Microsoft.Web.WebView2.Wpf.WebView2? liveView; // the player over the phone's screen, once started
    Task? liveInit;                                 // its start, shared by every open
    bool liveLock;                                  // the agent holds the phone, so the player takes no input

    /// <summary>The player page: it plays a phone's stream and talks to the app by web messages.</summary>
    static string LivePage => Api.Base + "/player";

    /// <summary>A player laid over host, hidden until it plays.</summary>
    async Task<Microsoft.Web.WebView2.Wpf.WebView2> LivePlayer(Panel host)
    {
        // The player stays hidden and black until the page reports "live", so a page that is still
        // loading never covers the screenshot.
        var v = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Hidden, DefaultBackgroundColor = System.Drawing.Color.Black };
        host.Children.Add(v);
        await v.EnsureCoreWebView2Async(await LiveEnv());
        return v;
    }

    /// <summary>Loads the player page; throws when it does not load, so the screen stays on screenshots.</summary>
    static async Task LiveLoad(Microsoft.Web.WebView2.Wpf.WebView2 v, TaskCompletionSource<bool> loaded)
    {
        v.CoreWebView2.Navigate(LivePage);
        // The result comes from NavigationCompleted; a failed navigation throws here, and the
        // exception reaches LiveOpen's catch.
        if (!await loaded.Task) throw new InvalidOperationException("the player page did not load");
    }

    /// <summary>Starts the phone tab's player over the screenshot.</summary>
    async Task LiveInit()
    {
        var v = liveView = await LivePlayer(PhoneScreen);
        v.CoreWebView2.WebMessageReceived += LiveMessage;
        v.SizeChanged += (_, _) => LiveRound();
        // The completion source is wired before Navigate, so a fast completion is not lost;
        // TrySetResult ignores later navigations.
        var loaded = new TaskCompletionSource<bool>();
        v.NavigationCompleted += (_, a) => loaded.TrySetResult(a.IsSuccess);
        await LiveLoad(v, loaded);
    }

    async void LiveMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement o;
        // Clone keeps the root element usable after the document is disposed; messages that do not
        // parse are ignored.
        try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); o = doc.RootElement.Clone(); }
        catch { return; }
        // The device is captured now and compared with liveDev after each await, so a reply for a
        // closed or switched device is dropped.
        var dev = liveDev;
        if (dev.Length == 0 || o.ValueKind != JsonValueKind.Object) return;
        switch (Api.J(o, "t"))
        {
            case "offer":
                // g is the page's offer generation, echoed back unchanged in the answer or fail
                // message.
                var gen = Api.J(o, "g");
                if (!int.TryParse(gen, out var gn) || !o.TryGetProperty("sdp", out var sdp)) return;
                try
                {
                    var r = await Api.Request("POST", "devices/" + Uri.EscapeDataString(dev) + "/stream",
                                              sdp.GetRawText(), default, 30);
                    if (dev != liveDev) return;
                    if (r.Ok && r.Json is JsonElement a && a.ValueKind == JsonValueKind.Object)
                        LivePost("{\"t\":\"answer\",\"g\":" + gen + ",\"sdp\":" + r.Body + "}");
                    else
                    {
                        int status = r.Status;
                        // Only 403, 404 and 409 count as refusals; any other failure just tells
                        // the page that this offer failed.
                        bool refuse = status is 403 or 404 or 409;
                        Paths.Log($"live: stream {r.Status} {r.Err}");
                        liveWhy = "gateway " + status;
                        if (refuse)
                        {
                            // The gateway refused this device: back off instead of reopening
                            // every few seconds. A 409 also refreshes the device list.
                            liveRefused[dev] = DateTime.Now;
                            LiveClose();
                            if (r.Status == 409) await RefreshDevices(true);
                        }
                        else LivePost("{\"t\":\"fail\",\"g\":" + gen + "}");
                    }
                }
                catch (Exception e2) { Paths.Log("live: " + e2.Message); if (dev == liveDev) LivePost("{\"t\":\"fail\",\"g\":" + gen + "}"); }
                return;
            case "live":
                if (int.TryParse(Api.J(o, "w"), out var w) && int.TryParse(Api.J(o, "h"), out var h) && w > 0 && h > 0)
                    Api.Screens[dev] = (w, h);
                liveOn = true; liveWhy = "";
                PhoneEmpty.Visibility = Visibility.Collapsed; PhoneStatus.Text = "";
                PhoneHeader(); LiveCover();
                return;
            case "down":
                liveWhy = "reconnecting: " + Api.J(o, "why");
                Paths.Log("live: down - " + Api.J(o, "why"));
                if (liveOn) { liveOn = false; LiveCover(); PhoneHeader(); }
                // A fresh screenshot is requested while the stream reconnects.
                PhoneShotNow(true);
                return;
            case "blocked":
                liveOff = true; liveWhy = "webrtc blocked: " + Api.J(o, "why");
                Paths.Log("live: blocked " + Api.J(o, "why"));
                LiveClose(); PhoneShotNow(true);
                return;
            case "clip":
                // Text from the page goes to the clipboard only when it is 1 to 65536 characters
                // long (64 << 10); clipboard errors are ignored.
                try { var s = Api.J(o, "s"); if (s.Length > 0 && s.Length <= 64 << 10) Clipboard.SetText(s); } catch { }
                return;
            case "locked":
                Toast(L.T("The agent is working on this phone - stop the task first"), false);
                return;
        }
    }

    /// <summary>Rounds the live view's corners to match the phone frame.</summary>
    void LiveRound()
    {
        // A region needs the view's native handle and a laid-out width.
        if (liveView == null || liveView.Handle == IntPtr.Zero || liveView.ActualWidth < 2) return;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Sizes go from WPF units to device pixels: at 150% scale, a view 300 units wide is 450
        // px.
        int w = (int)Math.Round(liveView.ActualWidth * scale), h = (int)Math.Round(liveView.ActualHeight * scale);
        // The region takes the corner ellipse's size, hence twice the radius; a radius of 12 at
        // 150% gives 36.
        int r = (int)Math.Round(PhoneFrame.CornerRadius.TopLeft * 2 * scale);
        var rgn = CreateRoundRectRgn(0, 0, w + 1, h + 1, r, r);
        // The window takes ownership of the region, so it is not deleted here.
        SetWindowRgn(liveView.Handle, rgn, true);
    }

    [DllImport("gdi32.dll")]
    static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [DllImport("user32.dll")]
    static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
}
