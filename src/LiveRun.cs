using System.Windows;

namespace Ixvanor;

/// <summary>
/// A run the window follows: its chat and marker message, its cancellation, the child runs of a
/// run on several phones and how each ended, and what the run bar shows. StartRun and Reattach
/// make one.
/// </summary>
public sealed class LiveRun
{
    public string Id = "";
    public Chat Chat = null!;
    public Msg Marker = null!;
    public CancellationTokenSource Cts = new();
    /// <summary>The phones it runs on.</summary>
    public List<string> Devices = new();
    /// <summary>The child runs, one a phone, of a run on several phones.</summary>
    public List<string> Children = new();
    public bool Multi => Children.Count > 0;
    /// <summary>How each of its runs ended, by run id.</summary>
    public Dictionary<string, RunInfo> Ended = new();
    public int Steps;
    /// <summary>The last step number recorded, by run id.</summary>
    public Dictionary<string, int> LastStep = new();
    public string Phase = "";
    public DateTime Start = DateTime.Now;
    /// <summary>The question card waiting on the timeline, and its id.</summary>
    public FrameworkElement? CardUI;
    public string CardId = "";
}
