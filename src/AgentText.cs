using System.Text.Json;

namespace Ixvanor;

/// <summary>
/// Puts what the agent is doing into plain words. The model reports every step as a
/// name and the raw arguments it sent (a tap is a pair of coordinates, a type is the
/// thing it typed) — which read nothing at all. This turns each step into a sentence
/// a person could follow.
/// </summary>
public static class AgentText
{
    /// <summary>Someone's app, for the handful they would recognise, else what they wrote.</summary>
    static readonly Dictionary<string, string> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["com.android.chrome"] = "Chrome",
        ["com.google.android.gm"] = "Gmail",
        ["com.android.vending"] = "Play Store",
        ["com.google.android.youtube"] = "YouTube",
        ["com.instagram.android"] = "Instagram",
        ["com.zhiliaoapp.musically"] = "TikTok",
        ["org.telegram.messenger"] = "Telegram",
        ["com.whatsapp"] = "WhatsApp",
        ["com.facebook.katana"] = "Facebook",
        ["com.facebook.orca"] = "Messenger",
        ["com.android.settings"] = "Settings",
        ["com.google.android.apps.maps"] = "Maps",
        ["com.google.android.GoogleCamera"] = "Camera",
        ["com.android.camera2"] = "Camera",
        ["com.google.android.apps.messaging"] = "Messages",
        ["com.twitter.android"] = "X",
        ["com.reddit.frontpage"] = "Reddit",
        ["com.snapchat.android"] = "Snapchat",
        ["com.google.android.apps.photos"] = "Photos",
        ["com.spotify.music"] = "Spotify",
        ["com.google.android.googlequicksearchbox"] = "Google",
        ["com.android.contacts"] = "Contacts",
        ["com.google.android.dialer"] = "Phone",
        ["com.google.android.calendar"] = "Calendar",
        ["com.android.documentsui"] = "Files",
        ["com.google.android.apps.docs"] = "Drive",
        ["com.linkedin.android"] = "LinkedIn",
        ["com.pinterest"] = "Pinterest",
        ["com.discord"] = "Discord",
    };

    /// <summary>
    /// Reads one argument as text. A string gives its value, a missing name, null or non-object
    /// gives "", and any other kind (a number, a bool, an array) gives its raw JSON, so 540.7 comes
    /// back as "540.7".
    /// </summary>
    static string S(JsonElement a, string n) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(n, out var v)
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
               : v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? "" : v.GetRawText())
            : "";

    /// <summary>The app behind a package name, or the name itself when there is none to give.</summary>
    public static string App(string pkg)
    {
        // Only the lookup is trimmed. An unknown package is returned as sent, spaces included.
        if (Apps.TryGetValue(pkg.Trim(), out var name)) return name;
        return pkg;
    }

    /// <summary>
    /// Keeps the first n characters and adds an ellipsis, so a 70-character URL cut at 60 shows 61
    /// characters.
    /// </summary>
    static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>What the agent is doing with this tool, for the person watching — in their own language.</summary>
    public static string Describe(string tool, string argsJson)
    {
        JsonElement a;
        // Empty or unparseable arguments fall back to an empty object, so every lookup below
        // yields "" and each step still gets a sentence instead of throwing.
        try { a = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson).RootElement.Clone(); }
        catch { a = JsonDocument.Parse("{}").RootElement.Clone(); }

        // A named element wins over coordinates. Coordinates drop everything from the first dot,
        // so x 540.7 and y 1200.2 read "540, 1200". With neither, the place is empty and TrimEnd
        // removes the space it leaves.
        string where = S(a, "element").Length > 0 ? "#" + S(a, "element")
            : S(a, "x").Length > 0 ? S(a, "x").Split('.')[0] + ", " + S(a, "y").Split('.')[0]
            : "";
        // Unknown tools fall through to the last arm, which capitalises the first letter and turns
        // underscores into spaces, so "pinch_zoom" reads "Pinch zoom". An empty name gives "".
        return tool switch
        {
            "plan" => L.T("Made a plan"),
            "observe" => L.T("Looked at the screen"),
            "tap" => L.T("Tapped {0}", where).TrimEnd(),
            "long_press" => L.T("Long-pressed {0}", where).TrimEnd(),
            "type" => L.T("Typed «{0}»", Cut(S(a, "text"), 50)),
            "type_secret" => L.T("Entered the saved {0}", S(a, "field").Length > 0 ? S(a, "field") : "login"),
            "swipe" => L.T("Swiped"),
            "scroll" => S(a, "direction") switch
            {
                "up" => L.T("Scrolled up"),
                "left" => L.T("Scrolled left"),
                "right" => L.T("Scrolled right"),
                "down" or "" => L.T("Scrolled down"),
                var d => L.T("Scrolled {0}", d),
            },
            "key" => L.T("Pressed {0}", S(a, "name")),
            "open_app" => L.T("Opened {0}", App(S(a, "package"))),
            "open_url" => L.T("Opened {0}", Cut(S(a, "url"), 60)),
            "wait" => L.T("Waited {0} s", S(a, "seconds").Length > 0 ? S(a, "seconds") : "2"),
            "ask_user" => L.T("Asked you a question"),
            "done" => L.T("Finished"),
            "fail" => L.T("Gave up"),
            _ => tool.Length > 0 ? char.ToUpperInvariant(tool[0]) + tool[1..].Replace('_', ' ') : "",
        };
    }
}
