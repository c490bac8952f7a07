using System.Text.Json;
using static Ixvanor.Tests.PhoneTests;

namespace Ixvanor.Tests;

/// <summary>Devices, their actions, proxies and schedules through Api and Cab against the stand-in phone API.</summary>
[Collection("phones")]
public class PhoneApiTests
{
    /// <summary>
    /// Reads a big-endian 32-bit value from bytes 20–23. For example, 0, 0, 1, 104 gives 360.
    /// </summary>
    static int PngHeight(byte[] png) => png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];

    [Fact]
    public async Task A_device_renamed_and_reset()
    {
        var b = await Phone("Galaxy S23");
        var r = await Api.Request("POST", "/devices/" + b.Name + "/label", JsonSerializer.Serialize(new { label = "Desk" }), default, 60);
        Assert.True(r.Ok, r.Err);
        // Phone looks devices up by model, because the title changes with the label.
        Assert.Equal("Desk", (await Phone("Galaxy S23")).Title);
        Assert.True((await Api.Request("POST", "/devices/" + b.Name + "/reset", "{}", default, 60)).Ok);
        var after = await Phone("Galaxy S23");
        // A reset restarts the phone, so its uptime falls below both 60 and its uptime before the
        // reset.
        Assert.True(after.Uptime < 60 && after.Uptime < b.Uptime);
        // The empty label is put back so other tests see the seeded title.
        await Api.Request("POST", "/devices/" + b.Name + "/label", JsonSerializer.Serialize(new { label = "" }), default, 60);
    }

    [Fact]
    public async Task Observe_and_screenshots_publish_the_phone_screen()
    {
        var (a, c) = (await Phone("Pixel 7"), await Phone("Pixel 6a"));
        var shots = new List<(string, byte[])>();
        Action<string, byte[]> seen = (d, png) => { lock (shots) shots.Add((d, png)); };
        Api.Shot += seen;
        try
        {
            var o = await Api.Observe(a.Name, 720);
            Assert.Equal((true, 200), (o.ok, o.status));
            // Observe records the screen size. The taps below are checked against these 1080 ×
            // 2400 pixels.
            Assert.Equal((1080, 2400), Api.Screens[a.Name]);
            Assert.Equal(360, PngHeight((await Api.Screenshot(a.Name, 360))!));
            Assert.Null(await Api.Screenshot(c.Name, 360, default, false));   // a stopped phone has no screen
            // 409 here because the Pixel 6a is not running.
            Assert.Equal(409, (await Api.Observe(c.Name, 720)).status);
            // A one-byte shot is mapped to height 0 below. Its presence under a.Name shows that
            // "Main" resolves to the Pixel 7.
            Api.PublishShot(Api.Resolve("Main"), new byte[] { 1 });
            // Order matters: the 720 shot from Observe, then the 360 screenshot, then the
            // published one. The stopped phone published nothing.
            lock (shots) Assert.Equal(new[] { (a.Name, 720), (a.Name, 360), (a.Name, 0) },
                shots.Where(s => s.Item1 == a.Name).Select(s => (s.Item1, s.Item2.Length > 1 ? PngHeight(s.Item2) : 0)));
        }
        finally { Api.Shot -= seen; }
    }

    [Fact]
    public async Task Input_reaches_a_running_phone_and_is_checked()
    {
        var (a, c) = (await Phone("Pixel 7"), await Phone("Pixel 6a"));
        Assert.True((await Api.Tap(a.Name, 540, 1200)).ok);
        Assert.True((await Api.Swipe(a.Name, 540, 1800, 540, 600)).ok);
        Assert.True((await Api.Scroll(a.Name, true)).ok);
        Assert.True((await Api.Type(a.Name, "hello")).ok);
        Assert.True((await Api.Key(a.Name, "home")).ok);
        Assert.True((await Api.Quick(a.Name, new() { ["op"] = "open_app", ["package"] = "com.android.chrome" })).ok);
        // Coordinates here are fractions of the screen, not pixels.
        Assert.True((await Api.Quick(a.Name, new() { ["op"] = "swipe", ["fx"] = 0.5, ["fy"] = 0.8, ["fx2"] = 0.5, ["fy2"] = 0.2, ["ms"] = 300 })).ok);
        // y 5000 is past the 2400-pixel height recorded by Observe.
        Assert.Equal((false, "The point is off the screen"), await Api.Tap(a.Name, 540, 5000));
        Assert.Equal((false, "Unknown key: jump"), await Api.Key(a.Name, "jump"));
        Assert.Equal((false, "The phone is not running"), await Api.Tap(c.Name, 10, 10));
    }

    [Fact]
    public async Task Power_and_a_new_ip_as_a_job()
    {
        var (a, c) = (await Phone("Pixel 7"), await Phone("Pixel 6a"));
        Assert.True((await Api.Power(c.Name, "start")).ok);
        Assert.NotEqual("stopped", (await Phone("Pixel 6a")).State);
        Assert.False((await Api.NewIp(c.Name)).ok);   // no exit bound
        Assert.True((await Api.Power(c.Name, "stop")).ok);
        Assert.Equal("stopped", (await Phone("Pixel 6a")).State);
        // Restart is refused on a stopped phone; only start brings it up.
        Assert.False((await Api.Power(c.Name, "restart")).ok);

        var (ok, err, job) = await Api.NewIp(a.Name);
        Assert.True(ok && job.Length > 0, err);
        // WaitJob gives the final state and an empty error once the job is done.
        Assert.Equal(("done", ""), await Api.WaitJob(job));
        Assert.NotEqual(a.Ip, (await Phone("Pixel 7")).Ip);
    }

    [Fact]
    public async Task A_proxy_added_bound_rotated_unbound_and_deleted()
    {
        var c = await Phone("Pixel 6a");
        var add = await Cab.ProxyAddExit("residential", "jp");
        Assert.True(add.Ok, add.Err);
        var id = Api.JInt(add.Json!.Value, "id");
        Assert.True((await Cab.ProxyBind(id, new[] { c.Name })).Ok);
        var bound = await Phone("Pixel 6a");
        Assert.Equal(("residential", "JP"), (bound.NetType, bound.Country));
        Assert.True((await Cab.ProxyRotate(id)).Ok);
        Assert.NotEqual(bound.Ip, (await Phone("Pixel 6a")).Ip);
        Assert.True((await Cab.ProxyUnbind(new[] { c.Name })).Ok);
        // The pattern always matches; it only names the fetched device. Unbound means NetType
        // "off" and no IP.
        Assert.Equal(("off", ""), await Phone("Pixel 6a") is var off ? (off.NetType, off.Ip) : default);
        Assert.True((await Cab.ProxyDelete(id)).Ok);
        // A deleted proxy can no longer be checked.
        Assert.False((await Cab.ProxyCheck(id)).Ok);

        // An own line is checked by connecting to it: here, the stand-in's own port.
        var own = await Cab.ProxyAddOwn(new Uri(Stub.Url).Authority + ":user:pass", "static", "", "Office");
        Assert.True(own.Ok && own.Json!.Value.GetProperty("check").GetProperty("ok").GetBoolean(), own.Body);
        var ownId = Api.JInt(own.Json.Value, "id");
        Assert.Equal("This proxy has no rotation link", (await Cab.ProxyRotate(ownId)).Err);
        Assert.True((await Cab.ProxyDelete(ownId)).Ok);
        Assert.Equal(400, (await Cab.ProxyAddOwn("not a proxy", "static", "", "")).Status);
    }

    [Fact]
    public async Task A_schedule_created_toggled_run_and_deleted()
    {
        var a = await Phone("Pixel 7");
        // Days 1–5 are Monday to Friday, as the site's "Mon, Tue, Wed, Thu, Fri" text shows.
        var add = await Cab.ScheduleCreate("Morning", new[] { a.Name }, "Open Maps", "09:30", "day", new[] { 1, 2, 3, 4, 5 }, "UTC");
        Assert.True(add.Ok, add.Err);
        var id = Api.J(add.Json!.Value, "id");
        Assert.True((await Cab.Schedules()).Single(x => x.Id == id).Enabled);
        Assert.True((await Cab.ScheduleToggle(id)).Ok);
        Assert.False((await Cab.Schedules()).Single(x => x.Id == id).Enabled);
        // A disabled schedule can still be run by hand.
        var run = await Cab.ScheduleRun(id);
        Assert.True(run.Ok, run.Err);
        var evs = await Follow(Api.J(run.Json!.Value.GetProperty("run"), "id"));
        Assert.Equal("completed", Api.J(evs[^1].Data, "status"));
        Assert.NotEqual("", (await Cab.Schedules()).Single(x => x.Id == id).LastRun);
        Assert.True((await Cab.ScheduleDelete(id)).Ok);
        Assert.DoesNotContain(await Cab.Schedules(), x => x.Id == id);
        // Refused with 400 because of the empty name, the "9h" time and the empty day list.
        Assert.Equal(400, (await Cab.ScheduleCreate("", new[] { a.Name }, "Open Maps", "9h", "day", new int[0], "UTC")).Status);
    }
}
