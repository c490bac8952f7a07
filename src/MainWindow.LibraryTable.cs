/*
 * Builds the Library view's file table: the column layout, a header with a select-all box, one row
 * per file, and a floating bar that acts on the selected files, plus the dialogs for sending,
 * moving and deleting files and for adding and renaming folders. RenderLoadedLibrary puts the
 * library bar and a fresh row container on the page; RenderLibTable clears that container and
 * redraws it from lib, and every selection toggle calls it again. The shared state is libSel
 * (ticked file ids), libNarrow (set by the container's width) and the preview caches libPrev and
 * libPrevFail. Actions that change library data call Cab.LibAct or PushMany and then RenderLibrary
 * to reload.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Ixvanor;

public partial class MainWindow
{
    // Column sizes of the Library table.
    //   check | preview | name | type | size | on phones | source | added | more
    GridLength[] LibCols => new[]
    {
        new GridLength(38), new GridLength(74), new GridLength(2.4, GridUnitType.Star),
        libNarrow ? new GridLength(0) : new GridLength(.8, GridUnitType.Star),
        new GridLength(.75, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star),
        libNarrow ? new GridLength(0) : new GridLength(1.1, GridUnitType.Star),
        new GridLength(.9, GridUnitType.Star), new GridLength(48),
    };

    /// <summary>
    /// Builds the bordered table for the given files: a header, then one row per file or a single
    /// empty-state line. When live is false the rows get no select boxes, thumbnails, more buttons
    /// or mouse handlers, so the result is a read-only table.
    /// </summary>
    Border LibPanel(IList<LibFile> files, bool live)
    {
        var body = new StackPanel();
        var panel = new Border
        {
            CornerRadius = new(14), Background = NetPanelBg,
            BorderBrush = (Brush)FindResource("PaneStroke"), BorderThickness = new(1), Child = body,
            ClipToBounds = true,
        };

        // The header uses the same LibCols as every row so its cells line up with the row cells;
        // LibCols is rebuilt on each read, so it follows the current libNarrow.
        var head = RowGrid(LibCols);
        var names = new[] { "", L.T("Preview"), L.T("File name"), L.T("Type"), L.T("Size"),
            L.T("On phones"), L.T("Source"), L.T("Added"), "" };
        // Index 0 is left for the select-all box below; index 8 has an empty name and is passed
        // over by the length check.
        for (int i = 1; i < names.Length; i++)
        {
            if (names[i].Length == 0) continue;
            // In narrow layout, columns 3 (Type) and 6 (Source) have zero width in LibCols, so
            // their header cells are skipped, as the row cells are.
            if (libNarrow && (i == 3 || i == 6)) continue;
            Put(head, i, ColTh(names[i]));
        }
        if (live && lib!.CanUpload)
        {
            // all is computed once per header build. It stays correct because every toggle redraws
            // the table, which builds a new header. With no files, all is false and the add loop
            // has nothing to add.
            bool all = files.Count > 0 && files.All(f => libSel.Contains(f.Id));
            Put(head, 0, NetCheck("LibSelAll", L.T("Select all"), () => all, () =>
            {
                // Select-all touches only the files passed in, which is the filtered list, so ids
                // selected under other filters stay selected when it clears.
                if (all) foreach (var f in files) libSel.Remove(f.Id);
                else foreach (var f in files) libSel.Add(f.Id);
                RenderLibTable();
            }));
        }
        body.Children.Add(TableHead(head));

        // Reached when the filters hide every file; a library with no files at all is handled by
        // RenderLibTable before this is called.
        if (files.Count == 0)
        {
            body.Children.Add(new Border
            {
                Padding = new(16, 22, 16, 22),
                Child = new TextBlock
                {
                    Text = L.T("Nothing matches the filters."),
                    Foreground = Faint, FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                },
            });
            return panel;
        }
        // The last row is flagged so it drops its bottom border and rounds its bottom corners to
        // fit inside the panel.
        for (int i = 0; i < files.Count; i++)
            body.Children.Add(LibRowView(files[i], live, i == files.Count - 1));
        return panel;
    }

    // The file rows live in their own container so Send / Delete / Select-all can
    // redraw them without relaying out the whole page, and so the bar above them
    // stays exactly where it is.
    StackPanel NewLibTable()
    {
        var s = new StackPanel();
        // Crossing 900 pixels flips libNarrow and redraws the rows. Comparing with the current
        // value stops resizes that stay on one side from redrawing: going from 1000 to 950 does
        // nothing, while going from 950 to 880 sets narrow and redraws.
        s.SizeChanged += (_, e) =>
        {
            bool n = e.NewSize.Width < 900;
            if (n != libNarrow) { libNarrow = n; RenderLibTable(); }
        };
        return s;
    }

    List<LibFile> LibShown()
    {
        // Before a library is loaded this returns an empty list, so callers can render without a
        // null check.
        if (lib is null) return new();
        // Each filter is off when its value is 0 or empty. A libFolder of 0 means any folder, and
        // an empty libKind means any kind. A libOn of "1" keeps files that are on at least one
        // phone, and any other non-empty value keeps files that are on none. libQ is trimmed and
        // matched case-insensitively inside the name. For example, with libOn "0" a file with an
        // empty On list gives false == false, so it is kept.
        return lib.Files.Where(f => f.Id != 0                       // id 0 is a sample
            && (libFolder == 0 || f.Folder == libFolder)
            && (libKind.Length == 0 || f.Kind == libKind)
            && (libOn.Length == 0 || (libOn == "1") == f.On.Count > 0)
            && (libQ.Trim().Length == 0 || f.Name.Contains(libQ.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    void RenderLibTable()
    {
        // The method has nothing to draw into until the container exists, and nothing to draw
        // until the library has loaded.
        if (libTable is null || lib is null) return;
        libTable.Children.Clear();
        // The floating bar is refreshed on every redraw so its count and visibility follow libSel.
        LibSelUpdate();
        // An empty library gets a centered placeholder instead of the table. A library whose files
        // are all hidden by the filters still gets the table, with its "Nothing matches" line.
        if (lib.Files.Count == 0)
        {
            // Nothing uploaded yet.
            var col = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            col.Children.Add(new Border
            {
                Width = 52, Height = 52, CornerRadius = new(14), Background = (Brush)FindResource("Control"),
                Child = G("\uE91B", 20, TextBrush), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            col.Children.Add(new TextBlock
            {
                Text = L.T("No files yet"), FontSize = 16, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new(0, 16, 0, 0),
            });
            col.Children.Add(new TextBlock
            {
                Text = L.T("Upload photos, videos, documents and apps, then send them to your phones or attach them to a task."),
                FontSize = 13, Foreground = Muted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0), MaxWidth = 460,
            });
            // The Upload button is offered only to roles that can upload.
            if (lib.CanUpload)
            {
                var up = BarButton("\uE74A", L.T("Upload"), true, LibUpload_Click);
                up.Margin = new(0, 18, 0, 0);
                up.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                col.Children.Add(up);
            }
            libTable.Children.Add(Panel(col, new Thickness(30, 52, 30, 52)));
            return;
        }
        // live is true here, so the rows get selection, thumbnails and menus.
        libTable.Children.Add(LibPanel(LibShown(), true));
    }

    // The action bar for the selection, floating over the bottom of the table.
    void LibSelUpdate()
    {
        // Shown only on the library view while something is selected.
        bool show = libSel.Count > 0 && lib is not null && lib.CanUpload && !lib.Locked && view == "library";
        // The bar is built the first time it is needed and added to ViewLibrary. Later calls only
        // switch its visibility and update the count text.
        if (libFloat is null && show)
        {
            libFloatN = new TextBlock
            {
                FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new(6, 0, 12, 0)
            };
            var clear = new Button
            {
                Style = (Style)FindResource("Subtle"), Content = G("\uE711", 11, Muted),
                Width = 30, Height = 30, Padding = new(0), Margin = new(6, 0, 0, 0),
                ToolTip = L.T("Clear selection"),
            };
            AutomationProperties.SetAutomationId(clear, "LibSelClear");
            // Clearing redraws the table, which resets the row backgrounds and checkboxes and
            // collapses this bar through LibSelUpdate.
            clear.Click += (_, _) => { libSel.Clear(); RenderLibTable(); };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(libFloatN);
            row.Children.Add(new Border { Width = 1, Height = 18, Background = new SolidColorBrush(Color.FromRgb(58, 58, 72)), Margin = new(0, 0, 6, 0) });
            // Each action calls SelectedFiles at click time, so it acts on the current selection
            // rather than the one present when the bar was built.
            row.Children.Add(LibBarButton("LibSelSend", "\uE8EA", L.T("Send to phone"), () => LibSend(SelectedFiles()), false));
            row.Children.Add(LibBarButton("LibSelMove", "\uE8DE", L.T("Move to folder"), () => LibMove(SelectedFiles()), false));
            row.Children.Add(LibBarButton("LibSelDelete", "\uE74D", L.T("Delete"), () => LibDelete(SelectedFiles()), true));
            row.Children.Add(clear);
            libFloat = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 54)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 72)), BorderThickness = new(1),
                CornerRadius = new(14), Padding = new(10, 6, 8, 6), Child = row,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new(0, 0, 0, 26), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = .55 },
            };
            AutomationProperties.SetAutomationId(libFloat, "LibSelBar");
            ViewLibrary.Children.Add(libFloat);
        }
        // The bar is collapsed rather than removed, so it is reused when a selection starts again.
        // It also hides when the view is not the library, when the library is locked, or when the
        // role cannot upload.
        if (libFloat is not null) libFloat.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (libFloatN is not null) libFloatN.Text = L.T("{0} selected", libSel.Count);
    }
    void RenderLoadedLibrary()
    {
        if (lib is null) return;
        LibList.Children.Clear();
        LibList.Children.Add(LibBar());
        // The new container must be stored in libTable before RenderLibTable runs, because that
        // method draws into libTable and returns early while it is null.
        LibList.Children.Add(libTable = NewLibTable());
        RenderLibTable();
    }

    /// <summary>
    /// Builds one file row. live turns on selection, thumbnail loading, the more button and the
    /// mouse handlers; last rounds the bottom corners and drops the divider.
    /// </summary>
    Border LibRowView(LibFile f, bool live, bool last = false)
    {
        var grid = RowGrid(LibCols);
        // sel is read once, for the starting background; the hover handlers below check libSel
        // again each time.
        bool sel = libSel.Contains(f.Id);
        if (live && lib!.CanUpload)
            Put(grid, 0, NetCheck("LibPick_" + f.Id, L.T("Select {0}", f.Name), () => libSel.Contains(f.Id), () =>
            {
                // Remove returns false when the id was not selected, so one call decides the
                // toggle: selected ids are removed and unselected ones are added.
                if (!libSel.Remove(f.Id)) libSel.Add(f.Id);
                RenderLibTable();
            }));

        // The tile starts with the kind's glyph; LibThumb may later replace its background and
        // child with the preview.
        var tile = new Border
        {
            Width = 46, Height = 46, CornerRadius = new(10), Background = (Brush)FindResource("Control"),
            ClipToBounds = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = G(KindGlyph(f.Kind), 16, Muted),
        };
        // Previews are fetched only for images and videos, and only for files with positive ids
        // unless LibDemoActive is set. The task is not awaited, so the row renders at once and the
        // tile updates when the preview arrives.
        if (live && (f.Id > 0 || LibDemoActive) && (f.Kind == "image" || f.Kind == "video"))
            _ = LibThumb(f.Id, tile, f.Kind == "video");
        Put(grid, 1, tile);

        Put(grid, 2, new TextBlock
        {
            Text = f.Name, FontWeight = FontWeights.Medium, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new(0, 0, 14, 0), ToolTip = f.Name,
        });
        // The Type and Source cells are left out in narrow layout, matching the zero-width
        // columns.
        if (!libNarrow) Put(grid, 3, this.Cell(f.KindLabel, Muted, 13.5));
        Put(grid, 4, this.Cell(f.Size.Length > 0 ? f.Size : "—", Muted, 13.5));
        // The phone text uses the normal text brush when it is set and the fainter brush for the
        // dash placeholder.
        var on = this.Cell(f.OnText.Length > 0 ? f.OnText : "—", f.OnText.Length > 0 ? TextBrush : Faint, 13.5);
        // With more than one phone, the tooltip lists them all, separated by commas.
        if (f.On.Count > 1) on.ToolTip = string.Join(", ", f.On);
        Put(grid, 5, on);
        if (!libNarrow) Put(grid, 6, this.Cell(f.SourceText.Length > 0 ? f.SourceText : "—", Muted, 13.5));
        // DateTime.MinValue marks an unknown time and shows as a dash with no tooltip. Otherwise
        // the cell shows a relative age, and the tooltip shows the full date and time in the "f"
        // format.
        var added = this.Cell(f.Created == DateTime.MinValue ? "—" : TaskAgo(f.Created), Muted, 13.5);
        added.ToolTip = f.Created == DateTime.MinValue ? null : f.Created.ToString("f");
        Put(grid, 7, added);
        if (live)
        {
            var more = MoreBtn(() => LibMenu(f));
            more.Style = (Style)FindResource("Outline");
            more.Width = 32; more.Height = 32; more.MinWidth = 0; more.Padding = new(0);
            Put(grid, 8, more);
        }

        // The last row takes a bottom radius of 13, which is the panel's radius of 14 minus its
        // 1-pixel border.
        var row = new Border
        {
            Child = grid, Cursor = live ? Cursors.Hand : null, Padding = RowPad, MinHeight = 70,
            Background = sel ? NetRowSel : Brushes.Transparent, BorderBrush = (Brush)FindResource("PaneStroke"),
            BorderThickness = new(0, 0, 0, last ? 0 : 1),
            CornerRadius = last ? new CornerRadius(0, 0, 13, 13) : new CornerRadius(0),
        };
        if (live)
        {
            AutomationProperties.SetAutomationId(row, "LibRow_" + f.Id);
            // Hover lights up only unselected rows; leaving a row restores the background from the
            // current libSel.
            row.MouseEnter += (_, _) => { if (!libSel.Contains(f.Id)) row.Background = NetRowSel; };
            row.MouseLeave += (_, _) => row.Background = libSel.Contains(f.Id) ? NetRowSel : Brushes.Transparent;
            // A left click anywhere on the row toggles its selection the same way the checkbox
            // does, but only for roles that can upload.
            row.MouseLeftButtonUp += (_, _) =>
            {
                if (lib is null || !lib.CanUpload) return;
                if (!libSel.Remove(f.Id)) libSel.Add(f.Id);
                RenderLibTable();
            };
            // A right click opens the same menu as the more button, anchored to this row; Handled
            // stops the event from going further up.
            row.MouseRightButtonUp += (_, e) =>
            {
                var menu = LibMenu(f);
                menu.PlacementTarget = row;
                menu.IsOpen = true;
                e.Handled = true;
            };
        }
        return row;
    }

    /// <summary>
    /// Roles that can upload get Send or Install, Move and Delete for this one file; other roles
    /// get a single item whose action does nothing.
    /// </summary>
    ContextMenu LibMenu(LibFile f)
    {
        var menu = new ContextMenu();
        if (lib!.CanUpload)
        {
            // apk files get the install wording and glyph; LibSend chooses its own wording from
            // the same kind.
            menu.Items.Add(IconItem(f.Kind == "apk" ? "\uE896" : "\uE8EA",
                f.Kind == "apk" ? L.T("Install on phone…") : L.T("Send to phone…"), () => LibSend(new[] { f }), false));
            menu.Items.Add(IconItem("\uE8DE", L.T("Move to folder…"), () => LibMove(new[] { f }), false));
            menu.Items.Add(new Separator());
            menu.Items.Add(IconItem("\uE74D", L.T("Delete"), () => LibDelete(new[] { f }), true));
        }
        else
            menu.Items.Add(Item(L.T("Your role can view files, not change them"), () => { }, false));
        return menu;
    }

    // Put a decoded preview on a file-type tile, swapping the icon out in place.
    async Task LibThumb(int id, System.Windows.Controls.Border into, bool video)
    {
        // Successful decodes are kept in libPrev by id, so later redraws reuse them without
        // another fetch.
        if (!libPrev.TryGetValue(id, out var img))
        {
            // Failures are remembered for a few minutes too, so redrawing the table
            // doesn't fetch and decode the same broken preview again.
            if (libPrevFail.TryGetValue(id, out var when) && DateTime.UtcNow - when < TimeSpan.FromMinutes(5))
                return;

            byte[]? data = null;
            // Any fetch error leaves data null and is handled the same way as a missing preview.
            try { data = await Cab.LibPreview(id); } catch { }
            img = null;
            // Payloads of 100 bytes or fewer are treated as no preview and are not decoded.
            if (data is not null && data.Length > 100)
            {
                try
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    // With OnLoad, EndInit reads the whole stream, so the image no longer depends
                    // on the MemoryStream afterwards.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.StreamSource = new MemoryStream(data);
                    b.DecodePixelWidth = 128;           // decode small; this is not full size
                    b.EndInit();
                    b.Freeze();                         // usable from any thread, and cheaper to draw
                    img = b;
                }
                catch { }
            }
            // A missing or undecodable preview is timestamped in libPrevFail, and the tile keeps
            // its glyph. Redraws in the next five minutes then return early without fetching.
            if (img is null) { libPrevFail[id] = DateTime.UtcNow; return; }
            libPrev[id] = img;
            // A success clears any earlier failure entry for the id.
            libPrevFail.Remove(id);
        }
        if (img is null) return;
        // The preview fills the tile, cropped to keep its aspect ratio. For videos, a small dark
        // round badge with a play glyph sits at the bottom right; for images, the glyph child is
        // removed.
        into.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        into.Child = video
            ? new Border
              {
                  Width = 16, Height = 16, CornerRadius = new(8),
                  Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
                  HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                  Margin = new(0, 0, 3, 3),
                  Child = new TextBlock
                  {
                      Text = PlayGlyph, FontFamily = (FontFamily)FindResource("Glyphs"), FontSize = 7,
                      Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                      VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new(1, 0, 0, 0),
                  },
              }
            : null;
    }

    // An apk is installed rather than sent.
    async Task LibSend(IList<LibFile> files)
    {
        if (lib is null) return;
        // Samples (ids of 0 or below) are dropped. If only samples were chosen, the user is told
        // to upload a file of their own.
        var ids = files.Where(f => f.Id > 0).Select(f => f.Id).ToList();
        if (ids.Count == 0) { Toast(L.T("This is a sample - upload your own file"), true); return; }
        // With no running phones there is nothing to pick, so the method stops before opening the
        // list.
        if (lib.Phones.Count == 0) { Toast(L.T("No running phones - start a phone first"), true); return; }
        // The install wording is used only when every file is an apk; any mix with other kinds is
        // sent.
        bool apk = files.All(f => f.Kind == "apk");
        string title = files.Count == 1
            ? apk ? L.T("Install {0}", files[0].Name) : L.T("Send {0}", files[0].Name)
            : L.T("Send {0} files", files.Count);
        var picked = await PickList(title, apk ? L.T("Install") : L.T("Send"), L.T("All phones"),
            lib.Phones.Select(p => (p.Serial, p.Model, "")).ToList(), checkFirstIfOne: true);
        // A null or empty pick means the list was cancelled or left with nothing checked, and
        // nothing is pushed.
        if (picked is null || picked.Count == 0) return;
        var (done, errs, why) = await PushMany(ids, picked, apk ? L.T("Installing") : L.T("Sending"));
        // On full success the toast counts phones. Otherwise it shows done out of done plus errs,
        // followed by the reason; for example, done 3 and errs 1 reads "3 of 4 done · reason".
        Toast(errs == 0
            ? apk
                ? picked.Count == 1 ? L.T("Installed on 1 phone") : L.T("Installed on {0} phones", picked.Count)
                : picked.Count == 1 ? L.T("On 1 phone") : L.T("On {0} phones", picked.Count)
            : L.T("{0} of {1} done", done, done + errs) + " · " + why, errs > 0);
        await RenderLibrary();                      // "on phones" has changed
    }

    async Task LibMove(IList<LibFile> files)
    {
        if (lib is null) return;
        var box = new StackPanel();
        box.Width = 380;
        // Each radio button is paired with its folder id so the checked one can be mapped back
        // after the dialog closes.
        var opts = new List<(RadioButton Rb, int Folder)>();
        // "No folder" is a choice - it moves them back out. id 0 in the menu.
        void pick(string name, int id)
        {
            var rb = new RadioButton { Margin = new(0, 0, 0, 14), Style = (Style)FindResource("Choice"),
                Content = name, GroupName = "mv" };
            opts.Add((rb, id));
            box.Children.Add(rb);
        }
        // Folder id 0 matches the "any folder" value that libFolder uses as a filter.
        pick(L.T("No folder (All files)"), 0);
        foreach (var (id, name, _) in lib.Folders) pick(name, id);
        if (!await Dialog(files.Count == 1
            ? L.T("Move {0}", files[0].Name) : L.T("Move {0} files", files.Count), box, L.T("Move"), "Cancel")) return;
        // If no button is checked, FirstOrDefault returns the default tuple, whose Folder is 0,
        // the same as "No folder".
        var sel = opts.FirstOrDefault(o => o.Rb.IsChecked == true).Folder;
        // All ids go in one request as a comma-separated list; for example, files 4 and 9 send
        // "4,9".
        var act = await Cab.LibAct("move", ("ids", string.Join(",", files.Select(f => f.Id))),
            ("folder", sel.ToString()));
        Toast(act.Ok ? L.T("Moved") : L.T("Not moved: {0}", act.Err), !act.Ok);
        // The selection is cleared whether or not the move succeeded, and the library is then
        // reloaded.
        libSel.Clear(); await RenderLibrary();
    }

    async Task LibDelete(IList<LibFile> files)
    {
        string title = files.Count == 1 ? L.T("Delete {0}?", files[0].Name) : L.T("Delete {0} files?", files.Count);
        if (!await Dialog(title, new TextBlock { Text = L.T("The file is removed from your Library for good. Copies already on your phones stay there."),
                TextWrapping = TextWrapping.Wrap, Foreground = Muted, Width = 380 },
            L.T("Delete"), "Cancel")) return;
        // Each file gets its own delete request, and the successes are counted; only the last
        // error message is kept for the toast. For example, three files with one failure give
        // "Deleted 2 of 3 · reason".
        int ok = 0; string why = "";
        foreach (var f in files)
        {
            var act = await Cab.LibAct("delete", ("id", f.Id.ToString()));
            if (act.Ok) ok++; else why = act.Err;
        }
        Toast(ok == files.Count ? L.T("Deleted") : L.T("Deleted {0} of {1}", ok, files.Count) + " · " + why,
            ok < files.Count);
        // The selection is cleared whatever the outcome, since deleted ids would otherwise stay in
        // libSel.
        libSel.Clear(); await RenderLibrary();
    }

    /// <summary>
    /// Returns the trimmed text, or null when the dialog is dismissed; the field is capped at 40
    /// characters.
    /// </summary>
    async Task<string?> AskName(string title, string start, string ok)
    {
        var tb = new TextBox { Style = (Style)FindResource("Field"), Text = start, Width = 360, MaxLength = 40 };
        // Focus and SelectAll wait for Loaded because the box is not shown until the dialog
        // displays it; selecting all lets typing replace the starting text.
        tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
        if (!await Dialog(title, tb, ok, "Cancel")) return null;
        return tb.Text.Trim();
    }

    async Task LibFolderAdd()
    {
        var name = await AskName(L.T("New folder"), "", L.T("Create"));
        // A cancelled or empty name makes no request.
        if (string.IsNullOrEmpty(name)) return;
        var act = await Cab.LibAct("folder_add", ("name", name));
        // If the response carries a numeric id, the new folder becomes the active folder filter,
        // so the reloaded view opens on it.
        if (act.Ok && act.Json is { } j && j.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
            libFolder = id.GetInt32();
        if (!act.Ok) Toast(act.Err, true);
        await RenderLibrary();
    }

    async Task LibFolderRename(int id, string name)
    {
        var now = await AskName(L.T("Rename folder"), name, L.T("Rename"));
        // An empty name, or one unchanged after trimming, makes no request.
        if (string.IsNullOrEmpty(now) || now == name) return;
        var act = await Cab.LibAct("folder_rename", ("id", id.ToString()), ("name", now));
        if (!act.Ok) Toast(act.Err, true);
        await RenderLibrary();
    }

    // ── the library table: its rows' container, the narrow layout, and the selection's floating bar
    StackPanel? libTable;
    /// <summary>
    /// True while the row container is narrower than 900 pixels; it is set only by NewLibTable's
    /// size handler and read by LibCols and the header and row builders.
    /// </summary>
    bool libNarrow;
    /// <summary>
    /// Created by LibSelUpdate when first needed and reused afterwards.
    /// </summary>
    Border? libFloat;
    /// <summary>
    /// The count label inside the floating bar, updated on each LibSelUpdate.
    /// </summary>
    TextBlock? libFloatN;
    const string PlayGlyph = "\uE768";

    // The files ticked in the table.
    List<LibFile> SelectedFiles() => lib?.Files.Where(f => libSel.Contains(f.Id)).ToList() ?? new();

    // One action of the floating bar: its glyph and label; a dangerous one reads in red.
    Button LibBarButton(string id, string glyph, string label, Action act, bool danger)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(G(glyph, 12, danger ? Palette.Red : Muted));
        body.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = danger ? Palette.Red : TextBrush, Margin = new(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var b = new Button { Style = (Style)FindResource("Subtle"), Content = body, Height = 30, Padding = new(10, 0, 10, 0) };
        // The id is set as the button's automation id, so it can be found through UI Automation.
        AutomationProperties.SetAutomationId(b, id);
        // The action runs each time the button is clicked, so it uses whatever state it reads at
        // that moment.
        b.Click += (_, _) => act();
        return b;
    }
}
