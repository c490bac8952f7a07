// Stand-in for the Ixvanor phone API (/v1): its part of the in-memory state.
namespace Ixvanor.Stub;

public sealed partial class State
{
    /// <summary>The API keys that sign-in handed out; /v1 answers 401 to any other Bearer.</summary>
    public readonly HashSet<string> ApiKeys = new();

    /// <summary>Background jobs (a new IP) by id; WaitJob polls them.</summary>
    public readonly Dictionary<string, Job> Jobs = new();

    /// <summary>Idempotency key of a run's POST -> the run it started.</summary>
    public readonly Dictionary<string, string> Idem = new();

    /// <summary>What the Ixvanor Network sells as exits: types, and countries by code (name and time zone).</summary>
    public static readonly string[] ExitTypes = { "residential", "mobile", "isp", "datacenter" };
    public static readonly Dictionary<string, (string Name, string Tz)> ExitCountries = new()
    {
        ["US"] = ("United States", "America/New_York"), ["DE"] = ("Germany", "Europe/Berlin"), ["GB"] = ("United Kingdom", "Europe/London"),
        ["JP"] = ("Japan", "Asia/Tokyo"), ["BR"] = ("Brazil", "America/Sao_Paulo"),
    };

    int seq;

    /// <summary>A fresh id with a prefix: r12, s13, j14 (proxies take the number alone).</summary>
    public string NextId(string prefix = "") => prefix + (++seq + 1000);

    /// <summary>An exit address from the documentation range, other than the one given.</summary>
    public static string NewAddress(string not = "")
    {
        string ip;
        do ip = "203.0.113." + Random.Shared.Next(1, 255); while (ip == not);
        return ip;
    }
}

public sealed class Job
{
    public string Id = "", Kind = "", State = "running", Error = "";
}

public sealed partial class Proxy
{
    /// <summary>The exit's public address, and how its last check went: ok, down or unchecked.</summary>
    public string Ip = "", Status = "unchecked";
}

/// <summary>One step of a run, in the shape RunStep.From reads.</summary>
public sealed record Step(int n, string tool, Dictionary<string, object?> args, string reasoning, string result,
    bool ok, long ms, bool shot, string package);

/// <summary>An ask-user card, in the shape RunCard.From reads.</summary>
public sealed record Card(string id, string kind, string question, string action, List<string> options, bool allow_text);

/// <summary>One numbered event of a run's stream; Data is its JSON, fixed when it happened.</summary>
public sealed record RunEv(int N, string Type, string Data);

public sealed partial class Run
{
    public readonly List<RunEv> Events = new();
    public readonly List<Step> Steps = new();
    /// <summary>The open card while the run is paused; Reply gets its answer.</summary>
    public Card? Card;
    public TaskCompletionSource<string> Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Completed (and replaced) on every event, so streams wake up.</summary>
    public TaskCompletionSource Pulse = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Messages the user sent while it runs; each may add steps.</summary>
    public readonly Queue<string> Notes = new();
    /// <summary>Library files sent with the task: the run puts each on its phone first.</summary>
    public List<StoredFile> Files = new();
    public DateTime? Ended;
}
