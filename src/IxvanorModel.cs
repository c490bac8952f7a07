using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixvanor;

/// <summary>
/// The Ixvanor model, asked from the desktop app over a chat completions endpoint. The app builds the
/// system prompt from a note about the user's phones and the Ixvanor reference, and sends it with the question.
/// </summary>
public static class IxvanorModel
{
    /// <summary>The model's address. IXVANOR_SERVER, when set, points it at that server.</summary>
    public static readonly string Base = Environment.GetEnvironmentVariable("IXVANOR_SERVER") is { Length: > 0 } s
        ? s.TrimEnd('/') + "/v1" : "https://agent.ixvanor.example/v1";

    /// <summary>
    /// One client is shared by every question, so its handler settings and User-Agent apply to all
    /// requests.
    /// </summary>
    static readonly HttpClient Http = Make();

    static HttpClient Make()
    {
        // Fresh connections, so a stale one does not make the first question fail.
        var c = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        })
        { Timeout = TimeSpan.FromSeconds(90) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Ixvanor/" + Paths.Version + " (" + Account.OsName + ")");
        return c;
    }

    static string Token => Secrets.Get("site-token");

    /// <summary>
    /// One question: what the user typed, a note about the user's phones and the reference text.
    /// Returns (answer, error): an empty answer with an error shows in the dialog.
    /// </summary>
    public static async Task<(string answer, string? err)> Reply(string userText, string note, string context,
        CancellationToken ct)
    {
        // Network, timeout and JSON parse failures all land in the general catch below and show as
        // a connection error carrying the exception message.
        try
        {
            // The system prompt is rebuilt for each question. An empty note becomes the "no phones
            // yet" sentence, so the model never sees a blank phone description.
            var sys = "You are the Ixvanor assistant in the user's desktop app. "
                + (note.Length > 0 ? note + " " : "The user has no phones yet. ")
                + "You cannot act on a phone now: answer questions about Ixvanor from the reference below in the "
                + "language of the user's message, short and concrete (plain sentences, a short \"- \" list for steps). "
                + "For a task that needs a phone, say what is needed first: a phone (ixvanor.example → Devices → New device) "
                + "or starting a stopped one (the Power button in the phone panel). Never invent facts that are not in "
                + "the reference; if the answer is not there, point to Support in the dashboard. Off-topic requests: "
                + "one sentence that you help only with Ixvanor.\nReference:\n" + context;
            // The user text is cut to its first 4000 characters. Longer input is truncated
            // silently, not rejected.
            var body = new JsonObject
            {
                ["model"] = "ixvanor",
                ["max_tokens"] = 700,
                // No reasoning: a chain of thought does not fit 700 tokens.
                ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false },
                ["messages"] = new JsonArray
                {
                    new JsonObject { ["role"] = "system", ["content"] = sys },
                    new JsonObject { ["role"] = "user", ["content"] = userText.Length > 4000 ? userText[..4000] : userText },
                },
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/chat/completions");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // The token is read on every request, so signing in or out takes effect on the next
            // question without rebuilding the client.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // Cancelling through ct ends in the OperationCanceledException catch, which returns
            // neither answer nor error, so the dialog shows nothing; the client's own timeout is
            // a connection error.
            using var r = await Http.SendAsync(req, ct);
            var txt = await r.Content.ReadAsStringAsync(ct);
            if (!r.IsSuccessStatusCode)
            {
                // 401 and 403 mean the user should sign in. Any other failing status shows its
                // number, for example "answered 500".
                var need = r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
                return ("", need ? L.T("Sign in with your Ixvanor account to use the Ixvanor model.")
                    : L.T("The Ixvanor model answered {0}.", (int)r.StatusCode));
            }
            using var doc = JsonDocument.Parse(txt);
            // A reply without choices, or without a message in the first choice, gives an empty
            // answer, which becomes the "gave no answer" error below.
            var ans = doc.RootElement.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array && ch.GetArrayLength() > 0
                      && ch[0].TryGetProperty("message", out var msg)
                ? Api.J(msg, "content") : "";
            // The model may think before it answers; keep what it says, drop the thinking.
            var clean = Regex.Replace(ans, "<think>.*?</think>", "", RegexOptions.Singleline).Trim();
            // Exactly one of answer and error is non-empty, except after cancellation.
            return (clean, clean.Length > 0 ? null : L.T("The Ixvanor model gave no answer."));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return ("", null); }
        catch (Exception ex) { return ("", L.T("No connection to the Ixvanor model: {0}", ex.Message)); }
    }
}
