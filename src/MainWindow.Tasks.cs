using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Ixvanor;

public partial class MainWindow
{
    // ================= Tasks (live in the account, shown here so they are never stranded) =================

    private async Task RenderTasks()
    {
        TasksSub.Visibility = Visibility.Collapsed;
        if (!Account.SignedIn)
        {
            TasksBar.Children.Clear();
            TasksList.Children.Clear();
            TasksList.Children.Add(Loading(L.T("Sign in to see your tasks.")));
            return;
        }
        // The loading placeholder appears only on the very first load; later reloads keep the old
        // rows until the new ones arrive.
        if (taskRows is null) { TasksList.Children.Clear(); TasksList.Children.Add(Loading("Loading…")); }
        JsonElement? dd;
        string url = $"/api/app/tasks.php?page={taskPage}&per={TaskPer}" +
                     $"&st={Uri.EscapeDataString(taskSt)}&ty={Uri.EscapeDataString(taskTy)}&q={Uri.EscapeDataString(taskQ.Trim())}";
        int load = ++taskLoads;
        try { dd = await Account.GetJson(url); }
        catch (Exception ex) { TasksList.Children.Clear(); TasksList.Children.Add(Loading(L.T("Tasks: {0}", ex.Message))); return; }
        // The user may have left the view, switched to the schedule tab or asked for another page
        // during the await; the stale result is then dropped.
        if (view != "tasks" || S.TasksTab == "schedule" || load != taskLoads) return;
        if (dd is not { } d || d.ValueKind != JsonValueKind.Object) { TasksBar.Children.Clear(); TasksList.Children.Clear();
            TasksList.Children.Add(Loading(L.T("Tasks live in your Ixvanor account - sign in with it to see them."))); return; }

        var rows = new List<TaskRow>();
        if (d.TryGetProperty("rows", out var val) && val.ValueKind == JsonValueKind.Array) foreach (var r in val.EnumerateArray())
            rows.Add(new TaskRow
            {
                Id = Api.J(r, "id"), Name = JText(r, "name"), Dev = JText(r, "dev"), Task = JText(r, "task"),
                Status = Api.J(r, "status"), StatusLabel = JText(r, "status_label"), Type = Api.J(r, "type"),
                TypeLabel = JText(r, "type_label"), DurText = Api.J(r, "dur_text"),
                Live = r.TryGetProperty("live", out var lx) && lx.ValueKind == JsonValueKind.True,
                At = DateTime.TryParse(Api.J(r, "at"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t.ToLocalTime() : System.DateTime.MinValue,
            });
        taskRows = rows;
        // Page and page count are clamped to at least 1, so an empty result still reads as page 1
        // of 1.
        taskTotal = JInt(d, "total"); taskPage = System.Math.Max(1, JInt(d, "page")); taskPages = System.Math.Max(1, JInt(d, "pages"));
        // The counts are cleared first, so a response without "counts" shows zeros rather than the
        // previous numbers.
        taskTypeN.Clear();
        taskStN.Clear();
        taskAll = 0;
        if (d.TryGetProperty("counts", out var cts) && cts.ValueKind == JsonValueKind.Object)
        {
            taskAll = JInt(cts, "all");
            if (cts.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.Object)
                foreach (var p in ty.EnumerateObject()) taskTypeN[p.Name] = p.Value.GetInt32();
            if (cts.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Object)
                foreach (var p in st.EnumerateObject()) taskStN[p.Name] = p.Value.GetInt32();
        }

        // The bar goes in once, so rebuilding the page does not take its filter popups down with it.
        if (TasksBar.Children.Count == 0) TasksBar.Children.Add(TaskBar());
        TasksList.Children.Clear();
        // taskTable is replaced on each load, so RenderTaskTable always draws into the current
        // panel.
        TasksList.Children.Add(taskTable = new StackPanel());
        RenderTaskTable();
    }
    StackPanel taskTable;
    int taskLoads;            // counts the task pages asked for; only the newest answer is shown
    List<TaskRow>? taskRows;  // the page as last loaded; null until the first answer
    int taskTotal;            // tasks the filters match, over all pages
    int taskAll;              // tasks in the account, whatever the filters

    // A filter option's count; an option the site did not count reads 0.
    static int CountOf(Dictionary<string, int> counts, string key) => counts.GetValueOrDefault(key);

    /// <summary>
    /// Any filter change returns to page 1, since the old page may not exist under the new filter.
    /// </summary>
    private void TaskReload() { taskPage = 1; _ = RenderTasks(); }

    // One bar: search, status, type.
    private System.Windows.UIElement TaskBar()
    {
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        bar.Children.Add(SearchField(L.T("Search activity…"), taskQ, q =>
        {
            taskQ = q;
            // The single shared timer is restarted on every keystroke, so only a pause of 350 ms
            // triggers a reload.
            taskQTimer ??= new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
            // The handler is removed before it is added, so it stays attached only once however
            // many keystrokes arrive.
            taskQTimer.Stop(); taskQTimer.Tick -= TaskQTick; taskQTimer.Tick += TaskQTick; taskQTimer.Start();
        }, SearchW));
        bar.Children.Add(NetFilter("\uE9D9", L.T("Status"), new[] {
            ("", L.T("All")), ("done", L.T("Done")), ("failed", L.T("Failed")), ("stopped", L.T("Stopped")),
        }, () => taskSt, v => taskSt = v, false, TaskReload, c => (c.Length == 0 ? taskAll : CountOf(taskStN, c)).ToString()));
        bar.Children.Add(NetFilter("\uE8FD", L.T("Type"), new[] {
            ("", L.T("All")), ("task", L.T("Tasks")), ("chat", L.T("Chats")), ("schedule", L.T("Schedules")),
        }, () => taskTy, v => taskTy = v, false, TaskReload, c => (c.Length == 0 ? taskAll : CountOf(taskTypeN, c)).ToString()));
        return bar;
    }
    DispatcherTimer taskQTimer;

    // 350 ms: one keystroke is not a reason to requery and repaint the list.
    private void TaskQTick(object sender, EventArgs e) { taskQTimer?.Stop(); TaskReload(); }

    // The fields of the site's pages (tasks, schedules) and of the wall player's messages.
    static string JText(JsonElement e, string n) => Str(e, n);
    static int JInt(JsonElement e, string n) => Api.JInt(e, n);
    static List<string> JStrs(JsonElement e, string n) => Cab.Strs(e, n);
    static List<int> JInts(JsonElement e, string n) => Cab.Ints(e, n);
    static double JNum(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
