using System.IO;

namespace Ixvanor;

/// <summary>
/// Diagnostics for support: what the app and this computer are, the window's own lines, and the end
/// of the log. A new support message carries them when ticked; Copy puts the same on the clipboard.
/// </summary>
public static class Diag
{
    /// <summary>The window's lines (the screen it shows, its phones, the live video), asked for each time.</summary>
    public static Func<IEnumerable<string>>? Window;

    /// <summary>The facts, the window's lines, then the last n lines of the log.</summary>
    public static List<string> Lines(int n)
    {
        var lines = new List<string>
        {
            "Ixvanor " + Paths.Version + " · " + Account.OsName + " · " + L.Lang,
            "Signed in: " + (Account.SignedIn ? "yes" : "no") + (Account.Bound ? ", tied to this computer" : ""),
        };
        try { if (Window != null) lines.AddRange(Window()); }
        catch (Exception ex) { lines.Add("Window: " + ex.Message); }
        try
        {
            // Shared read, so the log stays open for writing while it is read.
            using var f = new FileStream(Path.Combine(Paths.Root, "ixvanor.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var log = new StreamReader(f).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            lines.AddRange(log.Skip(Math.Max(0, log.Length - n)).Select(x => x.TrimEnd('\r')));
        }
        catch (FileNotFoundException) { }
        return lines;
    }

    /// <summary>The lines a support message carries, as one text.</summary>
    public static string Text() => string.Join(Environment.NewLine, Lines(14));
}
