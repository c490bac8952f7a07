using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Ixvanor;

/// <summary>
/// Interface language: one string table per language, English when a string is missing, and the
/// language is kept in settings.json. Tables are embedded resources lang.&lt;code&gt;.json that hold
/// each language's translations by the English text. A string with no translation shows in English.
/// </summary>
public static class L
{
    /// <summary>The languages Ixvanor is translated into: code, name in that language.</summary>
    public static readonly (string Code, string Name)[] Langs =
    {
        ("en", "English"), ("es", "Español"), ("id", "Bahasa Indonesia"), ("pt", "Português"),
        ("ru", "Русский"), ("vi", "Tiếng Việt"), ("zh", "简体中文"), ("zh-tw", "繁體中文"),
    };

    /// <summary>
    /// Both are resolved once per process. A language saved later only shows after a restart.
    /// </summary>
    static string? lang;
    static Dictionary<string, string>? dict;

    /// <summary>The language in use now ("en" included), from settings.json, else the system's.</summary>
    public static string Lang => lang ??= Resolve(Saved());

    /// <summary>What settings.json has, "" when there is none yet.</summary>
    public static string Saved()
    {
        try
        {
            var p = Path.Combine(Paths.Root, "settings.json");
            if (!File.Exists(p)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            return doc.RootElement.TryGetProperty("Lang", out var x) && x.ValueKind == JsonValueKind.String
                ? x.GetString() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>What is saved when it is one of Langs, else the system language (generic zh is
    /// simplified, hant and the Chinese-using regions are traditional).</summary>
    public static string Resolve(string saved) =>
        Langs.Any(x => x.Code == saved) ? saved : Auto(CultureInfo.CurrentUICulture.Name);

    public static string Auto(string culture)
    {
        // Examples: "zh-Hant-HK" gives zh-tw, "zh-SG" gives zh, "pt-BR" gives pt, "de-DE" gives
        // en, and null or "" gives en.
        var l = (culture ?? "").ToLowerInvariant();
        if (l.StartsWith("zh"))
            return l.Contains("hant") || l.StartsWith("zh-tw") || l.StartsWith("zh-hk") || l.StartsWith("zh-mo")
                ? "zh-tw" : "zh";
        var two = l.Length >= 2 ? l[..2] : "";
        return two is "es" or "id" or "pt" or "ru" or "vi" ? two : "en";
    }

    static Dictionary<string, string> Dict()
    {
        if (dict != null) return dict;
        var d = new Dictionary<string, string>();
        // English has no table, because the keys themselves are the English text.
        if (Lang != "en")
        {
            try
            {
                // A language with no embedded table yields an empty dictionary, so every string
                // shows in English.
                using var s = typeof(L).Assembly.GetManifestResourceStream("lang." + Lang + ".json");
                if (s != null)
                    foreach (var x in JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new())
                        if (!string.IsNullOrEmpty(x.Value)) d[x.Key] = x.Value;
            }
            catch (Exception ex) { Paths.Log("lang " + Lang + ": " + ex.Message); }
        }
        // A failed load is cached too, so a broken table is logged only once.
        return dict = d;
    }

    /// <summary>The text in Lang, the English itself when it has none.</summary>
    public static string T(string en) => en.Length > 0 && Dict().TryGetValue(en, out var v) ? v : en;

    /// <summary>The text with values in it: {0} holds their place. A template a translator garbled
    /// falls back to the English one.</summary>
    public static string T(string en, params object[] args)
    {
        var t = T(en);
        // Formatting uses CurrentCulture, not Culture. A translation that refers to {1} when only
        // one value is given throws FormatException, and the English template is tried next.
        try { return string.Format(CultureInfo.CurrentCulture, t, args); }
        catch (FormatException)
        {
            // When the English template fails as well, it is returned unformatted with its
            // placeholders visible.
            try { return string.Format(CultureInfo.CurrentCulture, en, args); }
            catch (FormatException) { return en; }
        }
    }

    /// <summary>The formatting culture of the language in use: numbers, dates and money in its shape.</summary>
    public static CultureInfo Culture
    {
        get
        {
            // The two Chinese codes map to zh-CN and zh-TW. An unknown code falls back to
            // InvariantCulture.
            try { return CultureInfo.GetCultureInfo(Lang == "zh" ? "zh-CN" : Lang == "zh-tw" ? "zh-TW" : Lang); }
            catch { return CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>An Accept-Language header value for the server: the language first, English as the fallback.</summary>
    public static string AcceptLanguage => Lang == "en" ? "en" : Lang + ", en;q=0.5";
}
