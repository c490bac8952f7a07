using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Ixvanor;

/// <summary>
/// Client of the Ixvanor site (/api/app/*.php): sign-in, the account, and the JSON pages that
/// the panes read and post. The session is the site token; sign-in also hands out the API key.
/// </summary>
public static class Account
{
    /// <summary>The site's address. IXVANOR_SERVER, when set, points it at that server.</summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("IXVANOR_SERVER") is { Length: > 0 } s
        ? s.TrimEnd('/') : "https://ixvanor.example";

    /// <summary>One message line of the sign-in screen, with an optional link after it.</summary>
    public sealed record Line(string Text, string Link, string Url);

    /// <summary>A sign-in's outcome: 200 signed in, 428 a code is wanted (Method "email" or "totp",
    /// Sent when an email went out now), else Error names the refusal; Status 0 with Error
    /// "network" or "cancelled" when no answer came.</summary>
    public sealed record Result(int Status, string Email = "", string Method = "", bool Sent = false,
        string Error = "", string Message = "", int Retry = 0);

    /// <summary>The account as /me reports it; Status 0 when the site did not answer.</summary>
    public sealed record MeInfo(int Status, string Email, int BalanceCents, string PlanName, bool Trial,
        int MinutesLeft, long GbLeftBytes);

    static readonly HttpClient Http = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    { Timeout = Timeout.InfiniteTimeSpan };

    public static bool SignedIn => Secrets.Get("site-token").Length > 0;

    /// <summary>The site tied this sign-in to the install key of this computer.</summary>
    public static bool Bound => SignedIn && Secrets.Get("site-bound") == "1";

    public static string Os => "windows";
    public static string OsName => RuntimeInformation.OSDescription;
    public static string MachineName => Environment.MachineName;

