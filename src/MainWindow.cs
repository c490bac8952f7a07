/*
 * Starts agent runs from a chat, follows their event streams, shows the agent's permission and
 * question cards, and closes each run with one assistant reply. The shared state is `live`, which
 * maps a chat id to its single LiveRun, together with the runningChats and waitingChats sets, the
 * shown chat `cur` and the waiting mark `runWait` in Msgs. StartRun either answers directly when
 * no phone is on or creates a run and stores a "run" marker whose Args JSON is read back later.
 * Subscribe follows each run or child on background tasks and hands events to the UI thread, and
 * terminal events go to OnEnded, which waits for every child before calling Finish. Finish removes
 * the chat from `live`, and that removal is what later event handlers, reconnect loops and the
 * Stop timeout check before acting. ReattachAll rebuilds LiveRuns from stored markers when the app
 * starts again.
 */
using Microsoft.Win32;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Appearance;

namespace Ixvanor;

public partial class MainWindow {
    // ----- Sending, the agent's card questions, stopping -----

    LiveRun? LiveOf(Chat c) => live.TryGetValue(c.Id, out var l) ? l : null;

    /// <summary>
    /// True when any live run lists the device; Devices is filled only after Runs.Create succeeds
    /// or in Reattach, so a run that is still being created does not mark its phones busy.
    /// </summary>
    bool AgentBusyOn(string device) => live.Values.Any(l => l.Devices.Contains(device));

    /// <summary>
    /// Allows one live run per chat: the LiveRun is registered before the first await, so a second
    /// send is turned away at the check below, and every exit path ends in Finish, which frees the
    /// chat again.
    /// </summary>
    async Task StartRun(Chat chat, string text, IList<int>? files = null) {
        if (LiveOf(chat) != null) { Toast(L.T("The agent is still working - wait or stop it"), false); return; }
        // The marker keeps Stats "starting" until the run exists; its Content later becomes the
        // run id.
        var marker = new Msg { Role = "run", Content = "", Stats = "starting" };
        var l = new LiveRun { Chat = chat, Marker = marker };
        live[chat.Id] = l;
        runningChats.Add(chat.Id);
        RefreshChats();
        if (cur == chat) {
            // runWait stays last in the list while the run works; cards and agent texts are
            // inserted in front of it.
            runWait = WaitMark();
            Msgs.Children.Add(runWait);
            liveGroup = null;
            SetSending(true);
            ScrollEnd();
        }
        try {
            // The device list is refreshed only when it is empty, for example on the first send
            // after launch.
            if (Api.Devices.Count == 0) await RefreshDevices(true);
            var devs = DevicesFor(chat, out var note);
            // The run's token is passed here, so a Stop during this await ends in the
            // OperationCanceledException handler below.
            var ctxInfo = await SiteContext.Get(l.Cts.Token);
            if (S.SystemPrompt.Trim().Length > 0)
                ctxInfo += "\nUser's own instructions for the agent (from the desktop app settings): " + S.SystemPrompt.Trim();
            // No phone to act on: no run is created, l.Id stays empty and the model answers the
            // text itself.
            if (devs.Count == 0) {
                // DevicesFor sets a note only when the chat has phones and none is on, so a
                // non-empty note means stopped phones rather than no phones.
                var stopped = note.Length > 0;
                if (files is { Count: > 0 })
                    note += (note.Length > 0 ? " " : "") + "The user attached files from the Library; they reach a phone only with a task on a running phone - say so in one line.";
                var (answer, link) = await IxvanorModel.Reply(text, note, ctxInfo, l.Cts.Token);
                // If Stop came during the Reply call, StopRun has already called Finish, and this
                // second Finish finds no live entry and does nothing.
                if (l.Cts.IsCancellationRequested) { Finish(l, StopMark, false); return; }
                // With no phone to act on, the model may return only a link; an empty answer is
                // replaced by a fixed hint, stopped phones when DevicesFor set a note, no phones
                // otherwise.
                if (link != null && answer.Length == 0)
                    answer = stopped ? L.T("Your phones are stopped - start one in the phone panel (Power), then send the task again.") : L.T("No phones yet - create one at ixvanor.com → Devices, then come back.");
                Finish(l, answer, link != null && answer.Length == 0);
                return;
            }
            // The task text carries recent chat history, and a fresh Guid in "N" form (32 hex
            // digits, no dashes) goes with each create call.
            var created = await Runs.Create(TaskWithHistory(chat, text), devs, chat.Mode, S.Think, ctxInfo,
                "desktop", Guid.NewGuid().ToString("N"), l.Cts.Token, files);
            if (created.Error != null) { Finish(l, "⚠ " + created.Error, true); return; }
            l.Id = created.Run.Id;
            l.Devices = devs.ToList();
            // Only children that got both a status and an id are followed; children with an error
            // and no id are reported as separate agent lines below.
            l.Children = created.Children.Where(k => k.Status.Length > 0 && k.Id.Length > 0).Select(k => k.Id).ToList();
            // Content holds the run id; ReattachAll and Reattach read it back from here.
            marker.Content = l.Id;
            // Model names the device only for a single-device run and is empty for a broadcast.
            marker.Model = devs.Count == 1 ? devs[0] : "";
            marker.Stats = created.Run.Status;
            // What a reload needs: the device of each child, in card order.
            marker.Args = JsonSerializer.Serialize(new {
                devices = devs, children = l.Children,
                titles = created.Children.Where(k => k.Id.Length > 0).ToDictionary(k => k.Id, k => DevTitle(k.Device))
            });
            // The marker enters the chat and is saved only after a successful create, so a stored
            // marker always has a run id.
            chat.Messages.Add(marker);
            chat.Updated = DateTime.Now;
            Store.SaveChat(chat);
            foreach (var c in created.Children.Where(k => k.Id.Length == 0 && k.Error.Length > 0))
                AddAgentText(chat, DevTitle(c.Device) + ": " + c.Error, true);
            if (cur == chat) UpdateHeader();
            // since 0 makes each stream start after the highest step already stored for its run,
            // none at this point.
            Subscribe(l, 0);
        } catch (OperationCanceledException) {
            Finish(l, StopMark, false);
        } catch (Exception ex) {
            // Any other start failure is logged in full and shown to the user as an error reply.
            Paths.Log("run start: " + ex);
            Finish(l, "⚠ " + ex.Message, true);
        }
    }

