// Stand-in for the Ixvanor phone API (/v1: devices, runs, proxies, schedules).
// A phone is a record with a state, not a device: its screen is a blank PNG of its size, input is
// checked against that state and acknowledged, and no live video is served.
using System.IO.Compression;
using System.Text.Json;

namespace Ixvanor.Stub;

public static partial class Phones
{
    public static void Map(WebApplication app, State state)
    {
        Seed(state);
        // Every /v1 path wants one of the API keys that sign-in handed out.
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            bool ok;
            lock (state.Sync) ok = auth.StartsWith("Bearer ") && state.ApiKeys.Contains(auth[7..].Trim());
            return ok ? await next(ctx) : Err(401, "unauthorized");
        });
        MapDevices(v1, state);
        MapRuns(v1, state);
        MapNetwork(v1, state);
    }

    /// <summary>A fresh stand-in has three phones to show: two running on exits, one stored.</summary>
    static void Seed(State s)
    {
        lock (s.Sync)
        {
            var us = new Proxy { Id = int.Parse(s.NextId()), Source = "exit", Type = "residential", Country = "US", Name = "United States residential", Ip = State.NewAddress(), Status = "ok" };
            var de = new Proxy { Id = int.Parse(s.NextId()), Source = "exit", Type = "mobile", Country = "DE", Name = "Germany mobile", Ip = State.NewAddress(), Status = "ok" };
            foreach (var x in new[] { us, de }) { x.Address = x.Ip + ":1080"; x.Proto = "socks5"; s.Proxies.Add(x); }
            var up = DateTime.UtcNow.AddHours(-3);
            s.Phones.Add(new Phone { Name = "ph-" + s.NextId(), Label = "Main", Model = "Pixel 7", Android = "14", State = "running", Started = up });
            s.Phones.Add(new Phone { Name = "ph-" + s.NextId(), Model = "Galaxy S23", Android = "13", State = "running", Started = up, Width = 1080, Height = 2340 });
            s.Phones.Add(new Phone { Name = "ph-" + s.NextId(), Label = "Spare", Model = "Pixel 6a", Android = "13", Stored = true, Country = "GB", NetType = "off" });
            Bind(us, s.Phones[0]);
            Bind(de, s.Phones[1]);
        }
    }

    static IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    /// <summary>The request's JSON body; an empty object when there is none or it isn't JSON.</summary>
    static async Task<JsonElement> Body(HttpRequest q)
    {
        try { return (await JsonDocument.ParseAsync(q.Body)).RootElement.Clone(); }
        catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
    }

    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static double? Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    static List<string> Strs(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToList() : new();

    static Phone? Find(State s, string name) => s.Phones.Find(p => p.Name == name);

    internal static string Title(Phone p) => p.Label.Length > 0 ? p.Label : p.Model.Length > 0 ? p.Model : p.Name;

    public static object DeviceJson(Phone p) => new
    {
        name = p.Name, label = p.Label, model = p.Model, android = p.Android, state = p.State, country = p.Country,
        ip = p.Ip, net_type = p.NetType, kind = p.Kind, stored = p.Stored,
        uptime = p.State == "running" ? (int)(DateTime.UtcNow - p.Started).TotalSeconds : 0,
        viewers = 0, live_video = false,
    };

    /// <summary>Runs the action under the lock after ms milliseconds.</summary>
    static void Later(State s, int ms, Action act) =>
        _ = Task.Delay(ms).ContinueWith(_ => { lock (s.Sync) act(); });

    /// <summary>A phone boots: starting now, running a few steps later (unless stopped meanwhile).</summary>
    internal static void Boot(State s, Phone p)
    {
        p.State = "starting"; p.Stored = false; p.Started = DateTime.UtcNow;
        Later(s, s.StepMs * 3, () => { if (p.State == "starting") { p.State = "running"; p.Started = DateTime.UtcNow; } });
    }

    static void MapDevices(RouteGroupBuilder v1, State s)
    {
        v1.MapGet("/devices", () => { lock (s.Sync) return Results.Json(new { devices = s.Phones.Select(DeviceJson).ToList() }); });

        v1.MapDelete("/devices/{name}", (string name) =>
        {
            lock (s.Sync)
            {
                if (Find(s, name) is not { } p) return Err(404, "No such phone");
                if (s.Runs.Any(r => r.Device == name && IsLive(r))) return Err(409, "A task is running on this phone - stop it first");
                Unbind(s, p);
                s.Phones.Remove(p);
                return Results.Json(new { ok = true, trashed = !s.Trial });
            }
        });

        v1.MapGet("/jobs/{id}", (string id) =>
        {
            lock (s.Sync)
                return s.Jobs.TryGetValue(id, out var j) ? Results.Json(new { id, kind = j.Kind, state = j.State, error = j.Error }) : Err(404, "No such job");
        });

        v1.MapGet("/devices/{name}/ice", (string name) =>
        {
            lock (s.Sync) return Find(s, name) is null ? Err(404, "No such phone") : Results.Json(new { ice_servers = Array.Empty<object>() });
        });

        v1.MapGet("/devices/{name}/screenshot", (string name, int? max) =>
        {
            lock (s.Sync)
            {
                if (Find(s, name) is not { } p) return Err(404, "No such phone");
                if (p.State is "stopped") return Err(409, "The phone is stopped");
                return Results.File(Shot(p.Width, p.Height, p.State == "running", max ?? 0), "image/png");
            }
        });

        v1.MapGet("/devices/{name}/observe", (string name, int? max) =>
        {
            lock (s.Sync)
            {
                if (Find(s, name) is not { } p) return Err(404, "No such phone");
                if (p.State is "stopped") return Err(409, "The phone is stopped");
                return Results.Json(new { width = p.Width, height = p.Height, screenshot = Convert.ToBase64String(Shot(p.Width, p.Height, p.State == "running", max ?? 0)) });
            }
        });

        v1.MapPost("/devices/{name}/{action}", async (string name, string action, HttpRequest q) =>
        {
            var b = await Body(q);
            lock (s.Sync)
            {
                if (Find(s, name) is not { } p) return Err(404, "No such phone");
                switch (action)
                {
                    case "label":
                        var label = Str(b, "label").Trim();
                        if (label.Length > 40) return Err(400, "The name is longer than 40 characters");
                        p.Label = label;
                        return Results.Json(new { ok = true, label });
                    case "reset":
                        // Apps and data go; a running phone boots again as new, a stopped one stays stopped.
                        if (p.State != "stopped") Boot(s, p);
                        p.Packages.Clear();
                        return Results.Json(new { ok = true, state = p.State });
                    case "power":
                        return Power(s, p, Str(b, "op"));
                    case "input":
                        var (status, said) = Input(s, p, b);
                        return status == 200 ? Results.Json(new { ok = true, done = said }) : Err(status, said);
                    case "new-ip":
                        return NewIp(s, p);
                    case "stream":
                        // No live video here: the app reads this as a refusal and shows screenshots.
                        return p.State == "running" ? Err(403, "The stand-in serves no live video") : Err(409, "The phone is not running");
                    default:
                        return Err(404, "No such action");
                }
            }
        });
    }

    static IResult Power(State s, Phone p, string op)
    {
        switch (op)
        {
            case "start":
                if (p.State == "stopped") Boot(s, p);
                break;
            case "stop":
                p.State = "stopped";
                break;
            case "restart":
                if (p.State == "stopped") return Err(409, "The phone is stopped - start it instead");
                Boot(s, p);
                break;
            default:
                return Err(400, "Unknown power action: " + op);
        }
        return Results.Json(new { ok = true, state = p.State });
    }

    /// <summary>A new exit address for one phone, as a job that ends a few steps later.</summary>
    static IResult NewIp(State s, Phone p)
    {
        if (s.Proxies.Find(x => x.Id == p.ProxyId) is not { } px) return Err(409, "No exit on this phone - bind one on the Network page");
        if (px.Source == "own" && px.RotateUrl.Length == 0) return Err(409, "This proxy has no rotation link");
        var job = new Job { Id = s.NextId("j"), Kind = "new_ip" };
        s.Jobs[job.Id] = job;
        Later(s, s.StepMs * 2, () =>
        {
            if (p.State == "stopped" || !s.Phones.Contains(p)) { job.State = "failed"; job.Error = "The phone is not running"; return; }
            if (px.Source == "own") Rotate(s, px); else p.Ip = State.NewAddress(p.Ip);
            job.State = "done";
        });
        return Results.Json(new { ok = true, job = job.Id });
    }

    static readonly HashSet<string> Keys = new() { "back", "home", "recents", "enter", "delete", "tab", "volume_up", "volume_down", "power", "menu" };

    /// <summary>
    /// One input or quick action on a phone, as the phone pane and the wall send it: points in
    /// pixels (x, y, x2, y2) or as parts of the screen (fx, fy, fx2, fy2). Answers the status and
    /// what was done, or why not. Site's wall can call it for each phone too.
    /// </summary>
    public static (int Status, string Said) Input(State s, Phone p, JsonElement b)
    {
        if (p.State != "running") return (409, "The phone is not running");
        var op = Str(b, "op");
        (int, int)? At(string x, string y, string fx, string fy)
        {
            var px = Num(b, x) ?? Num(b, fx) * p.Width;
            var py = Num(b, y) ?? Num(b, fy) * p.Height;
            if (px is not { } vx || py is not { } vy || vx < 0 || vy < 0 || vx > p.Width || vy > p.Height) return null;
            return ((int)vx, (int)vy);
        }
        switch (op)
        {
            case "tap" or "long_press":
                return At("x", "y", "fx", "fy") is { } a ? (200, $"{op} {a.Item1},{a.Item2}") : (400, "The point is off the screen");
            case "swipe":
                return At("x", "y", "fx", "fy") is { } f && At("x2", "y2", "fx2", "fy2") is { } t
                    ? (200, $"swipe {f.Item1},{f.Item2} to {t.Item1},{t.Item2}") : (400, "The swipe leaves the screen");
            case "scroll":
                var dir = Str(b, "direction");
                return dir is "up" or "down" or "left" or "right" ? (200, "scroll " + dir) : (400, "Unknown direction: " + dir);
            case "key":
                return Keys.Contains(Str(b, "key")) ? (200, "key " + Str(b, "key")) : (400, "Unknown key: " + Str(b, "key"));
            case "text" or "clipboard_set":
                return Str(b, "text").Length > 0 ? (200, $"{op} {Str(b, "text").Length} characters") : (400, "No text");
            case "url":
                return Uri.TryCreate(Str(b, "url"), UriKind.Absolute, out var u) ? (200, "opened " + u) : (400, "Not a link");
            case "open_app" or "close_app":
                return Str(b, "package").Length > 0 ? (200, op + " " + Str(b, "package")) : (400, "No app given");
            case "notifications_open" or "notifications_close" or "notifications_clear":
                return (200, op.Replace('_', ' '));
            case "restart":
                Boot(s, p);
                return (200, "restarting");
            default:
                return (400, "Unknown action: " + op);
        }
    }

    /// <summary>
    /// The phone's screen: a blank PNG of its size (scaled so the longer side is at most max),
    /// white when it runs, black while it boots.
    /// </summary>
    static byte[] Shot(int width, int height, bool on, int max)
    {
        double k = max > 0 ? Math.Min(1, (double)max / Math.Max(width, height)) : 1;
        int w = Math.Max(1, (int)(width * k)), h = Math.Max(1, (int)(height * k));
        var raw = new byte[(w + 1) * h];
        if (on) Array.Fill(raw, (byte)255);
        for (int y = 0; y < h; y++) raw[y * (w + 1)] = 0;   // filter byte of each row
        using var z = new MemoryStream();
        using (var d = new ZLibStream(z, CompressionLevel.Optimal)) d.Write(raw);
        using var o = new MemoryStream();
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(o, "IHDR", [.. Be(w), .. Be(h), 8, 0, 0, 0, 0]);   // 8-bit grey
        Chunk(o, "IDAT", z.ToArray());
        Chunk(o, "IEND", []);
        return o.ToArray();
    }

    static byte[] Be(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static void Chunk(Stream o, string type, byte[] data)
    {
        byte[] td = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        uint c = 0xFFFFFFFF;
        foreach (var x in td)
        {
            c ^= x;
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        o.Write(Be(data.Length));
        o.Write(td);
        o.Write(Be((int)~c));
    }
}
