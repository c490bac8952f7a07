// Stand-in for the Ixvanor phone API (/v1): the agent's runs. The stand-in agent makes its steps from
// the task text (the apps and links it names, quoted text to type, "scroll", "ask me ..."), one step
// every State.StepMs, and tells of each on the run's event stream.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvanor.Stub;

public static partial class Phones
{
    internal static bool IsLive(Run r) => r.Status is "queued" or "running" or "paused" or "cancelling";

    static readonly Dictionary<string, string> Apps = new()
    {
        ["Chrome"] = "com.android.chrome", ["Gmail"] = "com.google.android.gm", ["YouTube"] = "com.google.android.youtube",
        ["Settings"] = "com.android.settings", ["Maps"] = "com.google.android.apps.maps", ["Telegram"] = "org.telegram.messenger",
        ["WhatsApp"] = "com.whatsapp", ["Instagram"] = "com.instagram.android", ["Play Store"] = "com.android.vending",
    };

    /// <summary>The run as RunInfo.From reads it.</summary>
    public static object RunJson(Run r) => new
    {
        id = r.Id, parent = r.Parent, device = r.Device, devices = r.Devices, children = r.Children, task = r.Task,
        status = r.Status, created = r.Created.ToString("o"), source = r.Source, title = r.Title, answer = r.Answer,
        error = r.Error, succeeded = r.Succeeded, steps = r.Steps.Count, events = r.Events.Count,
        seconds = (int)((r.Ended ?? DateTime.UtcNow) - r.Created).TotalSeconds,
        card = r.Status == "paused" ? r.Card : null,
    };

    /// <summary>The user's own task, without the chat history the app appends to it.</summary>
    internal static string Own(string task) => task.Split("\n\n(Earlier in this chat")[0].Trim();

    /// <summary>What a task asks for, in the order it says it: (tool, args, goal, what was done).</summary>
    static List<(string Tool, Dictionary<string, object?> Args, string Goal, string Done)> Plan(string text)
    {
        var found = new List<(int At, (string, Dictionary<string, object?>, string, string) Step)>();
        foreach (var (app, pkg) in Apps)
            if (Regex.Match(text, $@"\b{app}\b", RegexOptions.IgnoreCase) is { Success: true } m)
                found.Add((m.Index, ("open_app", new() { ["package"] = pkg }, "Open " + app, "opened " + app)));
        foreach (Match m in Regex.Matches(text, @"https?://[^\s""»”]+"))
            found.Add((m.Index, ("open_url", new() { ["url"] = m.Value }, "Open " + m.Value, "opened " + m.Value)));
        foreach (Match m in Regex.Matches(text, "[\"«“]([^\"»”]+)[\"»”]"))
            found.Add((m.Index, ("type", new() { ["text"] = m.Groups[1].Value }, "Type it", $"typed «{m.Groups[1].Value}»")));
        if (Regex.Match(text, @"\bscroll\b", RegexOptions.IgnoreCase) is { Success: true } sc)
            found.Add((sc.Index, ("scroll", new() { ["direction"] = "down" }, "Scroll down", "scrolled down")));
        if (Regex.Match(text, @"\bask (?:me|the user)\b[ ,:]*([^.?!\n]*)", RegexOptions.IgnoreCase) is { Success: true } q)
        {
            var ask = q.Groups[1].Value.Trim();
            ask = ask.Length == 0 ? "How should I go on?" : char.ToUpperInvariant(ask[0]) + ask[1..] + "?";
            found.Add((q.Index, ("ask_user", new() { ["question"] = ask }, "Ask you", "")));
        }
        return found.OrderBy(f => f.At).Select(f => f.Step).ToList();
    }

