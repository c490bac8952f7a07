namespace Ixvanor.Tests;

/// <summary>Runs of the agent through Runs against the stand-in phone API.</summary>
[Collection("phones")]
public class PhoneTests
{
    /// <summary>Puts the API key that sign-in would hand out into the stand-in and the app.</summary>
    internal static void UseKey()
    {
        lock (Stub.State.Sync) Stub.State.ApiKeys.Add("phones-test-key");
        Secrets.Set("api-key", "phones-test-key");
    }

    /// <summary>A seeded phone by its model (their labels and states change in the tests).</summary>
    internal static async Task<Device> Phone(string model)
    {
        UseKey();
        await Api.LoadDevices();
        lock (Api.Devices) return Api.Devices.First(d => d.Model == model);
    }

    internal static async Task<List<RunEvent>> Follow(string id, int since = 0, Func<RunEvent, Task>? on = null)
    {
        var evs = new List<RunEvent>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await Runs.Stream(id, since, async e => { evs.Add(e); if (on != null) await on(e); }, cts.Token);
        return evs;
    }

    static Task<Runs.Created> Create(string task, params string[] devices) =>
        Runs.Create(task, devices, "ask", false, "", "desktop", Guid.NewGuid().ToString("N"), default);

    [Fact]
    public async Task A_run_on_two_phones_streams_each_child_to_its_end()
    {
        var (a, b) = (await Phone("Pixel 7"), await Phone("Galaxy S23"));
        var idem = Guid.NewGuid().ToString("N");
        var made = await Runs.Create("Open Chrome and type \"hello\"", new[] { a.Name, b.Name }, "ask", false, "", "desktop", idem, default);
        Assert.Null(made.Error);
        Assert.Equal(new[] { a.Name, b.Name }, made.Children.Select(k => k.Device));
        // The same idempotency key gives back the same run, not a second one.
        Assert.Equal(made.Run!.Id, (await Runs.Create("Open Chrome and type \"hello\"", new[] { a.Name, b.Name }, "ask", false, "", "desktop", idem, default)).Run!.Id);

        foreach (var kid in made.Children)
        {
            var evs = await Follow(kid.Id);
            Assert.Equal(("done", "completed"), (evs[^1].Type, Api.J(evs[^1].Data, "status")));
            Assert.Equal(Enumerable.Range(1, evs.Count), evs.Select(e => e.N));
            Assert.Contains(evs, e => e.Type == "plan" && Api.J(e.Data, "title") == "Open Chrome and type \"hello\"");
            Assert.Contains(evs, e => e.Type == "step" && RunStep.From(e.Data) is { Tool: "open_app", Package: "com.android.chrome", Shot: true });
            // Resumed after an event, the stream gives only what came later.
            Assert.Equal(evs.Skip(3).Select(e => e.N), (await Follow(kid.Id, 3)).Select(e => e.N));
            var (run, steps) = await Runs.Trajectory(kid.Id, default);
            Assert.Equal(new[] { "observe", "open_app", "type", "done" }, steps.Select(s => s.Tool));
            Assert.Contains("typed «hello»", run!.Answer);
            Assert.NotNull(await Runs.Shot(kid.Id, 2, default));
        }
        var (parent, children) = await Runs.Get(made.Run.Id, default);
        Assert.Equal(("completed", true, 2), (parent!.Status, parent.Succeeded, children.Count));
        Assert.Null(await Runs.Delete(made.Run.Id));
        Assert.Null((await Runs.Get(made.Run.Id, default)).Run);
    }

    [Fact]
    public async Task An_answered_question_lets_the_run_finish_with_the_message_sent_meanwhile()
    {
        var a = await Phone("Pixel 7");
        var made = await Create("Open Settings, then ask me which network to join", a.Name);
        var evs = await Follow(made.Run!.Id, 0, async e =>
        {
            if (e.Type != "card") return;
            var (run, _) = await Runs.Get(made.Run.Id, default);
            Assert.Equal(("paused", "Which network to join?"), (run!.Status, run.Card!.Question));
            Assert.Null(await Runs.Message(run.Id, "and open YouTube after that"));
            Assert.NotNull(await Runs.Answer(run.Id, "c0", "Home", null));   // not the open card
            Assert.Null(await Runs.Answer(run.Id, run.Card.Id, "Home", null));
        });
        Assert.Equal(new[] { "queued", "running", "paused", "running", "completed" },
            evs.Where(e => e.Type == "status").Select(e => Api.J(e.Data, "status")));
        var (done, steps) = await Runs.Trajectory(made.Run.Id, default);
        Assert.Equal(new[] { "observe", "open_app", "ask_user", "open_app", "done" }, steps.Select(s => s.Tool));
        Assert.Equal("Opened Settings; you answered «Home»; opened YouTube on Main.", done!.Answer);
    }

    [Fact]
    public async Task A_cancelled_run_ends_cancelled()
    {
        var a = await Phone("Pixel 7");
        var made = await Create("Ask me what to do", a.Name);
        var evs = await Follow(made.Run!.Id, 0, async e =>
        {
            if (e.Type != "card") return;
            // A request that outlasts its time (the open stream of the waiting run) ends with no answer.
            var slow = await Api.Request("GET", $"/runs/{made.Run.Id}/events", null, default, 1);
            Assert.Equal((false, 0), (slow.Ok, slow.Status));
            Assert.Null(await Runs.Cancel(made.Run.Id));
        });
        Assert.Equal("cancelled", Api.J(evs[^1].Data, "status"));
        Assert.Equal("cancelled", (await Runs.Get(made.Run.Id, default)).Run!.Status);
        Assert.NotNull(await Runs.Cancel(made.Run.Id));   // it has ended
    }

    [Fact]
    public async Task Refusals_a_revoked_key_an_unknown_run_and_an_overlong_task()
    {
        var a = await Phone("Pixel 7");
        // An unknown run will never appear: the stream ends at once with nothing.
        Assert.Empty(await Follow("r-none"));
        // Over 20 000 UTF-8 bytes the task is refused before it is sent.
        var made = await Create(new string('я', 10_001), a.Name);
        Assert.Equal(("", true), (made.Run!.Id, made.Error!.Contains("too long")));

        var told = false;
        Action revoked = () => told = true;
        Api.Unauthorized += revoked;
        lock (Stub.State.Sync) Stub.State.ApiKeys.Remove("phones-test-key");   // revoked
        try
        {
            await Assert.ThrowsAnyAsync<Exception>(Api.LoadDevices);
            Assert.True(told);
        }
        finally { Api.Unauthorized -= revoked; UseKey(); }
    }
}
