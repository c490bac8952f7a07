// Stand-in for the Ixvanor site: the pages the app's panes read from the account (dashboard,
// network, tasks, schedules, usage, support and the assistant's reference text).
using System.Globalization;
using System.Text.Json;

namespace Ixvanor.Stub;

public static partial class Site
{
    static void MapPanes(WebApplication app, State st)
    {
        app.MapGet("/api/app/dashboard.php", (string? p) => { lock (st.Sync) return J(Dashboard(st, p ?? "")); });
        app.MapGet("/api/app/network.php", () => { lock (st.Sync) return J(Network(st)); });
        app.MapPost("/api/app/network.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            List<Proxy> check;
            lock (st.Sync)
            {
                if (i["a"] != "check") return J(NetBulk(st, i));
                check = Picked(st, i);
            }
            if (check.Count == 0) return J(new { ok = false, message = "None of those proxies is in the account." });
            foreach (var x in check) await Phones.Checked(st, x);
            lock (st.Sync)
                return J(new { ok = check.All(x => x.Status == "ok"), message = $"{check.Count(x => x.Status == "ok")} of {check.Count} up" });
        });
        app.MapGet("/api/app/tasks.php", (HttpContext c) => { lock (st.Sync) return J(Tasks(st, c.Request.Query)); });
        app.MapPost("/api/app/tasks.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync) return J(TaskAct(st, i["a"], i["id"]));
        });
        app.MapGet("/api/app/schedules.php", () => { lock (st.Sync) return J(Schedules(st)); });
        app.MapPost("/api/app/schedules.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync) return J(i.Has("op") ? SchedSave(st, i) : SchedAct(st, i["a"], i["id"]));
        });
        app.MapGet("/api/app/usage.php", () => { lock (st.Sync) return J(Usage(st)); });
        app.MapGet("/api/app/support.php", (int? t, int? since) =>
        {
            lock (st.Sync) return J(t is { } id ? SupThread(st, id, since ?? 0) : Support(st));
        });
        app.MapPost("/api/app/support.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync) return J(SupportAct(st, i));
        });
        app.MapGet("/api/app/context.php", () => { lock (st.Sync) return J(new { context = Context(st) }); });
    }

    /// <summary>A phone's title by its name; the name when the phone is gone.</summary>
    static string TitleOf(State st, string name) => st.Phones.FirstOrDefault(p => p.Name == name) is { } p ? Phones.Title(p) : name;

    static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    static object Dashboard(State st, string period)
    {
        var days = period switch { "today" => 1, "30d" => 30, _ => 7 };
        var since = days == 1 ? DateTime.UtcNow.Date : DateTime.UtcNow.AddDays(-days);
        var running = st.Phones.Count(p => p.State == "running");
        var minutes = st.Phones.Where(p => p.State == "running")
            .Sum(p => (DateTime.UtcNow - (p.Started > since ? p.Started : since)).TotalMinutes);
        var spent = st.Charges.Where(c => c.At > since).Sum(c => c.Cents);
        var traffic = Size(st.TrafficUsed).Split(' ');
        return new
        {
            ok = true, state = st.Phones.Count == 0 ? "new" : "active", period = days switch { 1 => "today", 30 => "30d", _ => "7d" },
            hero = st.Phones.Count == 0
                ? new { h1 = "Start your first phone", sub = "A cloud Android phone, ready in a minute.",
                        cta = new[] { new { label = "New device", href = "", primary = true, @do = "new" } } }
                : new { h1 = $"{st.Phones.Count} phones, {running} running", sub = $"Balance {Money(st.BalanceCents)} · {st.PlanName} plan",
                        cta = new[] { new { label = "Devices", href = "", primary = true, @do = "devices" },
                                      new { label = "Add funds", href = "/app/funds.php?from=dashboard", primary = false, @do = "" } } },
            card = new { head = st.PlanName, side = st.Trial ? "Trial" : Money(st.BalanceCents) },
            rings = new[]
            {
                new { left = (long)st.MinutesLeft, total = (long)State.TrialMinutes, txt = st.MinutesLeft.ToString(), label = "min", title = "Phone minutes", sub = "left in the trial" },
                new { left = Math.Max(0, State.GbBytes - st.TrafficUsed), total = State.GbBytes, txt = Size(State.GbBytes - st.TrafficUsed).Split(' ')[0],
                      label = Size(State.GbBytes - st.TrafficUsed).Split(' ')[1], title = "Network", sub = "traffic left" },
            },
            periods = new[] { new { code = "today", label = "Today" }, new { code = "7d", label = "7 days" }, new { code = "30d", label = "30 days" } },
            overview = new { devices = st.Phones.Count, cap = st.Cap, minutes_text = ((int)minutes).ToString(), spent_text = Money(spent), traffic_text = traffic },
        };
    }

    static object Network(State st)
    {
        var inUse = st.Proxies.Count(p => p.Devices.Count > 0);
        var left = Math.Max(0, State.GbBytes - st.TrafficUsed);
        return new
        {
            cards = new[]
            {
                new { on = st.Proxies.Count > 0, sub_bad = false, title = "Proxies", chip = "", big = st.Proxies.Count.ToString(), unit = "proxies",
                      sub = $"{inUse} in use", note = "", buttons = Array.Empty<object>() },
                new { on = left > 0, sub_bad = left == 0, title = "Ixvanor Network", chip = "", big = Size(left).Split(' ')[0], unit = Size(left).Split(' ')[1],
                      sub = "traffic left", note = "", buttons = new object[] { new { label = "Buy traffic", url = "/app/funds.php?from=network", primary = true } } },
            },
            rows = st.Proxies.Select(p => new
            {
                id = p.Id, devices_count = p.Devices.Count, source = p.Source, kind = p.Source == "own" ? "Your proxy" : "Ixvanor Network",
                name = p.Name.Length > 0 ? p.Name : p.Address, type = p.Type, type_label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.Type),
                country = p.Country, country_name = Country(p.Country), address = p.Address, proto = p.Proto, group = p.Group,
                traffic_text = "", price_text = p.Source == "own" ? "" : "from the traffic pack",
                rotate_hint = p.RotateUrl.Length > 0 || p.Source != "own" ? "" : "Add a rotation link to change its IP",
                added = Iso(p.Added),
                actions = new[] { "use", "check", "edit", "delete" }.Concat(p.RotateUrl.Length > 0 || p.Source != "own" ? ["rotate"] : Array.Empty<string>()),
                status = p.Status switch
                {
                    "down" => new { code = "offline", word = "Down", tip = "The last check could not reach it", rank = 0 },
                    "ok" => new { code = "active", word = p.Devices.Count > 0 ? "In use" : "Up", tip = p.Ip, rank = 2 },
                    _ => new { code = "new", word = "Not checked", tip = "Check it to see if it is up", rank = 1 },
                },
                devices = p.Devices.Select(n => new { name = n, label = TitleOf(st, n) }),
            }),
            summary = new
            {
                count = st.Proxies.Count, in_use = inUse, custom = st.Proxies.Count(p => p.Source == "own"), gb_left_bytes = left,
                buy_url = "/app/funds.php?from=network",
                usage = new { left_text = Size(left), used_text = Size(st.TrafficUsed), pct = (int)(st.TrafficUsed * 100 / State.GbBytes) },
            },
            add = new
            {
                types = State.ExitTypes.Select(t => new { code = t, label = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t) }),
                countries = State.ExitCountries.Select(c => new { code = c.Key.ToLowerInvariant(), name = c.Value.Name }),
            },
        };
    }

    static List<Proxy> Picked(State st, In i)
    {
        var ids = i.Strs("pids").Select(s => int.TryParse(s, out var n) ? n : 0).ToHashSet();
        return st.Proxies.Where(p => ids.Contains(p.Id)).ToList();
    }

    static object NetBulk(State st, In i)
    {
        var sel = Picked(st, i);
        if (sel.Count == 0) return new { ok = false, message = "None of those proxies is in the account." };
        switch (i["a"])
        {
            case "group":
                sel.ForEach(p => p.Group = i["grp"].Trim());
                return new { ok = true, message = $"{sel.Count} grouped" };
            case "delete":
                var gone = sel.Where(p => p.Devices.Count == 0).ToList();
                st.Proxies.RemoveAll(gone.Contains);
                return new { ok = gone.Count > 0, message = $"{gone.Count} deleted" + (gone.Count < sel.Count ? $", {sel.Count - gone.Count} still in use" : "") };
            case "spread":
                // Phones without a proxy get one each, in phone order.
                var free = st.Phones.Where(ph => !st.Proxies.Any(p => p.Devices.Contains(ph.Name))).ToList();
                var n = Math.Min(free.Count, sel.Count);
                for (var k = 0; k < n; k++) Phones.Bind(sel[k], free[k]);
                return new { ok = n > 0, message = n > 0 ? $"{n} phones got a proxy" : "Every phone has a proxy already." };
        }
        return new { ok = false, message = "Unknown action." };
    }

    /// <summary>The tasks page's status group: done, failed, stopped, or "" while it runs.</summary>
    static string StatusOf(Run r) => r.Status switch
    {
        "completed" or "done" or "succeeded" => "done", "failed" or "error" => "failed", "cancelled" or "stopped" => "stopped", _ => "",
    };

    static string TypeOf(Run r) => r.Source switch { "desktop" => "chat", "schedule" => "schedule", _ => "task" };

    static object Tasks(State st, IQueryCollection q)
    {
        var all = st.Runs.Where(r => r.Parent.Length == 0).OrderByDescending(r => r.Created).ToList();
        var text = q["q"].ToString().Trim();
        var rows = all.Where(r => (q["st"] == "" || StatusOf(r) == q["st"]) && (q["ty"] == "" || TypeOf(r) == q["ty"])
            && (text.Length == 0 || (r.Task + " " + r.Title + " " + string.Join(" ", r.Devices.Concat(r.Devices.Select(d => TitleOf(st, d))))).Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();
        var per = Math.Clamp(int.TryParse(q["per"], out var n) ? n : 20, 1, 100);
        var pages = Math.Max(1, (rows.Count + per - 1) / per);
        var page = Math.Clamp(int.TryParse(q["page"], out var g) ? g : 1, 1, pages);
        return new
        {
            total = rows.Count, page, pages,
            counts = new
            {
                all = all.Count,
                type = new[] { "task", "chat", "schedule" }.ToDictionary(t => t, t => all.Count(r => TypeOf(r) == t)),
                status = new[] { "done", "failed", "stopped" }.ToDictionary(s => s, s => all.Count(r => StatusOf(r) == s)),
            },
            rows = rows.Skip((page - 1) * per).Take(per).Select(r => new
            {
                id = r.Id, name = r.Title.Length > 0 ? r.Title : r.Task, dev = string.Join(", ", r.Devices.Select(d => TitleOf(st, d))),
                task = Phones.Own(r.Task), status = StatusOf(r) is { Length: > 0 } ended ? ended : r.Status == "paused" ? "waiting" : "running", status_label = StatusOf(r) switch { "done" => "Done", "failed" => "Failed", "stopped" => "Stopped", _ => r.Status == "paused" ? "Waiting for you" : "Running" },
                type = TypeOf(r), type_label = TypeOf(r) switch { "chat" => "Chat", "schedule" => "Schedule", _ => "Task" },
                dur_text = Num(((r.Ended ?? DateTime.UtcNow) - r.Created).TotalMinutes) + " min", live = Phones.IsLive(r), at = Iso(r.Created),
            }),
        };
    }

    static object TaskAct(State st, string a, string id)
    {
        var r = st.Runs.FirstOrDefault(x => x.Id == id && x.Parent.Length == 0);
        if (r == null) return new { ok = false, error = "That task is not in the account." };
        // Cancelling ends each phone's run; a run on several phones ends with its last child.
        var family = st.Runs.Where(x => x == r || x.Parent == r.Id).ToList();
        void Stop() => family.Where(x => Phones.IsLive(x) && (x != r || r.Children.Count == 0)).ToList()
            .ForEach(x => Phones.End(st, x, "cancelled", "", ""));
        if (a == "cancel")
        {
            if (!Phones.IsLive(r)) return new { ok = false, error = "The task has ended already." };
            Stop();
            return new { ok = true };
        }
        if (a == "delete")
        {
            Stop();
            st.Runs.RemoveAll(family.Contains);
            return new { ok = true };
        }
        return new { ok = false, error = "Unknown action." };
    }

    static readonly (string Key, string Icon, string Name, string At, string Task)[] Templates =
    {
        ("checkin", "calendar", "Daily check-in", "09:00", "Open the app and collect the daily reward"),
        ("feed", "heart", "Read the feed", "18:00", "Scroll the feed for five minutes and like two posts"),
        ("update", "sync", "Update apps", "03:00", "Open the Play Store and update all apps"),
    };

    static string When(string at, string every, List<int> days)
    {
        if (every == "hour") return "Every hour at :" + (at.Length >= 5 ? at[3..5] : "00");
        string[] names = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
        var d = days.Count is 0 or 7 ? "Every day" : string.Join(", ", days.Order().Select(x => names[(x - 1) % 7]));
        return d + " at " + at;
    }

    static object Schedules(State st) => new
    {
        can_edit = true,
        schedules = st.Schedules.Select(s => new
        {
            id = s.Id, name = s.Name, icon = s.Icon, task = s.Task, at = s.At, every = s.Every, trigger = s.Trigger, tz = s.Tz,
            when = s.Trigger == "api" && s.At.Length == 0 ? "On request (API)"
                : string.Join(" · ", new[] { When(s.At, s.Every, s.Days) }.Concat(s.Times.Select(t => When(t.At, t.Every, t.Days)))),
            phones = s.Phones, phone_titles = s.Phones.Select(n => TitleOf(st, n)),
            days = s.Days, enabled = s.Enabled,
            more = s.Times.Select(t => new { at = t.At, every = t.Every, days = t.Days }),
            last_runs = st.Runs.Where(r => r.Source == "schedule" && r.Parent.Length == 0 && r.Task == s.Task).OrderByDescending(r => r.Created).Take(3)
                .Select(r => new { device = string.Join(", ", r.Devices), title = r.Title, state = StatusOf(r), at = Iso(r.Created) }),
        }),
        templates = Templates.Select(t => new { key = t.Key, icon = t.Icon, name = t.Name, when = "Every day at " + t.At, at = t.At, task = t.Task }),
        phones = st.Phones.Select(p => new { name = p.Name, title = Phones.Title(p), on = p.State == "running" }),
    };

    static object SchedAct(State st, string a, string id)
    {
        var s = st.Schedules.FirstOrDefault(x => x.Id == id);
        if (s == null) return new { ok = false, error = "That schedule is not in the account." };
        switch (a)
        {
            case "toggle": s.Enabled = !s.Enabled; break;
            case "pause": s.Enabled = false; break;
            case "resume": s.Enabled = true; break;
            case "delete": st.Schedules.Remove(s); break;
            case "run":
                var (status, body) = Phones.Start(st, s.Task, s.Phones, "schedule", "");
                if (status != 200) return new { ok = false, error = JsonSerializer.SerializeToElement(body).GetProperty("error").GetString() };
                s.LastRun = Iso(DateTime.UtcNow);
                break;
            default: return new { ok = false, error = "Unknown action." };
        }
        return new { ok = true };
    }

    static object SchedSave(State st, In i)
    {
        var s = i["op"] == "edit" ? st.Schedules.FirstOrDefault(x => x.Id == i["id"]) : new Schedule { Id = st.NextId("s") };
        if (s == null) return new { ok = false, error = "That schedule is not in the account." };
        if (i["task"].Trim().Length == 0) return new { ok = false, error = "Write what the phone should do." };
        var phones = i.Strs("phones").Where(n => st.Phones.Any(p => p.Name == n)).ToList();
        if (phones.Count == 0) return new { ok = false, error = "Pick at least one phone." };
        var times = new List<(string At, string Every, List<int> Days)>();
        var api = false;
        foreach (var w in i.El("when") is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var type = w.TryGetProperty("type", out var t) ? t.GetString() : "";
            if (type == "api") { api = true; continue; }
            var at = w.TryGetProperty("value", out var v) ? v.GetString() ?? "" : "";
            if (!TimeOnly.TryParseExact(at, "HH:mm", out _)) return new { ok = false, error = $"{at} is not a time (HH:MM)." };
            times.Add((at, w.TryGetProperty("freq", out var f) && f.GetString() == "hour" ? "hour" : "day",
                w.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Array
                    ? d.EnumerateArray().Select(x => x.GetInt32()).Where(x => x is >= 1 and <= 7).ToList() : new List<int>()));
        }
        if (times.Count == 0 && !api) return new { ok = false, error = "Give it a time." };
        s.Name = i["name"].Trim(); s.Icon = i["icon"]; s.Task = i["task"].Trim(); s.Phones = phones; s.Tz = i["tz"];
        s.Trigger = api ? "api" : "time";
        (s.At, s.Every, s.Days) = times.Count > 0 ? times[0] : ("", "", new List<int>());
        s.Times = times.Skip(1).ToList();
        if (!st.Schedules.Contains(s)) st.Schedules.Add(s);
        return new { ok = true, id = s.Id };
    }

    static object Usage(State st)
    {
        var used = st.MinutesUsed();
        var storage = st.StorageUsed;
        object Row(string icon, string label, long part, long whole, string usedText) => new
        {
            icon, label, pct = whole > 0, bar = whole > 0 ? (int)(part * 100 / whole) : 0,
            pct_text = whole > 0 ? (part * 100 / whole) + "%" : "", used = usedText,
            warn = whole > 0 && part >= whole ? "Used up" : "", tip = "",
        };
        return new
        {
            ok = true,
            overview = new
            {
                title = "Usage", resets_at = 0, resets_label = "", more = new { label = "Details", href = "/app/usage.php" },
                rows = new[]
                {
                    Row("spark", "Phone minutes", used, st.Trial ? State.TrialMinutes : 0,
                        st.Trial ? $"{used} of {State.TrialMinutes} min" : $"{used} min"),
                    Row("globe", "Network traffic", st.TrafficUsed, State.GbBytes, $"{Size(st.TrafficUsed)} of {Size(State.GbBytes)}"),
                    Row("folder", "Library", storage, st.StorageLimit, $"{Size(storage)} of {Size(st.StorageLimit)}"),
                },
                plan = new { label = "Plan", name = st.PlanName, btn = new { label = "Change", href = "/app/shop.php" } },
            },
        };
    }

    static readonly (string Key, string Label)[] Topics =
        { ("device", "Device"), ("billing", "Billing & payments"), ("network", "Network & internet"), ("apps", "Apps"), ("account", "Account & team"), ("other", "Something else") };

    static string StatusLabel(string s) => s switch { "answered" => "Answered", "closed" => "Closed", _ => "Waiting for support" };

    static object Support(State st) => new
    {
        ok = true, unread = 0,
        topics = Topics.Select(t => new { key = t.Key, label = t.Label }),
        threads = st.Tickets.OrderByDescending(t => t.Posts[^1].At).Select(t => new
        {
            id = t.Id, subject = t.Subject, status = t.Status, status_label = StatusLabel(t.Status), last_at = Iso(t.Posts[^1].At),
            preview = t.Posts[^1].Body.Length > 80 ? t.Posts[^1].Body[..80] : t.Posts[^1].Body, last_who = t.Posts[^1].Who, unread = 0,
        }),
    };

    static object SupThread(State st, int id, int since)
    {
        var t = st.Tickets.FirstOrDefault(x => x.Id == id);
        if (t == null) return new { ok = false, error = "No such conversation." };
        return new
        {
            ok = true,
            thread = new { id = t.Id, subject = t.Subject, status = t.Status, status_label = StatusLabel(t.Status),
                           topic_label = Topics.FirstOrDefault(x => x.Key == t.Topic).Label ?? "" },
            messages = t.Posts.Where(p => p.Id > since).Select(p => new { id = p.Id, who = p.Who, body = p.Body, created_at = Iso(p.At) }),
        };
    }

    static object SupportAct(State st, In i)
    {
        var body = i["body"].Trim();
        if (i["action"] == "new")
        {
            if (body.Length < 3) return new { ok = false, error = "Write a few words about it." };
            var t = new Ticket { Id = st.Next(), Kind = i["kind"], Topic = i["topic"], Subject = i["subject"].Trim().Length > 0 ? i["subject"].Trim() : body, Diag = i.Strs("diag") };
            t.Posts.Add(new Post(st.Next(), "user", body, DateTime.UtcNow));
            st.Tickets.Add(t);
            return new { ok = true, thread = new { id = t.Id } };
        }
        var th = st.Tickets.FirstOrDefault(x => x.Id == i.Int("t"));
        if (th == null) return new { ok = false, error = "No such conversation." };
        if (th.Status == "closed") return new { ok = false, error = "This conversation is closed - start a new one." };
        if (i["action"] == "close") { th.Status = "closed"; return new { ok = true }; }
        if (i["action"] != "send") return new { ok = false, error = "Unknown action." };
        if (body.Length == 0) return new { ok = false, error = "The message is empty." };
        th.Posts.Add(new Post(st.Next(), "user", body, DateTime.UtcNow));
        th.Status = "open";
        return new { ok = true };
    }

    /// <summary>The assistant's reference: what the account holds now, as plain sentences.</summary>
    static string Context(State st)
    {
        var phones = st.Phones.Select(p => $"{Phones.Title(p)} ({p.Model}, Android {p.Android}, {p.State})").ToList();
        return string.Join(" ", new[]
        {
            $"The account {st.Email} is on the {st.PlanName} plan" + (st.Trial ? $" with {st.MinutesLeft} trial minutes left." : "."),
            $"The balance is {Money(st.BalanceCents)}; add funds under Add funds, from $5 to $1000, by card or crypto.",
            phones.Count == 0 ? "The account has no phones yet; make one under Devices, New device."
                : $"The account has {phones.Count} phones: {string.Join(", ", phones)}.",
            $"A new device can be made while the account has fewer than {st.Cap} phones.",
            $"The account has {st.Proxies.Count} proxies; {Size(Math.Max(0, State.GbBytes - st.TrafficUsed))} of network traffic is left.",
            $"The library holds {st.Files.Count} files in {Size(st.StorageUsed)} of {Size(st.StorageLimit)}; more space comes in packs of {string.Join(" or ", Packs.Select(p => p.Gb + " GB"))}.",
            $"The account has {st.Schedules.Count} schedules and {st.Tickets.Count(t => t.Status != "closed")} open support tickets.",
            "Problems that need a person go to Support in the dashboard.",
        });
    }
}
