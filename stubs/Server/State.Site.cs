// Stand-in for the Ixvanor site: what the site keeps besides the phones (the account, its
// sign-ins, library, payments and support tickets), in memory.
using System.Security.Cryptography;
using System.Text;

namespace Ixvanor.Stub;

public sealed partial class State
{
    // The account: it starts on the trial, with no money; only a payment marked paid by a test's
    // own call to /test/pay adds to the balance.
    public bool Suspended;
    public int BalanceCents;
    public bool Trial = true;
    public string PlanName = "Trial";
    public const int TrialMinutes = 120;
    /// <summary>When the account opened (the stand-in started): its trial counts from then.</summary>
    public readonly DateTime Opened = DateTime.UtcNow;
    public const long GbBytes = 1_000_000_000;
    public long TrafficUsed;
    public int ExtraGb;
    public int Cap => Trial ? 5 : 10;

    public readonly List<Install> Installs = new();
    public readonly List<Session> Sessions = new();
    public readonly List<Mail> Outbox = new();
    public readonly Dictionary<string, Approval> Approvals = new();
    public readonly List<DateTime> LoginFails = new();
    public readonly List<StoredFile> Files = new();
    public readonly List<Folder> Folders = new();
    public readonly List<PushJob> Pushes = new();
    public readonly List<Payment> Payments = new();
    public readonly List<Charge> Charges = new();
    public readonly List<Ticket> Tickets = new();
    public readonly HashSet<string> Nonces = new();
    public readonly Dictionary<string, string> Rids = new();

    int siteSeq;
    public int Next() => Interlocked.Increment(ref siteSeq);
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The live session a site token belongs to; null when unknown or ended.</summary>
    public Session? SessionOf(string token)
    {
        lock (Sync) return token.Length == 0 ? null : Sessions.FirstOrDefault(s => s.Token == token && !s.Ended);
    }

    /// <summary>Phone minutes used since the account opened: the time the phones have been running.</summary>
    public int MinutesUsed()
    {
        lock (Sync) return (int)Phones.Where(p => p.State == "running").Sum(p => (DateTime.UtcNow - (p.Started > Opened ? p.Started : Opened)).TotalMinutes);
    }

    public int MinutesLeft => Trial ? Math.Max(0, TrialMinutes - MinutesUsed()) : 0;
    public long StorageLimit => (1 + ExtraGb) * GbBytes;
    public long StorageUsed => Files.Sum(f => (long)f.Bytes.Length);
    public Phone? PhoneByExt(string ext) => Phones.FirstOrDefault(p => p.Ext == ext);
}

public sealed partial class Phone
{
    /// <summary>The token the site hands out for one phone (library push, app install).</summary>
    public string Ext => "x" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Name)))[..12].ToLowerInvariant();

    /// <summary>Packages of the apps installed on it through the site.</summary>
    public readonly List<string> Packages = new();
}

public sealed partial class Schedule
{
    public string Icon = "";
    /// <summary>Further times of the same task.</summary>
    public List<(string At, string Every, List<int> Days)> Times = new();
}

/// <summary>A computer's install key, known to the account once a sign-in with it is confirmed.</summary>
public sealed class Install
{
    public int Id;
    public string Key = "", Machine = "", Os = "", Version = "", Ip = "", Code = "";
    public bool Verified;
    public DateTime Created = DateTime.UtcNow, CodeAt;
}

public sealed class Session
{
    public string Token = "", ApiKey = "";
    public Install Install = new();
    public bool Ended;
}

/// <summary>A sign-in code "sent" by email: kept here and printed, shown by /test/outbox.</summary>
public sealed record Mail(string To, string Code, DateTime At);

/// <summary>A browser sign-in waiting for its page to be approved or declined.</summary>
public sealed class Approval
{
    public string Ticket = "", Key = "", Machine = "", Os = "", Ip = "", State = "pending";
    public DateTime Created = DateTime.UtcNow;
}

public sealed class StoredFile
{
    public int Id, Folder;
    public string Name = "", Kind = "", Ext = "", Package = "";
    public byte[] Bytes = Array.Empty<byte>();
    public DateTime Created = DateTime.UtcNow;
    public readonly List<string> On = new();
}

public sealed class Folder
{
    public int Id;
    public string Name = "";
}

/// <summary>A library file on its way to a phone.</summary>
public sealed class PushJob
{
    public int Id, File;
    public string Phone = "", State = "running", Error = "";
    public DateTime Started = DateTime.UtcNow;
}

/// <summary>A checkout: it stays unpaid until a test marks it paid (/test/pay).</summary>
public sealed class Payment
{
    public int Id, Cents;
    public string Via = "", Cs = "";
    public bool Paid;
    public DateTime Created = DateTime.UtcNow;
}

/// <summary>Money taken from the balance.</summary>
public sealed record Charge(DateTime At, int Cents, string What);

public sealed class Ticket
{
    public int Id;
    public string Kind = "", Topic = "", Subject = "", Status = "open";
    public List<string> Diag = new();
    public readonly List<Post> Posts = new();
}

public sealed record Post(int Id, string Who, string Body, DateTime At);