    static void Emit(Run r, string type, object data)
    {
        r.Events.Add(new RunEv(r.Events.Count + 1, type, JsonSerializer.Serialize(data)));
        var was = r.Pulse;
        r.Pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);
        was.TrySetResult();
    }

    static void SetStatus(State s, Run r, string status)
    {
        r.Status = status;
        Emit(r, "status", new { status });
        if (s.Runs.Find(x => x.Id == r.Parent) is { } parent) Follow(s, parent);
    }

    internal static void End(State s, Run r, string status, string answer, string error)
    {
        (r.Answer, r.Error, r.Succeeded, r.Ended, r.Card) = (answer, error, status == "completed", DateTime.UtcNow, null);
        SetStatus(s, r, status);
        Emit(r, "done", new { status });
        r.Reply.TrySetResult("");
    }

    /// <summary>A run on several phones follows its children: it runs while one does, and ends when all have.</summary>
    static void Follow(State s, Run parent)
    {
        var kids = s.Runs.Where(k => k.Parent == parent.Id).ToList();
        if (!IsLive(parent)) return;
        if (kids.All(k => !IsLive(k)))
        {
            var status = kids.All(k => k.Status == "cancelled") ? "cancelled" : kids.All(k => k.Status == "completed") ? "completed" : "failed";
            End(s, parent, status, string.Join("\n", kids.Select(k => (Find(s, k.Device) is { } p ? Title(p) : k.Device) + ": "
                + (k.Answer.Length > 0 ? k.Answer : k.Error.Length > 0 ? k.Error : k.Status))), "");
        }
        else if (kids.Any(k => k.Status is "running" or "paused") && parent.Status == "queued") SetStatus(s, parent, "running");
    }

    static string AddStep(Run r, string tool, Dictionary<string, object?> args, string goal, string result, long ms)
    {
        r.Steps.Add(new Step(r.Steps.Count + 1, tool, args, goal, result, true, ms, tool is not ("done" or "ask_user"),
            args.TryGetValue("package", out var pkg) ? pkg as string ?? "" : ""));
        Emit(r, "step", r.Steps[^1]);
        return result;
    }

    /// <summary>One run on one phone, step by step until it ends, is cancelled or its phone stops.</summary>
    static async Task Drive(State s, Run r)
    {
        var plan = Plan(Own(r.Task));
        plan.InsertRange(0, r.Files.Select(f => ("push_file", new Dictionary<string, object?> { ["file"] = f.Id, ["name"] = f.Name },
            $"Put {f.Name} on the phone", $"put {f.Name} from the library")));
        await Task.Delay(s.StepMs);
        lock (s.Sync)
        {
            if (!IsLive(r)) return;
            SetStatus(s, r, "running");
            Emit(r, "plan", new { title = r.Title, subgoals = plan.Select(p => p.Goal).Append("Report back").ToList() });
        }
        plan.Insert(0, ("observe", new(), "Look at the screen", ""));
        var done = new List<string>();
        for (int i = 0; ; i++)
        {
            await Task.Delay(s.StepMs);
            Task<string>? asked = null;
            lock (s.Sync)
            {
                if (!IsLive(r)) return;
                var p = Find(s, r.Device);
                if (p == null || p.State == "stopped") { End(s, r, "failed", "", "The phone stopped during the task"); return; }
                // What the user wrote meanwhile is done after what was planned.
                while (r.Notes.TryDequeue(out var note)) plan.AddRange(Plan(note));
                if (i == plan.Count)
                {
                    var answer = done.Count == 0 ? $"Looked at the screen of {Title(p)}; the task named nothing to do on it."
                        : char.ToUpperInvariant(done[0][0]) + string.Join("; ", done)[1..] + $" on {Title(p)}.";
                    AddStep(r, "done", new() { ["answer"] = answer }, "Report back", answer, 0);
                    End(s, r, "completed", answer, "");
                    return;
                }
                var (tool, args, goal, did) = plan[i];
                if (tool == "push_file" && s.Files.Find(f => f.Id == (int)args["file"]!) is { } file) Site.Land(file, p);
                if (tool == "observe") AddStep(r, tool, args, goal, $"A {p.Width}x{p.Height} screen", s.StepMs);
                else if (tool != "ask_user") done.Add(AddStep(r, tool, args, goal, did, s.StepMs));
                else
                {
                    r.Card = new Card(s.NextId("c"), "question", args["question"] as string ?? "", "", new(), true);
                    r.Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    asked = r.Reply.Task;
                    Emit(r, "card", r.Card);
                    SetStatus(s, r, "paused");
                }
            }
            if (asked == null) continue;
            var reply = await asked;
            // The step's result is the answer itself, as the chat's ask-user row reads it.
            lock (s.Sync)
                if (IsLive(r)) { AddStep(r, "ask_user", plan[i].Args, "", reply, s.StepMs); done.Add($"you answered «{reply}»"); }
        }
    }

    /// <summary>
    /// Starts a run of the task on one phone, or on several (a parent with a child per phone); the
    /// same idempotency key gives back the run it started. Answers the status and the body.
    /// </summary>
    public static (int Status, object Body) Start(State s, string task, List<string> devices, string source, string idem, List<int>? files = null)
    {
        lock (s.Sync)
        {
            if (idem.Length > 0 && s.Idem.TryGetValue(idem, out var seen) && s.Runs.Find(x => x.Id == seen) is { } again)
                return (200, Created(s, again));
            if (Own(task).Length == 0) return (400, new { error = "The task is empty" });
            if (Encoding.UTF8.GetByteCount(task) > 20000) return (413, new { error = "The task is longer than 20 000 bytes" });
            if (devices.Count == 0) return (400, new { error = "No phone given" });
            if (devices.FirstOrDefault(n => Find(s, n) is null) is { } bad) return (404, new { error = "No such phone: " + bad });
            var on = devices.Where(n => Find(s, n)!.State != "stopped").ToList();
            if (on.Count == 0) return (409, new { error = devices.Count == 1 ? Title(Find(s, devices[0])!) + " is stopped - start it first" : "None of these phones is on" });
            var own = Own(task).Split('\n')[0];
            var cut = own.Length <= 50 ? own.Length : own.LastIndexOf(' ', 49, 20) is > 0 and var sp ? sp : 50;
            var title = own[..cut] + (cut < own.Length ? "…" : "");
            var r = new Run { Id = s.NextId("r"), Task = task, Source = source, Title = title, Devices = devices.ToList(), Device = devices.Count == 1 ? devices[0] : "",
                Files = s.Files.Where(f => files?.Contains(f.Id) == true).ToList() };
            s.Runs.Add(r);
            if (idem.Length > 0) s.Idem[idem] = r.Id;
            var leaves = devices.Count == 1 ? new List<Run> { r } : on.Select(n => new Run
                { Id = s.NextId("r"), Parent = r.Id, Device = n, Devices = [n], Task = task, Source = source, Title = title, Files = r.Files }).ToList();
            foreach (var k in leaves.Where(k => k != r)) { r.Children.Add(k.Id); s.Runs.Add(k); Emit(k, "status", new { status = "queued" }); }
            Emit(r, "status", new { status = "queued" });
            foreach (var k in leaves) _ = Task.Run(() => Drive(s, k));
            return (200, Created(s, r));
        }
    }

    /// <summary>The run and its children; a phone of a broadcast that could not start shows with no id and why.</summary>
    static object Created(State s, Run r) => new
    {
        run = RunJson(r),
        runs = s.Runs.Where(k => k.Parent == r.Id).Select(RunJson).Concat(r.Children.Count == 0 ? [] : r.Devices
            .Where(n => !s.Runs.Any(k => k.Parent == r.Id && k.Device == n))
            .Select(n => (object)new { id = "", device = n, status = "", error = "The phone is not on" })).ToList(),
    };

    static void MapRuns(RouteGroupBuilder v1, State s)
    {
        Run? Get(string id) { lock (s.Sync) return s.Runs.Find(r => r.Id == id); }

        v1.MapPost("/runs", async (HttpRequest q) =>
        {
            var b = await Body(q);
            var devices = Str(b, "device") is { Length: > 0 } one ? [one] : Strs(b, "devices");
            var files = b.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Array ? fs.EnumerateArray().Select(v => v.GetInt32()).ToList() : new();
            var (status, body) = Start(s, Str(b, "task"), devices, Str(b, "source"), Str(b, "idempotency_key"), files);
            return Results.Json(body, statusCode: status);
        });

        v1.MapGet("/runs", (int? limit) =>
        {
            lock (s.Sync)
                return Results.Json(new { runs = s.Runs.Where(r => r.Parent == "").OrderByDescending(r => r.Created)
                    .Take(Math.Clamp(limit ?? 50, 1, 500)).Select(RunJson).ToList() });
        });

        v1.MapGet("/runs/{id}", (string id) =>
        {
            lock (s.Sync) return Get(id) is { } r ? Results.Json(Created(s, r)) : Err(404, "No such run");
        });

        v1.MapGet("/runs/{id}/trajectory", (string id) =>
        {
            lock (s.Sync) return Get(id) is { } r ? Results.Json(new { run = RunJson(r), steps = r.Steps.ToList() }) : Err(404, "No such run");
        });

        v1.MapGet("/runs/{id}/steps/{n:int}.jpg", (string id, int n) =>
        {
            lock (s.Sync)
            {
                if (Get(id) is not { } r || r.Steps.Find(x => x.n == n) is not { shot: true }) return Err(404, "No screenshot of that step");
                var p = Find(s, r.Device) ?? new Phone();
                return Results.File(Shot(p.Width, p.Height, true, 0), "image/png");
            }
        });

        v1.MapDelete("/runs/{id}", (string id) =>
        {
            lock (s.Sync)
            {
                if (Get(id) is not { } r) return Err(404, "No such run");
                if (IsLive(r)) return Err(409, "The run is still going - stop it first");
                s.Runs.RemoveAll(x => x == r || x.Parent == r.Id);
                return Results.Json(new { ok = true });
            }
        });

        v1.MapPost("/runs/{id}/{action}", async (string id, string action, HttpRequest q) =>
        {
            var b = await Body(q);
            lock (s.Sync)
            {
                if (Get(id) is not { } r) return Err(404, "No such run");
                if (!IsLive(r)) return Err(409, "The run has ended");
                var targets = r.Children.Count > 0 ? s.Runs.Where(k => k.Parent == r.Id && IsLive(k)).ToList() : [r];
                switch (action)
                {
                    case "cancel":
                        foreach (var k in targets) { SetStatus(s, k, "cancelling"); End(s, k, "cancelled", "", ""); }
                        break;
                    case "message":
                        var text = Str(b, "text").Trim();
                        if (text.Length == 0) return Err(400, "The message is empty");
                        foreach (var k in targets) { Emit(k, "message", new { from = "user", text }); k.Notes.Enqueue(text); }
                        break;
                    case "answer":
                        if (r.Card is not { } c || r.Status != "paused") return Err(409, "The run is not waiting for an answer");
                        if (Str(b, "card") is { Length: > 0 } card && card != c.id) return Err(409, "That question is closed");
                        var said = Str(b, "answer") is { Length: > 0 } a ? a
                            : b.TryGetProperty("allow", out _) ? "allow" : b.TryGetProperty("decline", out _) ? "decline" : "";
                        if (said.Length == 0) return Err(400, "No answer given");
                        r.Card = null;
                        Emit(r, "answer", new { card = c.id });
                        SetStatus(s, r, "running");
                        r.Reply.TrySetResult(said);
                        break;
                    default:
                        return Err(404, "No such action");
                }
                return Results.Json(new { ok = true, run = RunJson(r) });
            }
        });

        // Server-sent events: every event after ?since=N, then the new ones as they come, until "done".
        v1.MapGet("/runs/{id}/events", async (string id, int? since, HttpContext ctx) =>
        {
            if (Get(id) is not { } r) { await Err(404, "No such run").ExecuteAsync(ctx); return; }
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            var last = since ?? 0;
            var ct = ctx.RequestAborted;
            try
            {
                while (true)
                {
                    List<RunEv> news; Task pulse; bool over;
                    lock (s.Sync) { news = r.Events.Where(e => e.N > last).ToList(); pulse = r.Pulse.Task; over = !IsLive(r); }
                    foreach (var e in news)
                    {
                        await ctx.Response.WriteAsync($"id: {e.N}\nevent: {e.Type}\ndata: {e.Data}\n\n", ct);
                        last = e.N;
                        if (e.Type == "done") return;
                    }
                    // A run that ended before "since" has nothing more to tell.
                    if (over) return;
                    await ctx.Response.Body.FlushAsync(ct);
                    if (await Task.WhenAny(pulse, Task.Delay(15000, ct)) != pulse) await ctx.Response.WriteAsync(": ping\n\n", ct);
                }
            }
            catch (OperationCanceledException) { }
        });
    }
}
