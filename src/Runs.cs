/*
 * Wraps the run endpoints and turns their JSON into RunInfo and RunStep objects, with most calls
 * going through Api.Request. Create, Get, List and Trajectory read the "run", "runs" and "steps"
 * properties of the reply. The plain calls report failure as error text, while List throws. Stream
 * follows the event feed on its own long-lived HttpClient, remembering the highest event number so
 * each reconnect resumes from it. When the feed closes without a terminal event, Stream asks Get
 * for the status and sends a closing "end" event itself. WaitParent instead polls Get until the
 * run stops being live.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Ixvanor;

/// <summary>One event of the live run stream.</summary>
public sealed record RunEvent(int N, string Type, JsonElement Data);

/// <summary>Client for <c>POST/GET /v1/runs</c>, its steps and events.</summary>
public static class Runs
{
    /// <summary>
    /// On failure Create returns an empty RunInfo, not null, together with an Error text, so
    /// callers must check Error rather than Run.
    /// </summary>
    public sealed record Created(RunInfo? Run, List<RunInfo> Children, string? Error);

    /// <summary>
    /// The timeout is infinite because an event stream may stay open indefinitely, and only the
    /// cancellation token ends it. Pooled connections are recycled after ten minutes.
    /// </summary>
    private static readonly HttpClient Sse = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        AutomaticDecompression = DecompressionMethods.None,
    })
    { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// "paused" counts as live, which is the state Word shows as waiting for the user. A status in
    /// neither set is neither live nor terminal.
    /// </summary>
    public static bool IsLive(string st) => st is "queued" or "running" or "paused" or "cancelling";

    public static bool IsTerminal(string st) => st is "completed" or "failed" or "cancelled";

    /// <summary>
    /// Status "completed" shows Failed when Succeeded is false. Unknown statuses are shown
    /// unchanged.
    /// </summary>
    public static string Word(RunInfo r) => r.Status switch
    {
        "queued" or "running" or "cancelling" => L.T("Running"),
        "paused" => L.T("Waiting for you"),
        "completed" => r.Succeeded ? L.T("Done") : L.T("Failed"),
        "failed" => L.T("Failed"),
        "cancelled" => L.T("Stopped"),
        _ => r.Status,
    };

    /// <summary>Start a run. One device goes as a string, otherwise as an array.
    /// <c>idem</c> makes POST retryable without a duplicate.</summary>
    public static async Task<Created> Create(string task, IList<string> devices, string mode, bool think,
        string context, string source, string idem, CancellationToken ct, IList<int>? files = null)
    {
        // Step and time limits are fixed at 60 steps and 1800 seconds. Only mode "ask" asks when
        // unclear, and every other mode sends "auto".
        var body = new Dictionary<string, object?>
        {
            ["task"] = task,
            ["model"] = new { mode = "ixvanor" },
            ["source"] = source,
            ["options"] = new { max_steps = 60, budget_seconds = 1800, think,
                continue_on_fail = true, when_unclear = mode == "ask" ? "ask" : "auto" },
        };
        // The limit is in UTF-8 bytes, not characters, so non-ASCII context keeps fewer
        // characters.
        if (context.Length > 0) body["context"] = CutBytes(context, 11_500);
        // The task itself is rejected rather than cut, and no request is sent. The limit is 20000
        // UTF-8 bytes.
        if (Encoding.UTF8.GetByteCount(task) > 20000)
            return new(new(), new(), L.T("The task text is too long for one run (about 20 000 characters). Shorten it or put the text into a file in the Library."));
        // Every count other than one, including zero, goes as the "devices" array.
        if (devices.Count == 1) body["device"] = devices[0]; else body["devices"] = devices;
        if (idem.Length > 0) body["idempotency_key"] = idem;
        // Only the first 8 file ids are sent.
        if (files is { Count: > 0 }) body["files"] = files.Take(8).ToArray();
        var r = await Api.Request("POST", "/runs", JsonSerializer.Serialize(body), ct, 60);
        // Status 0 means no HTTP reply arrived, which gets a friendlier message than the server
        // error text.
        if (!r.Ok || r.Json is not { } j || !j.TryGetProperty("run", out var rj))
            return new(new(), new(), r.Status == 0 ? L.T("The task server is not answering - try again in a minute.") : r.Err);
        var kids = new List<RunInfo>();
        // Child entries with an empty id are skipped here, whereas Get keeps every entry.
        if (j.TryGetProperty("runs", out var ka) && ka.ValueKind == JsonValueKind.Array)
            foreach (var k in ka.EnumerateArray()) if (Api.J(k, "id").Length > 0) kids.Add(RunInfo.From(k));
        return new(RunInfo.From(rj), kids, null);
    }

    public static async Task<List<RunInfo>> List(int limit, CancellationToken ct)
    {
        var r = await Api.Request("GET", $"/runs?limit={limit}", null, ct, 30);
        // Unlike Get, a failed listing throws with the error text.
        if (!r.Ok || r.Json is not { } j) throw new(r.Err);
        var list = new List<RunInfo>();
        if (j.TryGetProperty("runs", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var x in a.EnumerateArray()) list.Add(RunInfo.From(x));
        return list;
    }

    public static async Task<(RunInfo? Run, List<RunInfo> Children)> Get(string id, CancellationToken ct = default)
    {
        var r = await Api.Request("GET", "/runs/" + Uri.EscapeDataString(id), null, ct, 30);
        // Any failure gives a null run, which Stream and WaitParent treat as a signal to stop.
        if (!r.Ok || r.Json is not { } j || !j.TryGetProperty("run", out var rj)) return (null, new());
        var kids = new List<RunInfo>();
        if (j.TryGetProperty("runs", out var ka) && ka.ValueKind == JsonValueKind.Array)
            foreach (var k in ka.EnumerateArray()) kids.Add(RunInfo.From(k));
        return (RunInfo.From(rj), kids);
    }

    public static async Task<(RunInfo? Run, List<RunStep> Steps)> Trajectory(string id, CancellationToken ct)
    {
        var r = await Api.Request("GET", "/runs/" + Uri.EscapeDataString(id) + "/trajectory", null, ct, 60);
        if (!r.Ok || r.Json is not { } j || !j.TryGetProperty("run", out var rj)) return (null, new());
        var steps = new List<RunStep>();
        if (j.TryGetProperty("steps", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var s in a.EnumerateArray()) steps.Add(RunStep.From(s));
        return (RunInfo.From(rj), steps);
    }

    public static async Task<string?> Cancel(string id)
    {
        // Returns null on success, or the error text on failure. Thrown exceptions become their
        // message, and no cancellation token is passed.
        try { var r = await Api.Request("POST", "/runs/" + Uri.EscapeDataString(id) + "/cancel", null, default, 30); return r.Ok ? null : r.Err; }
        catch (Exception e) { return e.Message; }
    }

    public static async Task<string?> Delete(string id)
    {
        try { var r = await Api.Request("DELETE", "/runs/" + Uri.EscapeDataString(id), null, default, 30); return r.Ok ? null : r.Err; }
        catch (Exception e) { return e.Message; }
    }

    public static async Task<string?> Message(string id, string text)
    {
        try { var r = await Api.Request("POST", "/runs/" + Uri.EscapeDataString(id) + "/message", JsonSerializer.Serialize(new { text }), default, 30); return r.Ok ? null : r.Err; }
        catch (Exception e) { return e.Message; }
    }

    public static async Task<string?> Answer(string id, string card, string? answer, bool? allow = null)
    {
        var body = new Dictionary<string, object?> { ["card"] = card };
        // A null answer is left out of the body entirely.
        if (answer != null) body["answer"] = answer;
        // allow true sends "allow", false sends "decline", and null sends neither.
        if (allow == true) body["allow"] = true;
        if (allow == false) body["decline"] = true;
        try { var r = await Api.Request("POST", "/runs/" + Uri.EscapeDataString(id) + "/answer", JsonSerializer.Serialize(body), default, 30); return r.Ok ? null : r.Err; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>A step screenshot (JPEG); null on error.</summary>
    public static async Task<byte[]?> Shot(string id, int n, CancellationToken ct)
    {
        try
        {
            var r = await Api.Request("GET", $"/runs/{Uri.EscapeDataString(id)}/steps/{n}.jpg", null, ct, 60);
            // Replies that are not image content, or are 100 bytes or shorter, count as failure.
            return r.Ok && r.Type.StartsWith("image/") && r.Bytes.Length > 100 ? r.Bytes : null;
        }
        catch { return null; }
    }

    public static string CutBytes(string s, int max)
    {
        if (Encoding.UTF8.GetByteCount(s) <= max) return s;
        // Binary search for the longest prefix whose UTF-8 byte count fits within max.
        int lo = 0, hi = s.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps "lo = mid" making progress. For "héllo" with max 3, mid 3 (4
            // bytes) sets hi to 2, mid 1 sets lo to 1, mid 2 ("hé", 3 bytes) sets lo to 2, and the
            // result is "hé".
            int mid = (lo + hi + 1) / 2;
            if (Encoding.UTF8.GetByteCount(s.AsSpan(0, mid)) <= max) lo = mid; else hi = mid - 1;
        }
        // Never end on the high half of a surrogate pair: if the last kept char is a high
        // surrogate, drop it too. For "a😀" with max 4, lo is 2, and dropping back leaves "a".
        if (lo > 0 && char.IsHighSurrogate(s[lo - 1])) lo--;
        return s[..lo];
    }

    /// <summary>SSE <c>/v1/runs/{id}/events</c>. Follow it from
    /// <paramref name="since"/> until the terminal event. Read the body manually so that a hung
    /// stream still honours the cancellation token.</summary>
    public static async Task Stream(string id, int since, Func<RunEvent, Task> onEvent, CancellationToken ct)
    {
        // Each reconnect uses since=last, so events already delivered are not requested again.
        var last = since;
        int fails = 0;
        while (!ct.IsCancellationRequested)
        {
            bool ended = false, gotAny = false;
            try
            {
                var key = Secrets.Get("api-key");
                // Without an API key the stream stops silently and no end event is sent.
                if (key.Length == 0) break;
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api.Base}/runs/{Uri.EscapeDataString(id)}/events?since={last}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                req.Headers.Accept.ParseAdd("text/event-stream");
                req.Headers.UserAgent.ParseAdd("Ixvanor/" + Paths.Version + " (" + Account.OsName + ")");
                using var resp = await Sse.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                // A missing run ends the stream without an end event.
                if (resp.StatusCode == HttpStatusCode.NotFound) break;
                // Other HTTP errors are logged and counted toward the back-off below.
                if (!resp.IsSuccessStatusCode) throw new Exception("HTTP " + (int)resp.StatusCode);
                // A successful connection resets the back-off.
                fails = 0;
                await using var st = await resp.Content.ReadAsStreamAsync(ct);
                using var rd = new StreamReader(st, Encoding.UTF8);
                // Only evType and data are cleared at each frame boundary, so a frame without an
                // id line keeps the previous frame's number.
                int evN = 0; string evType = ""; var data = new StringBuilder();
                string? line;
                while ((line = await ReadLine(rd, ct)) != null)
                {
                    if (line.Length == 0)   // frame boundary
                    {
                        // Frames missing either an event type or data are dropped.
                        if (evType.Length > 0 && data.Length > 0)
                        {
                            JsonElement payload;
                            // Unparseable data is still delivered, with an empty object as its
                            // payload.
                            try { payload = JsonDocument.Parse(data.ToString()).RootElement.Clone(); }
                            catch { payload = JsonDocument.Parse("{}").RootElement.Clone(); }
                            // last only moves forward, even if the numbers arrive out of order.
                            if (evN > last) last = evN;
                            gotAny = true;
                            await onEvent(new(evN, evType, payload));
                            // A "done" or "end" event ends Stream at once, without a status check.
                            if (evType is "done" or "end") { ended = true; break; }
                        }
                        evType = ""; data.Clear();
                        continue;
                    }
                    if (line.StartsWith(':')) continue;        // heartbeat / comment
                    // If the id does not parse, TryParse sets evN to 0.
                    if (line.StartsWith("id:")) int.TryParse(line[3..].Trim(), out evN);
                    else if (line.StartsWith("event:")) evType = line[6..].Trim();
                    else if (line.StartsWith("data:")) { if (data.Length > 0) data.Append('\n'); data.Append(line[5..].TrimStart()); }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Paths.Log("run " + id + " sse: " + e.Message); fails++; }
            if (ended) return;
            // Stream ended without a terminal event - ask the run status.
            try
            {
                // Runs after both a clean close and an error, since either may mean the run
                // finished.
                var (run, _) = await Get(id, ct);
                if (run is null) break;
                if (!run.Live)
                {
                    if (gotAny) last = Math.Max(last, run.Events);
                    // Callers always get a closing event, numbered run.Events and carrying only
                    // the status, even when the feed never sent one.
                    await onEvent(new(run.Events, "end", JsonDocument.Parse(JsonSerializer.Serialize(new { status = run.Status })).RootElement.Clone()));
                    break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
            // The wait is 2 + 2·fails seconds with a cap of 15: 0 failures wait 2 s, 3 wait 8 s,
            // and 7 or more wait 15 s.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 + fails * 2, 15)), ct); }
            catch { break; }
        }
    }

    private static async Task<string?> ReadLine(StreamReader rd, CancellationToken ct)
    {
        // WaitAsync lets cancellation return even if the read ignores the token. The resulting
        // OperationCanceledException is caught in Stream, which then stops.
        var t = rd.ReadLineAsync(ct).AsTask();
        return await t.WaitAsync(ct);
    }

    /// <summary>Poll the parent run every 4 seconds, reporting it and its children, until it is no
    /// longer live.</summary>
    public static async Task WaitParent(string id, Func<RunInfo, List<RunInfo>, Task> onTick, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // onTick runs before the live check, so the final non-live state is reported once. A
            // null run returns without a tick.
            var (run, children) = await Get(id, ct);
            if (run is null) return;
            await onTick(run, children);
            if (!Runs.IsLive(run.Status)) return;
            // Cancellation during the delay propagates to the caller as an exception.
            await Task.Delay(4000, ct);
        }
    }
}
