using System.Text.Json;
using System.Text.RegularExpressions;

// Sign-in and sign-out change the one session of the process (Secrets), which the phone tests
// use too: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvanor.Tests;

/// <summary>The site's jobs through the app's own classes, against the stand-in.</summary>
public class SiteTests
{
    static readonly HttpClient Http = new();

    /// <summary>A test-only path of the stand-in.</summary>
    static async Task<JsonElement> TestPath(string path, bool post = false)
    {
        var r = post ? await Http.PostAsync(Stub.Url + path, null) : await Http.GetAsync(Stub.Url + path);
        // Cloned so the element is independent of the JsonDocument it was parsed from.
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    static async Task<string> LastCode() =>
        (await TestPath("/test/outbox")).GetProperty("mail").EnumerateArray().Last().GetProperty("code").GetString()!;

    /// <summary>Signed in, with the emailed code when one is wanted.</summary>
    internal static async Task SignIn()
    {
        if (await Account.SignedInLive()) return;
        var r = await Account.Login(Stub.Email, Stub.Password, null);
        // 428 means a code is wanted: it has just been emailed, so sign-in is retried with it.
        if (r.Status == 428) r = await Account.Login(Stub.Email, Stub.Password, await LastCode());
        Assert.Equal(200, r.Status);
    }

    /// <summary>Revokes this computer from the installs page; gives what /me answered then and
    /// whether the app heard of the 401, and drops the session as the window does.</summary>
    static async Task<(int me, bool heard)> RevokeThisComputer()
    {
        await SignIn();
        var list = await Account.PostJson("/api/app/installs.php", new Dictionary<string, object?> { ["a"] = "list" });
        // The row flagged "this" is the computer running the tests.
        var self = list!.Value.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("this").GetBoolean());
        var heard = false;
        Action on = () => heard = true;
        Api.Unauthorized += on;
        try
        {
            var res = await Account.PostJson("/api/app/installs.php", new() { ["a"] = "revoke", ["id"] = self.GetProperty("id").GetInt32() });
            Assert.True(res!.Value.GetProperty("ok").GetBoolean());
            // Me is called after the revoke, so its status shows the refusal.
            return ((await Account.Me()).Status, heard);
        }
        finally { Api.Unauthorized -= on; Secrets.Clear("site-token", "api-key", "site-bound"); }
    }

    static string TempFile(string name, byte[] bytes)
    {
        // A new temporary folder per file keeps the file's own name, which the upload reports.
        var f = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(f, bytes);
        return f;
    }

    /// <summary>A phone made through the new-device page and booted; its ext.</summary>
    static async Task<string> NewPhone(string label)
    {
        var v = (await NewDevSite.Load(default))!;
        var made = await NewDevSite.Create(new Dictionary<string, object>
        {
            ["rid"] = Guid.NewGuid().ToString("N"), ["kind"] = "cloud", ["android"] = v.AndroidValue, ["label"] = label,
            ["net"] = "off", ["ntype"] = "", ["ncountry"] = "", ["region"] = v.Region,
            ["proto"] = "socks5", ["proxy"] = "", ["billing_mode"] = v.PlanValue, ["real_model"] = "",
        }, default);
        var ext = made!.Value.GetProperty("devices")[0].GetProperty("ext").GetString()!;
        while (!(await NewDevSite.Boot(ext, default))!.Value.GetProperty("done").GetBoolean()) await Task.Delay(40);
        return ext;
    }

    /// <summary>A running phone (ext, name), made when there is none.</summary>
    static async Task<(string ext, string name)> RunningPhone()
    {
        // Reuses the first target if there is one, so the tests do not make a phone each time.
        if ((await Cab.AppsList())!.Targets.Count == 0) await NewPhone("Runner");
        var t = (await Cab.AppsList())!.Targets[0];
        return (t.token, t.box);
    }

