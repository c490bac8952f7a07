// Stand-in for the Ixvanor site (/api/app/*.php), the agent model and the update service.
// Every answer is computed from State and the request. Paths under /test/ are for tests only:
// they show the sign-in codes "sent", suspend the account and mark a checkout paid.
using System.Globalization;
using System.Text.Json;

namespace Ixvanor.Stub;

public static partial class Site
{
    public static void Map(WebApplication app, State state)
    {
        // Every /api/app/ page but sign-in and the update check, and the agent model, want the
        // site token of a live session; a suspended account gets 403 until it signs out.
        app.Use(async (c, next) =>
        {
            var p = c.Request.Path.Value ?? "";
            if (p.StartsWith("/api/app/") && p is not "/api/app/login.php" and not "/api/app/update.php"
                || p == "/v1/chat/completions")
            {
                var s = state.SessionOf(Bearer(c));
                if (s == null) { await Results.Json(new { error = "unauthorized" }, statusCode: 401).ExecuteAsync(c); return; }
                if (state.Suspended && p != "/api/app/logout.php")
                { await Results.Json(new { error = "suspended" }, statusCode: 403).ExecuteAsync(c); return; }
                c.Items["session"] = s;
            }
            await next();
        });
        MapAccount(app, state);
        MapFiles(app, state);
        MapPanes(app, state);
        MapMoney(app, state);
        MapModel(app, state);
    }

    static string Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : "";

    static Session Me(HttpContext c) => (Session)c.Items["session"]!;

    static IResult J(object o, int status = 200) => Results.Json(o, statusCode: status);

    static string Money(int cents) => "$" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    static string Size(long b) => b >= State.GbBytes ? (b / (double)State.GbBytes).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
        : b >= 1 << 20 ? (b / 1048576d).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
        : (b / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " KB";

    static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    static long Unix(DateTime t) => new DateTimeOffset(t.ToUniversalTime()).ToUnixTimeSeconds();

    /// <summary>The address this request came to, for links back to the stand-in.</summary>
    static string Here(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host;

    static string Country(string code) => State.ExitCountries.TryGetValue(code.ToUpperInvariant(), out var n) ? n.Name : code;

    /// <summary>The request's fields: the query, then a form (multipart too) or a JSON object's
    /// top-level values as text; arrays stay in Json.</summary>
    sealed class In
    {
        readonly Dictionary<string, string> f = new();
        public JsonElement Json;
        public IFormFile? File;

        public string this[string n] => f.TryGetValue(n, out var v) ? v : "";
        public int Int(string n) => int.TryParse(this[n], out var i) ? i : 0;
        public bool Has(string n) => f.ContainsKey(n);
        public JsonElement El(string n) =>
            Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(n, out var v) ? v : default;
        public List<string> Strs(string n) => El(n) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText()).ToList()
            : this[n].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        public static async Task<In> Read(HttpContext c)
        {
            var i = new In();
            foreach (var q in c.Request.Query) i.f[q.Key] = q.Value.ToString();
            if (c.Request.HasFormContentType)
            {
                var form = await c.Request.ReadFormAsync();
                foreach (var x in form) i.f[x.Key] = x.Value.ToString();
                i.File = form.Files.GetFile("file");
            }
            else if (c.Request.ContentLength != 0 && c.Request.Method != "GET")
            {
                try { i.Json = (await JsonDocument.ParseAsync(c.Request.Body)).RootElement.Clone(); }
                catch (JsonException) { }
                if (i.Json.ValueKind == JsonValueKind.Object)
                    foreach (var p in i.Json.EnumerateObject())
                        i.f[p.Name] = p.Value.ValueKind switch
                        {
                            JsonValueKind.String => p.Value.GetString()!,
                            JsonValueKind.Null => "",
                            _ => p.Value.GetRawText(),
                        };
            }
            return i;
        }
    }
}
