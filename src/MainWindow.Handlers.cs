/*
 * Handles the app wall, the chat menu and the library file picker for the main window. Dropped
 * files go through a size and type check, then upload with progress in the drop note, and the ids
 * of saved apps gather in upDone until no upload is running; the batch is then offered in one
 * install picker. Small holder classes keep the fields their handlers read and route clicks back
 * to the page's WallSend, makePick and installApp. The chat menu maps bare keys to actions, and
 * the library picker rebuilds its whole list on each query change or toggle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;

namespace Ixvanor;

public partial class MainWindow
{
	sealed partial class WallAppsPage
	{
		/// <summary>
		/// Each file is checked on its own, so a bad file only adds an error note and the rest of
		/// the batch still uploads.
		/// </summary>
		internal async Task GoUploads(IEnumerable<string> files)
		{
			if (v == null || !v.CanUpload) return;
			foreach (var f in files)
			{
				var name = Path.GetFileName(f);
				if (!name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase))
				{ dropNote(L.T("Only .apk files"), name, true); continue; }
				// 314572800 bytes is 300 × 1024 × 1024.
				if (new FileInfo(f).Length > 314572800L) { dropNote(L.T("Over 300 MB"), name, true); continue; }
				// The counter rises before the await, so a second GoUploads call started by
				// another drop sees this upload as still running.
				upBusy++;
				dropNote(L.T("Uploading… {0}%", 0), name, false);
				// Progress arrives as a fraction and is marshalled to the window's UI thread. It
				// is capped at 99 so 100% never shows before the result: p = 0.996 gives 99.6,
				// which rounds to 100 and is then cut to 99.
				var act = await Cab.LibUpload(f, 0,
					p => win.Dispatcher.Invoke(() => dropNote(L.T("Uploading… {0}%",
						Math.Min(99, (int)Math.Round(p * 100))), name, false)));
				upBusy--;
				int id = 0;
				// The id is the first numeric element of the "ids" array; a missing or empty array
				// leaves 0, which counts as a failure below.
				if (act.Ok && act.Json is { } js && js.TryGetProperty("ids", out var ids) &&
					ids.ValueKind == JsonValueKind.Array)
					id = ids.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number)
						.Select(x => x.GetInt32()).FirstOrDefault();
				if (id > 0) { upDone.Add((id, Path.GetFileNameWithoutExtension(name))); dropNote(L.T("Saved to your Library"), name, false); }
				else dropNote(act.Err.Length > 0 ? act.Err : L.T("Could not upload"), name, true);
			}
			// Only the call that finishes with no upload running refreshes and offers the install.
			// Earlier calls return here and leave their ids in upDone for that last call.
			if (upBusy > 0) return;
			await refresh(false);
			if (upDone.Count > 0)
			{
				var ids = upDone.Select(x => x.id).ToList();
				var label = upDone.Count == 1 ? L.T("Install {0}", upDone[0].title) : L.T("Install {0} apps", upDone.Count);
				// upDone is cleared before makePick runs so the same ids are never offered twice by a
				// later batch.
				upDone.Clear();
				makePick(ids, label);
			}
			// After 2.5 s the idle prompt returns, unless a new upload has started in the
			// meantime.
			await Task.Delay(2500);
			if (upBusy == 0) dropNote(L.T("Drop an .apk here or click to upload"), L.T("Up to 300 MB · kept in your Library"), false);
		}
	}

	sealed class ClickClose
	{
		public System.Action close;

		internal void OnClick(object sender, RoutedEventArgs e) => close();
	}

	sealed class AppSearch
	{
		public string s;
		public WallAppsPage page;

		/// <summary>
		/// An empty query matches everything. Only the haystack is lowercased, so the match ignores
		/// case only if s is already lowercase; s "cam" finds t "Camera", p "com.x" in "camera
		/// com.x".
		/// </summary>
		internal bool Matches(string t, string p) => s.Length == 0 || (t + " " + p).ToLowerInvariant().Contains(s);

		/// <summary>
		/// Installed apps are matched on Item2 and Item3 of their tuple.
		/// </summary>
		internal bool MatchesApp((int, string, string, int, string) a) => Matches(a.Item2, a.Item3);

		/// <summary>
		/// Running apps use a different tuple layout and are matched on Item2 and Item1.
		/// </summary>
		internal bool MatchesRunning((string, string, string, int) a) => Matches(a.Item2, a.Item1);
	}

	sealed class AppRow
	{
		public Border line;
		public AppSearch filter;

		internal void OnEnter(object sender, MouseEventArgs e) => line.Background = AppHover;

		internal void OnLeave(object sender, MouseEventArgs e) => line.Background = Brushes.Transparent;
	}

	sealed class UploadedApp
	{
		public (int, string, string, int, string) app;
		public AppRow row;

		/// <summary>
		/// For uploaded apps the package is Item3; the message goes to the page's current target
		/// device.
		/// </summary>
		internal void Open(object sender, RoutedEventArgs e) =>
			row.filter.page.win.WallSend(new Dictionary<string, object> { ["op"] = "open_app", ["package"] = app.Item3 },
				row.filter.page.to, false, L.T("Opened"));

		/// <summary>
		/// Opens the picker for this single library id, with Item2 as the title.
		/// </summary>
		internal void Install(object sender, RoutedEventArgs e) =>
			row.filter.page.makePick(new List<int> { app.Item1 }, L.T("Install {0}", app.Item2));
	}

	sealed class LibraryAppCell
	{
		public (string, string, string, int) app;
		public Border cell;
		public TextBlock name;
		public Button x;
		public AppSearch filter;

		internal void Close(object sender, RoutedEventArgs e)
		{
			// Marking the click handled stops it from bubbling to the enclosing cell, so closing
			// an app does not also open it.
			e.Handled = true;
			// In this tuple the package is Item1.
			_ = filter.page.win.WallSend(new Dictionary<string, object> { ["op"] = "close_app", ["package"] = app.Item1 },
				filter.page.to, false, L.T("Closed"));
		}

		internal void OnEnter(object sender, MouseEventArgs e)
		{
			cell.Background = AppHover;
			name.Foreground = TextBrush;
			x.Visibility = Visibility.Visible;
		}

		internal void OnLeave(object sender, MouseEventArgs e)
		{
			cell.Background = Brushes.Transparent;
			name.Foreground = Muted;
			// Hidden, unlike Collapsed, keeps the button's layout space, so the cell does not
			// shift when the pointer leaves.
			x.Visibility = Visibility.Hidden;
		}

		internal void Open(object sender, MouseButtonEventArgs e) =>
			filter.page.win.WallSend(new Dictionary<string, object> { ["op"] = "open_app", ["package"] = app.Item1 },
				filter.page.to, false, L.T("Opened"));
	}

	sealed class AppPush
	{
		public int id;

		internal Task<Cab.Act> Push(string x) => Cab.LibPush(id, x, default);
	}

	sealed class InstallPicker
	{
		public List<Device> pool;
		public List<(Border, string)> rows;
		public HashSet<string> on;
		public Border allRow;
		public Button go;
		public TextBlock count;
		public List<int> ids;
		public WallAppsPage page;

		/// <summary>
		/// A device starts ticked if the page already has it selected, or if it is the only device
		/// in the pool.
		/// </summary>
		internal bool Preselected(Device d) => page.sel.Contains(d.Name) || pool.Count == 1;

		/// <summary>
		/// Each row's Tag holds the Border drawn as its check box. The button's state, label and
		/// counter all follow the size of the on set.
		/// </summary>
		internal void paint()
		{
			foreach (var (b, name) in rows)
				CheckPaint((Border)b.Tag, on.Contains(name), b.IsMouseOver);
			if (allRow != null)
				CheckPaint((Border)allRow.Tag, on.Count == pool.Count, allRow.IsMouseOver);
			go.IsEnabled = on.Count > 0;
			go.Opacity = on.Count > 0 ? 1 : 0.45;
			go.Content = on.Count > 0 ? L.T("Install on {0}", on.Count) : L.T("Install");
			count.Text = pool.Count == 0 ? "" : L.T("{0} of {1} selected", on.Count, pool.Count);
		}

		internal bool AllOn() => on.Count == pool.Count;

		internal void ToggleAll()
		{
			// If every device is on, this clears them all; otherwise it adds every name, and the
			// set ignores names already present.
			if (on.Count == pool.Count)
				on.Clear();
			else
				foreach (var d in pool)
					on.Add(d.Name);
			paint();
		}

		internal void Go(object sender, RoutedEventArgs e)
		{
			if (on.Count == 0) return;
			// The names are copied before closePick runs so later changes to the set do not affect the
			// installs being started.
			var names = on.ToList();
			page.closePick();
			// Every id is installed on the same copied list of device names.
			foreach (var id in ids)
				page.installApp(id, names);
		}
	}

	sealed class InstallPickerRow
	{
		public string n;
		public InstallPicker picker;

		internal bool IsOn() => picker.on.Contains(n);

		internal void Toggle()
		{
			// Remove returns false when the name is absent, so one call either clears or sets the
			// tick.
			if (!picker.on.Remove(n))
				picker.on.Add(n);
			picker.paint();
		}
	}

	sealed class WallPlayerEvents
	{
		public TaskCompletionSource<bool> loaded;
		public MainWindow win;
		public WallPlayer p;

		/// <summary>
		/// TrySetResult keeps a later navigation from throwing once the first result is set.
		/// </summary>
		internal void OnNavigated(object sender, CoreWebView2NavigationCompletedEventArgs a) => loaded.TrySetResult(a.IsSuccess);

		internal void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) => win.WallLiveMessage(p, e);

		/// <summary>
		/// BeginInvoke queues Reset on the window's dispatcher without waiting for it.
		/// </summary>
		internal void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) =>
			win.Dispatcher.BeginInvoke(new System.Action(Reset));

		/// <summary>
		/// Clears the player's device and ready flags and lays out the live players again.
		/// </summary>
		internal void Reset()
		{
			p.On = false;
			p.Dev = "";
			p.Ready = false;
			win.WallLivePlace();
		}
	}

	sealed class OtherDevice
	{
		public string dev;

		internal bool IsOther(string n) => n != dev;
	}

	// What the chat menu may offer: a fork is saved in the chat home of the signed-in account.
	sealed class ChatApi { public bool CanFork => Account.SignedIn; }
	readonly ChatApi api = new();

	// A chat menu entry with its shortcut key beside it; a dangerous one reads in red.
	MenuItem ShortcutItem(string header, string key, System.Action act, bool danger)
	{
		// InputGestureText only shows the key; the key handling itself lives in ChatMenuOpen.
		var m = Item(header, act, danger);
		m.InputGestureText = key;
		return m;
	}

	void ChatMenuOpen(Chat c)
	{
		var acts = new Dictionary<Key, System.Action>();
		var m = new ContextMenu { Placement = PlacementMode.MousePoint, HasDropShadow = false };
		// Only keys pressed without modifiers that have a registered row run an action; any other
		// key passes through to the menu.
		m.PreviewKeyDown += (_, e) =>
		{
			if (Keyboard.Modifiers != default || !acts.TryGetValue(e.Key, out var a)) return;
			e.Handled = true;
			a();
		};
		void row(string h, Key k, System.Action a, bool danger = false)
		{ m.Items.Add(ShortcutItem(h, k.ToString(), a, danger));
		// The registered action closes the menu before it runs, so dialogs opened by Rename or
		// Delete are not covered by the menu.
		acts[k] = () => { m.IsOpen = false; a(); }; }

		// Local chats get no rows, so their menu opens empty.
		if (!c.Local)
		{
			// Forking is offered only while an account is signed in.
			if (api!.CanFork) row("", Key.D, () => ForkChat(c));
			row("", Key.F, () => { c.Pinned = !c.Pinned; Store.SaveChat(c); RefreshChats(); });
			row("", Key.E, () => Rename(c));
			row("", Key.T, () => Archive(c));
			row("", Key.Delete, () => Delete(c), true);
		}
		m.IsOpen = true;
		// Focus lets the menu receive the shortcut keys through PreviewKeyDown.
		if (m.IsVisible) m.Focus();
	}

	async void Rename(Chat c)
	{
		var tb = new TextBox { Style = (Style)FindResource("Field"), Text = c.Title, Width = 420 };
		tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
		// A cancelled dialog or a blank title leaves the chat unchanged. A saved title is marked
		// as set by the user.
		if (await Dialog(L.T("Rename chat"), tb, L.T("Save")) && tb.Text.Trim().Length > 0)
		{
			c.Title = tb.Text.Trim();
			c.TitleOwn = true;
			Store.SaveChat(c);
			if (c == cur) ChatTitle.Text = c.Title;
			RefreshChats();
		}
	}

	void Archive(Chat c) { c.Archived = !c.Archived; Store.SaveChat(c); RefreshChats(); }

	async void Delete(Chat c)
	{
		if (!await Dialog(L.T("Delete chat?"), new TextBlock
		{
			Text = L.T("«{0}» goes to the trash folder.", c.Title) + (LiveOf(c) != null ? " " + L.T("The running task will be stopped.") : ""),
			TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
		}, L.T("Delete"))) return;
		// A running task is stopped before the chat goes to the trash.
		if (LiveOf(c) != null) StopRun(c);
		Store.TrashChat(c);
		chats.Remove(c);
		// Deleting the open chat replaces it with a new empty chat in the current mode.
		if (c == cur) ShowChat(new Chat { Mode = S.Mode });
		RefreshChats();
	}

	sealed partial class LibraryPicker
	{
		public TextBlock hint;
		public TextBox q;
		public StackPanel list;
		public LibView lib;
		public HashSet<int> picked;
		public MainWindow win;
		public Dictionary<int, Image> thumbs;

		internal void rebuild()
		{
			// The hint tests the raw text, so a query of only spaces hides it while the filter
			// below still matches everything.
			hint.Visibility = q.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			list.Children.Clear();
			var s = q.Text.Trim();
			var items = lib.Files.Where(f => s.Length == 0 || f.Name.Contains(s, StringComparison.OrdinalIgnoreCase) ||
				f.Title.Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
			// The message tells an empty Library apart from a query that matches nothing.
			if (items.Count == 0)
			{
				list.Children.Add(new TextBlock
				{
					Text = lib.Files.Count == 0 ? L.T("The Library is empty - upload files with the paper clip or on the Library page.") : L.T("Nothing matches."),
					Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 8)
				});
				return;
			}
			foreach (var f in items)
			{
				var on = picked.Contains(f.Id);
				var dp = new DockPanel { LastChildFill = true };
				var thumb = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
					Background = (Brush)win.FindResource("Control"), ClipToBounds = true, Margin = new Thickness(0, 0, 12, 0) };
				// Thumbnails are cached per file id, so each preview loads once across rebuilds.
				if (!thumbs.TryGetValue(f.Id, out var img))
				{
					img = new Image { Stretch = Stretch.UniformToFill };
					thumbs[f.Id] = img;
					if (f.Prev) win.LoadThumb(f.Id, img);
				}
				// A WPF element can have only one parent, so the cached image is detached from the
				// previous rebuild's border before reuse.
				if (img.Parent is Border op) op.Child = null;
				thumb.Child = f.Prev ? img : new TextBlock { Text = f.Kind switch
					{ "video" => "\uE714", "apk" => "\uE7B8", "image" => "\uEB9F", _ => "\uE8A5" },
					FontFamily = (FontFamily)win.FindResource("Glyphs"), FontSize = 16, Foreground = IconBrush,
					HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				DockPanel.SetDock(thumb, Dock.Left);
				dp.Children.Add(thumb);
				// Children[1] is this check mark, docked right so the text fills the space left
				// between it and the thumbnail.
				dp.Children.Add(new TextBlock { Text = on ? "\uE73E" : "", FontFamily = (FontFamily)win.FindResource("Glyphs"), FontSize = 14,
					Foreground = Palette.Green, VerticalAlignment = VerticalAlignment.Center, Width = 20 });
				var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
				text.Children.Add(new TextBlock { Text = f.Name, FontSize = 13, Foreground = TextBrush, TextTrimming = TextTrimming.CharacterEllipsis });
				// The kind label and size are joined, and empty parts are skipped.
				text.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { f.KindLabel, f.Size }.Where(x => x.Length > 0)),
					FontSize = 11.5, Foreground = Faint });
				DockPanel.SetDock(dp.Children[1], Dock.Right);
				dp.Children.Add(text);
				var b = new Button { Style = (Style)win.FindResource("Subtle"), Content = dp,
					HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6),
					Margin = new Thickness(0, 0, 0, 2), Tag = f.Id };
				b.SetValue(System.Windows.Automation.AutomationProperties.AutomationIdProperty, "LibPick_" + f.Id);
				b.Click += (_, _) =>
				{
					// Removing is always allowed; adding a ninth file shows a toast and leaves the
					// selection as it was.
					if (!picked.Remove(f.Id))
					{
						if (picked.Count >= 8) { win.Toast(L.T("Up to {0} files per task", 8), true); return; }
						picked.Add(f.Id);
					}
					// The whole list is rebuilt to redraw the check marks.
					rebuild();
				};
				list.Children.Add(b);
			}
		}

		/// <summary>
		/// Every keystroke rebuilds the list.
		/// </summary>
		internal void OnQueryChanged(object sender, TextChangedEventArgs e) => rebuild();

		internal void FocusQuery(object sender, RoutedEventArgs e) => q.Focus();
	}
}
