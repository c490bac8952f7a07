// Stand-in for the Ixvanor agent model (/v1/chat/completions) and the update service
// (/api/app/update.php). The model answers with the sentence of the reference in its system
// prompt that shares the most words with the question; the update service offers the next version
// as a setup file on the update host, which is not served here.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvanor.Stub;

public static partial class Site
{
    static void MapModel(WebApplication app, State st)
    {
        app.MapPost("/v1/chat/completions", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            var msgs = i.El("messages") is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray().ToList() : new();
            string Of(string role) => string.Join("\n", msgs.Where(m => m.TryGetProperty("role", out var r) && r.GetString() == role)
                .Select(m => m.TryGetProperty("content", out var t) ? t.GetString() ?? "" : ""));
            var sys = Of("system");
            var at = sys.IndexOf("Reference:", StringComparison.Ordinal);
            var answer = Answer(at < 0 ? sys : sys[(at + 10)..], Of("user"));
            return J(new
            {
                id = "chatcmpl-" + State.Token(), @object = "chat.completion", model = i["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
            });
        });

        app.MapGet("/api/app/update.php", (string? v, string? os) =>
        {
            var parts = Regex.IsMatch(v ?? "", @"^\d{1,5}(\.\d{1,5}){0,3}$") ? v!.Split('.').Select(int.Parse).ToList() : null;
            if (parts == null) return J(new { ok = false, error = "bad version" }, 400);
            if (os != "windows") return J(new { ok = true, update = false });
            while (parts.Count < 3) parts.Add(0);
            parts[2]++;
            var next = string.Join(".", parts);
            // The setup file the update host would serve: its hash and size.
            var setup = Encoding.UTF8.GetBytes($"Ixvanor Setup {next} for {os}");
            return J(new
            {
                ok = true, update = true, version = next,
                url = $"https://updates.example/ixvanor/Ixvanor-Setup-{next}.exe",
                sha256 = Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant(), size = setup.Length,
                notes = $"Ixvanor {next}", min_version = "",
            });
        });
    }

    static HashSet<string> Words(string s) =>
        Regex.Matches(s.ToLowerInvariant(), @"\w{3,}").Select(m => m.Value).ToHashSet();

    /// <summary>The reference sentence sharing the most words with the question (the first one on
    /// a tie, or when none shares any).</summary>
    static string Answer(string reference, string question)
    {
        var asked = Words(question);
        var sentences = Regex.Split(reference.Trim(), @"(?<=[.!?])\s+").Where(x => x.Length > 0).ToList();
        return sentences.OrderByDescending(x => Words(x).Count(asked.Contains)).FirstOrDefault() ?? "";
    }
}
