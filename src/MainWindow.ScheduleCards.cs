/*
 * Builds the device and schedule parts of the main window, along with some shared helpers. A
 * device's context menu offers power, rename, reset, delete and new-IP actions; each asks for
 * confirmation where the action can't be undone, calls Api, reports the outcome in a toast and
 * finally reloads the device list. The device wall swaps in fresh screenshots and re-lays the grid
 * when a shot's shape changes. Schedules are drawn from the cached scheds list as uniform cards,
 * either the account's own or templates. Card actions post to the site and then reload the
 * schedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Ixvanor;

// Schedules tab.
public partial class MainWindow
{
	private ContextMenu DeviceMenu(Device d)
	{
		// The lambdas capture the name as it stands when the menu is built. Start/Stop reads
		// d.Running again when clicked, and only stopping asks for confirmation.
		var name = d.Name;
		var menu = new ContextMenu();
		menu.Items.Add(IconItem("\uE8A7", L.T("Open"), () => OpenDevice(name)));
		menu.Items.Add(IconItem(d.Running ? "\uE71A" : "\uE768", d.Running ? L.T("Stop") : L.T("Start"), async () =>
		{
			if (d.Running)
			{
				var text = new TextBlock { Text = L.T("{0} will be stopped. Apps and data stay; a stopped phone is parked after a while and takes a minute to come back.", d.Title),
					TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 460 };
				if (!await Dialog(L.T("Stop the phone?"), text, L.T("Stop"), "Cancel")) return;
			}
			Toast(d.Running ? L.T("Stopping…") : L.T("Starting…"), false);
			var (ok, err) = await Api.Power(name, d.Running ? "stop" : "start");
			if (!ok) Toast(err, true);
			await RefreshDevices(true);
		}));
		// Restart and New IP are offered only while the phone runs.
		if (d.Running)
		{
			menu.Items.Add(IconItem("\uE72C", L.T("Restart"), async () =>
			{
				Toast(L.T("Restarting…"), false);
				var (ok, err) = await Api.Power(name, "restart");
				if (!ok) Toast(err, true);
				await RefreshDevices(true);
			}));
		}
		if (d.Running) menu.Items.Add(IconItem("\uE895", L.T("New IP"), () => NewIp(new[] { d })));
		menu.Items.Add(new Separator());
		menu.Items.Add(IconItem("\uE70F", L.T("Rename…"), async () =>
		{
			// MaxLength keeps labels to 40 characters. The trimmed text is what gets posted, so
			// whitespace alone becomes an empty label.
			var tb = new TextBox { Style = (System.Windows.Style)FindResource("Field"), Text = d.Label, Width = 420, MaxLength = 40 };
			tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
			var panel = new StackPanel();
			panel.Children.Add(tb);
			panel.Children.Add(new TextBlock { Text = L.T("A name people and agents can tell apart. Empty = back to Phone #N."), Foreground = Faint,
				FontSize = 12, Margin = new System.Windows.Thickness(0, 8, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap });
			if (!await Dialog(L.T("Rename the phone"), panel, L.T("Save"), "Cancel")) return;
			var r = await Api.Request("POST", "/devices/" + Uri.EscapeDataString(name) + "/label",
				JsonSerializer.Serialize(new { label = tb.Text.Trim() }), default, 60);
			Toast(r.Ok ? L.T("Renamed") : L.T("Could not rename: {0}", r.Err), !r.Ok);
			await RefreshDevices(true);
		}));
		menu.Items.Add(IconItem("\uE774", L.T("Network…"), () => ShowView("network")));
		if (d.Running) menu.Items.Add(IconItem("\uE896", L.T("Install an app…"), () => InstallAppOn(d)));
		menu.Items.Add(new Separator());
		// Reset is not offered for stored phones. Its confirmation text and success toast depend
		// on whether the phone is running when the action is clicked.
		if (!d.Stored)
		{
			menu.Items.Add(IconItem("\uE7A7", L.T("Reset to a fresh state…"), async () =>
			{
				var text = d.Running
					? L.T("{0}: apps and data are erased, the phone restarts and comes back as new - same model and Android, new serial numbers. Takes 1-5 minutes.", d.Title)
					: L.T("{0}: apps and data are erased; the phone stays stopped and comes back as new on the next start - same model and Android, new serial numbers.", d.Title);
				if (!await Dialog(L.T("Reset to a fresh state?"), new TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 460 },
					L.T("Reset"), "Cancel")) return;
				Toast(L.T("Resetting…"), false);
				try
				{
					var r = await Api.Request("POST", "/devices/" + Uri.EscapeDataString(name) + "/reset", "{}", default, 60);
					Toast(r.Ok
						? (d.Running ? L.T("Reset started - the phone is back in a few minutes") : L.T("Reset started - the phone comes back as new on the next start"))
						: L.T("Could not reset: {0}", r.Err), !r.Ok);
				}
				catch (Exception ex)
				{
					Toast(L.T("Could not reset: {0}", ex.Message), true);
				}
				// The list is reloaded whether the reset succeeded, failed or threw.
				await RefreshDevices(true);
			}));
		}
		menu.Items.Add(IconItem("\uE8AB", L.T("Transfer to another account…"), () => OpenUrl("https://ixvanor.com/app/devices.php")));
		menu.Items.Add(IconItem("\uE74D", L.T("Delete…"), async () =>
		{
			var text = new TextBlock { Text = L.T("{0} goes to Trash for 14 days - you can restore it in the dashboard; a trial phone is deleted at once. Billing for it stops now.", d.Title),
				TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 460 };
			if (!await Dialog(L.T("Delete the phone?"), text, L.T("Delete"), "Cancel")) return;
			Toast(L.T("Deleting…"), false);
			try
			{
				var r = await Api.Request("DELETE", "/devices/" + Uri.EscapeDataString(name), null, default, 120);
				// The only trash message is shown when the answer carries a literal true
				// "trashed". An ok answer without it, or with any other value, reads as a plain
				// deletion.
				bool trashed = r.Ok && r.Json.HasValue && r.Json.Value.TryGetProperty("trashed", out var t) && t.ValueKind == JsonValueKind.True;
				Toast(r.Ok
					? (trashed ? L.T("Moved to Trash - restore it in the dashboard within 14 days") : L.T("Deleted"))
					: L.T("Could not delete: {0}", r.Err), !r.Ok);
			}
			catch (Exception ex)
			{
				Toast(L.T("Could not delete: {0}", ex.Message), true);
			}
			// The list reloads after a failure as well, so the menu's next build reflects the
			// server's state.
			await RefreshDevices(true);
		}, true));
		menu.Items.Add(IconItem("\uE8A7", L.T("Open in the dashboard"), () => OpenUrl("https://ixvanor.com/app/devices.php")));
		return menu;
	}

	/// <summary>
	/// All requests go out at once. Each result holds success, an error text and a job id. A
	/// request that fails outright gets no job follow-up.
	/// </summary>
	private async Task NewIp(IList<Device> devs)
	{
		if (devs.Count == 0) return;
		var res = await Task.WhenAll(devs.Select(d => Api.NewIp(d.Name)));
		int failed = res.Count(r => !r.Item1);
		// The error is shown only when every request failed, and it uses the first phone's error.
		// With 3 phones and 1 failure, the toast reads "New IP requested on 2 of 3 phones" and the
		// two jobs are then awaited.
		if (failed == devs.Count)
		{
			Toast(L.T("New IP: {0}", IpPrefix(devs, 0) + res[0].Item2), true);
			return;
		}
		Toast(devs.Count == 1 ? L.T("New IP requested - it takes up to a minute")
			: L.T("New IP requested on {0} of {1} phones", devs.Count - failed, devs.Count), false);
		// Only requests that came back with a job id can be followed.
		var jobs = res.Where(r => r.Item1 && r.Item3.Length > 0).ToList();
		// Requests without a job id count as requested but can't be tracked, so the list simply
		// refreshes.
		if (jobs.Count == 0)
		{
			await RefreshDevices(true);
			return;
		}
		var done = await Task.WhenAll(jobs.Select(r => Api.WaitJob(r.Item3)));
		// Failures are counted only among the tracked jobs. If any job ends in a status other than
		// done/ok/failed/error, no final toast appears.
		int bad = done.Count(e => e.Item1 is "failed" or "error");
		if (bad > 0)
			Toast(devs.Count == 1 ? L.T("New IP did not go through - try again in a minute")
				: L.T("New IP did not go through on {0} of {1} phones", bad, jobs.Count), true);
		else if (done.All(e => e.Item1 is "done" or "ok"))
			Toast(devs.Count == 1 ? L.T("{0} has a new IP", devs[0].Title) : L.T("New IP on {0} phones", jobs.Count), false);
		await RefreshDevices(true);
	}

	// With several phones, the one an error came from goes before it.
	private static string IpPrefix(IList<Device> devs, int i) => devs.Count > 1 ? devs[i].Title + ": " : "";

	private async Task WallShot(string name)
	{
		// Failures are ignored: a missing shot just leaves the tile as it was.
		try { await Api.Screenshot(name, 360, default, false); }
		catch { }
	}

	/// <summary>
	/// Tile height is the tile width times the shot's aspect ratio, clamped to 0.5–2.6. For a
	/// 300-wide tile and a 1080×2400 shot: 2400/1080 ≈ 2.22, giving 667. Max(1, …) avoids dividing
	/// by zero on an empty width.
	/// </summary>
	private static double WallH(double tw, System.Windows.Media.Imaging.BitmapSource bi) =>
		Math.Round(tw * Math.Clamp((double)bi.PixelHeight / Math.Max(1, bi.PixelWidth), 0.5, 2.6));

	private void UpdateWallTile(string name)
	{
		// Needs both a wall image and stored bytes for the device, otherwise it does nothing.
		if (!wallImages.TryGetValue(name, out var img) || !lastShots.TryGetValue(name, out var bytes)) return;
		// List view decodes small thumbnails (120) and the wall decodes larger ones (400).
		var bi = ImageFromBytes(bytes, S.DevicesView == "list" ? 120 : 400);
		if (bi == null) return;
		// A shot with another aspect ratio needs the wall laid out again.
		if (S.DevicesView != "list" && Math.Abs(img.Height - WallH(img.Width, bi)) > 2)
		{
			lastShots[name] = bytes;
			RenderDevices();
			return;
		}
		img.Source = bi;
		if (img.Parent is Panel parent)
			foreach (var t in parent.Children.OfType<TextBlock>().Where(t => t.Tag as string == "loading").ToList())
				parent.Children.Remove(t);
	}

	// Never repaints under the overlay or while a field other than the prompt has focus.
	private void AutoRefresh()
	{
		if (Overlay.Visibility == System.Windows.Visibility.Visible) return;
		if (System.Windows.Input.Keyboard.FocusedElement is TextBox box && box != Input) return;
		// Repaints only the current view. Views not named here are left alone.
		if (view == "network") RenderNetwork();
		else if (view == "apps") RenderApps();
		else if (view == "library") RenderLibrary();
		else if (view == "tasks") ApplyTasksTab();
		else if (view == "devices") RefreshDevices(true);
		else if (view == "dashboard") RenderDashboard();
		else if (view == "shop") RenderShop();
	}

	/// <summary>
	/// An unknown or null key matches no entry, so FirstOrDefault returns a default tuple with a
	/// null glyph and the code falls back to the first icon's glyph.
	/// </summary>
	private static string SchedGlyph(string k) => SchedIcons.FirstOrDefault(x => x.Item1 == k).Item2 ?? "\uE823";

	// The icons a schedule can wear: its name, as the site stores it, and its glyph.
	static readonly (string, string)[] SchedIcons =
	{
		("clock", "\uE823"), ("calendar", "\uE787"), ("sync", "\uE895"), ("play", "\uE768"), ("mail", "\uE715"),
		("people", "\uE716"), ("shop", "\uE719"), ("camera", "\uE722"), ("heart", "\uEB51"), ("star", "\uE734"),
	};

	List<SchedCard>? scheds;  // the account's schedules as last loaded; null until the first answer
	bool schedCanEdit;        // the site lets this session add and change schedules

	private static string ViewerTz()
	{
		try
		{
			// Converts the local Windows zone id to an IANA name. If there is no mapping or the
			// conversion throws, the result is "UTC".
			return TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana) ? iana : "UTC";
		}
		catch
		{
			return "UTC";
		}
	}

	// Your | Templates over one shape of card: the ideas are the same thing waiting to be
	// started, not a copy of what is running.
	private void PaintSchedules()
	{
		// Nothing is drawn before the first load, which keeps the tabs from briefly showing an
		// empty list.
		if (scheds == null) return;
		SchedList.Children.Clear();
		TabYour.IsChecked = schedView == "your";
		TabTpl.IsChecked = schedView == "tpl";
		TabYour.Content = scheds.Count > 0 ? L.T("Your") + $"  {scheds.Count}" : L.T("Your");
		// The templates tab shows only when this session may edit, since a template opens the
		// editor.
		TabTpl.Visibility = schedCanEdit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		if (schedView == "tpl") { SchedList.Children.Add(TemplateCards()); return; }

		if (scheds.Count == 0)
		{
			var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 70, 0, 0) };
			stack.Children.Add(G("\uE823", 34, Faint));
			stack.Children.Add(new TextBlock { Text = L.T("No scheduled tasks"), FontSize = 15,
				FontWeight = System.Windows.FontWeights.SemiBold,
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 14, 0, 0) });
			if (schedCanEdit)
			{
				var newBtn = new System.Windows.Controls.Button { Style = (System.Windows.Style)FindResource("Solid") };
				newBtn.Content = L.T("New task");
				newBtn.Margin = new System.Windows.Thickness(0, 14, 0, 0);
				newBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				newBtn.Click += (_, _) => EditSchedule(null);
				stack.Children.Add(newBtn);
			}
			SchedList.Children.Add(stack);
			// The ideas appear right under the button, before any task exists.
			if (schedCanEdit && schedTpl.Count > 0)
			{
				// Each card takes 320 (310 wide plus a 10 right margin). A 630 width combined with
				// the ideas' -10 right margin gives the wrap 640, which is exactly two cards per
				// row.
				var tail = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Width = 10 * 63,
					Margin = new System.Windows.Thickness(0, 60, 0, 0) };
				tail.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("Hair"),
					Margin = new System.Windows.Thickness(0, 0, 0, 14) });
				tail.Children.Add(new TextBlock { Text = L.T("Templates"), FontSize = 12.5, Foreground = Faint,
					Margin = new System.Windows.Thickness(0, 0, 0, 10) });
				var ideas = TemplateCards();
				ideas.Margin = new System.Windows.Thickness(0, 0, -10, 0); // balance the row
				tail.Children.Add(ideas);
				SchedList.Children.Add(tail);
			}
			return;
		}

		var wrap = new WrapPanel();
		foreach (var s in scheds) wrap.Children.Add(SchedCardView(s));
		if (schedCanEdit)
		{
			// Dashed, with the shop's down-scale: the new-task card reads as a blank outline.
			wrap.Children.Add(CardShell("\uE710", L.T("New task"), "", false, () => EditSchedule(null), dashed: true));
		}
		SchedList.Children.Add(wrap);
	}

	private WrapPanel TemplateCards()
	{
		var wrap = new WrapPanel();
		foreach (var t in schedTpl)
			wrap.Children.Add(CardShell(SchedGlyph(t.Item2), t.Item3, t.Item4, false, () => EditSchedule(null, t)));
		return wrap;
	}

	private Border CardShell(string glyph, string title, string sub, bool paused, Action click, bool dashed = false)
	{
		var body = new DockPanel();
		var tile = new Border { Width = 36, Height = 36, CornerRadius = new System.Windows.CornerRadius(10),
			Background = (System.Windows.Media.Brush)FindResource("Control"), Margin = new System.Windows.Thickness(0, 0, 12, 0) };
		tile.Child = G(glyph, 14, paused ? Faint : TextBrush);
		DockPanel.SetDock(tile, System.Windows.Controls.Dock.Left);
		body.Children.Add(tile);
		// The pill is docked right before the texts are added. The DockPanel's last child fills
		// the remaining space, so the texts must come last or the pill would stretch.
		if (paused)
		{
			var pill = new Border { CornerRadius = new System.Windows.CornerRadius(999), Background = (System.Windows.Media.Brush)FindResource("Control"),
				Padding = new System.Windows.Thickness(8, 2, 8, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center,
				Margin = new System.Windows.Thickness(8, 0, 0, 0) };
			pill.Child = new TextBlock { Text = L.T("Paused"), FontSize = 11, Foreground = Muted };
			DockPanel.SetDock(pill, System.Windows.Controls.Dock.Right);
			body.Children.Add(pill);
		}
		var texts = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
		texts.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
			TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = paused ? Muted : TextBrush });
		// An empty subtitle adds no second line, so the title sits alone and centred.
		if (sub.Length > 0) texts.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Faint,
			TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new System.Windows.Thickness(0, 2, 0, 0) });
		body.Children.Add(texts);
		var b = new Border { Width = 310, Height = 64, CornerRadius = new System.Windows.CornerRadius(12),
			Padding = new System.Windows.Thickness(12, 0, 12, 0), Margin = new System.Windows.Thickness(0, 0, 10, 10) };
		b.Child = body;
		b.Cursor = System.Windows.Input.Cursors.Hand;
		b.Background = dashed ? System.Windows.Media.Brushes.Transparent : (System.Windows.Media.Brush)FindResource("Pane");
		b.BorderBrush = (System.Windows.Media.Brush)FindResource("PaneStroke"); b.BorderThickness = new System.Windows.Thickness(1);
		if (dashed) b.Opacity = 0.85;
		b.MouseEnter += (_, _) => b.Background = (System.Windows.Media.Brush)FindResource("Control");
		// Leaving restores the card's resting background: transparent for dashed cards, the pane
		// brush otherwise.
		b.MouseLeave += (_, _) => b.Background = dashed ? System.Windows.Media.Brushes.Transparent : (System.Windows.Media.Brush)FindResource("Pane");
		// The click fires on button release over the card.
		b.MouseLeftButtonUp += (_, _) => click();
		return b;
	}

	private Border SchedCardView(SchedCard s)
	{
		// An unnamed schedule shows a short form of its task as its title, while the tooltip
		// carries the full task. A disabled schedule is drawn paused.
		var b = CardShell(SchedGlyph(s.Icon), s.Name.Length > 0 ? s.Name : ShortTitle(s.Task), s.When, !s.Enabled,
			() => { if (schedCanEdit) EditSchedule(s); });
		b.ToolTip = s.Task;
		// Without edit rights a card is read-only: the click does nothing and there is no menu.
		if (schedCanEdit)
		{
			var menu = new ContextMenu();
			menu.Items.Add(IconItem("\uE768", L.T("Run now"), () => SchedAct("run", s, L.T("Starting…"), L.T("Started - see the Tasks tab"))));
			menu.Items.Add(IconItem(s.Enabled ? "\uE769" : "\uE768", s.Enabled ? L.T("Pause") : L.T("Turn on"),
				() => SchedAct("toggle", s, s.Enabled ? L.T("Pausing…") : L.T("Turning on…"), s.Enabled ? L.T("Paused") : L.T("On"))));
			menu.Items.Add(new Separator());
			menu.Items.Add(IconItem("\uE74D", L.T("Delete"), () => SchedDelete(s), true));
			b.ContextMenu = menu;
		}
		return b;
	}

	// A click on the card never runs a task: pausing and starting sit in the context menu next to Delete.
	private async Task SchedAct(string a, SchedCard s, string busy, string done)
	{
		Toast(busy, false);
		var r = await Account.PostJson("/api/app/schedules.php", new { a, id = s.Id });
		// Success requires a literal true "ok" in the JSON answer. A missing body, a parse failure
		// or any other value counts as failure.
		bool ok = r.HasValue && r.Value.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
		var err = ok ? null : (r.HasValue ? Api.J(r.Value, "error") : null);
		// The site's error text is shown when present, otherwise a generic retry message.
		Toast(ok ? done : err is { Length: > 0 } ? err : L.T("The site did not answer - try again"), !ok);
		// Schedules reload after every attempt, so the cards show the site's state even when the
		// action failed.
		await RenderSchedules();
	}
}