    static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// One site request: the status (0 when there was no answer), the JSON body when it is JSON,
    /// and the failure. A 401 on a signed-in session tells the app the session is gone.
    /// </summary>
    static async Task<(int status, JsonElement? json, string err)> Send(HttpMethod method, string path,
        HttpContent? body, CancellationToken ct, int timeoutSeconds = 60)
    {
        using var req = new HttpRequestMessage(method, Site + path) { Content = body };
        var token = Secrets.Get("site-token");
        if (token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.AcceptLanguage.ParseAdd(L.AcceptLanguage);
        req.Headers.UserAgent.ParseAdd("Ixvanor/" + Paths.Version + " (" + OsName + ")");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var r = await Http.SendAsync(req, cts.Token);
            var text = await r.Content.ReadAsStringAsync(cts.Token);
            JsonElement? json = null;
            try { json = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            if (r.StatusCode == HttpStatusCode.Unauthorized && token.Length > 0) Api.SignedOut();
            return ((int)r.StatusCode, json, r.IsSuccessStatusCode ? "" : "HTTP " + (int)r.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (0, null, "timeout"); }
        catch (HttpRequestException ex) { return (0, null, ex.Message); }
    }

    public static async Task<JsonElement?> GetJson(string path, CancellationToken ct = default) =>
        (await Send(HttpMethod.Get, path, null, ct)).json;

    public static async Task<JsonElement?> PostJson(string path, object body, CancellationToken ct = default) =>
        (await Send(HttpMethod.Post, path, JsonBody(body), ct)).json;

    public static Task<JsonElement?> PostJson(string path, Dictionary<string, object?> body, CancellationToken ct = default) =>
        PostJson(path, (object)body, ct);

    public static async Task<JsonElement?> PostForm(string path, IEnumerable<KeyValuePair<string, string>> fields,
        CancellationToken ct = default) =>
        (await Send(HttpMethod.Post, path, new FormUrlEncodedContent(fields), ct)).json;

    /// <summary>Posts the fields and the file as multipart form data; progress runs 0..1 as the
    /// file goes out.</summary>
    public static async Task<JsonElement?> UploadFile(string path, string file,
        IEnumerable<KeyValuePair<string, string>> fields, Action<double>? progress)
    {
        var form = new MultipartFormDataContent();
        foreach (var f in fields) form.Add(new StringContent(f.Value), f.Key);
        form.Add(new FileBody(file, progress), "file", Path.GetFileName(file));
        return (await Send(HttpMethod.Post, path, form, default, 0)).json;
    }

    sealed class FileBody(string file, Action<double>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await using var f = File.OpenRead(file);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await f.ReadAsync(buf)) > 0)
            {
                await stream.WriteAsync(buf.AsMemory(0, n));
                done += n;
                progress?.Invoke(f.Length == 0 ? 1 : (double)done / f.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(file).Length;
            return true;
        }
    }

    /// <summary>The bytes of a site file (a preview); empty when it can't be had.</summary>
    public static async Task<byte[]> GetBytes(string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Site + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secrets.Get("site-token"));
        try
        {
            using var r = await Http.SendAsync(req, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : Array.Empty<byte>();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return Array.Empty<byte>(); }
    }

    /// <summary>Signs in with the email and password, and the code on the second pass.</summary>
    public static async Task<Result> Login(string email, string password, string? code)
    {
        var (st, j, err) = await Send(HttpMethod.Post, "/api/app/login.php", JsonBody(new
        {
            email, password, code, install = InstallKey.Public, machine = MachineName, os = OsName,
        }), default);
        return Finish(st, j, err);
    }

    /// <summary>
    /// Signs in through the browser: the site gives a page to open and a ticket, and the ticket is
    /// asked about every two seconds until the page was approved or declined, or ct ends the wait.
    /// </summary>
    public static async Task<Result> BrowserLogin(Action<string> open, CancellationToken ct)
    {
        try
        {
            var (st, j, err) = await Send(HttpMethod.Post, "/api/app/login.php", JsonBody(new
            {
                a = "browser", install = InstallKey.Public, machine = MachineName, os = OsName,
            }), ct);
            if (st != 200 || j is not { } start) return Finish(st, j, err);
            var ticket = Api.J(start, "poll");
            open(Api.J(start, "url"));
            while (true)
            {
                await Task.Delay(2000, ct);
                (st, j, err) = await Send(HttpMethod.Get, "/api/app/login.php?poll=" + Uri.EscapeDataString(ticket), null, ct);
                // 202: not decided yet; no answer: the network may come back within the wait.
                if (st is 202 or 0) continue;
                return Finish(st, j, err);
            }
        }
        catch (OperationCanceledException) { return new Result(0, Error: "cancelled"); }
    }

    static Result Finish(int status, JsonElement? json, string err)
    {
        if (status == 0) return new Result(0, Error: "network", Message: err);
        var j = json ?? default;
        if (status == 200 && Api.J(j, "token") is { Length: > 0 } token)
        {
            Secrets.Set("site-token", token);
            Secrets.Set("api-key", Api.J(j, "api_key"));
            Secrets.Set("site-bound", j.TryGetProperty("bound", out var b) && b.ValueKind == JsonValueKind.True ? "1" : "");
            return new Result(200, Api.J(j, "email"));
        }
        if (status == 428)
            return new Result(428, Method: Api.J(j, "method"),
                Sent: j.TryGetProperty("sent", out var s) && s.ValueKind == JsonValueKind.True);
        return new Result(status == 200 ? 500 : status, Error: Api.J(j, "error"), Message: Api.J(j, "message"),
            Retry: Api.JInt(j, "retry"));
    }

    /// <summary>What a refused sign-in tells the person, with a way on where there is one.</summary>
    public static Line Explain(Result r) => r.Error switch
    {
        "network" => new(L.T("No connection to Ixvanor - check the internet and try again."), "", ""),
        "bad_login" => new(L.T("Wrong email or password."), L.T("Reset the password"), "https://ixvanor.com/app/reset.php"),
        "bad_code" => new(L.T("That code is wrong or has expired."), "", ""),
        "too_many" => new(L.T("Too many tries - try again in {0} min.", Math.Max(1, (r.Retry + 59) / 60)), "", ""),
        "suspended" => new(L.T("This account is suspended."), L.T("Contact support"), "https://ixvanor.com/support/"),
        "access_denied" => new(L.T("The sign-in was declined in the browser."), "", ""),
        "expired" => new(L.T("The browser sign-in has expired - try again."), "", ""),
        _ => new(r.Message.Length > 0 ? r.Message : L.T("Could not sign in (error {0}).", r.Status), "", ""),
    };

    /// <summary>The account now; a refused session (401) or a suspended one (403) shows in Status.</summary>
    public static async Task<MeInfo> Me()
    {
        var (st, j, _) = await Send(HttpMethod.Get, "/api/app/me.php", null, default, 30);
        var o = j ?? default;
        return new MeInfo(st, Api.J(o, "email"), Api.JInt(o, "balance_cents"), Api.J(o, "plan_name"),
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty("trial", out var t) && t.ValueKind == JsonValueKind.True,
            Api.JInt(o, "minutes_left"),
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty("gb_left_bytes", out var g) && g.TryGetInt64(out var gb) ? gb : 0);
    }

    /// <summary>Whether the site accepts the session right now.</summary>
    public static async Task<bool> SignedInLive() => SignedIn && (await Me()).Status == 200;

    /// <summary>Ends the session on the site (this computer leaves the account's signed-in apps)
    /// and forgets it here, also when the site can't be reached.</summary>
    public static async Task Logout()
    {
        if (SignedIn) await Send(HttpMethod.Post, "/api/app/logout.php", JsonBody(new { }), default, 15);
        Secrets.Clear("site-token", "api-key", "site-bound");
    }
}
