// Stand-in for the Ixvanor phone API (/v1): proxies (own lines and Ixvanor Network exits) and schedules.
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvanor.Stub;

public static partial class Phones
{
    /// <summary>A phone goes out through this proxy: its address, network type and country follow it.</summary>
    internal static void Bind(Proxy x, Phone p)
    {
        if (!x.Devices.Contains(p.Name)) x.Devices.Add(p.Name);
        p.ProxyId = x.Id;
        p.Ip = x.Ip;
        p.NetType = x.Source == "own" ? "own" : x.Type;
        if (x.Country.Length > 0) p.Country = x.Country;
    }

    /// <summary>An Ixvanor Network exit of that type and country, as bought on the Network page.</summary>
    internal static Proxy Exit(string type, string cc)
    {
        var x = new Proxy { Source = "exit", Type = type, Country = cc, Name = State.ExitCountries[cc].Name + " " + type, Ip = State.NewAddress(), Proto = "socks5", Status = "ok" };
        x.Address = x.Ip + ":1080";
        return x;
    }

    /// <summary>The phone is taken off its proxy and has no internet until another is bound.</summary>
    static void Unbind(State s, Phone p)
    {
        foreach (var x in s.Proxies) x.Devices.Remove(p.Name);
        p.ProxyId = 0; p.Ip = ""; p.NetType = "off";
    }

    /// <summary>A new exit address for the proxy and every phone on it.</summary>
    static void Rotate(State s, Proxy x)
    {
        x.Ip = State.NewAddress(x.Ip);
        foreach (var p in s.Phones.Where(p => p.ProxyId == x.Id)) p.Ip = x.Ip;
    }

