// Stand-in for the Ixvanor site: sign-in (password and emailed code, or a browser page that
// approves the computer), the account (me, logout), the computers signed in (installs), and the
// test-only paths under /test/.
using System.Net;

namespace Ixvanor.Stub;

public static partial class Site
{
    const int MaxFails = 5;
    static readonly TimeSpan FailWindow = TimeSpan.FromMinutes(10), CodeLife = TimeSpan.FromMinutes(15),
        ApprovalLife = TimeSpan.FromMinutes(10);

    static void MapAccount(WebApplication app, State st)
    {
        app.MapPost("/api/app/login.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            var ip = c.Connection.RemoteIpAddress?.ToString() ?? "";
            lock (st.Sync)
            {
                if (st.Suspended) return J(new { error = "suspended" }, 403);
                if (i["a"] == "browser")
                {
                    var a = new Approval { Ticket = State.Token(), Key = i["install"], Machine = i["machine"], Os = i["os"], Ip = ip };
                    st.Approvals[a.Ticket] = a;
                    // The app opens only https pages: over http, the page is opened from the console.
                    Console.WriteLine($"[stand-in] browser sign-in page: {Here(c)}/app/signin.php?t={a.Ticket}");
                    return J(new { url = Here(c) + "/app/signin.php?t=" + a.Ticket, poll = a.Ticket });
                }
                st.LoginFails.RemoveAll(t => DateTime.UtcNow - t > FailWindow);
                if (st.LoginFails.Count >= MaxFails)
                    return J(new { error = "too_many", retry = (int)(st.LoginFails[0] + FailWindow - DateTime.UtcNow).TotalSeconds + 1 }, 429);
                if (!string.Equals(i["email"].Trim(), st.Email, StringComparison.OrdinalIgnoreCase) || i["password"] != st.Password)
                {
                    st.LoginFails.Add(DateTime.UtcNow);
                    return J(new { error = "bad_login" }, 401);
                }
                var inst = InstallOf(st, i["install"], i["machine"], i["os"], ip, c);
                if (!inst.Verified)
                {
                    var code = i["code"].Trim();
                    if (code.Length == 0)
                    {
                        // The code goes "by email": into the outbox and onto the console.
                        inst.Code = Random.Shared.Next(100000, 1000000).ToString();
                        inst.CodeAt = DateTime.UtcNow;
                        st.Outbox.Add(new Mail(st.Email, inst.Code, inst.CodeAt));
                        Console.WriteLine($"[stand-in] sign-in code for {st.Email}: {inst.Code}");
                        return J(new { method = "email", sent = true }, 428);
                    }
                    if (code != inst.Code || DateTime.UtcNow - inst.CodeAt > CodeLife)
                    {
                        st.LoginFails.Add(DateTime.UtcNow);
                        return J(new { error = "bad_code" }, 401);
                    }
                    inst.Verified = true;
                    inst.Code = "";
                }
                return J(Signed(st, inst));
            }
        });

        app.MapGet("/api/app/login.php", (HttpContext c, string? poll) =>
        {
            lock (st.Sync)
            {
                if (poll == null || !st.Approvals.TryGetValue(poll, out var a) || DateTime.UtcNow - a.Created > ApprovalLife)
                    return J(new { error = "expired" }, 410);
                if (a.State == "declined") { st.Approvals.Remove(poll); return J(new { error = "access_denied" }, 403); }
                if (a.State != "approved") return J(new { }, 202);
                st.Approvals.Remove(poll);
                var inst = InstallOf(st, a.Key, a.Machine, a.Os, a.Ip, c);
                inst.Verified = true;
                return J(Signed(st, inst));
            }
        });

