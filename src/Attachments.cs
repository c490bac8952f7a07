namespace Ixvanor;

/// <summary>What a user message hands its run: the text with the files read in, and the Library ids.</summary>
public static class Attachments
{
    /// <summary>The message's text, then each file read in as text, under its name.</summary>
    public static string ForModel(Msg m) =>
        m.Content + string.Concat((m.Files ?? new()).Where(f => f.Text.Length > 0).Select(f => $"\n\n{f.Name}:\n{f.Text}"));

    /// <summary>The Library files of the message; null when it has none.</summary>
    public static List<int>? LibIds(Msg m) => m.Files?.Where(f => f.Id > 0).Select(f => f.Id).ToList() is { Count: > 0 } ids ? ids : null;
}
