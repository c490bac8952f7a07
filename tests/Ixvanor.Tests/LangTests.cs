using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvanor.Tests;

// settings.json and L's language are global to the process: this is in "paths" with the settings test.
[Collection("paths")]
public class LangTests
{
    [Fact]
    public void A_saved_language_gives_its_table_and_every_table_holds_every_English_text()
    {
        // L reads the language once a process: its cache is emptied so it reads settings.json
        // again, and put back after, so the other tests keep the language they started in.
        var cache = new[] { "lang", "dict" }.Select(f => typeof(L).GetField(f, BindingFlags.Static | BindingFlags.NonPublic)!).ToArray();
        var before = cache.Select(f => f.GetValue(null)).ToArray();
        Store.Save(Store.SettingsFile, new Settings { Lang = "es" });
        foreach (var f in cache) f.SetValue(null, null);
        try
        {
            var es = Table("es");
            Assert.Equal(es["Wrong email or password."], L.T("Wrong email or password."));
            Assert.Equal(string.Format(es["Tapped {0}"], "OK"), L.T("Tapped {0}", "OK"));
        }
        finally { for (var i = 0; i < cache.Length; i++) cache[i].SetValue(null, before[i]); }

        var texts = EnglishTexts().Distinct().ToList();
        Assert.Contains("Sidebar (Ctrl+B)", texts);
        foreach (var (code, _) in L.Langs.Where(x => x.Code != "en"))
        {
            var t = Table(code);
            Assert.Empty(texts.Where(en => !t.TryGetValue(en, out var v) || Holes(v) != Holes(en)).Select(en => code + ": " + en));
        }
    }

    static Dictionary<string, string> Table(string code)
    {
        using var s = typeof(L).Assembly.GetManifestResourceStream("lang." + code + ".json");
        Assert.NotNull(s);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
    }

    static string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{[^{}]*\}").Select(m => m.Value).Order());

    /// <summary>Every literal English text of src/ that reaches L.T: through L.T itself, the new-device
    /// page's NdT, the funds page's FnT fallback and {loc:T …} in XAML.</summary>
    static IEnumerable<string> EnglishTexts([CallerFilePath] string here = "")
    {
        var src = Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src");
        const string lit = "\"((?:[^\"\\\\]|\\\\.)*)\"";
        foreach (var f in Directory.GetFiles(src, "*.cs"))
            foreach (Match m in Regex.Matches(File.ReadAllText(f), @"(?:\bL\.T\(|\bNdT\(|\bFnT\(""\w+"",\s*)\s*" + lit))
                yield return Regex.Unescape(m.Groups[1].Value);
        foreach (var f in Directory.GetFiles(src, "*.xaml"))
            foreach (Match m in Regex.Matches(File.ReadAllText(f), @"\{loc:T (?:'((?:[^'\\]|\\.)*)'|([^}']*))\}"))
                yield return WebUtility.HtmlDecode(m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : m.Groups[2].Value.Trim());
    }
}
