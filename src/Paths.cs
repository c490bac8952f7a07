using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixvanor;

/// <summary>
/// Where the app keeps its files: one data folder for the user, a log in it, and under it one chat
/// home for each account, so two accounts on one Windows user never see each other's chats.
/// </summary>
public static class Paths
{
    static readonly object logLock = new();

    /// <summary>The app's data folder, %LOCALAPPDATA%\Ixvanor; made when first asked for.</summary>
    public static string Root => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvanor")).FullName;

    /// <summary>The app's version, as the update check compares it: three dotted numbers.</summary>
    public static string Version { get; } = typeof(Paths).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The key of the account whose chats are in use, "" before one is chosen or signed out.</summary>
    public static string Account { get; private set; } = "";

    /// <summary>The chat home of <see cref="Account"/>; signed out it is a home of its own that no
    /// account reads.</summary>
    public static string Chats => Directory.CreateDirectory(Path.Combine(Root, "accounts",
        Account.Length > 0 ? Account : "signed-out")).FullName;

    /// <summary>A file-name-safe key for an email: the same for any spelling of its case and
    /// surrounding spaces, and telling nothing of the address.</summary>
    public static string AccountKey(string email) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..16].ToLowerInvariant();

    public static void UseAccount(string key) => Account = key;

    /// <summary>Deletes every file of the account in use: its chats and their trash.</summary>
    public static void WipeAccount()
    {
        try { Directory.Delete(Chats, true); }
        catch (Exception ex) { Log("wipe account: " + ex.Message); }
    }

    /// <summary>Appends one dated line to ixvanor.log in the data folder; never throws.</summary>
    public static void Log(string text)
    {
        try
        {
            lock (logLock)
                File.AppendAllText(Path.Combine(Root, "ixvanor.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }
        catch { }
    }
}
