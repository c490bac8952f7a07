using System.IO;
using System.Text.Json;

namespace Ixvanor;

/// <summary>
/// Settings and chats on disk as JSON: settings.json in the data folder, and one file a chat in
/// the chat home of the account in use (Paths.Chats), with deleted chats in its trash folder.
/// </summary>
public static class Store
{
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };

    public static string SettingsFile => Path.Combine(Paths.Root, "settings.json");

    static string ChatFile(Chat c) => Path.Combine(Paths.Chats, c.Id + ".json");

    /// <summary>The file's value; the fallback when there is none, or when it can't be read (logged).</summary>
    public static T Load<T>(string file, T fallback)
    {
        if (!File.Exists(file)) return fallback;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) ?? fallback; }
        catch (Exception ex) { Paths.Log("load " + file + ": " + ex.Message); return fallback; }
    }

    /// <summary>Writes a temp file and moves it over the old one, so a crash mid-write leaves
    /// the old file whole. Throws when it can't write.</summary>
    public static void Save<T>(string file, T value)
    {
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        File.Move(tmp, file, true);
    }

    /// <summary>The chats of the account in use, the latest first; a damaged file is skipped.</summary>
    public static List<Chat> LoadChats() =>
        Directory.GetFiles(Paths.Chats, "*.json").Select(f => Load<Chat?>(f, null)).OfType<Chat>()
            .OrderByDescending(c => c.Updated).ToList();

    /// <summary>Saves on every step of a run, so a failure is logged rather than thrown.</summary>
    public static void SaveChat(Chat chat)
    {
        try { Save(ChatFile(chat), chat); }
        catch (Exception ex) { Paths.Log("save chat: " + ex.Message); }
    }

    public static void TrashChat(Chat chat)
    {
        try
        {
            var trash = Directory.CreateDirectory(Path.Combine(Paths.Chats, "trash")).FullName;
            if (File.Exists(ChatFile(chat))) File.Move(ChatFile(chat), Path.Combine(trash, chat.Id + ".json"), true);
        }
        catch (Exception ex) { Paths.Log("trash chat: " + ex.Message); }
    }
}