    /// <summary>The devices a brand-new run starts on: one the user picked, else every phone that is on.</summary>
    List<string> DevicesFor(Chat chat, out string note) {
        note = "";
        // A chat pinned to a device that no longer exists gets an empty pool, which leaves the
        // note empty and leads to the "no phones" hint.
        var pool = chat.Device != null ? Api.Devices.Where(d => d.Name == chat.Device).ToList() : Api.Devices.ToList();
        // A phone still starting counts as usable. Example: one running, one "starting" and one
        // stopped phone give two devices.
        var devs = pool.Where(d => d.Running || d.State == "starting").Select(d => d.Name).ToList();
        if (pool.Count > 0 && devs.Count == 0)
            note = "All the phones this chat uses are stopped. For a task on a phone, tell the user to start one first (the Power button in the phone panel on the right).";
        return devs;
    }

    /// <summary>A new task arrives without the conversation, so hand the agent the last exchanges of this chat.</summary>
    static string TaskWithHistory(Chat chat, string text) {
        // Looks at the 14 newest messages and keeps user and assistant text, skipping the
        // just-sent text, error replies and stop marks; each kept entry is cut to 300 characters.
        var prev = Enumerable.Reverse(chat.Messages).Take(14).Select(m =>
            m.Role == "user" && m.Content != text && m.Content.Length > 0 ? "user: " + Cut(m.Content, 300) :
            m.Role == "assistant" && m.Content.Length > 0 && !m.Error && m.Content != StopMark ? "assistant: " + Cut(m.Content, 300) : null)
            .Where(s => s != null).ToList();
        // At most six entries are added. Example: "open mail" after an earlier "hi" becomes "open
        // mail", a blank line, then "(Earlier in this chat, newest first:" and "user: hi)".
        return prev.Count == 0 ? text : text + "\n\n(Earlier in this chat, newest first:\n" + string.Join("\n", prev.Take(6)) + ")";
    }

