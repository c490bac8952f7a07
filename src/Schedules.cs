/*
 * Plain data holders for task log rows and schedule cards, with every string starting empty and
 * every list starting new, so readers need no null checks.
 */
using System.Text.Json;

namespace Ixvanor;

/// <summary>One row of the account task log.</summary>
public sealed class TaskRow
{
    public bool Live;
    public string Id = "", Name = "", Dev = "", Task = "", Status = "", StatusLabel = "", Type = "", TypeLabel = "", DurText = "";
    /// <summary>
    /// MinValue stands for a row with no time set.
    /// </summary>
    public DateTime At = DateTime.MinValue;
}

/// <summary>One schedule card.</summary>
public sealed class SchedCard
{
    public string Id = "", Name = "", Icon = "", Task = "", At = "", Every = "", Trigger = "", Tz = "", When = "";
    public bool Enabled;
    public List<string> Phones = new();
    public List<string> PhoneTitles = new();
    public List<int> Days = new();
    /// <summary>
    /// Each extra entry carries its own label, time and day list alongside the card's main At and
    /// Days.
    /// </summary>
    public List<(string Label, string At, List<int> Days)> More = new();
    public List<(string Code, string Task, string How, string When)> LastRuns = new();
}
