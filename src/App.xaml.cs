using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Ixvanor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Hidden maintenance path, invoked by the uninstaller only. Closes
        // the other running copies of the app, signs the device out, forgets
        // the install key and deletes the app's data, then exits without
        // opening a window.
        if (e.Args.Length == 1 && e.Args[0] == "--uninstall-signout")
        {
            try
            {
                var me = Environment.ProcessId;
                // If the path is unknown the name lookup finds nothing, and the cleanup goes on
                // without closing anything.
                string exe = Environment.ProcessPath ?? "";
                var clousds = System.Diagnostics.Process.GetProcessesByName(
                        System.IO.Path.GetFileNameWithoutExtension(exe))
                    .Where(p =>
                    {
                        // Reading MainModule on another process can throw for access or bitness
                        // reasons. Such a process is treated as a different program and left
                        // alone. Matching on the full path leaves copies installed elsewhere
                        // untouched.
                        try { return p.Id != me && string.Equals(p.MainModule?.FileName, exe,
                                                StringComparison.OrdinalIgnoreCase); }
                        catch { return false; }
                    }).ToList();
                // Close the windows properly first so nothing is left mid-
                // write, and only then kill what refuses to go.
                foreach (var p in clousds)
                    try { p.CloseMainWindow(); } catch { }
                // Each copy gets 3 s to close from its window before its whole process tree is
                // killed. With several copies the waits add up in sequence.
                foreach (var p in clousds)
                    try { if (!p.WaitForExit(3000)) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
                    catch { }
            }
            catch { }
            // Give the server a moment; never longer, and never block the
            // uninstall on a network that is not there.
            try { System.Threading.Tasks.Task.Run(() => Account.Logout()).Wait(15000); } catch { }
            // Each cleanup step has its own catch, so a failure in one still lets the later steps
            // run.
            try { InstallKey.Forget(); } catch { }
            // The app's own data. Best effort: locked files are left behind.
            try { if (System.IO.Directory.Exists(Paths.Root)) System.IO.Directory.Delete(Paths.Root, true); } catch { }
            // Exiting here skips base.OnStartup, so StartupUri never opens a window.
            Environment.Exit(0);
        }

        // Never let the SDK pick up WebView2 overrides from the environment.
        foreach (var k in new[] { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE" })
        { try { Environment.SetEnvironmentVariable(k, null); } catch { } }

        // No dotted keyboard-focus box around buttons and tabs. Mouse
        // focus is kept; this drops only the adorner the default control
        // templates draw.
        EventManager.RegisterClassHandler(typeof(FrameworkElement),
            UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((o, _) =>
            { if (o is FrameworkElement fe && fe.FocusVisualStyle != null) fe.FocusVisualStyle = null; }));

        // The one brand accent (#9a9aa1), dark theme layered on it.
        try
        {
            ApplicationAccentColorManager.Apply(
                (Color)ColorConverter.ConvertFromString("#9A9AA1"),
                ApplicationTheme.Dark, false, false);
        }
        catch { }

        // Marking the error handled keeps the app running after any UI-thread exception. The toast
        // is skipped while no MainWindow exists yet.
        DispatcherUnhandledException += (_, ex) =>
        {
            Paths.Log("UI: " + ex.Exception);
            (MainWindow as MainWindow)?.Toast(L.T("Error: {0}", ex.Exception.Message), true);
            ex.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            // The exception is logged and marked observed so it is recorded without further
            // escalation.
            Paths.Log($"task: " + ex.Exception);
            ex.SetObserved();
        };

        // This runs last, so the theme and the handlers are in place before StartupUri creates the
        // main window.
        base.OnStartup(e);
    }
}
