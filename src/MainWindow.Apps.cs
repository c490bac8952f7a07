/*
 * Builds the Library's storage popover, the dialog for buying more storage, the Library's upload
 * paths and the Apps view for the main window. Library actions go through Cab.LibAct or
 * Cab.LibUpload, and then RenderLibrary rebuilds the view. The fields lib and libFolder hold the
 * loaded Library and the folder being browsed, and most handlers here read them. The file picker
 * and drag-and-drop both reach LibUploadFiles, which checks permission and then hands each file to
 * UploadToLibrary for an extension and size check before sending it. RenderApps fetches the app
 * list into appsV and builds the header, then RenderAppsBox refills only the list below it, so
 * RenderApps must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using Separator = System.Windows.Controls.Separator;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;

namespace Ixvanor {
public partial class MainWindow : FluentWindow   {
	/// <summary>
	/// lib stays null until the Library has loaded, and most Library handlers return early in that
	/// case. libFolder is the upload target and is reset to 0 after a folder is deleted.
	/// </summary>
	LibView lib; int libFolder;                // Library state + the folder being browsed

	/// <summary>
	/// appsV is the last fetched app list, and appsBox is the panel RenderAppsBox clears and
	/// refills. Both are set in RenderApps.
	/// </summary>
	AppsView appsV; StackPanel appsBox;        // apps view
	public const double BarH = 38, SearchW = 300;
	const double PopPad = 16;                  // shared padding inside dropdowns and popovers

	/// <summary>
	/// A cancelled confirmation returns before any request is sent. The view is re-rendered whether
	/// or not the delete succeeds, and libFolder is reset only on success.
	/// </summary>
	async Task LibFolderDelete(int id, string name) {
		if (!await Dialog(L.T("Delete the folder {0}?", name), new TextBlock { Text = L.T("Files in it stay in your Library, under All files."),
			TextWrapping = TextWrapping.Wrap, Foreground = Muted, Width = 380 }, L.T("Delete"), "Cancel")) return;
		var r = await Cab.LibAct("folder_del", ("id", id.ToString()));
		if (!r.Ok) Toast(r.Err); else libFolder = 0;
		await RenderLibrary();
	}

	/// <summary>
	/// Builds the storage popover: a header with the free space, a proportional usage bar, a count
	/// for each file kind, and a buy button when buying is possible.
	/// </summary>
	void LibUsage_Click(object sender, RoutedEventArgs e) {
		if (lib == null || !(sender is FrameworkElement anchor)) return;
		var pane = new StackPanel { Width = 320 };
		var head = new DockPanel();
		var left = new TextBlock { Text = L.T("{0} left", lib.FreeText), FontWeight = FontWeights.SemiBold };
		DockPanel.SetDock(left, Dock.Right); head.Children.Add(left);
		head.Children.Add(new TextBlock { Text = L.T("Storage"), Foreground = Muted });
		pane.Children.Add(head);
		// Used + free, proportional.
		var bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 10) };
		bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = (WpfBrush)FindResource("Control") });
		// The star weights split the bar by percentage: a Pct of 30 gives 30* and 70*, so the fill
		// covers 30% of the width. Math.Max keeps each weight positive, because a Pct above 100
		// would otherwise make the second weight negative, and GridLength rejects negative values.
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, lib.Pct), GridUnitType.Star) });
		bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 100 - lib.Pct), GridUnitType.Star) });
		var fill = new Border { CornerRadius = new CornerRadius(3), Background = TextBrush };
		// The track border spans both columns. The fill is added after it and sits in column 0 by
		// default, so it draws over the track and covers only the used share.
		Grid.SetColumnSpan(bar.Children[0], 2); bar.Children.Add(fill);
		pane.Children.Add(bar);
		var highv = new DockPanel();
		var kinds = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		foreach (var k in lib.Kinds) {
			kinds.Children.Add(new TextBlock { Text = KindGlyph(k.Kind), FontFamily = (FontFamily)FindResource("Glyphs"),
				FontSize = 11.0, Foreground = Faint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0), ToolTip = k.Label });
			// A kind that has no entry in Counts shows 0 instead of being left out.
			kinds.Children.Add(new TextBlock { Text = (lib.Counts.TryGetValue(k.Kind, out int n) ? n : 0).ToString(),
				FontFamily = (FontFamily)FindResource("Mono"), FontSize = 11.5, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
		}
		DockPanel.SetDock(kinds, Dock.Right); highv.Children.Add(kinds);
		highv.Children.Add(new TextBlock { Text = L.T("{0} of {1} used", lib.UsedText, lib.LimitText), FontSize = 12, Foreground = Muted });
		pane.Children.Add(highv);

		var pop = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade, VerticalOffset = 6 };
		if (lib.CanBuy && lib.Packs.Count > 0) {
			var buy = new WpfButton { Style = (Style)FindResource("Solid"), Content = L.T("Buy more space"), Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Height = 34 };
			// The popover closes before the purchase dialog opens, so the two are not shown
			// together.
			buy.Click += (_, __) => { pop.IsOpen = false; LibBuy(); };
			pane.Children.Add(buy);
		}
		var card = new Border { Child = pane, Padding = new Thickness(PopPad, 14, PopPad, PopPad), CornerRadius = new CornerRadius(12),
			Background = (WpfBrush)FindResource("Pane"), BorderBrush = (WpfBrush)FindResource("PaneStroke"), BorderThickness = new Thickness(1),
			Margin = new Thickness(PopPad), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.45 } };
		pop.Child = card;
		// Rendered lazily, so width isn't known yet; right-align once it is.
		pop.Opened += (_, __) => pop.HorizontalOffset = anchor.ActualWidth - card.ActualWidth;
		pop.IsOpen = true;
	}

	/// <summary>
	/// Shows one button per storage pack. A successful purchase closes the dialog and re-renders
	/// the Library.
	/// </summary>
	async Task LibBuy() {
		if (lib == null) return;
		var row = new WrapPanel { Width = 400 };
		// One 16-character nonce is shared by every pack button and every retry in this dialog, so
		// repeated clicks are sent with the same nonce.
		var nonce = Guid.NewGuid().ToString("N")[..16];					// retries within window return the charge just made
		var msg = new TextBlock { Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
		foreach (var (gb, cents, money) in lib.Packs) {
			var face = new StackPanel { Width = 160 };
			face.Children.Add(new TextBlock { Text = $"+{gb} GB", FontSize = 16, FontWeight = FontWeights.SemiBold });
			face.Children.Add(new TextBlock { Text = L.T("{0} / year", money), Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
			var b = new WpfButton { Style = (Style)FindResource("Outline"), Content = face, Margin = new Thickness(0, 0, 10, 10),
				Padding = new Thickness(14, 12, 14, 12), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
			int g = gb;
			b.Click += async (_, __) => {
				// The button is disabled while the request runs, which prevents a second purchase
				// click, and it is re-enabled only on failure.
				b.IsEnabled = false; msg.Text = L.T("Buying…");
				var r = await Cab.LibAct("buy", ("pack", g.ToString()), ("nonce", nonce));
				if (r.Ok) { CloseDialog(true); Toast(L.T("+{0} GB added", g), false); await RenderLibrary(); return; }
				b.IsEnabled = true; msg.Text = r.Err;
				// No saved card, or the one on file declined: finish the order on the website.
				if (r.Json is JsonElement err && Api.J(err, "funds") is string url && url.Length > 0) {
					CloseDialog(false); Toast(r.Err); OpenUrl("https://ixvanor.example" + url);
				}
			};
			row.Children.Add(b);
		}
		await Dialog(L.T("Buy more space"), new StackPanel { Children = { row, msg } }, L.T("Close"));
	}

	// Upload to the Library.
	void LibUpload_Click(object sender, RoutedEventArgs e) {
		if (!Account.SignedIn) { ShowLogin(null); return; }
		if (lib == null) { Toast(L.T("The library is still loading")); return; }
		// Turns every kind's extensions into the first filter: Exts ["jpg","png"] gives
		// "*.jpg;*.png". Files picked under "All files" are still checked by extension in
		// UploadToLibrary.
		var exts = lib.Kinds.SelectMany(k => k.Exts).Select(x => "*." + x).ToList();
		var dlg = new Microsoft.Win32.OpenFileDialog {
			Filter = $"{L.T("Photos, videos, documents, apps")}|{string.Join(";", exts)}|{L.T("All files")}|*.*",
			Multiselect = true };
		if (dlg.ShowDialog(this) == true) LibUploadFiles(dlg.FileNames);
	}
	/// <summary>
	/// Drags that don't carry files get None, so the cursor shows that a drop isn't accepted.
	/// </summary>
	void Lib_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
	void Lib_Drop(object sender, DragEventArgs e) { if (e.Data.GetData(DataFormats.FileDrop) is string[] fs) LibUploadFiles(fs); e.Handled = true; }
	// Upload files to the Library.  Returns the new item ids.
	async Task<List<int>> UploadToLibrary(IEnumerable<string> paths, IList<(string Name, string Label, List<string> Exts, long Max, string MaxText)> kinds, int folder) {
		var ids = new List<int>();
		int bad = 0;
		foreach (var path in paths) {
			var fi = new FileInfo(path);
			// "Photo.JPG" becomes "jpg". This value is then compared exactly against each kind's
			// Exts list.
			var ext = (fi.Extension.TrimStart('.')).ToLowerInvariant();
			var kind = kinds.FirstOrDefault(x => x.Exts.Contains(ext));
			// When no kind matches, FirstOrDefault returns the default tuple, whose Name is null.
			// That null is the no-match test.
			if (kind.Name == null) {
				Toast(fi.Name + ": " + string.Join(", ", kinds.Select(x => x.Label.ToLowerInvariant() + " (" + string.Join(", ", x.Exts) + ")")));
				bad++; continue;
			}
			// A Max of 0 or less means the kind has no size limit.
			if (kind.Max > 0 && fi.Length > kind.Max) {
				Toast(L.T("{0}: {1} up to {2}", fi.Name, kind.Label.ToLowerInvariant(), kind.MaxText)); bad++; continue;
			}
			// Progress is toasted only when the percentage changes and lands on a multiple of 5:
			// 0.23 shows nothing and 0.25 shows 25%. The figure is capped at 99 so the toast never
			// says 100% before the result arrives.
			int last = -1;
			var r = await Cab.LibUpload(path, folder, f => {
				int pc = (int)(f * 100);
				if (pc != last && pc % 5 == 0) { last = pc; Dispatcher.BeginInvoke(new Action(() => Toast(L.T("Uploading {0}… {1}%", fi.Name, Math.Min(99, pc)), false))); }
			});
			// Only a successful response with an "ids" array counts as a success. Non-numeric
			// entries are dropped, and one file can add several ids.
			if (r.Ok && r.Json is JsonElement a && a.TryGetProperty("ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
				ids.AddRange(arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()));
			else { bad++; Toast(fi.Name + ": " + r.Err); }
		}
		// The summary appears only when at least one file succeeded. When every file fails, only
		// the per-file toasts appear.
		if (ids.Count > 0) Toast((ids.Count == 1 ? L.T("Uploaded 1 file") : L.T("Uploaded {0} files", ids.Count)) + (bad > 0 ? ", " + L.T("{0} skipped", bad) : ""), false);
		return ids;
	}

	// Upload from the Library view, into the folder being browsed.
	async Task LibUploadFiles(IEnumerable<string> paths) {
		// Shows the lock title when the Library is locked, and otherwise the role message.
		if (lib == null || !lib.CanUpload) { Toast(lib?.Locked == true ? lib.LockTitle : L.T("Your role can view files, not change them")); return; }
		await UploadToLibrary(paths, lib.Kinds, libFolder);
		await RenderLibrary();
	}

	// Apps.
	async Task RenderApps() {
		// The list is cleared only before the first load or when signed out. On a refresh, the old
		// list stays visible until the fetch returns.
		if (appsV == null || !Account.SignedIn) AppsList.Children.Clear();
		AppsEmpty.Visibility = Visibility.Collapsed;
		if (!Account.SignedIn) { AppsList.Children.Add(Loading(L.T("Sign in to see your apps."))); return; }
		if (appsV == null) AppsList.Children.Add(Loading("Loading…"));
		try {
			var v = await Cab.AppsList();
			// If the user switched to another view during the fetch, the result is dropped and
			// appsV keeps its old value.
			if (view != "apps") return;
			AppsList.Children.Clear();
			appsV = v;
		} catch (Exception ex) { AppsList.Children.Clear(); AppsList.Children.Add(Loading(L.T("Apps: {0}", ex.Message))); return; }
		if (appsV == null) { AppsList.Children.Add(Loading(L.T("Apps live in your Ixvanor account - sign in with it to see them."))); return; }
		AppsSub.Visibility = Visibility.Collapsed;
		var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14), LastChildFill = false };
		if (appsV.CanUpload) {
			var up = BarButton("\uE74A", L.T("Upload"), true, (_, __) => AppsUpload_Click(this, new RoutedEventArgs()));
			up.Height = BarH; up.ToolTip = L.T("An .apk file up to {0}", appsV.MaxText);
			DockPanel.SetDock(up, Dock.Right); head.Children.Add(up);
		}
		// The search callback rebuilds only appsBox, so the header and its search field are not
		// recreated while the user is typing.
		head.Children.Add(SearchField(L.T("Search apps"), appsQ, q => { appsQ = q; RenderAppsBox(); }, SearchW));
		AppsList.Children.Add(head);
		AppsList.Children.Add(appsBox = new StackPanel());
		RenderAppsBox();
	}

	void RenderAppsBox() {
		// This does nothing until RenderApps has created the box and loaded appsV.
		if (appsBox == null || appsV == null) return;
		appsBox.Children.Clear();
		var blurb = L.T("or click to choose a file, up to {0}", appsV.MaxText);
		// The empty state shows only when the account has no apps at all. A search that matches
		// nothing shows "Nothing matches." instead.
		if (appsV.Mine.Count == 0) {
			// First run into this view, or every app since deleted: a device outline and the drop target.
			var body = new StackPanel();
			var phone = new Grid { Width = 150, Height = 64, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
			// Inside the 150-wide grid, the two faded frames sit at x 10 and x 100, each 40 wide.
			// The full-opacity frame, 56 wide at x 47, spans 47 to 103 and overlaps both side
			// frames.
			phone.Children.Add(Bar(10, 40, 0.45));
			phone.Children.Add(Bar(100, 40, 0.45));
			phone.Children.Add(Bar(47, 56, 1, G("\uE7B8", 20, TextBrush)));
			body.Children.Add(phone);
			body.Children.Add(new TextBlock { Text = L.T("No apps here yet"), FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
			body.Children.Add(new TextBlock { Text = appsV.CanUpload ? L.T("Upload your own APK and install it on any of your phones in one go.")
				: appsV.Locked ? L.T("Apps open after the first top-up.")
				: L.T("Apps your team uploads show up here."),
				FontSize = 13, Foreground = Muted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 22) });
			if (appsV.CanUpload) {
				var dz = DropZone(L.T("Drop an APK here"), blurb, () => AppsUpload_Click(this, new RoutedEventArgs()), height: 150);
				dz.Width = 460; dz.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; body.Children.Add(dz);
			}
			appsBox.Children.Add(Panel(body, new Thickness(30, 36, 30, 36)));
			return;
		}
		var panel = new StackPanel();
		panel.Children.Add(new TextBlock { Text = L.T("My applications"), FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
		// The query is trimmed and matched as a case-insensitive substring of the name. An empty
		// query keeps every app.
		var mine = appsV.Mine.Where(a => appsQ.Trim().Length == 0 || a.Name.Contains(appsQ.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
		if (mine.Count == 0) panel.Children.Add(Loading(L.T("Nothing matches.")));
		foreach (var a in mine) panel.Children.Add(AppCard(a));
		// More apps always one drag away.
		if (appsV.CanUpload) {
			var dz = DropZone(L.T("Drop an APK here"), blurb, () => AppsUpload_Click(this, new RoutedEventArgs()));
			dz.Margin = new Thickness(0, 6, 0, 0); panel.Children.Add(dz);
		}
		appsBox.Children.Add(Panel(panel, new Thickness(18, PopPad, 18, 18)));
	}

	// One uploaded app.
	Border AppCard((int Id, string Name, string SizeText) a) {
		var d = new DockPanel();
		// The menu is added only when uploads are allowed and the Id is nonzero. The same
		// condition gates installing by clicking the row.
		if (appsV.CanUpload && a.Id != 0) {
			var menu = MoreBtn(() => {
				var m = new System.Windows.Controls.ContextMenu();
				m.Items.Add(IconItem("\uE896", L.T("Install"), () => AppInstall(a.Id, a.Name)));
				m.Items.Add(new Separator());
				m.Items.Add(IconItem("\uE74D", L.T("Delete"), () => AppDelete(a.Id, a.Name), true));
				return m;
			});
			DockPanel.SetDock(menu, Dock.Right); d.Children.Add(menu);
		}
		// Borderless app icon, same weight as a Library file's glyph.
		var icon = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = (WpfBrush)FindResource("Control"), Margin = new Thickness(0, 0, 12, 0) };
		icon.Child = G("\uE7B8", 14);
		DockPanel.SetDock(icon, Dock.Left); d.Children.Add(icon);
		var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		txt.Children.Add(new TextBlock { Text = a.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = a.Name });
		txt.Children.Add(new TextBlock { Text = L.T("Uploaded by you") + (a.SizeText.Length > 0 ? " · " + a.SizeText : ""), FontSize = 11.5, Foreground = Faint });
		d.Children.Add(txt);
		var row = new Border { Style = (Style)FindResource("Row"), Child = d, Padding = new Thickness(12, 9, 10, 9), Margin = new Thickness(0, 0, 0, 8) };
		row.MouseLeftButtonUp += (_, __) => { if (appsV.CanUpload && a.Id != 0) AppInstall(a.Id, a.Name); };
		row.Cursor = Cursors.Hand;
		return row;
	}

	// One phone of the empty state's outline: a rounded frame at x, w wide, faded to opacity, with
	// what it shows inside.
	Border Bar(double x, double w, double opacity, UIElement? child = null) => new() {
		Width = w, Height = w + 8, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
		Margin = new Thickness(x, 0, 0, 0), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5), Opacity = opacity,
		BorderBrush = (WpfBrush)FindResource("PaneStroke"), Background = (WpfBrush)FindResource("Control"), Child = child };
}
}