    /// <summary>Checks an own proxy by connecting to it (an exit of ours is up).</summary>
    static async Task<(bool ok, string ip)> Check(Proxy x)
    {
        if (x.Source != "own") return (true, x.Ip);
        var i = x.Address.LastIndexOf(':');
        try
        {
            using var c = new TcpClient();
            await c.ConnectAsync(x.Address[..i], int.Parse(x.Address[(i + 1)..])).WaitAsync(TimeSpan.FromSeconds(3));
            return (true, (c.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "");
        }
        catch (Exception) { return (false, ""); }
    }

    internal static async Task<object> Checked(State s, Proxy x)
    {
        var (ok, ip) = await Check(x);
        lock (s.Sync)
        {
            x.Status = ok ? "ok" : "down";
            if (ok && x.Source == "own") x.Ip = ip;
            return new { ok, ip = x.Ip, country = x.Country, isp = "" };
        }
    }

    static void MapNetwork(RouteGroupBuilder v1, State s)
    {
        v1.MapPost("/proxies", async (HttpRequest q) =>
        {
            var b = await Body(q);
            Proxy x;
            if (b.TryGetProperty("line", out _))
            {
                // host:port or host:port:user:pass
                var m = Regex.Match(Str(b, "line").Trim(), @"^([^:\s]+):(\d{1,5})(:[^:]*:.*)?$");
                if (!m.Success || int.Parse(m.Groups[2].Value) is 0 or > 65535) return Err(400, "Use host:port or host:port:user:pass");
                var type = Str(b, "ip_type");
                if (type is not ("static" or "residential" or "mobile")) return Err(400, "Unknown proxy type: " + type);
                x = new Proxy { Source = "own", Type = type, Address = m.Groups[1].Value + ":" + m.Groups[2].Value,
                    Proto = Str(b, "proto") is { Length: > 0 } pr ? pr : "socks5", RotateUrl = Str(b, "rotate_url"),
                    Name = Str(b, "name") is { Length: > 0 } n ? n : m.Groups[1].Value };
            }
            else
            {
                var (type, cc) = (Str(b, "type"), Str(b, "country").ToUpperInvariant());
                if (!State.ExitTypes.Contains(type) || !State.ExitCountries.ContainsKey(cc))
                    return Err(400, "No exit of that type and country is on sale");
                x = Exit(type, cc);
            }
            lock (s.Sync) { x.Id = int.Parse(s.NextId()); s.Proxies.Add(x); }
            return x.Source == "own" ? Results.Json(new { ok = true, id = x.Id, check = await Checked(s, x) }) : Results.Json(new { ok = true, id = x.Id });
        });

        v1.MapPost("/proxies/unbind", async (HttpRequest q) =>
        {
            var names = Strs(await Body(q), "devices");
            lock (s.Sync)
            {
                if (names.FirstOrDefault(n => Find(s, n) is null) is { } bad) return Err(404, "No such phone: " + bad);
                foreach (var n in names) Unbind(s, Find(s, n)!);
                return Results.Json(new { ok = true, devices = names.Count });
            }
        });

        v1.MapPost("/proxies/{id:int}/{action}", async (int id, string action, HttpRequest q) =>
        {
            var b = await Body(q);
            Proxy? x;
            lock (s.Sync)
            {
                if ((x = s.Proxies.Find(p => p.Id == id)) is null) return Err(404, "No such proxy");
                switch (action)
                {
                    case "bind":
                        var names = Strs(b, "devices");
                        if (names.FirstOrDefault(n => Find(s, n) is null) is { } bad) return Err(404, "No such phone: " + bad);
                        foreach (var n in names) { Unbind(s, Find(s, n)!); Bind(x, Find(s, n)!); }
                        return Results.Json(new { ok = true, devices = names.Count });
                    case "rotate":
                        if (x.Source == "own" && x.RotateUrl.Length == 0) return Err(409, "This proxy has no rotation link");
                        Rotate(s, x);
                        return Results.Json(new { ok = true, ip = x.Ip });
                    case "check":
                        break;
                    default:
                        return Err(404, "No such action");
                }
            }
            return Results.Json(new { ok = true, check = await Checked(s, x) });
        });

        v1.MapDelete("/proxies/{id:int}", (int id) =>
        {
            lock (s.Sync)
            {
                if (s.Proxies.Find(p => p.Id == id) is not { } x) return Err(404, "No such proxy");
                foreach (var p in s.Phones.Where(p => p.ProxyId == id)) Unbind(s, p);
                s.Proxies.Remove(x);
                return Results.Json(new { ok = true });
            }
        });

        v1.MapGet("/schedules", () =>
        {
            lock (s.Sync)
                return Results.Json(new { schedules = s.Schedules.Select(x => new
                {
                    id = x.Id, name = x.Name, task = x.Task, at = x.At, every = x.Every, trigger = x.Trigger, tz = x.Tz,
                    created = x.Created.ToString("o"), last_run = x.LastRun, phones = x.Phones, days = x.Days, enabled = x.Enabled,
                }).ToList() });
        });

        v1.MapPost("/schedules", async (HttpRequest q) =>
        {
            var b = await Body(q);
            var x = new Schedule { Name = Str(b, "name"), Task = Str(b, "task").Trim(), At = Str(b, "at"), Every = Str(b, "every"),
                Tz = Str(b, "tz"), Phones = Strs(b, "phones"), Trigger = "time",
                Days = b.TryGetProperty("days", out var d) && d.ValueKind == JsonValueKind.Array ? d.EnumerateArray().Select(v => v.GetInt32()).ToList() : new() };
            if (x.Task.Length == 0) return Err(400, "The task is empty");
            if (!TimeOnly.TryParseExact(x.At, "HH:mm", out _)) return Err(400, "The time is not HH:MM");
            if (x.Days.Any(v => v is < 1 or > 7)) return Err(400, "Days are 1 (Monday) to 7 (Sunday)");
            lock (s.Sync)
            {
                if (x.Phones.Count == 0) return Err(400, "Pick at least one phone");
                if (x.Phones.FirstOrDefault(n => Find(s, n) is null) is { } bad) return Err(404, "No such phone: " + bad);
                x.Id = s.NextId("s");
                s.Schedules.Add(x);
                return Results.Json(new { ok = true, id = x.Id });
            }
        });

        v1.MapPost("/schedules/{id}/{action}", (string id, string action) =>
        {
            lock (s.Sync)
            {
                if (s.Schedules.Find(x => x.Id == id) is not { } x) return Err(404, "No such schedule");
                switch (action)
                {
                    case "toggle":
                        x.Enabled = !x.Enabled;
                        return Results.Json(new { ok = true, enabled = x.Enabled });
                    case "delete":
                        s.Schedules.Remove(x);
                        return Results.Json(new { ok = true });
                    case "run":
                        var r = Start(s, x.Task, x.Phones, "schedule", "");
                        if (r.Status == 200) x.LastRun = DateTime.UtcNow.ToString("o");
                        return Results.Json(r.Body, statusCode: r.Status);
                    default:
                        return Err(404, "No such action");
                }
            }
        });
    }
}
