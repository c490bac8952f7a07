// Stand-in for the Ixvanor servers: the in-memory state that every answer is computed from.
// Site.*.cs and Phones.*.cs each add their own part of it.
namespace Ixvanor.Stub;

public sealed partial class State(string email, string password, int stepMs)
{
    /// <summary>One lock for all of it: the stand-in is small and the requests are few.</summary>
    public readonly object Sync = new();

    public string Email { get; } = email;
    public string Password { get; } = password;

    /// <summary>How long a run's step takes, in milliseconds.</summary>
    public int StepMs { get; } = stepMs;
}
