// Stand-in for the Ixvanor servers: the in-memory state that every answer is computed from.
// Site*.cs and Phones*.cs each add their own part of it (partial classes).
namespace Ixvanor.Stub;

public sealed partial class State(string email, string password, int stepMs)
{
    /// <summary>One lock for all of it: the stand-in is small and the requests are few.</summary>
    public readonly object Sync = new();

    public string Email { get; } = email;
    public string Password { get; } = password;

    /// <summary>How long a run's step takes, in milliseconds.</summary>
    public int StepMs { get; } = stepMs;

    public readonly List<Phone> Phones = new();
    public readonly List<Proxy> Proxies = new();
    public readonly List<Schedule> Schedules = new();
    public readonly List<Run> Runs = new();
}

/// <summary>A phone: a record with a state; the device itself is not rebuilt.</summary>
public sealed partial class Phone
{
    public string Name = "", Label = "", Model = "", Android = "", State = "stopped", Country = "", Ip = "", NetType = "", Kind = "cloud";
    public bool Stored;
    public DateTime Started = DateTime.UtcNow;
    public int Width = 1080, Height = 2400;
    public int ProxyId;
}

public sealed partial class Proxy
{
    public int Id;
    public string Source = "own", Name = "", Type = "", Country = "", Address = "", Proto = "", Group = "", RotateUrl = "";
    public readonly List<string> Devices = new();
    public DateTime Added = DateTime.UtcNow;
}

public sealed partial class Schedule
{
    public string Id = "", Name = "", Task = "", At = "", Every = "", Trigger = "", Tz = "";
    public bool Enabled = true;
    public List<string> Phones = new();
    public List<int> Days = new();
    public DateTime Created = DateTime.UtcNow;
    public string LastRun = "";
}

public sealed partial class Run
{
    public string Id = "", Parent = "", Device = "", Task = "", Status = "queued", Source = "", Title = "", Answer = "", Error = "";
    public List<string> Devices = new();
    public List<string> Children = new();
    public bool Succeeded;
    public DateTime Created = DateTime.UtcNow;
}
