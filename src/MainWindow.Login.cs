/*
 * Builds the timeline rows for the message list and runs sign-in and sign-out on the main window.
 * A password sign-in goes to Account.Login, and a 428 answer switches the form to a code step, so
 * the next click sends the code along. Browser sign-in waits on Account.BrowserLogin under a token
 * that the wait screen's buttons share through webCts and webUrl. loginBusy stops a second
 * password attempt and webCts stops a second browser login. Dialog hands back a task that the
 * overlay buttons complete, so a caller can await the user's choice.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfControl = System.Windows.Controls.Control;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragDrop = System.Windows.DragDrop;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfWindow = System.Windows.Window;


namespace Ixvanor
{
    public partial class MainWindow : FluentWindow
    {
        // the rail runs through a narrow column on the left and every item has a dot on it.
        private WpfGrid TL(FrameworkElement content, Brush dot, double dotTop)
        {
            // the negative left margin equals the 26-wide rail column, so the content starts where
            // it would if the rail were not there.
            var g = new WpfGrid { Margin = new Thickness(-26, 0, 0, 0) };
            g.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new GridLength(26) });
            g.ColumnDefinitions.Add(new WpfColumnDefinition());
            var line = new Rectangle { Width = 1, Fill = LineBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch };
            g.Children.Add(line);
            var d = new Ellipse { Width = 11, Height = 11, Fill = dot, Stroke = (Brush)FindResource("Pane"), StrokeThickness = 2.5, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, dotTop, 0, 0) };
            g.Children.Add(d);
            // the TLInfo in Tag marks the grid as a timeline row and keeps its dot and line, so
            // SetDot, IsTL and FixTimeline can reach them later.
            g.Tag = new TLInfo { Dot = d, Line = line, Top = dotTop };
            // only the content goes in column 1; the line and the dot stay in the rail column 0.
            WpfGrid.SetColumn(content, 1);
            g.Children.Add(content);
            return g;
        }
        private static void SetDot(WpfGrid tl, Brush b)
        {
            if (tl.Tag is TLInfo t)
                t.Dot.Fill = b;
        }
        private static bool IsTL(object o) { return o is WpfGrid g && g.Tag is TLInfo; }

        // the line joins each dot to its neighbours, so it is sized once all items are in place.
        private void FixTimeline()
        {
            var kids = Msgs.Children;
            for (int i = 0; i < kids.Count; i++)
            {
                // children that are not timeline rows are skipped, and because neighbours are
                // tested with IsTL, such a child also breaks the line.
                if (kids[i] is not WpfGrid tl || tl.Tag is not TLInfo t) continue;
                bool up = i > 0 && IsTL(kids[i - 1]);
                bool down = i < kids.Count - 1 && IsTL(kids[i + 1]);
                // this is the dot's centre, its top plus half of its 11 height, so dotTop 8 gives
                // 13.5.
                double mid = t.Top + 5.5;
                if (up && down)
                {
                    // a row in the middle of a run has a line that covers its full height,
                    // reaching both neighbours.
                    t.Line.VerticalAlignment = VerticalAlignment.Stretch;
                    t.Line.Margin = new Thickness(0);
                    t.Line.Height = double.NaN;
                }
                else if (down)
                {
                    t.Line.VerticalAlignment = VerticalAlignment.Stretch;
                    // the first row of a run starts its line at the dot's centre and runs it to
                    // the bottom.
                    t.Line.Margin = new Thickness(0, mid, 0, 0);
                    t.Line.Height = double.NaN;
                }
                else if (up)
                {
                    t.Line.VerticalAlignment = VerticalAlignment.Top;
                    t.Line.Margin = new Thickness(0);
                    // the last row of a run draws its line from the top down to the dot's centre
                    // only.
                    t.Line.Height = mid;
                }
                else
                {
                    // a row with no timeline neighbour shows no line.
                    t.Line.Height = 0;
                }
            }
        }

        // ---------- account ----------

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (loginBusy) return;
            string email = LoginEmail.Text.Trim();
            string pass = LoginPass.Password;
            if (email.Length == 0 || pass.Length == 0)
            {
                LoginMsg.Foreground = (System.Windows.Media.Brush)FindResource("Red");
                LoginMsg.Text = L.T("Enter the email and the password.");
                return;
            }
            // a non-empty loginMethod means an earlier 428 put the form in the code step, so the
            // code is sent only then and is null otherwise.
            string code = loginMethod.Length > 0 ? LoginCode.Text.Trim() : null;
            if (loginMethod.Length > 0 && string.IsNullOrEmpty(code))
            {
                LoginMsg.Foreground = (System.Windows.Media.Brush)FindResource("Red");
                LoginMsg.Text = L.T("Enter the code.");
                return;
            }
            // the busy flag and the disabled button are set before the await, and the finally
            // block clears them on every path, including an exception.
            loginBusy = true;
            LoginBtn.IsEnabled = false;
            LoginMsg.Foreground = Faint;
            LoginMsg.Text = L.T("Signing in…");
            try
            {
                var r = await Account.Login(email, pass, code);
                if (r.Status == 200)
                {
                    S.Email = r.Email;
                    SaveSettings();
                    // the password, the code and loginMethod are reset, so the next sign-in starts
                    // again without a code step.
                    LoginPass.Password = ""; LoginCode.Text = "";
                    loginMethod = "";
                    await AfterSignIn();
                    Toast(L.T("Signed in as {0}", r.Email));
                    return;
                }
                // 428 means the server wants a second factor; "totp" picks the authenticator
                // wording and any other method gets the email wording.
                if (r.Status == 428)
                {
                    loginMethod = r.Method;
                    LoginMode("code");
                    LoginTitle.Text = r.Method == "totp" ? L.T("Authenticator code") : L.T("Code from email");
                    LoginCodeLabel.Text = r.Method == "totp"
                        ? L.T("6-digit code from the authenticator app (or a recovery code)")
                        : L.T("6-digit code we sent to {0}", email);
                    LoginBtn.Content = L.T("Confirm");
                    // a note appears only when the method is email and Sent is false; otherwise
                    // the line is empty.
                    LoginLine(new Account.Line(r.Method == "email" && !r.Sent ? L.T("The code is already on its way. Check the inbox.") : "", "", ""), false);
                    // focus waits for Loaded priority so it runs after the switch to the code view
                    // has been laid out.
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Func<bool>)(() => LoginCode.Focus()));
                    return;
                }
                // any other status is turned into a message by Account.Explain.
                LoginLine(Account.Explain(r), true);
            }
            finally
            {
                loginBusy = false;
                LoginBtn.IsEnabled = true;
            }
        }

        private async void LoginWeb_Click(object sender, RoutedEventArgs e)
        {
            if (webCts != null || loginBusy) return;
            // the token cancels itself after 15 minutes, and the Cancel button can end it sooner.
            webCts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            LoginMode("wait");
            try
            {
                // kept so the wait screen can open the page again
                webOpen = OpenUrl;
                // each URL the login reports is stored in webUrl before it is opened, so "open
                // again" reuses the same page.
                var r = await Account.BrowserLogin(u => { webUrl = u; webOpen(u); }, webCts.Token);
                if (r.Status == 200)
                {
                    S.Email = r.Email;
                    SaveSettings();
                    Activate();
                    await AfterSignIn();
                    Toast(L.T("Signed in as {0}", r.Email));
                    return;
                }
                LoginMode("form");
                // only network failures are written to the log.
                if (r.Error == "network") Paths.Log("browser login: " + r.Message);
                // a cancelled login shows an empty line, and access_denied is the one error that
                // passes false.
                LoginLine(r.Error == "cancelled" ? new Account.Line("", "", "") : Account.Explain(r),
                    r.Error != "access_denied");
            }
            finally
            {
                // disposing and clearing webCts lets a new browser login start, and clearing
                // webUrl makes "open again" do nothing.
                webCts?.Dispose();
                webCts = null;
                webUrl = "";
            }
        }

        private void LoginWaitAgain_Click(object sender, RoutedEventArgs e)
        { if (webUrl.Length > 0) webOpen(webUrl); }
        /// <summary>
        /// this does nothing when no browser login is running.
        /// </summary>
        private void LoginWaitCancel_Click(object sender, RoutedEventArgs e) => webCts?.Cancel();

        // signing out is not just a settings change. the machine is a device on your account and is
        // taken off your dashboard, and the chats are yours and get wiped here. the tasks are not -
        // they belong to the account and finish on the server - so they stay in Tasks.
        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            // closing or cancelling the dialog returns here, so nothing is wiped.
            if (!await Dialog(L.T("Sign out?"), new WpfTextBlock
            {
                Text = L.T("This PC will be removed from Signed-in apps in your dashboard and your chats will be deleted from this PC. Tasks keep going on the server - you will find them in Tasks."),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 460
            }, L.T("Sign out"), "Cancel")) return;
            WipeLocal();
            await Account.Logout();
            Api.Devices.Clear();
            CloseRight();
            ShowView("chat");
            ShowLogin(L.T("Signed out."));
        }

        private Task<bool> Dialog(string title, UIElement body, string ok, string cancel = "Cancel")
        {
            DlgTitle.Text = title;
            DlgBody.Content = body;
            DlgOk.Content = ok;
            // a null cancel hides the button; the default "Cancel" is still passed through L.T on
            // the next line.
            DlgCancel.Visibility = cancel == null ? Visibility.Collapsed : Visibility.Visible;
            DlgCancel.Content = L.T(cancel ?? "");
            Overlay.Visibility = Visibility.Visible;
            // each call makes a fresh source, and the returned task completes only when
            // CloseDialog runs.
            dlg = new TaskCompletionSource<bool>();
            return dlg.Task;
        }
        /// <summary>
        /// TrySetResult keeps a second click from throwing once the task is already complete.
        /// </summary>
        private void CloseDialog(bool ok) { Overlay.Visibility = Visibility.Collapsed; dlg?.TrySetResult(ok); }
        private void DlgOk_Click(object sender, RoutedEventArgs e) => CloseDialog(true);
        private void DlgCancel_Click(object sender, RoutedEventArgs e) => CloseDialog(false);

        public void Toast(string text, bool error = false)
        {
            ToastText.Text = text;
            ToastBox.Visibility = Visibility.Visible;
            // stopping first restarts the countdown, so every new toast gets its full time: 6
            // seconds for errors, 3.5 otherwise.
            toastTimer.Stop();
            toastTimer.Interval = TimeSpan.FromSeconds(error ? 6 : 3.5);
            toastTimer.Start();
        }
    }
}
