/*
 * Loads the schedule tab and the usage tab of the settings overlay from the account site, and
 * handles messages posted by wall tile players. Both loaders await a GET and then check that the
 * user is still on that tab before changing the UI. Neither blanks content it has already shown
 * when a refresh starts: the schedule list is cleared up front only on first load or when signed
 * out, and the usage tab keeps usageLast when a later request fails. WallLiveMessage dispatches on
 * the message's "t" field. An "offer" is relayed to the device's stream endpoint and the answer is
 * posted back to the tile. Other messages change the tile's live state, copy text, scroll, open
 * the device or its menu, or, with S.WallSync on, repeat a gesture on the other phones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;

namespace Ixvanor
{
    public partial class MainWindow : FluentWindow
    {
        // Fills the schedule tab from the account site.
        private async Task RenderSchedules()
        {
            // With an earlier list loaded, the old cards stay up while the request runs and are
            // replaced only once an answer arrives.
            if (scheds == null || !Account.SignedIn)
            {
                SchedList.Children.Clear();
            }
            TasksSub.Visibility = Visibility.Collapsed;
            if (!Account.SignedIn)
            {
                SchedList.Children.Add(Loading(L.T("Sign in to see your schedules.")));
                return;
            }
            // The placeholder is shown only on first load.
            if (scheds == null)
            {
                SchedList.Children.Add(Loading("Loading…"));
            }

            JsonElement? r;
            try
            {
                r = await Account.GetJson("/api/app/schedules.php?tz=" + Uri.EscapeDataString(ViewerTz()), default);
            }
            catch (Exception ex)
            {
                // A thrown request replaces any cards already shown with the error text, without
                // checking the current tab.
                SchedList.Children.Clear();
                SchedList.Children.Add(Loading(L.T("Schedule: {0}", ex.Message)));
                return;
            }
            // the user may have moved on while the answer was on its way
            if (view != "tasks" || S.TasksTab != "schedule")
            {
                return;
            }
            SchedList.Children.Clear();
            // A null or non-object answer is taken to mean the session is not a Ixvanor account,
            // not a network fault.
            if (r is not { ValueKind: JsonValueKind.Object } d)
            {
                SchedList.Children.Add(Loading(L.T("Schedules live in your Ixvanor account - sign in with it to see them.")));
                return;
            }

            // Each schedule object becomes one SchedCard. "enabled" counts only when it is the
            // literal true, each "more" entry adds an (at, every, days) triple, and each
            // "last_runs" entry adds (device, title, state, at).
            var list = new List<SchedCard>();
            if (d.TryGetProperty("schedules", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement o in arr.EnumerateArray())
                {
                    var card = new SchedCard
                    {
                        Id = Api.J(o, "id"),
                        Name = JText(o, "name"),
                        Icon = Api.J(o, "icon"),
                        Task = JText(o, "task"),
                        At = Api.J(o, "at"),
                        Every = Api.J(o, "every"),
                        Trigger = Api.J(o, "trigger"),
                        Tz = Api.J(o, "tz"),
                        When = JText(o, "when"),
                        Phones = JStrs(o, "phones"),
                        PhoneTitles = JStrs(o, "phone_titles"),
                        Days = JInts(o, "days"),
                        Enabled = o.TryGetProperty("enabled", out JsonElement en) && en.ValueKind == JsonValueKind.True
                    };
                    if (o.TryGetProperty("more", out JsonElement more) && more.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement u in more.EnumerateArray())
                        {
                            card.More.Add((Api.J(u, "at"), Api.J(u, "every"), JInts(u, "days")));
                        }
                    }
                    if (o.TryGetProperty("last_runs", out JsonElement runs) && runs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement v in runs.EnumerateArray())
                        {
                            card.LastRuns.Add((Api.J(v, "device"), JText(v, "title"), Api.J(v, "state"), Api.J(v, "at")));
                        }
                    }
                    list.Add(card);
                }
            }
            // A missing "schedules" array gives an empty list, not null, so the next refresh still
            // keeps the cards shown until its answer arrives.
            scheds = list;

            // Templates and phones are rebuilt from scratch on each answer, so entries the site
            // stopped sending disappear.
            schedTpl.Clear();
            if (d.TryGetProperty("templates", out JsonElement tpls) && tpls.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement w in tpls.EnumerateArray())
                {
                    schedTpl.Add((Api.J(w, "key"), Api.J(w, "icon"), JText(w, "name"), JText(w, "when"), Api.J(w, "at"), JText(w, "task")));
                }
            }

            schedPhones.Clear();
            if (d.TryGetProperty("phones", out JsonElement phones) && phones.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement x in phones.EnumerateArray())
                {
                    schedPhones.Add((Api.J(x, "name"), JText(x, "title"), x.TryGetProperty("on", out JsonElement on) && on.ValueKind == JsonValueKind.True));
                }
            }

            // Editing is on only for a literal true; PaintSchedules then draws from scheds,
            // schedTpl, schedPhones and this flag.
            schedCanEdit = d.TryGetProperty("can_edit", out JsonElement ce) && ce.ValueKind == JsonValueKind.True;
            TasksNewBtn.Visibility = schedCanEdit ? Visibility.Visible : Visibility.Collapsed;
            PaintSchedules();
        }

        /// <summary>
        /// Null until the first good answer; it decides whether to show the loading text and
        /// whether a failed refresh leaves the tab as it is.
        /// </summary>
        JsonElement? usageLast; // the usage as last answered

        // Fills the usage tab of the settings overlay.
        private async Task LoadUsage()
        {
            if (!usageLast.HasValue)
            {
                UsageMessage(L.T("Loading…"), false);
            }

            JsonElement? r = null;
            try
            {
                if (setDemo)
                {
                    // In demo mode the answer is an empty object, which has no "ok" and so takes
                    // the failure path below; Clone makes the element independent of its
                    // JsonDocument.
                    r = JsonDocument.Parse("{}").RootElement.Clone();
                }
                else
                {
                    r = await Account.GetJson("/api/app/usage.php", default);
                }
            }
            catch (Exception ex)
            {
                // A thrown request is only logged; r stays null and is handled like any other
                // failed answer.
                Paths.Log("usage: " + ex.Message);
            }

            // The answer is dropped if the overlay was closed or another tab chosen while it was
            // on its way.
            if (SetOverlay.Visibility != Visibility.Visible || setTab != "usage")
            {
                return;
            }
            if (r is not { ValueKind: JsonValueKind.Object } u || !B(u, "ok").GetValueOrDefault())
            {
                // keep what is already shown
                if (usageLast.HasValue)
                {
                    return;
                }
                // Failures while signed out are not logged.
                if (Account.SignedIn)
                {
                    Paths.Log("usage: the site did not answer with JSON");
                }
                UsageMessage(L.T("Usage is not available in the app right now."), true);
                return;
            }
            usageLast = u;
            PaintUsage(u);
        }

        // A message from a wall tile's player.
        private async void WallLiveMessage(WallPlayer p, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JsonElement m;
            try
            {
                // Unparseable messages are ignored; Clone keeps the element usable apart from its
                // document.
                m = JsonDocument.Parse(e.WebMessageAsJson).RootElement.Clone();
            }
            catch
            {
                return;
            }
            // The device is captured before any await, so comparing it with p.Dev later shows
            // whether the tile moved to another device.
            string dev = p.Dev;
            if (dev.Length == 0 || m.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            switch (Api.J(m, "t"))
            {
                case "offer":
                {
                    string g = Api.J(m, "g");
                    // g must parse as an integer, because it is written unquoted into the JSON
                    // posted back to the tile.
                    if (!int.TryParse(g, out _) || !m.TryGetProperty("sdp", out JsonElement sdp))
                    {
                        return;
                    }
                    try
                    {
                        // The offer's "sdp" value is sent as raw JSON to devices/{dev}/stream,
                        // with 30 passed as the last argument.
                        Api.Resp res = await Api.Request("POST", "devices/" + Uri.EscapeDataString(dev) + "/stream", sdp.GetRawText(), default, 30);
                        // the tile went to another device meanwhile
                        if (dev != p.Dev)
                        {
                            return;
                        }
                        if (res.Ok && res.Json is { ValueKind: JsonValueKind.Object })
                        {
                            // The response body is placed verbatim as the sdp value, and g from
                            // the offer is echoed back with it.
                            WallLivePost(p, "{\"t\":\"answer\",\"g\":" + g + ",\"sdp\":" + res.Body + "}");
                            return;
                        }
                        Paths.Log($"wall live: stream {res.Status} {res.Err}");
                        // A 4xx status, such as 404, records the device in wallNoLive with the
                        // current UTC time and stops the tile's live session. Any other status,
                        // such as 503 or a 200 whose body is not an object, only posts "fail".
                        if (res.Status >= 400 && res.Status < 500)
                        {
                            wallNoLive[dev] = DateTime.UtcNow;
                            WallLiveStop(p, true);
                        }
                        else
                        {
                            WallLivePost(p, "{\"t\":\"fail\",\"g\":" + g + "}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Paths.Log("wall live: " + ex.Message);
                        // After an exception, a reply is sent only if the tile still shows the
                        // same device.
                        if (dev == p.Dev)
                        {
                            WallLivePost(p, "{\"t\":\"fail\",\"g\":" + g + "}");
                        }
                    }
                    break;
                }
                case "live":
                    p.On = true;
                    WallLivePlace();
                    break;
                case "down":
                    Paths.Log("wall live: down - " + Api.J(m, "why"));
                    // A repeated "down" for a tile already off does nothing, so placement and
                    // WallShotFresh run once per drop.
                    if (!p.On)
                    {
                        break;
                    }
                    p.On = false;
                    WallLivePlace();
                    WallShotFresh(dev);
                    break;
                case "blocked":
                    // wallLiveOff is a window-wide field, not per tile, and WallLiveSync runs
                    // after it is set.
                    wallLiveOff = true;
                    Paths.Log("wall live: blocked " + Api.J(m, "why"));
                    WallLiveSync();
                    break;
                case "clip":
                    try
                    {
                        string s = Api.J(m, "s");
                        // Only text of 1 to 65536 characters is copied; clipboard exceptions are
                        // swallowed.
                        if (s.Length > 0 && s.Length <= 65536)
                        {
                            Clipboard.SetText(s);
                        }
                    }
                    catch { }
                    break;
                case "locked":
                    Toast(L.T("The agent is working on this phone - stop the task first"), false);
                    break;
                case "touch":
                    p.Touched = DateTime.UtcNow;
                    break;
                case "wheel":
                    DevScroll.ScrollToVerticalOffset(DevScroll.VerticalOffset + JNum(m, "dy"));
                    break;
                case "expand":
                    OpenDevice(dev);
                    break;
                case "menu":
                    // Opens the card's own context menu at the mouse pointer, only when the device
                    // has a card with a menu.
                    if (wallCards.TryGetValue(dev, out var card) && card.ContextMenu is { } menu)
                    {
                        menu.PlacementTarget = card;
                        menu.Placement = PlacementMode.MousePoint;
                        menu.IsOpen = true;
                    }
                    break;
                case "gest":
                {
                    // Touched is stamped even when sync is off.
                    p.Touched = DateTime.UtcNow;
                    if (!S.WallSync)
                    {
                        break;
                    }
                    // mirror the gesture onto the other synced phones
                    List<string> to = WallTargets().Where(new OtherDevice { dev = dev }.IsOther).ToList();
                    if (to.Count == 0)
                    {
                        break;
                    }
                    // The cast truncates, so 599.9 becomes 599. With "far" true the gesture is a
                    // swipe, and its ms is clamped to 120..1200 (50 becomes 120). Otherwise ms
                    // below 600 is a tap, and 600 or more is a long_press clamped to 600..2000
                    // (2500 becomes 2000).
                    int ms = (int)JNum(m, "ms");
                    Dictionary<string, object> op;
                    if (m.TryGetProperty("far", out JsonElement far) && far.ValueKind == JsonValueKind.True)
                    {
                        op = new()
                        {
                            ["op"] = "swipe",
                            ["fx"] = JNum(m, "fx"),
                            ["fy"] = JNum(m, "fy"),
                            ["fx2"] = JNum(m, "fx2"),
                            ["fy2"] = JNum(m, "fy2"),
                            ["ms"] = Math.Clamp(ms, 120, 1200)
                        };
                    }
                    else if (ms < 600)
                    {
                        op = new()
                        {
                            ["op"] = "tap",
                            ["fx"] = JNum(m, "fx"),
                            ["fy"] = JNum(m, "fy")
                        };
                    }
                    else
                    {
                        op = new()
                        {
                            ["op"] = "long_press",
                            ["fx"] = JNum(m, "fx"),
                            ["fy"] = JNum(m, "fy"),
                            ["ms"] = Math.Clamp(ms, 600, 2000)
                        };
                    }
                    WallSend(op, to, true, null);
                    break;
                }
            }
        }
    }
}