    /// <summary>
    /// Example: a 301-character string becomes its first 300 characters plus "…".
    /// </summary>
    static string Cut(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>
    /// Falls back to the raw device name when the device is unknown or has no title.
    /// </summary>
    string DevTitle(string name) => Api.Devices.FirstOrDefault(d => d.Name == name)?.Title ?? name;

    // ----- Following a run's stream -----

    /// <summary>Follows every child run (a broadcast has several). A child stream that disconnects is re-followed while the agent still works.</summary>
    void Subscribe(LiveRun l, int since) {
        // A broadcast follows each child id, and a single run follows its own id.
        var ids = l.Multi ? l.Children : new List<string> { l.Id };
        foreach (var rid in ids) {
            // Resume point: the given since, else the highest N among this run's stored step
            // messages. Example: stored steps 1, 2 and 3 give 3, and 0 when there are none.
            int from = since > 0 ? since : l.Chat.Messages.Where(m => m.N > 0 && m.Run == rid).Select(m => m.N).DefaultIfEmpty(0).Max();
            // Each stream runs on the thread pool; UI state is touched only through Dispatch or
            // the Dispatcher.
            _ = Task.Run(async () => {
                int next = from;
                bool connected = false;
                try {
                    // The stream returns after the run's "done"; its end is then read below.
                    await Runs.Stream(rid, next, async ev => {
                        connected = true;
                        // next tracks the highest event number seen, so a reconnect asks from
                        // there.
                        if (ev.N > next) next = ev.N;
                        await Dispatch(() => ApplyRunEvent(rid, l, ev));
                    }, l.Cts.Token);
                } catch (OperationCanceledException) {
                    return; // the chat was stopped; Finish already closed the mark
                } catch (Exception ex) { Paths.Log("stream " + rid + ": " + ex.Message); }
                // Waits 1 s after a stream that delivered events and 3 s when it never connected;
                // ContinueWith absorbs a cancellation so the checks below still run.
                await Task.Delay(connected ? 1000 : 3000, l.Cts.Token).ContinueWith(_ => { });
                // Only re-follow while this LiveRun is still the chat's live run; after Finish the
                // loop stops instead of reconnecting forever.
                // live and the chat's messages belong to the UI thread, so both are read there.
                if (!l.Cts.IsCancellationRequested && await Dispatcher.InvokeAsync(() => live.ContainsValue(l)))
                    _ = Task.Run(async () => {
                        // Did it just end while we were not listening?
                        var (r, _) = await Runs.Get(rid, l.Cts.Token);
                        // A run that reached a terminal status while unheard is closed through
                        // OnEnded; otherwise, including when Runs.Get returns no run, Subscribe is
                        // called again with next.
                        if (r != null && Runs.IsTerminal(r.Status)) await Dispatch(() => OnEnded(l, rid));
                        else await Dispatcher.InvokeAsync(() => Subscribe(l, next));
                    });
            });
        }
    }

    /// <summary>Titles the step rows of a group. A single run names nobody; a group tells the devices apart.</summary>
    string On(LiveRun l, string rid) {
        // A single run needs no device suffix in its titles.
        if (!l.Multi) return "";
        try {
            // Example: titles {"r1":"Phone A"} and rid "r1" give " · Phone A"; broken JSON or a
            // missing key gives "".
            var titles = JsonDocument.Parse(l.Marker.Args ?? "{}").RootElement;
            if (titles.TryGetProperty("titles", out var t) && t.TryGetProperty(rid, out var s)) return " · " + s.GetString();
        } catch { }
        return "";
    }

    async Task OnEvent(LiveRun l, string rid, RunEvent ev) {
        // Events that arrive after Finish removed this LiveRun are dropped.
        if (!live.ContainsValue(l)) return;
        switch (ev.Type) {
            case "run.message":
                break;
            case "run.progress":
                if (ev.Data.P("phase") == "start") { l.Phase = L.T("The agent is starting"); RefreshPhase(l); }
                break;
            case "step.started":
                // Shows the step's own message, or a generic thinking text when it has none.
                l.Phase = ev.Data.P("message").Length > 0 ? ev.Data.P("message") : L.T("The agent is thinking");
                RefreshPhase(l);
                break;
            case "step.completed": {
                var n = ev.Data.I("step");
                // The same step.completed can arrive again after a reconnect; LastStep, kept for
                // each run, keeps it from being stored and drawn twice. Step 0 is never recorded.
                if (n != 0 && l.LastStep.GetValueOrDefault(rid) != n) {
                    l.LastStep[rid] = n;
                    // In a broadcast Steps is the highest step number across children, not their
                    // sum. Example: child A at step 4 and child B at step 6 give 6, which feeds
                    // the step count in the final stats.
                    l.Steps = Math.Max(l.Steps, n);
                    // The screenshot is referenced as "run:{rid}:{n}" only when Runs.Shot returned
                    // one.
                    var shot = await Runs.Shot(rid, n, l.Cts.Token);
                    // For a chat that is not shown, every step is stored; for the shown chat, only
                    // steps with a summary or a screenshot are stored, though every step is drawn
                    // live below.
                    if (cur != l.Chat)
                        l.Chat.Messages.Add(new Msg { Role = "step", Content = ev.Data.P("step_summary"),
                            Image = shot != null ? $"run:{rid}:{n}" : null, Stats = L.T("step {0}", n), N = n, Run = rid });
                    else if (ev.Data.P("step_summary").Length > 0 || shot != null)
                        l.Chat.Messages.Add(new Msg { Role = "step", Content = ev.Data.P("step_summary"),
                            Image = shot != null ? $"run:{rid}:{n}" : null, Stats = L.T("step {0}", n), N = n, Run = rid });
                    if (cur == l.Chat) AddLiveStep(new Msg { Role = "step", Content = ev.Data.P("step_summary"), Image = shot != null ? $"run:{rid}:{n}" : null, N = n, Run = rid });
                    l.Phase = L.T("Step {0} done · {1}", n, ev.Data.P("device_title"));
                    l.Chat.Updated = DateTime.Now;
                    RefreshChats();
                    // The chat is saved at each new step, so a restart can resume from the stored
                    // step numbers.
                    Store.SaveChat(l.Chat);
                }
                // The phase is refreshed even for a repeated step.
                RefreshPhase(l);
                break;
            }
            case "run.action.requested":
                // The card text is the event's reason, with the question passed as the
                // alternative, trimmed.
                ShowCard(l, rid, new RunCard {
                    Kind = "permission",
                    Id = ev.Data.P("action_id"),
                    Action = ev.Data.P("reason", ev.Data.P("question")).Trim(),
                });
                break;
            case "run.input.requested":
                var opts = new List<string>();
                // Options are read only from a JSON array; null entries become "" and are dropped
                // by the filter below.
                if (ev.Data.T("options") is { ValueKind: JsonValueKind.Array } a)
                    foreach (var o in a.EnumerateArray()) opts.Add(o.GetString() ?? "");
                ShowCard(l, rid, new RunCard {
                    Kind = "question", Question = ev.Data.P("question"), Options = [.. opts.Where(o => o.Length > 0)],
                    AllowText = ev.Data.B("allow_text"),
                });
                break;
            case "run.action.executed":
                l.Phase = L.T("The tool finished");
                RefreshPhase(l);
                break;
            case "run.completed":
            case "run.failed":
            case "run.timed_out":
            case "run.cancelled":
                // Each terminal event closes only its own rid; OnEnded decides whether the whole
                // run is over.
                await OnEnded(l, rid);
                break;
        }
    }

    /// <summary>Which phone a step of a broadcast ran on, read back from the run's own marker.</summary>
    string DeviceOfRun(LiveRun l, string rid) {
        try {
            var titles = JsonDocument.Parse(l.Marker.Args ?? "{}").RootElement;
            // Turns the stored title of the child back into a device via Api.Resolve; with no
            // title it returns "".
            if (titles.TryGetProperty("titles", out var t) && t.TryGetProperty(rid, out var s)) return Api.Resolve(s.GetString() ?? "");
        } catch { }
        return "";
    }

    /// <summary>One run of a broadcast is over. When every run has ended, the chat gets its answer and is done.</summary>
    async Task OnEnded(LiveRun l, string rid) {
        // Each child is counted once, and nothing happens after Finish.
        if (l.Ended.ContainsKey(rid) || !live.ContainsValue(l)) return;
        // Not tied to l.Cts, so the final status fetch still runs once that token is cancelled.
        var (r, _) = await Runs.Get(rid, CancellationToken.None);
        // When the server returns no run, the child is recorded as failed with a lost-run message.
        l.Ended[rid] = r ?? new RunInfo { Id = rid, Status = "failed", Error = L.T("the task server lost this run") };
        // Checked again after the await, because Finish may have run while the status was being
        // fetched.
        if (!live.ContainsValue(l)) return;
        if (l.Multi && l.Ended.Count < l.Children.Count) return; // the others on other phones are still going
        RemoveCard(l);

        string text;
        bool error;
        if (!l.Multi) {
            var r1 = l.Ended[rid];
            // Anything but "completed" together with Succeeded counts as an error.
            error = r1.Status != "completed" || !r1.Succeeded;
            // The reply is the answer if there is one, then the stop mark for a cancelled run,
            // then the run's error, then "Done.".
            text = r1.Answer.Length > 0 ? r1.Answer
                : r1.Status == "cancelled" ? StopMark
                : r1.Error.Length > 0 ? r1.Error : L.T("Done.");
            l.Marker.Stats = r1.Status;
            // Takes the run's title once, capitalised. Example: "check mail" becomes "Check mail";
            // TitleOwn then keeps later runs from replacing it.
            if (r1.Title.Length > 0 && !l.Chat.TitleOwn) {
                l.Chat.Title = char.ToUpperInvariant(r1.Title[0]) + r1.Title[1..];
                l.Chat.TitleOwn = true;
                if (cur == l.Chat) ChatTitle.Text = l.Chat.Title;
            }
        } else {
            // Which phone said what: each answer under the heading of the phone that gave it.
            var lines = new List<string>();
            error = false;
            bool allStopped = true;
            foreach (var c in l.Children) {
                // A child with no recorded end is shown as failed with "no result".
                var k = l.Ended.TryGetValue(c, out var e) ? e : new RunInfo { Status = "failed", Error = L.T("no result") };
                if (k.Status != "completed" || !k.Succeeded) error = true;
                // The stop mark is used only when every child was cancelled.
                if (k.Status != "cancelled") allStopped = false;
                // On returns " · Phone A", and the trim turns this into "**Phone A**: " followed
                // by the answer, the error or the run's status word.
                lines.Add("**" + On(l, c).TrimStart(' ', '·', ' ') + "**: " + (k.Answer.Length > 0 ? k.Answer : k.Error.Length > 0 ? k.Error : Runs.Word(k)));
            }
            text = allStopped ? StopMark : string.Join("\n\n", lines);
            // The marker reads "completed" only when no child had an error.
            l.Marker.Stats = error ? "failed" : "completed";
        }
        // Example: 3 steps over 42.4 seconds give "3 steps · 42 s".
        Finish(l, text, error, (l.Steps == 1 ? L.T("1 step") : L.T("{0} steps", l.Steps)) + $" · {(DateTime.Now - l.Start).TotalSeconds:0} s");
    }

    // ----- One run ended: its mark closes, the chat's Stop goes away -----

    void Finish(LiveRun l, string text, bool error, string stats = "") {
        var chat = l.Chat;
        // Removing the live entry is the guard: only the first Finish for a run acts, and later
        // events, reconnect loops and the Stop timeout all see that it is gone.
        if (!live.Remove(chat.Id)) return;
        // Cancelling ends the run's streams, reconnect delays and pending calls.
        l.Cts.Cancel();
        RemoveCard(l);
        if (cur == chat) {
            if (runWait != null) Msgs.Children.Remove(runWait);
            runWait = null;
            CloseLiveGroup();
            SetSending(false);
        }
        runningChats.Remove(chat.Id);
        waitingChats.Remove(chat.Id);
        // A marker that never got past "starting" is marked failed.
        if (l.Marker.Stats == "starting") l.Marker.Stats = "failed";
        var msg = new Msg {
            Role = "assistant", Model = "Ixvanor AI", Content = text,
            Error = error && text != StopMark, Stats = stats.Length > 0 ? stats : null,
            Run = l.Id.Length > 0 ? l.Id : null
        };
        chat.Messages.Add(msg);
        if (cur == chat) Msgs.Children.Add(TL(AssistBubble(msg, false).Root, DotFor(msg), 14));
        chat.Updated = DateTime.Now;
        // Only a chat that is not shown gets the unread flag and, below, a toast.
        if (cur != chat) chat.Unread = true;
        Store.SaveChat(chat);
        // The finished chat moves to the top of the list.
        chats.Remove(chat);
        chats.Insert(0, chat);
        RefreshChats();
        if (cur == chat) { ScrollEnd(); UpdateHeader(); }
        else Toast(error ? L.T("The agent stopped with an error in «{0}»", chat.Title) : L.T("The agent finished «{0}»", chat.Title), false);
    }

    // ----- Stop, and a note to the agent -----

    async void StopRun(Chat chat) {
        var l = LiveOf(chat);
        if (l == null) return;
        l.Phase = L.T("Stopping…");
        // With no run id yet, there is nothing to cancel on the server, so the chat is released at
        // once; StartRun's pending awaits then end and their own Finish calls do nothing.
        if (l.Id.Length == 0) { l.Cts.Cancel(); Finish(l, StopMark, false); return; }
        RemoveCard(l);
        // Each child is cancelled on the server; failures are only logged, and the run stays live
        // until its stream reports the end.
        var ids = l.Multi ? l.Children : new List<string> { l.Id };
        foreach (var id in ids) {
            var err = await Runs.Cancel(id);
            if (err != null) Paths.Log("cancel " + id + ": " + err);
        }
        // If the stream of a run does not end soon, let go of the chat here.
        _ = Task.Delay(20_000).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => {
            if (live.ContainsValue(l)) foreach (var id in ids) if (!l.Ended.ContainsKey(id)) _ = OnEnded(l, id);
        })));
    }

    async Task MessageRun(Chat chat, string text) {
        var l = LiveOf(chat);
        if (l == null) return;
        // The note goes to every child of a broadcast, with one toast for each child that could
        // not take it.
        foreach (var rid in l.Multi ? l.Children : new List<string> { l.Id }) {
            var err = await Runs.Message(rid, text);
            if (err != null) Toast(L.T("Could not pass the message to the agent: {0}", err), false);
        }
    }

    // ----- A run that was still there when the app came back up -----

    void ReattachAll() {
        // Only chats updated in the last three hours are checked for runs to resume.
        foreach (var c in chats.Where(c => (DateTime.Now - c.Updated).TotalHours < 3)) {
            var last = c.Messages.LastOrDefault(m => m.Role == "run");
            // Needs a run marker whose status is not terminal and that holds a run id.
            if (last == null || Runs.IsTerminal(last.Stats ?? "") || last.Content.Length == 0) continue;
            if (live.ContainsKey(c.Id)) continue;
            // Already ended (the mark is closed with a reply): no need.
            var lastMsg = c.Messages.LastOrDefault();
            if (lastMsg is { Role: "assistant" } && lastMsg.Run == last.Content) continue;
            Reattach(c, last);
        }
    }

    void Reattach(Chat chat, Msg marker) {
        // The LiveRun is rebuilt from the stored marker, with its id taken from Content.
        var l = new LiveRun { Chat = chat, Marker = marker, Id = marker.Content };
        try {
            // Broken Args JSON leaves Devices and Children at their defaults.
            var doc = JsonDocument.Parse(marker.Args ?? "{}").RootElement;
            if (doc.TryGetProperty("devices", out var d) && d.ValueKind == JsonValueKind.Array)
                l.Devices = d.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
            if (doc.TryGetProperty("children", out var c) && c.ValueKind == JsonValueKind.Array)
                l.Children = c.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        } catch { }
        // Here Steps is the number of stored step messages. Example: child A with steps 1 and 2
        // plus child B with step 1 give 3.
        l.Steps = chat.Messages.Count(m => m.Role == "step" && m.N > 0 && (m.Run == l.Id || l.Children.Contains(m.Run ?? "")));
        live[chat.Id] = l;
        runningChats.Add(chat.Id);
        RefreshChats();
        if (cur == chat) {
            runWait = WaitMark();
            Msgs.Children.Add(runWait);
            SetSending(true);
        }
        // Each stream resumes after the highest step number stored for its run.
        Subscribe(l, 0);
    }

    // ----- The agent's question inside the chat -----

    void ShowCard(LiveRun l, string rid, RunCard card) {
        // A LiveRun holds at most one card, so a new question replaces the earlier one.
        RemoveCard(l);
        var chat = l.Chat;
        // waitingChats marks the chat as waiting for the user until RemoveCard runs.
        waitingChats.Add(chat.Id);
        RefreshChats();
        var b = Card();
        var sp = new StackPanel();
        FrameworkElement? cardTL = null;
        if (card.Kind == "permission") {
            sp.Children.Add(new TextBlock { Text = L.T("Allow this action?") + On(l, rid), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            sp.Children.Add(new TextBlock { Text = card.Action.Length > 0 ? card.Action : L.T("The agent wants to act on the phone."), TextWrapping = TextWrapping.Wrap, Foreground = Muted });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var allow = new Button { Content = L.T("Allow"), Style = (Style)FindResource("Solid"), Margin = new Thickness(0, 0, 8, 0) };
            var no = new Button { Content = L.T("Decline"), Style = (Style)FindResource("Outline") };
            // Allow and Decline answer with a boolean and no text; the card goes away even when
            // the answer fails, with the error shown as a toast.
            allow.Click += async (_, _) => { var err = await Runs.Answer(rid, card.Id, null, true); if (err != null) Toast(err, false); RemoveCard(l); };
            no.Click += async (_, _) => { var err = await Runs.Answer(rid, card.Id, null, false); if (err != null) Toast(err, false); RemoveCard(l); };
            row.Children.Add(allow); row.Children.Add(no);
            sp.Children.Add(row);
        } else {
            sp.Children.Add(new TextBlock { Text = L.T("The agent asks") + On(l, rid), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4), Foreground = Muted, FontSize = 12 });
            sp.Children.Add(new TextBlock { Text = card.Question, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
            var opts = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // At most eight options become buttons.
            foreach (var o in card.Options.Take(8)) {
                var opt = new Button { Content = o, Style = (Style)FindResource("Outline"), Margin = new Thickness(0, 0, 8, 8) };
                opt.Click += async (_, _) => { var err = await Runs.Answer(rid, card.Kind == "permission" ? card.Id : "", o); if (err != null) Toast(err, false); RemoveCard(l); };
                opts.Children.Add(opt);
            }
            sp.Children.Add(opts);
            // A question with no options always gets a text box, so it can still be answered.
            if (card.AllowText || card.Options.Count == 0) {
                var tb = new TextBox { Style = (Style)FindResource("Field"), MinHeight = 34, Margin = new Thickness(0, 4, 0, 0), AcceptsReturn = false };
                var ok = new Button { Content = L.T("Answer"), Style = (Style)FindResource("Solid"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                ok.Click += async (_, _) => {
                    // An empty answer is ignored and the card stays.
                    if (tb.Text.Length == 0) return;
                    var err = await Runs.Answer(rid, card.Id, tb.Text);
                    if (err != null) Toast(err, false); RemoveCard(l);
                };
                // Enter raises the Answer button's click, sending the same answer as a click.
                tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) ok.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent)); };
                sp.Children.Add(tb); sp.Children.Add(ok);
            }
        }
        b.Child = sp;
        cardTL = TL(b, DotAsk, 20);
        l.CardUI = cardTL;
        // PendingAdd here is paired with PendingRemove in RemoveCard, both keyed by chat and card
        // element.
        PendingAdd(chat, cardTL);
        if (cur == chat) {
            CloseLiveGroup();
            // The card goes in front of the waiting mark, or at the end when there is none.
            InsertBefore(runWait, cardTL);
            ScrollEnd();
        }
        Toast(card.Kind == "permission" ? L.T("The agent asks for permission") : L.T("The agent asked a question"), false);
    }

    void RemoveCard(LiveRun l) {
        // A second call does nothing, since CardUI is cleared at the end.
        if (l.CardUI == null) return;
        PendingRemove(l.Chat, l.CardUI);
        Msgs.Children.Remove(l.CardUI);
        l.CardUI = null;
        waitingChats.Remove(l.Chat.Id);
        RefreshChats();
    }

    Border Card() => new() {
        Background = (Brush)FindResource("CardBg"), CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 8, 0, 8),
        BorderBrush = new SolidColorBrush(Color.FromRgb(48, 48, 61)), BorderThickness = new Thickness(1),
    };

    /// <summary>Puts an element in front of the «run» mark, where the ended reply goes.</summary>
    void InsertBefore(FrameworkElement? before, FrameworkElement el) {
        // IndexOf gives -1 when the mark is no longer in the list, and the element is then
        // appended.
        int i = before == null ? -1 : Msgs.Children.IndexOf(before);
        if (i < 0) Msgs.Children.Add(el); else Msgs.Children.Insert(i, el);
    }

    void AddAgentText(Chat chat, string text, bool error) {
        // The message is added to the chat but not saved here.
        var msg = new Msg { Role = "assistant", Model = "Ixvanor AI", Content = text, Error = error };
        chat.Messages.Add(msg);
        if (cur == chat) {
            CloseLiveGroup();
            InsertBefore(runWait, TL(AssistBubble(msg, false, !error).Root, DotFor(msg), 14));
        }
    }
}
