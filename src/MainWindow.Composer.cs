/*
 * Builds the menus and handlers for the chat window's composer and sidebar: the model, mode and
 * device pills, the filtered chat list with its status badges, the per-chat options menu, the
 * empty-chat landing layout, and sending. Mode and device picks are written to the open chat
 * `cur`, which is saved only once it has messages. Send_Click either passes text to the chat's
 * running task through MessageRun or uploads pending files and starts a new run through StartRun.
 * The handlers share `cur`, `chats`, `view`, `pending`, the running and waiting chat sets, and the
 * `suppress` flag that RefreshChats raises so that its own list updates do not switch chats.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Ixvanor;

public partial class MainWindow : FluentWindow
{
    private void ModelBtn_Click(object sender, RoutedEventArgs e)
    {
        // The named menu is rebuilt on every click, so it is cleared first; otherwise its entries
        // would pile up with each opening.
        ModelMenu.Items.Clear();
        string caption = L.T("Runs on Ixvanor servers with your account: sees the screen, taps and types on the phone, asks you when unsure. Other models connect through the API and MCP (dashboard → Settings → Connections).");
        var info = new StackPanel { Margin = new Thickness(0, 2, 0, 2), MaxWidth = 380 };
        info.Children.Add(new TextBlock { Text = "Ixvanor AI", FontWeight = FontWeights.SemiBold });
        info.Children.Add(new TextBlock { Text = caption, FontSize = 11.5, Foreground = Faint, TextWrapping = TextWrapping.Wrap });
        // The caption panel goes in as a disabled item, so it can be read but not clicked.
        ModelMenu.Items.Add(new MenuItem { Header = info, IsEnabled = false });
        ModelMenu.Items.Add(new Separator());
        var agent = new MenuItem { Header = L.T("Agent settings…") };
        // Opens the settings view, then selects its behavior tab.
        agent.Click += (_, _) => { ShowView("settings"); SetTab("behavior"); };
        ModelMenu.Items.Add(agent);
        ModelMenu.PlacementTarget = ModelBtn;
        ModelMenu.Placement = PlacementMode.Top;
        ModelMenu.IsOpen = true;
    }

    // --- mode pill ----------------------------------------------------------
    private void ModeBtn_Click(object sender, RoutedEventArgs e)
    {
        ModeMenu.Items.Clear();
        foreach (var (key, name, caption) in Modes.All)
        {
            var info = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            // The current mode's name is bold and its item is checked.
            info.Children.Add(new TextBlock { Text = name, FontWeight = key == cur.Mode ? FontWeights.SemiBold : FontWeights.Normal });
            info.Children.Add(new TextBlock { Text = caption, FontSize = 11.5, Foreground = Faint, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
            var mi = new MenuItem { Header = info, IsCheckable = true, IsChecked = key == cur.Mode, Tag = key };
            mi.Click += (_, _) =>
            {
                // The key is read back from the item's Tag.
                cur.Mode = (string)mi.Tag;
                if (cur.Messages.Count > 0) Store.SaveChat(cur);   // a new chat's mode waits for its first send
                UpdateHeader();
            };
            ModeMenu.Items.Add(mi);
        }
        ModeMenu.PlacementTarget = ModeBtn;
        ModeMenu.Placement = PlacementMode.Top;
        ModeMenu.IsOpen = true;
    }

    // --- device pill --------------------------------------------------------
    private void DeviceBtn_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the model and mode menus, this one is a new ContextMenu on each click, so there
        // is nothing to clear.
        var menu = new ContextMenu();
        // A null device is the "any" choice. With two or more devices its label says the task runs
        // on every running phone.
        var any = new MenuItem { Header = Api.Devices.Count > 1 ? L.T("All phones (the task runs on every running phone)") : L.T("Any phone"), IsCheckable = true, IsChecked = cur.Device is null };
        any.Click += (_, _) => { cur.Device = null; if (cur.Messages.Count > 0) Store.SaveChat(cur); UpdateHeader(); };
        menu.Items.Add(any);
        // The separator is added only when at least one device follows it.
        if (Api.Devices.Count > 0) menu.Items.Add(new Separator());
        foreach (var d in Api.Devices)
        {
            // Devices are matched to the chat by Name, so the item checked is the one whose name
            // equals cur.Device.
            var mi = new MenuItem { Header = DeviceRow(d), IsCheckable = true, IsChecked = cur.Device == d.Name, Tag = d.Name };
            mi.Click += (_, _) =>
            {
                cur.Device = (string)mi.Tag;
                if (cur.Messages.Count > 0) Store.SaveChat(cur);
                UpdateHeader();
                PhoneSelect((string)mi.Tag, shot: false);     // preview the pick, without starting the stream
                // The right panel is opened only if it is not already visible.
                if (RightPanel.Visibility != Visibility.Visible) OpenRight();
            };
            menu.Items.Add(mi);
        }
        menu.PlacementTarget = DeviceBtn;
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }

    /// <summary>
    /// One device row: a 7-pixel state dot, the title, then the spec in smaller faint text.
    /// </summary>
    StackPanel DeviceRow(Device d)
    {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        p.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = StateBrush(d), Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = d.Title, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = d.Spec, Foreground = Faint, FontSize = 12, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        return p;
    }

    /// <summary>
    /// Any state not listed, including null, gets gray.
    /// </summary>
    static Brush StateBrush(Device d) => d.State switch
    {
        "running" => Palette.Green,
        "starting" => Palette.Amber,
        "error" => Palette.Red,
        _ => Palette.Gray,
    };

    void RefreshChats()
    {
        // Assigning ItemsSource and SelectedItem below raises SelectionChanged. The flag makes
        // ChatList_SelectionChanged ignore those events, so a refresh never switches chats.
        suppress = true;
        string q = Search.Text.Trim();
        // The conditional binds loosest. In archive view only archived chats pass. Otherwise
        // unarchived chats pass, plus the open chat even if it is archived. An empty query matches
        // all. Pinned chats sort first, then the most recently updated.
        var list = chats
            .Where(c => showArchive ? c.Archived : !c.Archived || c == cur)
            .Where(c => q.Length == 0 || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                                      || c.Messages.Any(m => m.Role is "user" or "assistant" && m.Content.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(c => c.Pinned).ThenByDescending(c => c.Updated).ToList();
        foreach (var c in list)
        {
            var last = c.Messages.LastOrDefault(m => m.Role is "user" or "assistant");
            // The badge follows a fixed priority: run, wait, err, unread, none. A chat that is
            // running and unread shows "run". "err" applies only when the last user or assistant
            // message is an assistant message with Error set.
            c.Status = runningChats.Contains(c.Id) ? "run" : waitingChats.Contains(c.Id) ? "wait" : last?.Role == "assistant" && last.Error ? "err" : c.Unread ? "unread" : "";
        }
        ChatList.ItemsSource = list;
        // The row is highlighted only in chat view and only if the open chat survived the filter.
        ChatList.SelectedItem = view == "chat" && list.Contains(cur) ? cur : null;
        NavTasksDot.Visibility = runningChats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NavAIDot.Visibility = runningChats.Count > 0 && view != "chat" ? Visibility.Visible : Visibility.Collapsed;   // something is still on: say so when nothing here is
        suppress = false;
    }


    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    { SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RefreshChats(); }

    private void ChatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by RefreshChats and changes that leave no chat selected.
        if (suppress || ChatList.SelectedItem is not Chat c) return;
        // The view switches even when the same chat is clicked, so clicking the open chat from
        // another page returns to it.
        if (view != "chat") ShowView("chat");
        if (c == cur) return;
        ShowChat(c);
    }

    // Right-click the row, or the dots button that appears on it (ChatMore_Click) - every way
    // chats get renamed, archived or deleted goes through ChatMenu.
    private void ChatList_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not System.Windows.DependencyObject src) return;
        // ContainerFromElement walks up from the clicked element to its row. A click outside any
        // row gives null and is ignored.
        var item = ItemsControl.ContainerFromElement(ChatList, src) as ListBoxItem;
        if (item?.DataContext is not Chat c) return;
        // Selecting the row raises ChatList_SelectionChanged, which also opens that chat.
        item.IsSelected = true;
        ChatMenu(c, item);
        e.Handled = true;
    }

    private void ChatMore_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is Chat c) ChatMenu(c, (FrameworkElement)sender);
        // Marked handled so the click does not bubble further up the row.
        e.Handled = true;
    }

    // The chat options menu: rename, fork, pin, archive, delete.
    // Shared by every chat row and the open chat's title pill.
    void ChatMenu(Chat c, FrameworkElement at)
    {
        var menu = new ContextMenu();
        // Each key maps to its action, so pressing R, F, P, A or D while the menu is open runs
        // that action without a click.
        var acts = new Dictionary<Key, Action>();
        void Add(string text, Key key, Action act, bool danger = false)
        { menu.Items.Add(IconItem(text, key, act, danger)); acts[key] = act; }
        Add(L.T("Rename"), Key.R, () => Rename(c));
        Add(L.T("Fork"), Key.F, () => ForkChat(c));
        // Toggles the pin, saves, and refreshes so the chat moves into or out of the pinned group
        // at the top.
        Add(c.Pinned ? L.T("Unpin") : L.T("Pin"), Key.P, () => { c.Pinned = !c.Pinned; Store.SaveChat(c); RefreshChats(); });
        menu.Items.Add(new Separator());
        Add(c.Archived ? L.T("Unarchive") : L.T("Archive"), Key.A, () => Archive(c));
        Add(L.T("Delete"), Key.D, () => Delete(c), true);
        // Keys with no action are left unhandled and reach the menu as usual.
        menu.PreviewKeyDown += (_, e) => { if (acts.TryGetValue(e.Key, out var a)) { a(); e.Handled = true; } };
        menu.PlacementTarget = at;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    // The conversation copied into a new chat - gone back to start the same after a dead end.
    void ForkChat(Chat c)
    {
        // A chat whose agent is still live cannot be forked.
        if (LiveOf(c) != null)
        { Toast(L.T("Wait until the agent finishes, then fork"), false); return; }
        // The JSON round trip builds new Msg objects, so the fork's messages are separate from the
        // original's. A null result becomes an empty list.
        var json = JsonSerializer.Serialize(c.Messages);
        var n = new Chat
        {
            Title = L.T("{0} (fork)", c.Title),
            TitleOwn = true,
            Mode = c.Mode,
            Device = c.Device,
            ModelName = c.ModelName,
            Messages = JsonSerializer.Deserialize<List<Msg>>(json) ?? new(),
        };
        n.Messages.RemoveAll(x => x.Queued);     // a queued message was never sent
        // Unlike a new chat from NewChat_Click, a fork goes to the top of the list and is saved at
        // once, before any send.
        chats.Insert(0, n);
        Store.SaveChat(n);
        ShowView("chat");
        ShowChat(n);
        // The refresh runs after ShowChat so the list selects the new `cur`.
        RefreshChats();
        Toast(L.T("Forked - the original chat is unchanged"), false);
    }

    // The open chat's title pill: the chat menu - the same pill shape as the mode / model one.
    private void ChatTitle_Click(object sender, RoutedEventArgs e)
    {
        // A chat with no messages gets no options menu.
        if (cur.Messages.Count == 0) return;
        ChatMenu(cur, ChatTitleBtn);
    }

    // The title column tracks the content column's right edge (the top buttons' footprint) and
    // sits where the content column ends, not where the window does - so the centred chat
    // title lands over the content, wherever the drag point is.
    void TitleAlign()
    {
        // `b` is one top button's footprint: its width plus its right margin. Before layout
        // ActualWidth is 0, so BarH stands in.
        double b = TopMore.ActualWidth > 0 ? TopMore.ActualWidth + TopMore.Margin.Right : BarH;
        double x0 = TopLeft.Margin.Left + 4 * b;
        // With a left margin of 8 and b = 40, x0 is 168. A 300-pixel side column then gives a
        // spacer of 300 − 168 + 14 = 146. A narrower column is held at 8.
        TitleSpacer.Width = Math.Max(8, SideCol.ActualWidth - x0 + 14);
        bool chat = view == "chat";
        ChatTitleBtn.Visibility = chat ? Visibility.Visible : Visibility.Collapsed;
        ChatDrawerBtn.Visibility = chat ? Visibility.Visible : Visibility.Collapsed;
        PageTitleBar.Text = view switch
        {
            "dashboard" => L.T("Dashboard"),
            "devices" => L.T("Devices"),
            "network" => L.T("Network"),
            "apps" => L.T("Apps"),
            "library" => L.T("Library"),
            "tasks" => L.T("Tasks"),
            "support" => L.T("Support"),
            "settings" => L.T("Settings"),
            "shop" => L.T("Shop"),
            _ => "",
        };
        // Hidden in chat view, where the chat title pill is used, and for views with no title.
        PageTitleBar.Visibility = !chat && PageTitleBar.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- chats --------------------------------------------------------------
    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        ShowView("chat");
        // An empty open chat is reused instead of replaced. A new chat takes the default mode and
        // the selected phone; an empty selection becomes null.
        if (cur.Messages.Count > 0) ShowChat(new Chat { Mode = S.Mode, Device = phoneSel.Length > 0 ? phoneSel : null });
        RefreshChats();
        Input.Focus();
    }

    void ShowChat(Chat c)
    {
        cur = c;
        // Clearing the unread flag is saved at once so the badge stays cleared.
        if (c.Unread) { c.Unread = false; Store.SaveChat(c); }
        S.LastChat = c.Id;
        SaveSettings();
        ChatTitle.Text = c.Title;
        Msgs.Children.Clear();
        // The cleared message panel removed the old run's elements, so the references to them are
        // dropped before rendering.
        runWait = null; liveGroup = null;
        RenderAll(c);
        // Live run state is restored after RenderAll has rebuilt the messages.
        RestoreLive(c);
        NavRecord();
        UpdateHero();
        UpdateHeader();
        // Switch to the phone the chat was using.
        if (c.Device != null && c.Device != phoneSel && Api.Devices.Any(d => d.Name == c.Device)) PhoneSelect(c.Device, shot: false);
        ScrollEnd();
    }

    // The empty-chat landing layout: the input sits mid-screen under the greeting
    // (StackPanel + VerticalAlignment="Center"). Once there are messages the input is pinned
    // at the bottom and the greeting is hidden.
    void UpdateHero()
    {
        bool empty = cur.Messages.Count == 0;
        HeroPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ComposerPanel.VerticalAlignment = empty ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Bottom;
        ComposerPanel.Margin = empty ? new Thickness(40, 0, 40, 120) : new Thickness(40, 4, 40, 18);
        // The greeting, subtitle and chips are filled only for an empty chat.
        if (!empty) return;
        var name = S.UserName.Trim();
        HeroText.Text = name.Length > 0 ? L.T("What shall we do, {0}?", name) : L.T("What shall we do on your phones?");
        int n = Api.Devices.Count, running = Api.Devices.Count(d => d.Running);
        // With 3 phones and 1 running, the last branch gives "3 phones, 1 running…". Signed-out,
        // no-phone and none-running cases come first.
        HeroSub.Text = !Account.SignedIn ? L.T("Sign in to see your phones.")
            : n == 0 ? L.T("No phones yet - create one at ixvanor.com, then come back.")
            : running == 0 ? n == 1 ? L.T("1 phone, none running - start one in the phone panel, then give the agent a task.") : L.T("{0} phones, none running - start one in the phone panel, then give the agent a task.", n)
            : n == 1 ? L.T("1 phone, {0} running. Ask in plain words - the agent will look at the screen and act.", running) : L.T("{0} phones, {1} running. Ask in plain words - the agent will look at the screen and act.", n, running);
        HeroChips.Children.Clear();
        foreach (var q in new[] { L.T("What is on the screen now?"), L.T("Open Chrome and search for the weather"), L.T("What can you do for me?") })
        {
            var (s, b) = (q, new Button { Style = (Style)FindResource("Pill"), Content = q, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 12, 6) });
            // A chip fills the input with its question and sends it as if the send button were
            // pressed.
            b.Click += (_, _) => { Input.Text = s; Send_Click(b, new RoutedEventArgs()); };
            HeroChips.Children.Add(b);
        }
    }

    // --- composer -------------------------------------------------------------
    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    { InputHint.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; UpdateSendIcon(); }

    // The round composer button changes job: an arrow to send once there is text or a file,
    // and a stop square while the open chat's task is running (and the box is empty).
    // Mid-run a typed message goes to the running task, which reads it before its next step.
    void UpdateSendIcon()
    {
        // Text counts only when it is not whitespace. Any pending file also counts.
        bool has = Input.Text.Trim().Length > 0 || pending.Count > 0;
        bool running = LiveOf(cur) != null;
        // With a task running and text typed, the icon stays an arrow and the tooltip says the
        // agent reads it before its next step.
        bool stopping = running && !has;
        SendIcon.Symbol = stopping ? SymbolRegular.Stop24 : SymbolRegular.ArrowUp24;
        SendBtn.ToolTip = stopping ? L.T("Stop the task")
            : running ? L.T("Send to the agent: it reads it before the next step")
            : L.T("Send (Enter)");
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is not handled here, so the box keeps its default newline behavior.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        { e.Handled = true; Send_Click(sender, e); }
        else if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && Clipboard.ContainsImage())
        {
            e.Handled = true;                                    // an image on the clipboard is pasted as an attachment
            if (Clipboard.GetImage() is { } img) AddPicture(img);
        }
        else if (e.Key == Key.Escape && LiveOf(cur) != null) StopRun(cur);   // Escape stops the task running
    }

    /// <summary>
    /// Files stays null, not an empty list, when nothing is pending.
    /// </summary>
    Msg MakeUserMsg(string text) => new()
    {
        Role = "user", Content = text, Image = attach,
        Files = pending.Count > 0 ? pending.Select(p => new FileAtt { Name = p.Name, Id = p.LibId, Kind = p.Kind, Size = p.Size }).ToList() : null,
    };

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        string text = Input.Text.Trim();
        bool hasFiles = pending.Count > 0;
        // Mid-run: a typed message goes to the running task instead of starting a new one.
        if (LiveOf(cur) is { } live)
        {
            // An empty send while running stops the task, matching the stop icon.
            if (text.Length == 0 && !hasFiles) { StopRun(cur); return; }
            if (hasFiles)                                       // the run's inputs are fixed - a redirect is text, or a fresh task
            {
                Toast(L.T("Files go with a new task - wait for this one to finish or stop it. The text is sent without them."), text.Length == 0);
                if (text.Length == 0) return;
            }
            // The message to the running task carries text only, with no files or image.
            var um = new Msg { Role = "user", Content = text };
            cur.Messages.Add(um);
            CloseLiveGroup();
            // Placed before the run's wait indicator, so the bubble sits above it.
            InsertBefore(runWait, UserBubble(um));
            Input.Clear();
            ScrollEnd();
            Store.SaveChat(cur);
            await MessageRun(cur, um.Content);
            return;
        }
        if (text.Length == 0 && !hasFiles) return;
        if (!Account.SignedIn) { ShowLogin(null); return; }

        // The model name is set only on a chat's first message.
        if (cur.Messages.Count == 0) cur.ModelName = "Ixvanor AI";

        // If the upload fails, sending stops here, and the text and attachments stay in place
        // because nothing has been cleared yet.
        if (hasFiles && !await UploadPending()) return;
        bool defaulted = text.Length == 0;
        if (defaulted) text = L.T("Use the attached files.");     // a task needs text
        var um2 = MakeUserMsg(text);
        if (cur.Messages.Count == 0)
        {
            // A first message sets the title: the first file's name, or "Files", when the text was
            // defaulted; otherwise a shortened form of the text.
            cur.Title = defaulted ? (um2.Files?.FirstOrDefault()?.Name ?? L.T("Files")) : ShortTitle(text);
            ChatTitle.Text = cur.Title;
        }
        cur.Messages.Add(um2);
        if (!chats.Contains(cur)) chats.Insert(0, cur);         // the chat appears in the list when it starts
        UpdateHero();
        Msgs.Children.Add(UserBubble(um2));
        Input.Clear();
        ClearAttachments();
        UpdateHeader();
        RefreshChats();
        ScrollEnd();
        // The run gets the message text and the library ids of its attached files.
        await StartRun(cur, um2.Content, Attachments.LibIds(um2));
    }

    private void ThinkBtn_Changed(object sender, RoutedEventArgs e)
    {
        // Only an explicit true counts as on; unchecked or indeterminate saves false.
        S.Think = ThinkBtn.IsChecked == true;
        SaveSettings();
    }

    // The account's library files and folders - cached, so the attach menu opens
    // without a round trip.
    async Task<LibView> LibKinds(bool fresh = false)
    {
        // The cached view is returned unless a fresh load is asked for.
        if (libCache != null && !fresh) return libCache;
        try { libCache = await Cab.Library(); }
        catch (Exception ex) { Paths.Log("library: " + ex.Message); }
        return libCache;
    }

    /// <summary>
    /// Integer division for KB, with a minimum of 1: 500 bytes gives "1 KB" and 1536 gives "1 KB".
    /// 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    static string Mb(long b) => b < 1048576 ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1048576.0:0.#} MB";

    // Attach: from this computer, or from the Ixvanor library.
    // While a task is running files are refused - they go with a new task.
    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        // Attaching is refused while the open chat's task is live, matching the rule in
        // Send_Click.
        if (LiveOf(cur) != null) { Toast(L.T("Files go with a new task - wait for this one to finish or stop it"), false); return; }
        var m = new ContextMenu { PlacementTarget = AttachBtn, Placement = PlacementMode.Top, VerticalOffset = -6 };
        m.Items.Add(IconItem("\uE898", L.T("Upload from this computer"), () =>
        {
            var d = new OpenFileDialog { Filter = L.T("All files") + "|*.*", Multiselect = true };
            // Multiselect is on, so every chosen file is added in one call.
            if (d.ShowDialog(this) == true) AddFiles(d.FileNames);
        }, false));
        m.Items.Add(IconItem("\uE8F1", L.T("From Library"), () => PickFromLibrary(), false));
        m.IsOpen = true;
    }
}