    [Fact]
    public async Task Sign_in_wants_the_emailed_code_once_per_computer()
    {
        // Revoking makes this computer unknown again, so the next sign-in needs the emailed code.
        await RevokeThisComputer();
        var bad = await Account.Login(Stub.Email, "wrong", null);
        Assert.Equal((401, "bad_login"), (bad.Status, bad.Error));
        // Explain uses the same L.T text, so the check holds in any language.
        Assert.Equal(L.T("Wrong email or password."), Account.Explain(bad).Text);
        var ask = await Account.Login(Stub.Email, Stub.Password, null);
        Assert.Equal((428, "email", true), (ask.Status, ask.Method, ask.Sent));
        var wrong = await Account.Login(Stub.Email, Stub.Password, "1");
        Assert.Equal((401, "bad_code"), (wrong.Status, wrong.Error));
        Assert.Equal(200, (await Account.Login(Stub.Email, Stub.Password, await LastCode())).Status);
        // The computer is now bound, so later sign-ins need no code.
        Assert.True(Account.Bound);
        var me = await Account.Me();
        Assert.Equal((200, Stub.Email, true), (me.Status, me.Email, me.Trial));
        await Account.Logout();
        Assert.False(Account.SignedIn);
        // After logout the computer stays bound: no code is asked for.
        Assert.Equal(200, (await Account.Login(Stub.Email, Stub.Password, null)).Status);
    }

    [Fact]
    public async Task A_revoked_computer_gets_401_and_the_app_hears_of_it()
    {
        await Account.Logout();
        await SignIn();
        // The key is kept so it can be put back after the revoke, showing that the old key itself
        // is refused.
        var key = Secrets.Get("api-key");
        await Api.LoadDevices();
        Assert.Equal((401, true), await RevokeThisComputer());
        Secrets.Set("api-key", key);
        await Assert.ThrowsAnyAsync<Exception>(Api.LoadDevices);
        Secrets.Clear("api-key");
    }

    [Fact]
    public async Task A_suspended_account_is_refused()
    {
        await SignIn();
        // Suspension is turned off in the finally block, or every later test would fail to sign
        // in.
        await TestPath("/test/suspend?on=true", true);
        try
        {
            Assert.Equal(403, (await Account.Me()).Status);
            var r = await Account.Login(Stub.Email, Stub.Password, null);
            Assert.Equal((403, L.T("This account is suspended.")), (r.Status, Account.Explain(r).Text));
        }
        finally { await TestPath("/test/suspend?on=false", true); }
    }

