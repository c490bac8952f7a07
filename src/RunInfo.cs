using System.Globalization;
using System.Text.Json;

namespace Ixvanor;

/// <summary>DTO of a run from <c>GET /v1/runs</c> and friends - everything the unified view needs.
/// Mirrors what the UI displays: id/parent, source, status, the original description, the final
/// result, the error, the currently open request for action, and resource counters.</summary>
public sealed class RunInfo
{
    public string Id = "", Parent = "", Device = "";
    public List<string> Devices = new();
    public List<string> Children = new();
    public string Task = "", Status = "", Created = "", Source = "", Title = "";
    public string Answer = "", Error = "";
    public bool Succeeded;
    public int Steps, Seconds, Events;
    public RunCard? Card;
    public JsonElement Raw;   // the raw DTO

    /// <summary>The run is still (or potentially still) making an attempt.</summary>
    public bool Live => Runs.IsLive(Status);

    /// <summary>Display the task without the follow-up history block the server appends as context.</summary>
    public string TaskText
    {
        get
        {
            // The server appends earlier chat history after this marker; everything from the
            // marker on is cut so only the user's own task shows. A task without the marker is
            // shown whole, trimmed.
            const string tail = "\n\n(Earlier in this chat";
            int i = Task.IndexOf(tail, StringComparison.Ordinal);
            return (i >= 0 ? Task[..i] : Task).Trim();
        }
    }

    /// <summary>The creation time the server sent (UTC, ISO 8601), converted to local time.
    /// <c>DateTime.MinValue</c> when the value is missing or cannot be read.</summary>
    public DateTime CreatedLocal =>
        DateTime.TryParse(Created, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime() : DateTime.MinValue;

    public static RunInfo From(JsonElement j)
    {
        var r = new RunInfo
        {
            Raw = j.Clone(),
            Id = Api.J(j, "id"),
            Parent = Api.J(j, "parent"),
            Device = Api.J(j, "device"),
            Task = Api.J(j, "task"),
            Status = Api.J(j, "status"),
            Created = Api.J(j, "created"),
            Source = Api.J(j, "source"),
            Title = Api.J(j, "title"),
            Answer = Api.J(j, "answer"),
            Error = Api.J(j, "error"),
        };
        // Only a JSON true counts; a missing field, null or the string "true" leaves Succeeded
        // false.
        r.Succeeded = j.TryGetProperty("succeeded", out var sj) && sj.ValueKind == JsonValueKind.True;
        r.Steps = Api.JInt(j, "steps"); r.Seconds = Api.JInt(j, "seconds"); r.Events = Api.JInt(j, "events");
        if (j.TryGetProperty("devices", out var dv) && dv.ValueKind == JsonValueKind.Array)
            r.Devices = dv.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        if (j.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array)
            r.Children = ch.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        // A card is present only while the run waits for an answer; otherwise Card stays null.
        if (j.TryGetProperty("card", out var cd) && cd.ValueKind == JsonValueKind.Object)
            r.Card = RunCard.From(cd);
        return r;
    }
}

public sealed class RunCard
{
    public string Id = "", Kind = "", Question = "", Action = "";
    public List<string> Options = new();
    public bool AllowText;

    public static RunCard From(JsonElement j) => new()
    {
        Id = Api.J(j, "id"),
        Kind = Api.J(j, "kind"),
        Question = Api.J(j, "question"),
        Action = Api.J(j, "action"),
        AllowText = j.TryGetProperty("allow_text", out var at) && at.ValueKind == JsonValueKind.True,
        Options = j.TryGetProperty("options", out var op) && op.ValueKind == JsonValueKind.Array
            ? op.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.GetRawText())
                .Where(x => x.Trim().Length > 0).ToList() : new(),
    };
}

/// <summary>One step of an attempt: the tool call with its result and (if any) a screenshot.</summary>
public sealed class RunStep
{
    public int N;
    public string Tool = "";
    public string Args = "{}", Reasoning = "";
    public string Result = "";
    public bool Ok = true;
    public long Ms;
    public bool Shot;
    public string Package = "";

    public static RunStep From(JsonElement j) => new()
    {
        N = Api.JInt(j, "n"),
        Tool = Api.J(j, "tool"),
        Args = j.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object ? a.GetRawText() : "{}",
        Reasoning = Api.J(j, "reasoning"),
        Result = Api.J(j, "result"),
        Ok = !j.TryGetProperty("ok", out var o) || o.ValueKind != JsonValueKind.False,
        Ms = j.TryGetProperty("ms", out var m) && m.TryGetInt64(out var ms) ? ms : 0,
        Shot = j.TryGetProperty("shot", out var s) && s.ValueKind == JsonValueKind.True,
        Package = Api.J(j, "package"),
    };
}
