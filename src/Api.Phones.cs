using System.Collections.Concurrent;
using System.Text.Json;

namespace Ixvanor;

/// <summary>Api's actions on one phone: its screen, input, power, quick actions and jobs.</summary>
public static partial class Api
{
    /// <summary>Each phone's screen in pixels, as its last observe or the live view told.</summary>
    public static readonly ConcurrentDictionary<string, (int W, int H)> Screens = new();

    /// <summary>A new picture of a phone's screen: (device, image).</summary>
    public static event Action<string, byte[]>? Shot;

    /// <summary>Hands a picture of the device's screen (a fresh one, or a run step's) to everyone showing it.</summary>
    public static void PublishShot(string device, byte[] image) => Shot?.Invoke(device, image);

    /// <summary>The device a title of Api.Devices stands for; the text itself when none has it.</summary>
    public static string Resolve(string title)
    {
        lock (Devices) return Devices.FirstOrDefault(d => d.Title == title)?.Name ?? title;
    }

    static string Dev(string device) => "/devices/" + Uri.EscapeDataString(device);

    /// <summary>A screenshot, its longer side at most max pixels, published as Shot; null when there is none.
    /// fresh false lets the server answer with the last one it took.</summary>
    public static async Task<byte[]?> Screenshot(string device, int max, CancellationToken ct = default, bool fresh = true)
    {
        var r = await Request("GET", $"{Dev(device)}/screenshot?max={max}&fresh={(fresh ? 1 : 0)}", null, ct, 30);
        if (!r.Ok || !r.Type.StartsWith("image/")) return null;
        PublishShot(device, r.Bytes);
        return r.Bytes;
    }

    /// <summary>Looks at the screen: records its size in Screens and publishes its picture. Status is the HTTP status.</summary>
    public static async Task<(bool ok, string error, int status)> Observe(string device, int max)
    {
        var r = await Request("GET", $"{Dev(device)}/observe?max={max}", null, default, 30);
        if (!r.Ok || r.Json is not { } j) return (false, r.Err, r.Status);
        Screens[device] = (JInt(j, "width"), JInt(j, "height"));
        if (J(j, "screenshot") is { Length: > 0 } shot) PublishShot(device, Convert.FromBase64String(shot));
        return (true, "", r.Status);
    }

    static async Task<(bool ok, string error)> Post(string device, string what, object body)
    {
        var r = await Request("POST", Dev(device) + "/" + what, JsonSerializer.Serialize(body), default, 30);
        return (r.Ok, r.Err);
    }

    public static Task<(bool ok, string error)> Tap(string device, int x, int y) => Post(device, "input", new { op = "tap", x, y });

    public static Task<(bool ok, string error)> Swipe(string device, int x, int y, int x2, int y2) =>
        Post(device, "input", new { op = "swipe", x, y, x2, y2 });

    public static Task<(bool ok, string error)> Scroll(string device, bool down) =>
        Post(device, "input", new { op = "scroll", direction = down ? "down" : "up" });

    public static Task<(bool ok, string error)> Type(string device, string text) => Post(device, "input", new { op = "text", text });

    public static Task<(bool ok, string error)> Key(string device, string key) => Post(device, "input", new { op = "key", key });

    /// <summary>One quick action as the wall sends it: {op, ...} with points as parts of the screen (fx, fy).</summary>
    public static Task<(bool ok, string error)> Quick(string device, Dictionary<string, object> body) => Post(device, "input", body);

    /// <summary>op: start, stop or restart.</summary>
    public static Task<(bool ok, string error)> Power(string device, string op) => Post(device, "power", new { op });

    /// <summary>Asks for a new exit IP; the job id ("" when none) is for WaitJob.</summary>
    public static async Task<(bool ok, string error, string job)> NewIp(string device)
    {
        var r = await Request("POST", Dev(device) + "/new-ip", "{}", default, 60);
        return (r.Ok, r.Err, r.Json is { } j ? J(j, "job") : "");
    }

    /// <summary>Waits for a job to end (up to three minutes) and gives its last state ("done", "failed"...) and error.</summary>
    public static async Task<(string state, string error)> WaitJob(string job, CancellationToken ct = default)
    {
        for (var until = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < until; await Task.Delay(1000, ct))
        {
            var r = await Request("GET", "/jobs/" + Uri.EscapeDataString(job), null, ct, 30);
            if (r.Status == 0) continue;
            if (!r.Ok || r.Json is not { } j) return ("error", r.Err);
            if (J(j, "state") is not ("queued" or "running") and var state) return (state, J(j, "error"));
        }
        return ("timeout", "");
    }
}
