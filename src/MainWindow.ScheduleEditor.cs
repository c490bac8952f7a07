/*
 * Builds the schedule editor dialog and the settings overlay of the main window. EditSchedule
 * fills a form from an existing card, a template tuple or blanks. It waits for Dialog to be
 * confirmed, turns the form into one JSON body with op "add" or "edit", posts it to the schedules
 * endpoint, shows a toast and re-renders the list. OpenSettings attaches the overlay handlers
 * once, shows the overlay and calls FillSettings, which loads the fields from S and Account and
 * ends with SetTab. SetTab shows only the chosen pane and highlights its nav button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Ixvanor;

public partial class MainWindow
{
    /// <summary>
    /// Names the schedule in the confirmation, or a short form of its task when the name is empty;
    /// declining the dialog returns without calling SchedAct.
    /// </summary>
    private async Task SchedDelete(SchedCard s)
    {
        var msg = new TextBlock
        {
            Text = L.T("«{0}» will not run any more. Past runs stay in Tasks.", s.Name.Length > 0 ? s.Name : ShortTitle(s.Task)),
            TextWrapping = TextWrapping.Wrap, Foreground = Muted, Width = 400,
        };
        if (!await Dialog(L.T("Delete the schedule?"), msg, L.T("Delete"))) return;
        await SchedAct("delete", s, L.T("Deleting…"), L.T("Deleted"));
    }

    // A blank task to fill in.
    private async Task NewSchedule()
    {
        // With both arguments null the form starts empty, the icon is "clock" and every day is
        // checked.
        await EditSchedule(null, null);
    }

    private void SchedView_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag holds the view key, which is stored before repainting so
        // PaintSchedules reads the new view.
        schedView = (string)((FrameworkElement)sender).Tag;
        PaintSchedules();
    }

    // The schedule card: what should happen (name, task), when and on which days, optional minute lists.
    private async Task EditSchedule(SchedCard ed, (string Key, string Icon, string Name, string Hint, string At, string Task)? tpl = null)
    {
        // Signed-out users get the login and users with no phones get a toast, so in both cases
        // the dialog never opens.
        if (!Account.SignedIn) { ShowLogin(null); return; }
        if (schedPhones.Count == 0) { Toast(L.T("No phones yet - create one at ixvanor.com"), error: false); return; }
        var panel = new StackPanel { Width = 520 };
        // The icon comes from the card if it is non-empty, else from the template, else "clock".
        // The menu handlers overwrite this captured local, so the body posted later carries the
        // last icon picked.
        string ico = ed?.Icon is { Length: > 0 } ic ? ic : tpl?.Icon ?? "clock";

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var icBtn = new Button
        {
            Style = (Style)FindResource("Outline"), Width = BarH, Height = BarH, Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 10, 0), ToolTip = "Icon",
            Content = G(SchedGlyph(ico), 15, TextBrush),
        };
        var icMenu = new ContextMenu();
        foreach (var (iname, glyph) in SchedIcons)
        {
            // pick is the name this menu item writes into ico and shows on the button.
            string pick = iname;
            var mi = new MenuItem { Header = iname, Icon = G(glyph, 13, TextBrush) };
            mi.Click += (_, _) => { ico = pick; SchedIconShow(icBtn, pick); };
            icMenu.Items.Add(mi);
        }
        icBtn.Click += (_, _) => SchedIconMenu(icBtn, icMenu);
        DockPanel.SetDock(icBtn, Dock.Left);
        head.Children.Add(icBtn);
        var name = new TextBox { Style = (Style)FindResource("Field"), Text = ed?.Name ?? tpl?.Name ?? "", VerticalContentAlignment = VerticalAlignment.Center,
                                 ToolTip = L.T("Name (optional)") };
        head.Children.Add(name);
        panel.Children.Add(head);

        panel.Children.Add(new TextBlock { Text = L.T("What should the phones do?"), Foreground = Muted,
            FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6) });
        var task = new TextBox { Style = (Style)FindResource("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                             MinHeight = 80, VerticalContentAlignment = VerticalAlignment.Top, Text = ed?.Task ?? tpl?.Task ?? "" };
        panel.Children.Add(task);

        var when = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        when.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        when.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var timeCol = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        timeCol.Children.Add(new TextBlock { Text = L.T("Time"), Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6) });
        // The default time is the next full hour: at 14:37 it gives "15:00", and at 23:37 it gives
        // "00:00".
        string h = DateTime.Now.AddHours(1).ToString("HH:00");
        var at = new TextBox { Style = (Style)FindResource("Field"), Text = (ed?.At is { Length: > 0 } was ? was : tpl?.At ?? h),
                               FontFamily = (FontFamily)FindResource("Mono") };
        timeCol.Children.Add(at);
        Put(when, 0, timeCol);

        var repCol = new StackPanel();
        repCol.Children.Add(new TextBlock { Text = L.T("Repeat"), Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6) });
        var every = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 34 };
        every.Items.Add(L.T("Every day at this time"));
        every.Items.Add(L.T("Every hour at these minutes"));
        // Only an Every of exactly "hour" selects the hourly option; templates and any other value
        // start on daily.
        every.SelectedIndex = ed?.Every == "hour" ? 1 : 0;
        repCol.Children.Add(every);
        Put(when, 1, repCol);
        panel.Children.Add(when);

        panel.Children.Add(new TextBlock { Text = L.T("Days"), Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 12, 0, 6) });
        var days = new WrapPanel();
        var dayBoxes = new List<ToggleButton>();
        // Days are numbered 1 for Monday through 7 for Sunday, and these numbers sit in each
        // chip's Tag and are posted as they are.
        foreach (var (label, dn) in new[] { (L.T("Mon"), 1), (L.T("Tue"), 2), (L.T("Wed"), 3), (L.T("Thu"), 4), (L.T("Fri"), 5), (L.T("Sat"), 6), (L.T("Sun"), 7) })
        {
            // On a new schedule, or on a card with no days, every chip is checked; otherwise only
            // the card's days are checked.
            var b = new ToggleButton { Style = (Style)FindResource("Chip"), Content = label, Tag = dn,
                                       IsChecked = ed == null || ed.Days.Count == 0 || ed.Days.Contains(dn),
                                       Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 4, 10, 4) };
            dayBoxes.Add(b);
            days.Children.Add(b);
        }
        panel.Children.Add(days);

        panel.Children.Add(new TextBlock { Text = L.T("Phones"), Foreground = Muted, FontSize = 12.5, Margin = new Thickness(0, 8, 0, 6) });
        var phoneBox = new StackPanel();
        var pBoxes = new List<(System.Windows.Controls.CheckBox Box, string Alias)>();
        foreach (var (alias, title, running) in schedPhones)
        {
            var row = new DockPanel { Width = 480 };
            var status = new TextBlock { Text = running ? L.T("Running") : L.T("Stopped"),
                Foreground = running ? Palette.Green : Faint, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(status, Dock.Right);
            row.Children.Add(status);
            row.Children.Add(new TextBlock { Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var cb = new System.Windows.Controls.CheckBox { Content = row, Foreground = TextBrush,
                                     Margin = new Thickness(0, 3, 0, 3),
                                     IsChecked = ed != null ? ed.Phones.Contains(alias) : (alias == phoneSel || schedPhones.Count == 1) };
            pBoxes.Add((cb, alias));
            phoneBox.Children.Add(cb);
        }
        panel.Children.Add(new ScrollViewer { Content = phoneBox, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(new TextBlock
        {
            Text = L.T("A stopped phone is skipped. Times are in this PC's time zone") +
                (ed is { Tz.Length: > 0 } && ed.Tz != ViewerTz() ? " " + L.T("(this one runs in {0})", ed.Tz) : "") + ".",
            Foreground = Faint, FontSize = 11.5, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
        });

        // Only existing cards get the last-runs line and the action buttons. These buttons act at
        // once through their own calls, whether or not the dialog is later saved.
        if (ed != null)
        {
            if (ed.LastRuns.Count > 0)
                panel.Children.Add(new TextBlock
                {
                    Text = L.T("Last runs: {0}", string.Join(" · ", ed.LastRuns.Select(r => r.When + " " + r.How))),
                    Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
                });
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                           Margin = new Thickness(0, 14, 0, 0) };
            actions.Children.Add(SchedButton(L.T("Run now"), () => SchedRun(ed)));
            actions.Children.Add(SchedButton(ed.Enabled ? L.T("Pause") : L.T("Turn on"), () => SchedToggle(ed)));
            actions.Children.Add(SchedButton(L.T("Delete"), async () => { await SchedDelete(ed); }, danger: true));
            panel.Children.Add(actions);
        }

        // Focus is set on Loaded because the box is not yet shown while the dialog is being built.
        task.Loaded += (_, _) => task.Focus();
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 600, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Cancelling returns here, so nothing is posted and the list is not re-rendered.
        if (!await Dialog(ed != null ? L.T("Edit task") : L.T("New task"), scroll, ed != null ? L.T("Save") : L.T("Create"))) return;

        string t = at.Text.Trim();
        // Only a one-digit hour is padded, so "9:30" becomes "09:30"; any other text is sent
        // trimmed but otherwise as typed.
        if (t.Length == 4 && t[1] == ':') t = "0" + t;
        // If every day is unchecked, an empty list is sent.
        var weekdays = dayBoxes.Where(b => b.IsChecked == true).Select(b => (int)b.Tag!).ToList();
        // The form's time always comes first in the list. On edit, the card's extra times are
        // appended after it with freq reduced to "hour" or "day", and an "api" trigger is re-added
        // so saving keeps it.
        var when2 = new List<object> { new { type = "time", freq = every.SelectedIndex == 1 ? "hour" : "day",
                                              value = t, days = weekdays } };
        if (ed != null) foreach (var (m, fr, dd) in ed.More)
            when2.Add(new { type = "time", freq = fr == "hour" ? "hour" : "day", value = m, days = dd });
        if (ed?.Trigger == "api") when2.Add(new { type = "api" });

        // Adding sends an empty id. The time zone stays the card's own when it has one; otherwise
        // it is this PC's.
        var body = new
        {
            op = ed != null ? "edit" : "add", id = ed?.Id ?? "",
            name = name.Text.Trim(), icon = ico, task = task.Text.Trim(),
            phones = pBoxes.Where(p => p.Box.IsChecked == true).Select(p => p.Alias).ToList(),
            when = when2,
            tz = ed is { Tz.Length: > 0 } ? ed.Tz : ViewerTz(),
        };
        var res = await Account.PostJson("/api/app/schedules.php", body);
        // Success needs a response whose "ok" is JSON true; a missing field, a string or a number
        // all count as failure.
        bool ok = res is { } jj && jj.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        // On failure the server's non-empty "error" text is shown; otherwise, including when there
        // is no response, a generic retry message is shown.
        string saidErr = ok ? ed != null ? L.T("Saved") : L.T("Schedule created")
                            : ((res is { } got ? Api.J(got, "error") : "") is { Length: > 0 } e ? e : L.T("The site did not answer - try again"));
        Toast(saidErr, error: !ok);
        // After a success the view switches to "your" so the result is listed; the list is
        // re-rendered whether or not the save succeeded.
        if (ok) schedView = "your";
        await RenderSchedules();
    }

    // ----- Settings -------------------------------------------------

    bool setWired;                           // the overlay's own handlers are attached
    // The settings demo is never shown: the panes show the account as the site reports it.
    static bool setDemo => false;
    /// <summary>
    /// Both flags are constant false, so every "|| setDemoUi" test below reduces to
    /// Account.SignedIn.
    /// </summary>
    static bool setDemoUi => false;

    private void FillSettings()
    {
        // SetTab comes last so that any tab-specific loading starts after the fields are filled.
        SettingsAccount();
        UserNameBox.Text = S.UserName;
        SysPrompt.Text = S.SystemPrompt;
        PhoneAutoTgl.IsChecked = S.PhoneAuto;
        IxvanorModelMsg.Text = Account.SignedIn || setDemoUi
            ? L.T("Sees the screen and works on the phone for you.")
            : L.T("Sign in with your Ixvanor account to use the agent.");
        AboutText.Text = L.T("Version {0}", Paths.Version);
        AboutData.Text = Paths.Root;
        FillLang();
        FillModeCards();
        SettingsLinks();
        SetTab(setTab);
    }

    private void OpenSettings()
    {
        // The flag keeps the handlers from being attached again; without it each opening would add
        // another pair.
        if (!setWired)
        {
            setWired = true;
            SetOverlay.IsVisibleChanged += (_, _) => LiveCover();
            // The overlay closes only when the click lands on the overlay itself, not when it
            // comes from content inside it.
            SetOverlay.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == SetOverlay) SetOverlay.Visibility = Visibility.Collapsed; };
        }
        SetOverlay.Visibility = Visibility.Visible;
        FillSettings();
    }

    private void SetClose_Click(object sender, RoutedEventArgs e)
    {
        SetOverlay.Visibility = Visibility.Collapsed;
    }

    private void SetTab(string t)
    {
        if (t == "model") t = "behavior";                    // the old link still means the general tab
        setTab = t;
        // At most one pane is visible. A tab key that matches none hides every pane and highlights
        // no nav button.
        SetAccount.Visibility = t == "account" ? Visibility.Visible : Visibility.Collapsed;
        SetUsage.Visibility = t == "usage" ? Visibility.Visible : Visibility.Collapsed;
        SetSecurity.Visibility = t == "security" ? Visibility.Visible : Visibility.Collapsed;
        SetBehavior.Visibility = t == "behavior" ? Visibility.Visible : Visibility.Collapsed;
        SetLanguage.Visibility = t == "language" ? Visibility.Visible : Visibility.Collapsed;
        SetAbout.Visibility = t == "about" ? Visibility.Visible : Visibility.Collapsed;
        var sel = (Brush)FindResource("Selected");
        foreach (var b in new[] { SetNavaccount, SetNavusage, SetNavsecurity, SetNavbehavior, SetNavlanguage, SetNavabout })
            b.Background = (string)b.Tag == t ? sel : Brushes.Transparent;
        SetScroll.ScrollToTop();
        if (t == "usage") LoadUsage();
        if (t == "security") RenderInstalls();              // opens on what is installed
    }

    private void SetTab_Click(object sender, RoutedEventArgs e) => SetTab((string)((FrameworkElement)sender).Tag);

    private void SetFunds_Click(object sender, RoutedEventArgs e) => OpenFunds("client_settings", 0);

    // ----- account ---------------------------------------------------------

    private void SettingsAccount()
    {
        // The money and links boxes need a sign-in and a non-empty email, while the logout button
        // needs only the sign-in.
        bool signed = setDemoUi || (Account.SignedIn && S.Email.Length > 0);
        // The display name is the trimmed user name, else the part of the email before the first
        // "@", else the word "Account".
        string who = S.UserName.Trim().Length > 0 ? S.UserName.Trim()
            : S.Email.Length > 0 ? S.Email.Split('@')[0] : L.T("Account");
        AccName.Text = who;
        // The avatar shows the first character of that name in upper case.
        AccAvatar.Text = who.Length > 0 ? char.ToUpperInvariant(who[0]).ToString() : "";
        AccEmail.Text = S.Email.Length > 0 ? S.Email : L.T("not signed in");
        AccLogout.Visibility = Account.SignedIn || setDemoUi ? Visibility.Visible : Visibility.Collapsed;
        AccMoney.Visibility = AccLinksBox.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        AccPlan.Text = PlanWord();
        AccBalance.Text = Money(S.BalanceCents);
        // A negative count means no limit and zero means minutes come from the balance. A positive
        // count is grouped invariantly, so 12345 reads "12,345".
        AccMinutes.Text = S.MinutesLeft < 0 ? L.T("No minute limit on this plan")
            : S.MinutesLeft > 0 ? L.T("{0} min left", S.MinutesLeft.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
            : L.T("From your balance");
        // Bytes are divided by 1e9 (decimal GB): 2500000000 shows as "2.5". Zero or a negative
        // value means no data packs.
        AccGb.Text = S.GbLeftBytes > 0 ? L.T("{0} GB left", (S.GbLeftBytes / 1e9).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            : L.T("No data packs");
        AccPc.Text = Account.MachineName;
        AccVer.Text = "Ixvanor " + Paths.Version;
        var (state, hint) = SignInWords();
        AccState.Text = state;
        AccStateHint.Text = hint;
        AccStateHint.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static (string State, string Hint) SignInWords()
    {
        // There are three outcomes: not signed in; signed in but not bound, with a generic hint;
        // and bound, where the hint depends on where InstallKey keeps its key ("tpm", "software
        // store", or anything else meaning the app data folder).
        if (!Account.SignedIn) return (L.T("Not signed in"), "");
        if (!Account.Bound)
            return (L.T("Ixvanor account"), L.T("Signed in with your email and password or through ixvanor.com."));
        string state = L.T("Ixvanor account");
        string hint = InstallKey.Where switch
        {
            "tpm" => L.T("The sign-in is tied to this computer: its key lives in the security chip and cannot be copied."),
            "software store" => L.T("The sign-in is tied to this computer: its key lives in the Windows key store of your user."),
            _ => L.T("The sign-in is tied to this computer: its key lives in the app data folder."),
        };
        return (state, hint);
    }
}
