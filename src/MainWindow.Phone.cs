/*
 * Runs the phone panel of the main window. It shows the picked phone's screen and state, and turns
 * clicks, drags, wheel turns and buttons on the picture into tap, swipe, scroll, key and type
 * calls. Every input goes through PhoneAct. PhoneAct refuses while the agent works that phone,
 * runs one call at a time on actLock, then asks PhoneShotNow for a fresh screen. Opening and
 * closing the panel starts and stops phoneTimer, and ApplyWide moves the panel between its own
 * column and the whole grid. The devices tab renders the same device list as a list or as tiles.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ixvanor;

// The phone tab: pick one phone, watch and drive its Android screen. This is the
// same screen the agent sees - what you do and what it does show up together.
public partial class MainWindow
{
	DispatcherTimer? phoneTimer;  // the tab's auto refresh, made in PhoneInit
	bool rightWide;               // the tab fills the window instead of its column
	/// <summary>
	/// Cleared in a finally, so a request that throws can't block later screenshots for good.
	/// </summary>
	bool shotBusy;                // a screenshot of the picked phone is on its way
	/// <summary>
	/// Set on mouse down and cleared on mouse up, so an up with no down on the picture does
	/// nothing.
	/// </summary>
	Point? pressAt;               // where a press on the picture began

	/// <summary>
	/// Rebuilds the header, power button, Live toggle and empty and stale overlays from the picked
	/// phone. With no phone, each text falls back to a pick or no-phones prompt.
	/// </summary>
	private void PhoneHeader()
	{
		var d = CurDevice();
		PhoneTitle.Text = d?.Title ?? (Api.Devices.Count == 0 ? L.T("No phones") : L.T("Pick a phone"));
		PhoneSub.Text = d == null ? "" : d.Spec + " · " + d.StateWord;
		PhoneDot.Fill = d == null ? Palette.Gray : StateBrush(d);

		bool run = d?.Running ?? false;
		PhonePower.ToolTip = d == null ? L.T("Start / stop") : run ? L.T("Stop the phone") : L.T("Start the phone");
		PhonePowerLabel.Text = d == null ? L.T("Power") : run ? L.T("Stop") : L.T("Start");
		PhonePowerGlyph.Text = run ? "\uE7E8" : "\uE768";
		PhonePowerGlyph.Foreground = run ? Palette.Red : Palette.Green;

		bool live = PhoneAuto.IsChecked == true;
		PhoneLiveLabel.Foreground = live ? Palette.Green : Palette.Faint;
		PhoneLiveGlyph.Foreground = live ? Palette.Green : IconBrush;

		PhoneEmptyText.Text = d == null ? L.T("Pick a phone") : run ? L.T("Loading the screen…") : d.State == "starting" ? L.T("Starting…") : L.T("The phone is stopped.\nPress Start below.");
		PhoneStale.Visibility = d != null && !run && PhoneImg.Source != null ? Visibility.Visible : Visibility.Collapsed;
		PhoneStaleText.Text = d?.State == "starting" ? L.T("Starting…") : L.T("Stopped");
		PhoneImg.Opacity = PhoneStale.Visibility == Visibility.Visible ? 0.5 : 1;

		// Every caller of the header also gets the chat button, frame fit and live state brought
		// into step.
		SegUpdate();
		PhoneFrameFit();
		LiveSync();
	}

	private void PhoneDotsRender()
	{
		PhoneDots.Children.Clear();
		// Dots only make sense with two or more phones, and at most 24 are drawn.
		if (Api.Devices.Count < 2) return;
		foreach (var d in Api.Devices.Take(24))
		{
			// The picked phone's dot is stretched from 7 to 18 wide and drawn in the text colour.
			var dot = new Border { Width = d.Name == phoneSel ? 18 : 7, Height = 7, CornerRadius = new CornerRadius(3.5),
				Margin = new Thickness(3, 4, 3, 4), Cursor = Cursors.Hand, ToolTip = d.Title + " · " + d.StateWord,
				Background = d.Name == phoneSel ? TextBrush : d.Running ? Palette.Muted : Palette.Gray };
			// The handler selects the name read when the dots were drawn.
			string name = d.Name;
			dot.MouseLeftButtonUp += (_, _) => PhoneSelect(name, true);
			PhoneDots.Children.Add(dot);
		}
	}

	private void PhonePick_Click(object sender, RoutedEventArgs e)
	{
		// The menu is rebuilt on each open so it matches the current list. The picked phone is
		// checked, and an empty list gets a disabled hint before the separator and refresh item.
		PhoneMenu.Items.Clear();
		foreach (var d in Api.Devices)
		{
			var i = new MenuItem { Header = DeviceRow(d), IsCheckable = true, IsChecked = d.Name == phoneSel, Tag = d.Name };
			i.Click += (_, _) => PhoneSelect((string)i.Tag, true);
			PhoneMenu.Items.Add(i);
		}
		if (PhoneMenu.Items.Count == 0) PhoneMenu.Items.Add(new MenuItem { Header = L.T("No phones - create one at ixvanor.com"), IsEnabled = false });
		PhoneMenu.Items.Add(new Separator());
		var refresh = new MenuItem { Header = L.T("Refresh list") };
		refresh.Click += async (_, _) => { await RefreshDevices(false); Toast(L.T("Phones updated"), false); };
		PhoneMenu.Items.Add(refresh);
		PhoneMenu.PlacementTarget = PhonePick;
		PhoneMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		PhoneMenu.IsOpen = true;
	}

	private void ChatPhone_Click(object sender, RoutedEventArgs e)
	{
		OpenRight();
		S.RightOpen = true;
		SaveSettings();
	}

	private void SegUpdate()
	{
		// The chat button that reopens the phone shows only while the panel is hidden and at least
		// one phone exists.
		ChatPhoneBtn.Visibility = RightPanel.Visibility != Visibility.Visible && Api.Devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void OpenRight()
	{
		RightPanel.Visibility = RightSplit.Visibility = Visibility.Visible;
		ApplyWide();
		SegUpdate();
		PhoneHeader();
		phoneTimer?.Start();
		// A shot is asked for only when a phone is picked and the last one is over 3 seconds old.
		// A reopen 2 seconds after a shot keeps the picture.
		if (phoneSel.Length > 0 && (DateTime.Now - lastShot).TotalSeconds > 3) _ = PhoneShotNow();
	}

	private void CloseRight()
	{
		RightPanel.Visibility = RightSplit.Visibility = Visibility.Collapsed;
		CenterPane.Visibility = Visibility.Visible;
		RightCol.MinWidth = 0;
		RightCol.Width = new GridLength(0);
		phoneTimer?.Stop();
		SegUpdate();
		LiveSync();
	}

	private void RightClose_Click(object sender, RoutedEventArgs e)
	{
		CloseRight();
		S.RightOpen = false;
		SaveSettings();
	}

	private void RightExpand_Click(object sender, RoutedEventArgs e)
	{
		rightWide = !rightWide;
		ApplyWide();
	}

	private void ApplyWide()
	{
		Grid.SetColumn(RightPanel, rightWide ? 0 : 2);
		Grid.SetColumnSpan(RightPanel, rightWide ? 3 : 1);
		RightPanel.Margin = new Thickness(0);
		RightPanel.BorderThickness = new Thickness(rightWide ? 0 : 1, 0, 0, 0);
		CenterPane.Visibility = rightWide ? Visibility.Hidden : Visibility.Visible;
		RightSplit.Visibility = rightWide ? Visibility.Collapsed : Visibility.Visible;
		RightCol.MinWidth = rightWide ? 0 : 300;
		// The saved width is held between 300 and 700 so a bad setting can't hide or
		// swamp the panel.
		RightCol.Width = new GridLength(rightWide ? 0 : Math.Clamp(S.RightWidth, 300, 700));
		RightExpandIcon.Text = rightWide ? "\uE73F" : "\uE740";
	}

	private async Task PhoneShotNow(bool auto = false)
	{
		if (shotBusy || phoneSel.Length == 0 || !Api.Configured) return;
		if (auto && liveOn && liveDev == phoneSel) return;          // the live agent feed owns the picture then
		var d = CurDevice();
		// A phone that isn't on won't produce a screen - say so, don't retry.
		if (d != null && !d.Running && d.State != "starting") { PhoneStatus.Text = ""; return; }
		shotBusy = true;
		// Copied so the calls go to the phone picked at the start, even if the pick changes while
		// awaiting.
		string device = phoneSel;
		try
		{
			bool ok;
			// A phone with no entry in Api.Screens gets Observe instead of Screenshot. ToPhone
			// needs that entry to map clicks.
			if (!Api.Screens.ContainsKey(device))
			{
				var (observed, msg, status) = await Api.Observe(device, 720);
				ok = observed;
				if (!ok && !auto) PhoneStatus.Text = msg;
				// A 409 reply refreshes the device list so the header can catch up with the
				// phone's state.
				if (!ok && status == 409) await RefreshDevices(true);
			}
			else
			{
				byte[]? s = await Api.Screenshot(device, 720);
				ok = s != null;
				if (!ok && !auto) PhoneStatus.Text = L.T("No screenshot");
			}
			if (ok)
			{
				// OpenRight measures the 3 second gap from here.
				lastShot = DateTime.Now;
				// It answered, so it's on - heal a stale "stopped" until the next list
				// fetch says otherwise.
				if (d != null && d.State != "running") { d.State = "running"; PhoneHeader(); PhoneDotsRender(); }
			}
		}
		catch (Exception e) { PhoneStatus.Text = L.T("No screenshot: {0}", e.Message); }
		finally { shotBusy = false; }
	}

	// Draws a jpeg into the panel.
	private void PhoneShow(byte[]? jpeg)
	{
		var src = ImageFromBytes(jpeg);
		// Bytes that don't make an image leave the old picture in place.
		if (src == null) return;
		PhoneImg.Source = src;
		PhoneEmpty.Visibility = Visibility.Collapsed;
		var d = CurDevice();
		bool stale = d != null && !d.Running;
		PhoneStale.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
		PhoneImg.Opacity = stale ? 0.5 : 1;
		PhoneFrameFit();
	}

	// Screen pixel for a point on the picture. Null with no phone or outside the
	// picture - those clicks do nothing.
	private (int x, int y)? ToPhone(Point p)
	{
		// Needs both a bitmap on screen and the phone's screen size from Api.Screens.
		if (PhoneImg.Source is not BitmapSource b || !Api.Screens.TryGetValue(phoneSel, out (int w, int h) res)) return null;
		// The picture is fitted uniformly and centred. A 720x1280 shot in a 360x800 box gets scale
		// 0.5 and is 360x640, 80 down. A click at (180,400) is relative (0.5,0.5), or (540,1200)
		// on a 1080x2400 screen.
		double scale = Math.Min(PhoneScreen.ActualWidth / b.PixelWidth, PhoneScreen.ActualHeight / b.PixelHeight);
		double imgW = b.PixelWidth * scale, imgH = b.PixelHeight * scale;
		double ox = (PhoneScreen.ActualWidth - imgW) / 2, oy = (PhoneScreen.ActualHeight - imgH) / 2;
		double relX = (p.X - ox) / imgW, relY = (p.Y - oy) / imgH;
		if (relX < 0 || relX > 1 || relY < 0 || relY > 1) return null;
		// The mapping uses the phone's real size, not the shot's pixels, so a 720 wide shot still
		// hits full resolution.
		return ((int)(relX * res.w), (int)(relY * res.h));
	}

	private void PhoneImg_Down(object sender, MouseButtonEventArgs e)
	{
		pressAt = e.GetPosition(PhoneScreen);
		// Capture makes the up event arrive even when the button is released off the picture.
		PhoneScreen.CaptureMouse();
	}

	private async void PhoneImg_Up(object sender, MouseButtonEventArgs e)
	{
		PhoneScreen.ReleaseMouseCapture();
		if (pressAt is not Point from) return;
		Point to = e.GetPosition(PhoneScreen);
		pressAt = null;
		var a = ToPhone(from);
		var b = ToPhone(to);
		if (a == null || phoneSel.Length == 0) return;
		// Over 12 pixels of travel with both ends on the picture is a swipe. A drag ending off the
		// picture falls back to a tap at its start.
		bool drag = Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2)) > 12 && b != null;
		string dev = phoneSel;
		if (drag)
			await PhoneAct(() => Api.Swipe(dev, a.Value.x, a.Value.y, b!.Value.x, b.Value.y), "swipe");
		else
			await PhoneAct(() => Api.Tap(dev, a.Value.x, a.Value.y), $"tap {a.Value.x},{a.Value.y}");
	}

	private async void PhoneImg_Right(object sender, MouseButtonEventArgs e)
	{
		string dev = phoneSel;
		// A right click sends the back key.
		if (dev.Length > 0) await PhoneAct(() => Api.Key(dev, "back"), "back");
	}

	private async void PhoneImg_Wheel(object sender, MouseWheelEventArgs e)
	{
		if (phoneSel.Length == 0) return;
		// A negative Delta, the wheel turned toward the user, scrolls down.
		string dev = phoneSel; bool down = e.Delta < 0;
		await PhoneAct(() => Api.Scroll(dev, down), down ? "scroll down" : "scroll up");
	}

	private async void PhoneKey_Click(object sender, RoutedEventArgs e)
	{
		if (phoneSel.Length == 0) return;
		// The key name comes from the clicked button's Tag.
		var key = (string)((FrameworkElement)sender).Tag;
		// When LiveKey handles the key, it doesn't go to the phone here.
		if (LiveKey(key)) return;                                 // the agent drives the live session
		string dev = phoneSel;
		await PhoneAct(() => Api.Key(dev, key), key);
	}

	private async void PhoneType_Click(object sender, RoutedEventArgs e)
	{
		if (phoneSel.Length == 0) return;
		var tb = new TextBox { Style = (Style)FindResource("Field"), Width = 420, AcceptsReturn = false };
		tb.Loaded += (_, _) => tb.Focus();
		// Cancel or empty text sends nothing.
		if (!await Dialog(L.T("Type into the focused field"), tb, L.T("Type"), "Cancel") || tb.Text.Length == 0) return;
		string dev = phoneSel, text = tb.Text;
		await PhoneAct(() => Api.Type(dev, text), "type");
	}

	private void PhoneShot_Click(object sender, RoutedEventArgs e)
	{
		_ = PhoneShotNow();
	}

	private void PhoneAuto_Click(object sender, RoutedEventArgs e)
	{
		S.PhoneAuto = PhoneAuto.IsChecked == true;
		SaveSettings();
		PhoneHeader();                                              // turns the dot on the Live toggle
		if (S.PhoneAuto) _ = PhoneShotNow();
	}

	private async void PhonePower_Click(object sender, RoutedEventArgs e)
	{
		var d = CurDevice(); if (d == null) return;
		// Only stopping asks for confirmation; starting goes straight on.
		bool stop = d.Running;
		if (stop && !await Dialog(L.T("Stop the phone?"),
			new TextBlock { Text = L.T("{0} will be stopped. Apps and data stay; a stopped phone is parked after a while and takes a minute to come back.", d.Title), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 }, L.T("Stop"), "Cancel"))
			return;
		PhoneBusyShow(stop ? L.T("Stopping…") : L.T("Starting…"));
		try
		{
			// A network error must not read as "started" - the button says what's true.
			var (ok, msg) = await Api.Power(d.Name, stop ? "stop" : "start");
			PhoneStatus.Text = ok ? "" : msg;
			await RefreshDevices(true);
			// After a start, a non-auto shot runs so any error shows in the status.
			if (!stop) await PhoneShotNow();
		}
		finally { PhoneBusyHide(); PhoneHeader(); }
	}

	private void PhoneBusyShow(string text)
	{
		PhoneBusyText.Text = text;
		PhoneBusy.Visibility = Visibility.Visible;
	}

	private void PhoneBusyHide() => PhoneBusy.Visibility = Visibility.Collapsed;

	private async Task PhoneAct(Func<Task<(bool ok, string status)>> act, string what)
	{
		// A refused action returns before the screenshot. Failed actions still get one after the
		// lock is released.
		if (AgentBusyOn(phoneSel)) { Toast(L.T("The agent is working on this phone - stop the task first"), false); return; }
		await actLock.WaitAsync();
		// The status shows the action while it runs, then clears on success or shows the returned
		// message.
		try { PhoneStatus.Text = what + "…"; var (ok, msg) = await act(); PhoneStatus.Text = ok ? "" : msg; }
		catch (Exception e) { PhoneStatus.Text = L.T("Failed: {0}", e.Message); }
		finally { actLock.Release(); }
		await PhoneShotNow(true);
	}

	// ---- Devices tab

	private void RenderWall() => RenderDevices();

	// The phones the tab shows: all of the account's, in the list's order.
	private List<Device> DevicesShown() => Api.Devices.ToList();

	private void RenderDevices()
	{
		var list = DevicesShown();
		// The empty text and create button depend on whether the account has no phones at all.
		bool none = Api.Devices.Count == 0;
		bool noMatch = !none && list.Count == 0;
		DevicesEmpty.Visibility = (none || noMatch) ? Visibility.Visible : Visibility.Collapsed;
		DevicesEmptyTitle.Text = none ? L.T("No devices yet") : L.T("Nothing matches");
		DevicesEmptyText.Text = none ? L.T("Pick Android and a network - it starts in a minute or two.") : L.T("Try another model, name or country.");
		DevicesEmptyBtn.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
		// The view setting "list" picks the list, and any other value the tiles.
		if (S.DevicesView == "list") RenderDeviceList(list);
		else RenderTiles(list);
	}
}