    [Fact]
    public async Task Browser_sign_in_waits_for_its_page()
    {
        await Account.Logout();
        // The opened page: the person signs in on it and approves, or declines.
        async Task Page(string url, string act)
        {
            // The page's hidden "t" field ties the posted form to this sign-in.
            var t = Regex.Match(await Http.GetStringAsync(url), "name=\"t\" value=\"([^\"]+)\"").Groups[1].Value;
            await Http.PostAsync(Stub.Url + "/app/signin.php", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["t"] = t, ["email"] = Stub.Email, ["password"] = Stub.Password, ["do"] = act }));
        }
        // The page is not awaited: BrowserLogin keeps waiting while the page is answered alongside
        // it.
        Assert.Equal("access_denied", (await Account.BrowserLogin(u => _ = Page(u, "decline"), default)).Error);
        Assert.False(Account.SignedIn);
        Assert.Equal(200, (await Account.BrowserLogin(u => _ = Page(u, "approve"), default)).Status);
        Assert.Equal(200, (await Account.Me()).Status);
    }

    [Fact]
    public async Task The_library_keeps_files_in_folders_and_pushes_them_to_a_phone()
    {
        await SignIn();
        var (ext, name) = await RunningPhone();
        var folder = (await Cab.LibAct("folder_add", ("name", "Shots"))).Json!.Value.GetProperty("id").GetInt32();
        byte[] png = [137, 80, 78, 71, 1, 2, 3];
        var id = (await Cab.LibUpload(TempFile("a.png", png), folder, null)).Json!.Value.GetProperty("ids")[0].GetInt32();
        var f = (await Cab.Library())!.Files.Single(x => x.Id == id);
        Assert.Equal((folder, "image", true), (f.Folder, f.Kind, f.Prev));
        Assert.Equal(png, await Cab.LibPreview(id));
        // Folder 0 is the top level.
        Assert.True((await Cab.LibAct("move", ("ids", id.ToString()), ("folder", "0"))).Ok);
        Assert.True((await Cab.LibPush(id, ext)).Ok);
        f = (await Cab.Library())!.Files.Single(x => x.Id == id);
        // After the push, the file lists the phone it was sent to.
        Assert.Equal((0, name), (f.Folder, f.On.Single()));
        // The same bytes under an .exe name are refused.
        Assert.False((await Cab.LibUpload(TempFile("a.exe", png), 0, null)).Ok);
        // More space is paid from the balance; short of it, the order goes on to the funds page.
        var buy = await Cab.LibAct("buy", ("pack", "20"), ("nonce", Guid.NewGuid().ToString("N")));
        // Short of balance, the purchase fails and hands back a funds-page link instead.
        Assert.Equal((false, true), (buy.Ok, Api.J(buy.Json!.Value, "funds").StartsWith("/app/funds.php")));
        Assert.True((await Cab.LibAct("delete", ("id", id.ToString()))).Ok);
        Assert.DoesNotContain((await Cab.Library())!.Files, x => x.Id == id);
    }

    [Fact]
    public async Task An_uploaded_app_installs_on_a_phone_and_shows_on_the_wall()
    {
        await SignIn();
        var (ext, name) = await RunningPhone();
        byte[] apk = [80, 75, 3, 4, 9];
        var id = (await Cab.LibUpload(TempFile("Notes.apk", apk), 0, null)).Json!.Value.GetProperty("ids")[0].GetInt32();
        Assert.Contains((await Cab.AppsList())!.Mine, m => m.Id == id);
        Assert.True((await Cab.LibPush(id, ext)).Ok);
        var wall = (await Cab.WallApps([name], true))!;
        var app = wall.Apps.Single(a => a.name == "Notes.apk");
        var mine = wall.Mine.Single(m => m.id == id);
        // One install of the app, one of the file, and the wall maps the phone's name back to its
        // ext.
        Assert.Equal((1, 1, ext), (app.n, mine.n, wall.Ext[name]));
        var saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Notes.apk");
        // The download is told the expected size: the apk's 5 bytes.
        await Cab.GetAppFile(mine.file, saved, apk.Length, default);
        Assert.Equal(apk, File.ReadAllBytes(saved));
        var w = await Cab.WallAct(new() { ["op"] = "key", ["key"] = "home" }, [name]);
        Assert.Equal((true, 1, 1), (w.ok, w.done, w.total));
        Assert.True((await Cab.WallApp(app.id, "remove")).ok);
        Assert.DoesNotContain((await Cab.WallApps([name], true))!.Apps, a => a.id == app.id);
    }

    [Fact]
    public async Task A_new_device_is_made_on_the_trial_and_counted_on_the_dashboard()
    {
        await SignIn();
        var v = (await NewDevSite.Load(default))!;
        // The trial's gates: its own billing, and the newest Android locked.
        Assert.Equal((true, "trial"), (v.Ok, v.PlanValue));
        // On the trial, Android 15 is offered but locked.
        Assert.True(v.Android.Single(o => o.Value == "15").Locked);
        // A page without a name section keeps the 34-character default.
        Assert.Equal(34, NewDevSite.Parse(JsonDocument.Parse("{\"ok\":true}").RootElement)!.NameMax);
        var before = (await Cab.Dashboard("7d"))!.Devices;
        var ext = await NewPhone("Test phone");
        Assert.Contains((await Cab.AppsList())!.Targets, t => t.token == ext && t.Sub == "Test phone");
        await Api.LoadDevices();
        Assert.Contains(Api.Devices, x => x.Label == "Test phone" && x.Running);
        var d = (await Cab.Dashboard("30d"))!;
        // The new phone adds one to the device count, and the period is the one asked for.
        Assert.Equal((before + 1, "30d"), (d.Devices, d.Period));
        var usage = (await Account.GetJson("/api/app/usage.php"))!.Value;
        Assert.Equal("Trial", usage.GetProperty("overview").GetProperty("plan").GetProperty("name").GetString());
    }

    [Fact]
    public async Task A_checkout_stays_unpaid_until_a_test_marks_it_paid()
    {
        await SignIn();
        var view = (await FundsSite.Load("test", default))!;
        Assert.Contains(view.Methods, m => m.Item1 == "card");
        var before = (await Account.Me()).BalanceCents;
        // Pay takes whole dollars: 5 here is 500 cents on the balance below.
        var p = (await FundsSite.Pay(5, "card", "", default))!.Value;
        Assert.Equal((true, "stripe"), (p.GetProperty("ok").GetBoolean(), Api.J(p, "kind")));
        // 5000 is refused, while 5 was accepted.
        Assert.False((await FundsSite.Pay(5000, "card", "", default))!.Value.GetProperty("ok").GetBoolean());
        var url = Api.J(p, "url");
        // The checkout session id is the last path segment of the payment URL.
        var cs = url[(url.LastIndexOf('/') + 1)..];
        Assert.False((await FundsSite.Done(cs, default))!.Value.GetProperty("paid").GetBoolean());
        // An unpaid checkout leaves the balance unchanged.
        Assert.Equal(before, (await Account.Me()).BalanceCents);
        await TestPath("/test/pay?cs=" + cs, true);
        Assert.Equal(before + 500, (await FundsSite.Done(cs, default))!.Value.GetProperty("balance_cents").GetInt32());
        // Shown as dollars with two decimals in the invariant culture. For example, 1250 cents
        // gives "$12.50".
        Assert.Equal("$" + ((before + 500) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), (await Cab.Shop())!.BalanceText);
    }

    [Fact]
    public async Task A_proxy_added_through_the_API_is_on_the_network_page()
    {
        await SignIn();
        // Nothing listens on port 9 here: the proxy's check finds it down.
        var id = (await Cab.ProxyAddOwn("127.0.0.1:9", "static", "", "Office line")).Json!.Value.GetProperty("id").GetInt32();
        var row = (await Cab.Network())!.Rows.Single(r => r.Id == id);
        Assert.Equal(("own", "Office line", "offline"), (row.Source, row.Name, row.StatusCode));
        Assert.True((await Cab.NetBulk("group", [id], "Office")).ok);
        Assert.Equal("Office", (await Cab.Network())!.Rows.Single(r => r.Id == id).Group);
        Assert.True((await Cab.NetBulk("delete", [id], null)).ok);
        Assert.DoesNotContain((await Cab.Network())!.Rows, r => r.Id == id);
    }

    [Fact]
    public async Task A_schedule_is_saved_run_and_shows_in_tasks()
    {
        await SignIn();
        var (_, name) = await RunningPhone();
        const string task = "Open Gmail and ask me which mail to read";
        object When(string at) => new[] { new { type = "time", freq = "day", value = at, days = new[] { 1, 2, 3, 4, 5 } } };
        // Minute 70 is refused with this exact message.
        Assert.Equal("09:70 is not a time (HH:MM).", Api.J((await Account.PostJson("/api/app/schedules.php",
            new { op = "add", name = "Mail", task, phones = new[] { name }, when = When("09:70"), tz = "UTC" }))!.Value, "error"));
        var id = Api.J((await Account.PostJson("/api/app/schedules.php",
            new { op = "add", name = "Mail", task, phones = new[] { name }, when = When("09:00"), tz = "UTC" }))!.Value, "id");
        JsonElement Sched(JsonElement? page) => page!.Value.GetProperty("schedules").EnumerateArray().Single(s => Api.J(s, "id") == id);
        Assert.Equal("Mon, Tue, Wed, Thu, Fri at 09:00", Api.J(Sched(await Account.GetJson("/api/app/schedules.php?tz=UTC")), "when"));
        // A paused schedule can still be run by hand. The run below starts even though the
        // schedule is disabled.
        Assert.True((await Account.PostJson("/api/app/schedules.php", new { a = "pause", id }))!.Value.GetProperty("ok").GetBoolean());
        Assert.True((await Account.PostJson("/api/app/schedules.php", new { a = "run", id }))!.Value.GetProperty("ok").GetBoolean());
        Assert.False(Sched(await Account.GetJson("/api/app/schedules.php")).GetProperty("enabled").GetBoolean());

        async Task<JsonElement[]> Rows(string st) => (await Account.GetJson($"/api/app/tasks.php?page=1&per=5&st={st}&ty=schedule&q=gmail"))!
            .Value.GetProperty("rows").EnumerateArray().ToArray();
        // The newest matching row is the run just started, still live.
        var run = (await Rows("")).First();
        Assert.Equal((task, true), (Api.J(run, "task"), run.GetProperty("live").GetBoolean()));
        var act = await Account.PostForm("/api/app/tasks.php", [new("a", "cancel"), new("id", Api.J(run, "id"))]);
        Assert.True(act!.Value.GetProperty("ok").GetBoolean());
        Assert.Contains(await Rows("stopped"), r => Api.J(r, "id") == Api.J(run, "id"));
        await Account.PostForm("/api/app/tasks.php", [new("a", "delete"), new("id", Api.J(run, "id"))]);
        Assert.DoesNotContain(await Rows(""), r => Api.J(r, "id") == Api.J(run, "id"));
        await Account.PostJson("/api/app/schedules.php", new { a = "delete", id });
    }

    [Fact]
    public async Task A_support_ticket_takes_replies_until_it_is_solved()
    {
        await SignIn();
        var t = (await Account.PostJson("/api/app/support.php",
            new { action = "new", kind = "bug", topic = "apps", subject = "", body = "The app list is empty", diag = new[] { "Screen: apps" } }))!
            .Value.GetProperty("thread").GetProperty("id").GetInt32();
        await Account.PostJson("/api/app/support.php", new { action = "send", t, body = "Still empty" });
        var msgs = (await Account.GetJson($"/api/app/support.php?t={t}&since=0"))!.Value.GetProperty("messages").EnumerateArray().ToList();
        Assert.Equal(["The app list is empty", "Still empty"], msgs.Select(m => Api.J(m, "body")));
        // Since is a message id: only messages after the first one come back.
        var later = (await Account.GetJson($"/api/app/support.php?t={t}&since={Api.J(msgs[0], "id")}"))!.Value.GetProperty("messages");
        Assert.Equal(1, later.GetArrayLength());
        await Account.PostJson("/api/app/support.php", new { action = "close", t });
        var list = (await Account.GetJson("/api/app/support.php"))!.Value.GetProperty("threads").EnumerateArray();
        Assert.Equal("closed", Api.J(list.Single(x => Api.JInt(x, "id") == t), "status"));
        // A closed ticket takes no more replies.
        Assert.False((await Account.PostJson("/api/app/support.php", new { action = "send", t, body = "Hello?" }))!.Value.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task The_assistant_answers_from_the_reference_it_is_sent()
    {
        await SignIn();
        // The cached context is dropped so it is built again for the current session.
        SiteContext.Forget();
        var ctx = await SiteContext.Get(default);
        Assert.Contains(Stub.Email, ctx);
        var (a, _) = await IxvanorModel.Reply("How many proxies does the account have?", "", ctx, default);
        Assert.StartsWith("The account has", a);
        Assert.Contains("proxies", a);
        Assert.Equal("Problems that need a person go to Support in the dashboard.",
            (await IxvanorModel.Reply("Where do problems that need a person go?", "", ctx, default)).answer);
        await Account.Logout();
        // Signed out, the model gives this error instead of an answer.
        Assert.Equal(L.T("Sign in with your Ixvanor account to use the Ixvanor model."),
            (await IxvanorModel.Reply("Hello", "", ctx, default)).err);
    }

    [Fact]
    public async Task The_update_check_offers_the_next_version_on_the_update_host()
    {
        var u = await Update.Check(default);
        // Cmp is positive when the offered version is newer than the running one.
        Assert.True(Update.Cmp(u!.Version, Update.Current) > 0);
        Assert.StartsWith("https://updates.example/", u.Url);
        // The checksum is 64 lowercase hex characters, the length of a SHA-256 digest.
        Assert.Matches("^[0-9a-f]{64}$", u.Sha256);
    }
}
