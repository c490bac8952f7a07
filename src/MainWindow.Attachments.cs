/*
 * Manages the task draft, a shared `pending` list of attachments, together with the `attach` data
 * URL of the first pasted picture. Files reach the draft from disk or drag and drop, from
 * clipboard pictures and from Library picks, and every change redraws the draft strip through
 * RenderAttachList. Before a send, UploadPending gives each entry without a Library id one by
 * uploading it, and it clears `libCache` when it succeeds. The rest of the file handles the image
 * helpers, the settings handlers that save at once, and the sign-in card, whose layout LoginMode
 * switches between form, code and wait.
 */
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf.Ui.Appearance;

namespace Ixvanor;

/// <summary>
/// The main window: a frameless shell that pairs Ixvanor's cloud phones with the
/// assistant.
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // ------------------------------------------------------------ Library

    /// <summary>
    /// Puts each file on the task draft. When the Library's accepted kinds are known,
    /// a file of another kind or over its kind's size is left out with a message.
    /// </summary>
    private async Task AddFiles(IEnumerable<string> paths)
    {
        // Passing false appears to skip a forced reload of the Library kinds. A null result, or
        // one with no kinds, turns off every kind and size check, and each file then goes on as a
        // plain "File".
        var view = await LibKinds(false);
        // Holds only the latest reason a file was left out, so one toast reports the last
        // rejection even when several files were skipped.
        var ignored = "";

        foreach (var path in paths)
        {
            // The limit of 8 counts entries already on the draft, so with 6 pending only the first
            // 2 new files are taken before the loop stops.
            if (pending.Count >= 8) { ignored = L.T("Up to {0} files per task", 8); break; }
            var fi = new FileInfo(path);
            // A path that no longer exists is dropped silently, with no message.
            if (!fi.Exists) continue;

            // The extension is matched without its dot and in lower case, so "Photo.JPG" is
            // checked as "jpg".
            var ext = fi.Extension.TrimStart('.').ToLowerInvariant();
            var kind = L.T("File");
            if (view != null && view.Kinds.Count > 0)
            {
                // The kinds are tuples: the extension list is the third item, and a default tuple,
                // whose first item is null, means no kind lists this extension.
                var accepted = view.Kinds.FirstOrDefault(x => x.Item3.Contains(ext));
                if (accepted.Item1 == null)
                {
                    // The message lists every accepted kind with its extensions, so the user sees
                    // what the Library takes.
                    ignored = fi.Name + ": " + string.Join(", ",
                        view.Kinds.Select(x => x.Item2.ToLowerInvariant() + " (" +
                            string.Join(", ", x.Item3) + ")"));
                    continue;
                }
                // A limit of zero or less means the kind has no size cap. Otherwise a file larger
                // than the limit is skipped, and the fifth item supplies the readable limit.
                if (accepted.Item4 > 0 && fi.Length > accepted.Item4)
                {
                    ignored = L.T("{0}: {1} up to {2}", fi.Name,
                        accepted.Item2.ToLowerInvariant(), accepted.Item5);
                    continue;
                }
                kind = accepted.Item2;
            }

            BitmapSource thumb = null;
            // Only these picture extensions get a thumbnail, and every other file is drawn as a
            // text chip.
            if (ext is "png" or "jpg" or "jpeg" or "webp" or "bmp")
            {
                try
                {
                    var bi = new BitmapImage();
                    // OnLoad reads the whole file now, so the file is not held open after EndInit,
                    // and decoding at 128 pixels high keeps the thumbnail small.
                    bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.DecodePixelHeight = 128; bi.UriSource = new Uri(path); bi.EndInit();
                    // Freezing makes the bitmap read-only, which lets it be shared across threads.
                    bi.Freeze();
                    thumb = bi;
                }
                catch { }
            }
            // A disk file keeps only its path, and its bytes are read when UploadPending sends it.
            pending.Add(new PendAtt
            {
                Name = fi.Name,
                Kind = kind,
                Size = Mb(fi.Length),
                Path = path,
                Thumb = thumb,
            });
        }
        RenderAttachList();
        // The draft is redrawn before the toast, so accepted files show even when some were
        // refused.
        if (ignored.Length > 0) Toast(ignored, true);
    }

    /// <summary>
    /// A photo or screenshot from the clipboard, uploaded as a photo to the Library
    /// on the next send and carried in the prompt as the image itself.
    /// </summary>
    private void AddPicture(BitmapSource src)
    {
        if (pending.Count >= 8)
        {
            Toast(L.T("Up to {0} files per task", 8), true);
            return;
        }
        // Pictures are scaled down to 1280 pixels on their long side.
        const int max = 1280;
        // Taking the minimum with 1.0 means a picture is never enlarged. A 2560×1440 image gives
        // 1280/2560 = 0.5 and becomes 1280×720, while an 800×600 image gives min(1, 1.6) = 1 and
        // stays as it is.
        var scale = Math.Min(1.0, max / (double)Math.Max(src.PixelWidth, src.PixelHeight));
        var use = scale < 1
            ? new TransformedBitmap(src, new ScaleTransform(scale, scale))
            : src;
        // The picture is re-encoded as JPEG at quality 88 whatever its source format, and the same
        // bytes serve the upload, the prompt image and the thumbnail.
        var jpeg = new JpegBitmapEncoder { QualityLevel = 88 };
        jpeg.Frames.Add(BitmapFrame.Create(use));
        using var ms = new MemoryStream();
        jpeg.Save(ms);
        var bytes = ms.ToArray();
        // `??=` keeps the first pasted picture as the prompt image, so a second paste adds a draft
        // entry but does not replace `attach`.
        attach ??= "data:image/jpeg;base64," + Convert.ToBase64String(bytes);

        // The entry holds bytes but no path, which tells UploadPending to write it to a temporary
        // file first.
        pending.Add(new PendAtt
        {
            Name = $"picture-{DateTime.Now:yyyyMMdd-HHmmss}.jpg",
            Kind = L.T("Photo"),
            Size = Mb(bytes.Length),
            Bytes = bytes,
            Thumb = ImageFromBytes(bytes, 200),
        });
        RenderAttachList();
    }

    /// <summary>
    /// Uploads every draft file not yet in the Library and keeps its Library id.
    /// Returns false when a file could not be uploaded; a Library file already on
    /// the draft is not uploaded again.
    /// </summary>
    private async Task<bool> UploadPending()
    {
        // When every entry already has a Library id, nothing is uploaded and no sign-in is needed;
        // an empty draft also passes.
        if (pending.All(p => p.LibId > 0)) return true;
        if (Secrets.Get("site-token").Length == 0)
        {
            Toast(L.T("Files need signing in with your Ixvanor account"), true);
            return false;
        }

        // The sending state stays on for the whole upload, and the outer finally hands it back.
        SetSending(true);
        try
        {
            // ToList takes a snapshot of the entries to upload, so the loop runs over a fixed set
            // while ids are written back to the entries.
            foreach (var p in pending.Where(p => p.LibId == 0).ToList())
            {
                string tmp = null;
                try
                {
                    var path = p.Path;
                    if (path == null && p.Bytes != null)
                    {
                        // An upload works from a file.
                        tmp = System.IO.Path.Combine(Paths.Root, "up-" + Guid.NewGuid().ToString("N")[..8] + "-" + p.Name);
                        File.WriteAllBytes(tmp, p.Bytes);
                        path = tmp;
                    }
                    // An entry with neither a path nor bytes is skipped and keeps id 0.
                    if (path == null) continue;  // nothing to upload

                    // `last` remembers the last percentage shown, so each ten-percent step makes
                    // one toast even when progress repeats a value.
                    var last = -1;
                    var res = await Cab.LibUpload(path, 0, x =>
                    {
                        // Shown at ten-percent steps.
                        var pc = (int)(x * 100);
                        // The callback may run off the UI thread, which is why the toast goes
                        // through Dispatcher.BeginInvoke. Progress 0.37 gives 37 and is skipped,
                        // 0.40 gives 40 and is shown, and the display is capped at 99 so 100%
                        // never appears before the upload ends.
                        if (pc != last && pc % 10 == 0)
                        {
                            last = pc;
                            Dispatcher.BeginInvoke(() => Toast(L.T("Uploading {0}… {1}%", p.Name, Math.Min(99, pc)), false));
                        }
                    });
                    int id = 0;
                    // The id is the first number in the response's "ids" array, and a missing
                    // array, a non-number entry or a failed result leaves it at 0.
                    if (res.Ok && res.Json is { } j
                        && j.TryGetProperty("ids", out var ids)
                        && ids.ValueKind == JsonValueKind.Array)
                        id = ids.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number)
                            .Select(x => x.GetInt32()).FirstOrDefault();
                    // The first failure stops the loop. Files uploaded before it keep their ids,
                    // so a later call uploads only the rest.
                    if (id <= 0)
                    {
                        Toast(p.Name + ": " + (res.Err.Length > 0 ? res.Err : L.T("could not upload")), true);
                        return false;
                    }
                    p.LibId = id;
                }
                finally
                {
                    // The temporary copy is deleted whether the upload succeeded, failed or threw,
                    // and a failed delete is ignored.
                    if (tmp != null) try { File.Delete(tmp); } catch { }
                }
            }
            // Clearing the cache is skipped when any upload fails, because every failure returns
            // earlier.
            libCache = null;  // the Library tab shows what is there now
            return true;
        }
        catch (Exception e)
        {
            Toast(L.T("Upload: {0}", e.Message), true);
            return false;
        }
        finally
        {
            // The sending state stays on afterwards only when LiveOf(cur) returns something. The
            // redraw shows the new "in your Library" state of each uploaded entry.
            SetSending(LiveOf(cur) != null);
            RenderAttachList();
        }
    }

    /// <summary>
    /// A panel of the Library's files with a name search and thumbnails; each
    /// ticked file goes on the draft as a Library reference.
    /// </summary>
    private async Task PickFromLibrary()
    {
        if (Secrets.Get("site-token").Length == 0)
        {
            Toast(L.T("The Library needs signing in with your Ixvanor account"), true);
            return;
        }
        // Passing true here loads the kinds and file list fresh, so the picker lists current
        // files.
        var lib = await LibKinds(true);
        if (lib == null) { Toast(L.T("Could not load the Library - try again in a moment"), true); return; }

        var panel = new StackPanel { Width = 520 };
        var q = new TextBox { Style = (Style)FindResource("Field"), Margin = new Thickness(0, 0, 0, 10) };
        var hint = new TextBlock
        {
            Text = L.T("File name"), Foreground = Faint, IsHitTestVisible = false,
            Margin = new Thickness(12, 7, 0, 0),
        };
        var search = new Grid();
        search.Children.Add(q);
        search.Children.Add(hint);
        panel.Children.Add(search);
        var list = new StackPanel();
        panel.Children.Add(new ScrollViewer
        {
            Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        // Files already on the draft are ticked when the panel opens.
        var picked = new HashSet<int>(pending.Where(p => p.LibId > 0).Select(p => p.LibId));
        // The picker records each row's Image by file id, so the thumbnail it loaded can be reused
        // for the draft entry.
        var thumbs = new Dictionary<int, Image>();

        void Render()
        {
            hint.Visibility = q.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
            list.Children.Clear();
            thumbs.Clear();
            var boxes = new List<CheckBox>();
            var rows = (q.Text.Length == 0 ? lib.Files.ToList()
                : lib.Files.Where(f => f.Name.Contains(q.Text, StringComparison.OrdinalIgnoreCase)
                    || f.KindLabel.Contains(q.Text, StringComparison.OrdinalIgnoreCase)).ToList());
            if (rows.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = lib.Files.Any() ? L.T("No file matches that name.")
                        : L.T("Nothing in your Library yet - upload, capture or download a file first."),
                    Foreground = Faint, FontSize = 13,
                    Margin = new Thickness(4, 6, 4, 6), TextWrapping = TextWrapping.Wrap,
                });
            foreach (var f in rows)
            {
                var id = f.Id;
                var inDraft = picked.Contains(id);
                var box = new CheckBox
                {
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = f.Name, Foreground = TextBrush, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330 },
                            new TextBlock
                            {
                                Text = string.Join(" · ", new[] { f.KindLabel, f.Size }.Where(x => x.Length > 0)),
                                Foreground = Faint, FontSize = 11.5,
                            },
                        },
                    },
                    IsChecked = inDraft,
                    IsEnabled = inDraft || picked.Count < 8,
                    Padding = new Thickness(0, 8, 0, 8),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                boxes.Add(box);
                var pimg = new Image { Stretch = Stretch.Uniform };
                thumbs[id] = pimg;
                var row = new DockPanel();
                row.Children.Add(new Border
                {
                    Width = 36, Height = 44, CornerRadius = new CornerRadius(8),
                    Background = Faint, Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = pimg,
                });
                row.Children.Add(box);
                box.Checked += (_, _) =>
                {
                    picked.Add(id);
                    if (picked.Count >= 8)
                        foreach (var b in boxes)
                            if (!b.IsChecked.GetValueOrDefault()) b.IsEnabled = false;
                };
                box.Unchecked += (_, _) =>
                {
                    picked.Remove(id);
                    foreach (var b in boxes) b.IsEnabled = true;
                };
                list.Children.Add(new Border
                {
                    BorderBrush = Faint, BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(4, 2, 4, 2),
                    Child = row,
                });
                _ = LoadThumb(id, pimg);
            }
        }
        // The picker object gets the controls and shared sets, rebuilds the list when the query
        // changes, and focuses the search box once it has loaded.
        var pg = new LibraryPicker { hint = hint, q = q, list = list, lib = lib, picked = picked, win = this, thumbs = thumbs };
        q.TextChanged += pg.OnQueryChanged;
        pg.rebuild();
        q.Loaded += pg.FocusQuery;

        // On Cancel the draft is left as it was, even if boxes were ticked or unticked.
        if (!await Dialog(L.T("From Library"), panel, L.T("Attach"), "Cancel")) return;
        // Library entries that were unticked are taken off the draft first, so freed places count
        // toward the limit of 8 below.
        pending.RemoveAll(p => p.LibId > 0 && !picked.Contains(p.LibId));
        foreach (var id in picked)
        {
            // Files already on the draft are not added twice. Once the draft holds 8 entries,
            // further picks are skipped without a message.
            if (pending.Any(p => p.LibId == id) || pending.Count >= 8) continue;
            var f = lib.Files.FirstOrDefault(x => x.Id == id);
            // A picked id no longer in the loaded file list is skipped.
            if (f == null) continue;
            // The picker carries the row's thumbnail as it renders it.
            pending.Add(new PendAtt
            {
                Name = f.Name, Kind = f.KindLabel, Size = f.Size, LibId = id,
                Thumb = thumbs.TryGetValue(id, out var img) ? img.Source as BitmapSource : null,
            });
        }
        RenderAttachList();
        Input.Focus();
    }

    /// <summary>A Library file's preview, shown in the picker row when it is a picture.</summary>
    private async Task LoadThumb(int id, Image img)
    {
        try
        {
            // Any failure or non-picture preview leaves the row's placeholder empty, because
            // ImageFromBytes returns null for data it cannot read.
            var bytes = await Cab.LibPreview(id, false);
            if (bytes != null && ImageFromBytes(bytes, 120) is { } b) img.Source = b;
        }
        catch { }
    }

    /// <summary>
    /// The task draft - a picture thumbnail or a line chip per file, each with a
    /// button to take it off.
    /// </summary>
    private void RenderAttachList()
    {
        AttachList.Children.Clear();
        // The strip is rebuilt from scratch, and iterating a copy keeps the remove handlers free
        // to change `pending`.
        foreach (var p in pending.ToList())
        {
            // Any entry with a thumbnail, whether pasted, a picture file or a Library picture, is
            // drawn as an image; the rest become text chips.
            if (p.Thumb != null)
            {
                var thumb = new Grid { Margin = new Thickness(0, 0, 8, 8), ToolTip = p.Name + (p.LibId > 0 ? " · " + L.T("in your Library") : "") };
                thumb.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10), ClipToBounds = true,
                    Child = new Image { Source = p.Thumb, Height = 64, MaxWidth = 160, Stretch = Stretch.Uniform },
                });
                var x = SmallBtn(L.T("Remove"), "\uE711", (_, _) =>
                {
                    pending.Remove(p);
                    // The prompt carries the first pasted picture still in the draft.
                    if (p.Bytes != null) attach = pending.FirstOrDefault(o => o.Bytes != null)?.Bytes is { } b ? "data:image/jpeg;base64," + Convert.ToBase64String(b) : null;
                    RenderAttachList();
                });
                x.HorizontalAlignment = HorizontalAlignment.Right;
                x.VerticalAlignment = VerticalAlignment.Top;
                // A mostly opaque dark backing, alpha 204 of 255, keeps the remove glyph visible
                // over light pictures.
                x.Background = new SolidColorBrush(Color.FromArgb(204, 25, 25, 34));
                thumb.Children.Add(x);
                AttachList.Children.Add(thumb);
                continue;
            }
            AttachList.Children.Add(this.FileChip(p.Name,
                string.Join(" · ", new[] { p.Kind, p.Size, p.LibId > 0 ? L.T("Library") : "" }.Where(x => x.Length > 0)),
                () => { pending.Remove(p); RenderAttachList(); }, new Thickness(0, 0, 8, 8)));
        }
        // The strip is hidden when the draft is empty, and the send icon is refreshed so it can
        // reflect the change.
        AttachList.Visibility = AttachList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateSendIcon();
    }

    private void ClearAttachments()
    {
        // The prompt picture is cleared along with the entries, so a later send carries no
        // leftover image.
        attach = null;
        pending.Clear();
        RenderAttachList();
    }

    // ---------------------------------------------------------------- drag & drop

    private void Composer_DragOver(object sender, DragEventArgs e)
    {
        // Files only.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        // Handled stops the text box from applying its own drag behaviour over these effects.
        e.Handled = true;
    }

    private void Composer_Drop(object sender, DragEventArgs e)
    {
        // The drop returns at once and AddFiles finishes in the background. Any other data format
        // is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files) _ = AddFiles(files);
        e.Handled = true;
    }

    /// <summary>
    /// Decodes a data URL by taking everything after the first comma as base64. A URL with no comma
    /// decodes as a whole, and bad base64 or image data returns null.
    /// </summary>
    private static BitmapImage ImageFromData(string url)
    {
        try
        {
            var b64 = url[(url.IndexOf(',') + 1)..];
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(Convert.FromBase64String(b64));
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>A picture from JPEG or PNG bytes, optionally decoded to a width; null for
    /// any other data, a broken stream, or a size past 8192×16384 or 50 megapixels.</summary>
    private static BitmapImage ImageFromBytes(byte[] jpeg, int decodeWidth = 0)
    {
        try
        {
            // The leading signature bytes are checked before any decoder runs, so unrecognized
            // data is rejected cheaply.
            var isJpeg = jpeg.Length > 3 && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[2] == 0xFF;
            var isPng = jpeg.Length > 8 && jpeg[0] == 0x89 && jpeg[1] == 0x50 && jpeg[2] == 0x4E
                && jpeg[3] == 0x47;
            if (!isJpeg && !isPng) return null;
            // The size is read from the headers first, so an oversized picture is
            // never decoded.
            using (var ms = new MemoryStream(jpeg, false))
            {
                var meta = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None).Frames[0];
                // An 8000×7000 picture passes both side limits but fails the area limit, since
                // 56,000,000 exceeds 50,000,000. The long cast keeps the product from overflowing
                // int.
                if (meta.PixelWidth <= 0 || meta.PixelHeight <= 0 || meta.PixelWidth > 8192
                    || meta.PixelHeight > 16384 || (long)meta.PixelWidth * meta.PixelHeight > 50_000_000)
                    return null;
            }
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(jpeg);
            // Setting only the width makes WPF scale the height to keep the aspect ratio, and 0
            // keeps the full size.
            if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>A file's chip - its name and a line beneath, on the card surface -
    /// with an optional remove button.</summary>
    private FrameworkElement FileChip(string name, string sub, Action remove, Thickness margin)
    {
        // The chip is a glyph, a stacked name and detail line, and a remove button when one is
        // given. A null `remove` gives a read-only chip.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "\uE8A5", FontFamily = (FontFamily)FindResource("Glyphs"),
            FontSize = 16, Foreground = IconBrush, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 9, 0) });
        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = name, FontSize = 13, Foreground = TextBrush,
            MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis });
        info.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Faint });
        row.Children.Add(info);
        if (remove != null)
        {
            var x = SmallBtn(L.T("Remove"), "\uE711", (_, _) => remove());
            // The negative right margin pulls the button into the chip's padding, so it sits close
            // to the edge.
            x.Margin = new Thickness(6, 0, -4, 0);
            row.Children.Add(x);
        }
        return new Border
        {
            Background = (Brush)FindResource("CardBg"),
            BorderBrush = (Brush)FindResource("PaneStroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = margin,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = row,
        };
    }

    /// <summary>The small subtle glyph button used on chips and cards.</summary>
    private Button SmallBtn(string tip, string glyph, RoutedEventHandler click)
    {
        // The glyph is drawn as text in the "Glyphs" font resource, and the tooltip doubles as the
        // button's description.
        var b = new Button
        {
            Style = (Style)FindResource("Subtle"),
            Padding = new Thickness(6, 5, 6, 5),
            ToolTip = tip,
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = (FontFamily)FindResource("Glyphs"),
                FontSize = 14,
                Foreground = IconBrush,
            },
        };
        b.Click += click;
        return b;
    }

    // ---------------------------------------------------------------- chat render

    private void ScrollEnd() => Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
    {
        // Background priority runs this after layout and render, so the timeline is settled and
        // ScrollToEnd reaches the true end.
        FixTimeline();
        ChatScroll.ScrollToEnd();
    });

    // ---------------------------------------------------------------- settings

    private void UserName_Changed(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;  // the load step writes the saved name - not an edit by hand
        // Every keystroke saves the trimmed name.
        S.UserName = UserNameBox.Text.Trim();
        SaveSettings();
        // The profile shows the new name at once.
        FillProfile();
        SettingsAccount();
    }

    private void PhoneAutoTgl_Changed(object sender, RoutedEventArgs e)
    {
        // True during load - the load step writes the saved value, which is not an edit.
        if (!IsLoaded) return;
        S.PhoneAuto = PhoneAutoTgl.IsChecked == true;
        SaveSettings();
        // The other PhoneAuto toggle is set to the saved value, so both controls agree.
        PhoneAuto.IsChecked = S.PhoneAuto;
        PhoneHeader();
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // The "Saved" toast comes only from the button, while other callers of CommitSettings save
        // silently.
        CommitSettings();
        Toast(L.T("Saved"), false);
    }

    /// <summary>
    /// Saves the system prompt as typed and repaints the header that reads it.
    /// </summary>
    private void CommitSettings()
    {
        S.SystemPrompt = SysPrompt.Text.Trim();
        SaveSettings();
        UpdateHeader();
    }

    /// <summary>
    /// Asks Ixvanor AI a line through the account's own model and shows its answer
    /// or the error.
    /// </summary>
    private async void LlmTest_Click(object sender, RoutedEventArgs e)
    {
        LlmMsg.Visibility = Visibility.Visible;
        // Without sign-in, no request is made and only the message line changes.
        if (!Account.SignedIn)
        {
            LlmMsg.Text = L.T("Sign in with your Ixvanor account first.");
            return;
        }
        LlmMsg.Text = L.T("Asking the model…");
        var (reply, err) = await IxvanorModel.Reply("Reply with the single word OK.",
            "This is a connection check.", "Ixvanor rents cloud Android phones.", default);
        // A non-null error wins, and otherwise the reply is shown trimmed. The header is refreshed
        // either way.
        LlmMsg.Text = err != null ? L.T("Not working: {0}", err) : L.T("Ixvanor AI answers: {0}", reply.Trim());
        UpdateHeader();
    }

    // ---------------------------------------------------------------- local settings

    private void SaveSettings()
    {
        // A failed save is logged and swallowed, so a settings change never throws into the UI
        // handlers.
        try { Store.Save(Store.SettingsFile, S); }
        catch (Exception e) { Paths.Log("settings: " + e.Message); }
    }

    private void ShowLogin(string msg)
    {
        LoginOverlay.Visibility = Visibility.Visible;
        // The top-left panel is hidden while the sign-in card shows.
        TopLeft.Visibility = Visibility.Collapsed;
        LoginMode("form");
        // An update check starts only when no result is known yet.
        if (Update.Available == null) Update.Check();
        LoginMsg.Text = msg ?? "";
        LoginMsg.Foreground = Faint;
        // The saved email fills the box only when it is empty, so text the user typed is kept.
        if (S.Email.Length > 0 && LoginEmail.Text.Length == 0) LoginEmail.Text = S.Email;
        FillProfile();
        // Input priority runs after the overlay becomes visible. Focus goes to the password when
        // an email is already filled in, and to the email box otherwise.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            (LoginEmail.Text.Length > 0 ? (UIElement)LoginPass : LoginEmail).Focus());
    }

    /// <summary>form - email + password; code - the two-step sign-in's second step;
    /// wait - the browser step, with just its wheel.</summary>
    private void LoginMode(string mode)
    {
        // Each control is switched by comparing against the mode string, so an unknown mode hides
        // both steps and the wheel but keeps the button.
        Visibility V(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        LoginWeb.Visibility = V(mode == "form");
        LoginOr.Visibility = V(mode == "form");
        LoginStep1.Visibility = V(mode == "form");
        LoginLinks.Visibility = V(mode == "form");
        LoginStep2.Visibility = V(mode == "code");
        LoginBack.Visibility = V(mode == "code");
        LoginBtn.Visibility = V(mode != "wait");
        LoginWait.Visibility = V(mode == "wait");
        LoginSpinBox.Visibility = V(mode == "wait");
        LoginTitle.TextAlignment = mode == "wait" ? TextAlignment.Center : TextAlignment.Left;
        LoginTitle.Margin = new Thickness(0, 0, 0, mode == "wait" ? 22 : 18);
        if (mode == "form") { LoginTitle.Text = L.T("Sign in"); LoginBtn.Content = L.T("Sign in"); }
        if (mode == "wait") { LoginTitle.Text = L.T("Finish in your browser"); LoginMsg.Text = ""; }
    }

    /// <summary>
    /// A sign-in message line, with its link after it when it has one.
    /// </summary>
    private void LoginLine(Account.Line l, bool red)
    {
        // Old text and links are cleared first. An empty line leaves the message blank, with only
        // its colour set.
        LoginMsg.Inlines.Clear();
        LoginMsg.Foreground = red ? (Brush)FindResource("Red") : Faint;
        if (l.Text.Length == 0) return;
        LoginMsg.Inlines.Add(new Run(l.Text));
        if (l.Link.Length == 0) return;
        // The link is added only when the line carries link text, and it opens through the shared
        // navigate handler.
        var a = new Hyperlink(new Run(l.Link)) { NavigateUri = new Uri(l.Url) };
        a.Foreground = (Brush)FindResource("Text");
        a.RequestNavigate += Link_Navigate;
        LoginMsg.Inlines.Add(new Run(" "));
        LoginMsg.Inlines.Add(a);
    }

    private void Login_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in any sign-in field runs the same handler as the button.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    private void LoginBack_Click(object sender, RoutedEventArgs e)
    {
        // Back to the first step.
        loginMethod = "";
        LoginCode.Text = "";
        ShowLogin(null);
    }
}
