namespace Ixvanor;

/// <summary>
/// One chat with the agent, saved as a file of its own by Store. Properties rather than fields:
/// the chat list binds to them, and ForkChat copies the messages with the plain serializer.
/// </summary>
public sealed class Chat
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    /// <summary>The title was set by hand or by the run's plan, so a later plan keeps it.</summary>
    public bool TitleOwn { get; set; }
    public string Mode { get; set; } = "ask";
    public string ModelName { get; set; } = "";
    /// <summary>The phone the chat's tasks run on; null for any (or every running) phone.</summary>
    public string? Device { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public bool Pinned { get; set; }
    public bool Archived { get; set; }
    public bool Unread { get; set; }
    public bool Local { get; set; }
    /// <summary>The list row's mark ("run", "wait", "err", "unread" or ""), set on each refresh.</summary>
    public string Status { get; set; } = "";
    public List<Msg> Messages { get; set; } = new();
}

/// <summary>
/// One entry of a chat. Role is "user", "assistant", "run" (the marker of a run: Content is its
/// id, Stats its status, Args its devices and children) or "step" (Model is the tool).
/// </summary>
public sealed class Msg
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public string? Model { get; set; }
    public string? Args { get; set; }
    public string? Stats { get; set; }
    public bool Error { get; set; }
    /// <summary>A picture: a data: URL, or "run:&lt;id&gt;:&lt;n&gt;" for a step's screenshot.</summary>
    public string? Image { get; set; }
    /// <summary>null when no file is attached.</summary>
    public List<FileAtt>? Files { get; set; }
    /// <summary>The run this entry belongs to, and the step's number in it.</summary>
    public string? Run { get; set; }
    public int N { get; set; }
    public DateTime Time { get; set; } = DateTime.Now;
    public bool Queued { get; set; }
}

/// <summary>A file sent with a message: a library entry (Id) or text read in (Text).</summary>
public sealed class FileAtt
{
    public string Name { get; set; } = "";
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public string Size { get; set; } = "";
    public string Text { get; set; } = "";
}
