/*
 * Handles the APK library's actions: installing an app on running devices, deleting it, and
 * uploading new files. Uploads come from the file picker or a drop, are filtered to .apk files,
 * and are sent to the library, after which the list is redrawn. When exactly one file is uploaded,
 * it goes straight into the install flow. Install asks which running devices to target, pushes the
 * single app to each, and reports successes and failures in one toast. Rows with an id of zero or
 * below are samples, which can be neither installed nor deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

#nullable enable
namespace Ixvanor;

/// <summary>APK library: install, delete and upload.</summary>
public partial class MainWindow
{
    // ---------- install / delete ----------

    async Task AppInstall(int id, string name)
    {
        if (appsV == null) return;
        // A non-positive id marks a sample row, which has no stored file to push.
        if (id <= 0) { Toast(L.T("This is a sample - upload your own APK"), true); return; }
        if (appsV.Targets.Count == 0)
        { await Dialog(L.T("No running devices"), new TextBlock
            { Text = L.T("Start a device to install the app. The file stays in your private storage."),
              TextWrapping = TextWrapping.Wrap, Foreground = Muted, Width = 380 }, "OK"); return; }
        var targets = await PickList(L.T("Install {0}", name), L.T("Install"),
            L.T("All running devices"), appsV.Targets.Select(t => (t.token, t.Sub, t.Tag)).ToList(), true);
        // A null or empty pick means the user chose nothing, so nothing is pushed.
        if (targets == null || targets.Count == 0) return;
        var r = await PushMany(new[] { id }, targets, L.T("Installing"));
        // Example: with 3 targets and 1 failure, this shows "2 of 3 installed" plus the push's
        // note, as an error toast.
        Toast(r.Fail == 0
            ? (targets.Count == 1 ? L.T("Installed on 1 phone") : L.T("Installed on {0} phones", targets.Count))
            : L.T("{0} of {1} installed", r.Done, targets.Count) + " · " + r.Note,
            r.Fail > 0);
    }

    async Task AppDelete(int id, string name)
    {
        if (id <= 0) { Toast(L.T("This is a sample - nothing to delete"), true); return; }
        if (!await Dialog(L.T("Delete {0}?", name),
            new TextBlock { Text = L.T("The file is removed from your private storage for good. Apps already installed on your phones stay there."),
                TextWrapping = TextWrapping.Wrap, Foreground = Muted, Width = 380 },
            L.T("Delete"), "Cancel")) return;
        // The delete request sends the id as a string parameter, and the reply's Err text is shown
        // when it fails.
        var a = await Cab.LibAct("delete", ("id", id.ToString()));
        Toast(a.Ok ? L.T("Deleted") : L.T("Not deleted: {0}", a.Err), !a.Ok);
        // The library is redrawn whether or not the delete succeeded.
        await RenderApps();
    }

    // ---------- upload ----------

    private void AppsUpload_Click(object sender, RoutedEventArgs e)
    {
        if (!Account.SignedIn) { ShowLogin(null); return; }
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L.T("Android app (*.apk)") + "|*.apk", Multiselect = true,
        };
        // The upload runs without being awaited, so the click handler returns at once.
        if (dlg.ShowDialog(this) == true) _ = AppsUploadFiles(dlg.FileNames);
    }

    private void Apps_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _ = AppsUploadFiles(paths);
        e.Handled = true;
    }

    private async Task AppsUploadFiles(IEnumerable<string> paths)
    {
        if (appsV == null || !appsV.CanUpload)
        { Toast(appsV?.Locked == true ? L.T("Apps open after the first top-up") : L.T("Your role can view apps, not change them"), true); return; }
        var list = paths.ToList();
        var skipped = list.Where(p => !p.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)).ToList();
        // Only the first rejected name is named in the toast; the other rejected files are just
        // left out of the upload.
        if (skipped.Count > 0) Toast(Path.GetFileName(skipped[0]) + ": " + L.T("only .apk files up to {0}", appsV.MaxText), true);
        var allow = new[] { ("apk", "APK", new List<string> { "apk" }, appsV.Max, appsV.MaxText) };
        // The allow list admits one kind, "apk", capped at appsV.Max; ids holds the library ids of
        // the files that were stored.
        var ids = await UploadToLibrary(list.Except(skipped), allow, 0);
        await RenderApps();
        // A single upload is followed by the same install choice the library row offers.
        if (ids.Count == 1 && appsV != null)
        {
            var one = appsV.Mine.FirstOrDefault(x => x.Id == ids[0]);
            // When the new id is not in Mine, the default row has Id 0, so the install prompt is
            // skipped; it is also skipped when no device is running.
            if (one.Id != 0 && appsV.Targets.Count > 0) await AppInstall(one.Id, one.Name);
        }
    }
}