        // The page the app opens in the browser: the person signs in to the site on it and
        // approves or declines this computer.
        app.MapGet("/app/signin.php", (string? t) =>
        {
            lock (st.Sync)
                return st.Approvals.TryGetValue(t ?? "", out var a) && a.State == "pending"
                    ? Page(a, "") : Results.Content("<p>This sign-in link has expired or was already used.</p>", "text/html", null, 410);
        });
        app.MapPost("/app/signin.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync)
            {
                if (!st.Approvals.TryGetValue(i["t"], out var a) || a.State != "pending")
                    return Results.Content("<p>This sign-in link has expired or was already used.</p>", "text/html", null, 410);
                if (i["do"] == "decline") { a.State = "declined"; return Results.Content("<p>Declined. You can close this page.</p>", "text/html"); }
                if (st.Suspended) return Page(a, "This account is suspended.");
                if (!string.Equals(i["email"].Trim(), st.Email, StringComparison.OrdinalIgnoreCase) || i["password"] != st.Password)
                    return Page(a, "Wrong email or password.");
                a.State = "approved";
                return Results.Content("<p>Approved. Go back to the app.</p>", "text/html");
            }
        });

        app.MapGet("/api/app/me.php", () =>
        {
            lock (st.Sync)
                return J(new
                {
                    email = st.Email, balance_cents = st.BalanceCents, plan_name = st.PlanName, trial = st.Trial,
                    minutes_left = st.MinutesLeft, gb_left_bytes = Math.Max(0, State.GbBytes - st.TrafficUsed),
                });
        });

        app.MapPost("/api/app/logout.php", (HttpContext c) =>
        {
            lock (st.Sync) End(st, Me(c));
            return J(new { ok = true });
        });

        app.MapMethods("/api/app/installs.php", ["GET", "POST"], async (HttpContext c) =>
        {
            var i = await In.Read(c);
            var me = Me(c);
            lock (st.Sync)
            {
                if (i["a"] == "revoke")
                {
                    var inst = st.Installs.FirstOrDefault(x => x.Id == i.Int("id"));
                    if (inst == null) return J(new { ok = false, message = "That computer is not signed in." });
                    // Its sessions end: their site token and API key get 401 from now on.
                    st.Installs.Remove(inst);
                    foreach (var s in st.Sessions.Where(s => s.Install == inst)) End(st, s);
                    return J(new { ok = true, message = $"Ixvanor on {inst.Machine} was signed out." });
                }
                var live = st.Installs.Where(x => st.Sessions.Any(s => s.Install == x && !s.Ended)).ToList();
                return J(new
                {
                    ok = true, empty = "No computer is signed in.",
                    rows = live.Select(x => new
                    {
                        id = x.Id, device = x.Machine, place = x.Ip, version = x.Version, created = Unix(x.Created),
                        @this = x == me.Install,
                    }),
                });
            }
        });

        app.MapGet("/test/outbox", () => { lock (st.Sync) return J(new { mail = st.Outbox.ToList() }); });
        app.MapPost("/test/suspend", (bool on) => { lock (st.Sync) st.Suspended = on; return J(new { suspended = on }); });
    }

    /// <summary>The account's record of this install key, made on its first sign-in.</summary>
    static Install InstallOf(State st, string key, string machine, string os, string ip, HttpContext c)
    {
        var inst = st.Installs.FirstOrDefault(x => x.Key == key);
        if (inst == null) st.Installs.Add(inst = new Install { Id = st.Next(), Key = key });
        var ua = c.Request.Headers.UserAgent.ToString();
        inst.Machine = machine.Length > 0 ? machine : "Unknown computer";
        inst.Os = os;
        inst.Ip = ip;
        // "Ixvanor/1.2.3 (os)": the app's version.
        inst.Version = ua.StartsWith("Ixvanor/") ? ua[8..].Split(' ')[0] : "";
        return inst;
    }

    static object Signed(State st, Install inst)
    {
        var s = new Session { Token = State.Token(), ApiKey = "ixk_" + State.Token(), Install = inst };
        st.Sessions.Add(s);
        st.ApiKeys.Add(s.ApiKey);
        return new { token = s.Token, api_key = s.ApiKey, email = st.Email, bound = inst.Key.Length > 0 };
    }

    /// <summary>The session ends: its site token and its API key are refused from now on.</summary>
    static void End(State st, Session s)
    {
        s.Ended = true;
        st.ApiKeys.Remove(s.ApiKey);
    }

    static IResult Page(Approval a, string error) => Results.Content($"""
        <!doctype html><meta charset="utf-8"><title>Sign in to Ixvanor</title>
        <h1>Sign in to the Ixvanor app</h1>
        <p>{WebUtility.HtmlEncode(a.Machine)} ({WebUtility.HtmlEncode(a.Os)}) asks to sign in to your account.</p>
        <p style="color:#c00">{WebUtility.HtmlEncode(error)}</p>
        <form method="post" action="/app/signin.php">
          <input type="hidden" name="t" value="{a.Ticket}">
          <label>Email <input name="email" type="email"></label>
          <label>Password <input name="password" type="password"></label>
          <button name="do" value="approve">Approve</button>
          <button name="do" value="decline" formnovalidate>Decline</button>
        </form>
        """, "text/html");
}
