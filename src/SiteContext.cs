/*
 * Gives the assistant its reference text. Get returns a server copy younger than 60 minutes,
 * fetches a new one when signed in, and otherwise uses a stale copy or the built-in text. Forget
 * clears the shared cached and at fields.
 */
namespace Ixvanor;

/// <summary>
/// The Ixvanor reference for the assistant: fetched from the server and kept for an hour; the fallback
/// keeps the assistant useful when the user is not signed in or the fetch fails.
/// </summary>
public static class SiteContext
{
    static string cached = "";
    static DateTime at = DateTime.MinValue;

    const string Fallback =
        "Ixvanor (ixvanor.example) rents cloud Android phones: copies of real models on Android 12 to 17, used by AI agents, app testers and teams. " +
        "Phones are controlled from the dashboard at ixvanor.example, this desktop app, the API (https://api.ixvanor.example/v1, docs at ixvanor.example/docs/) " +
        "and MCP. Prices, data packs and the balance are in the dashboard (Shop, Add funds) and at ixvanor.example/pricing/ - do not guess numbers. " +
        "Phones: Stop keeps apps and data; about 10 minutes after Stop the phone moves to storage and Start brings it back in a few minutes. " +
        "Not offered: iPhone/iOS, receiving SMS on the phone number, tablets. " +
        "Problems that need a person: Support in the dashboard.";

    public static async Task<string> Get(CancellationToken ct)
    {
        // A cache still under 60 minutes old is returned even after sign-out. At 59 minutes it is
        // reused; at 60 it is fetched again.
        if (cached.Length > 0 && (DateTime.Now - at).TotalMinutes < 60) return cached;
        if (Secrets.Get("site-token").Length == 0) return Fallback;
        try
        {
            var r = await Account.GetJson("/api/app/context.php", ct);
            // A missing, non-string or 100-character-or-shorter context counts as a failed fetch.
            if (r != null && r.Value.TryGetProperty("context", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                && (t.GetString() ?? "").Length > 100)
            {
                cached = t.GetString()!;
                at = DateTime.Now;
                return cached;
            }
        }
        catch (Exception ex) { Paths.Log("context: " + ex.Message); }
        // A failed fetch leaves at unchanged, so a stale copy is served and the next call tries
        // again.
        return cached.Length > 0 ? cached : Fallback;
    }

    /// <summary>
    /// Resetting at as well means the next Get refetches, or falls back when signed out.
    /// </summary>
    public static void Forget() { cached = ""; at = DateTime.MinValue; }
}
