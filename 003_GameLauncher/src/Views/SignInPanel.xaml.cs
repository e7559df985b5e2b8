using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalviLia.Auth;
using GameLauncher.Models;
using GameLauncher.Models.Auth;
using GameLauncherCore;

namespace GameLauncher.Views
{
    /// <summary>
    /// The sign-in form, with password recovery and, where the catalogue offers a
    /// choice, a list of servers to sign in on.
    /// </summary>
    public partial class SignInPanel : UserControl
    {
        bool _modal, _busy, _populatingServers;
        TaskCompletionSource<bool> _answer;

        public SignInPanel()
        {
            InitializeComponent();
        }

        /// <summary>Whether the last <see cref="ShowAsync"/> ended with a session.</summary>
        public bool SignedIn { get; private set; }

        /// <summary>Whether someone picked a server while this panel was open.</summary>
        public bool ServerPickedHere { get; private set; }

        RallavikSession Session => LauncherSession.Instance;

        /// <summary>The session that signs in where this panel's chosen server signs in.</summary>
        RallavikSession AccountSession => LauncherSession.For(LauncherSession.AccountServerFor(LauncherServers.Current));

        /// <summary>
        /// Shows the panel and completes with whether it ended with a session.
        /// <para>
        /// With <paramref name="modal"/> the server list is locked and the close button
        /// ends the panel without a session instead of closing its window.
        /// </para>
        /// </summary>
        public Task<bool> ShowAsync(bool modal)
        {
            // A second call while a panel is still open returns the same pending task instead of
            // resetting the form under the first caller.
            if (_answer != null && !_answer.Task.IsCompleted) return _answer.Task;

            _modal = modal;
            SignedIn = false;
            ServerPickedHere = false;
            // A fresh completion source per showing; the previous one has already completed, so
            // late results from it cannot reach this caller.
            _answer = new TaskCompletionSource<bool>();

            ShowLoginTab();
            SetUpServerPanel();
            ShowServer();
            if (Session.SharesHomeAccount && !string.IsNullOrEmpty(Session.RefusalMessage))
                lbl_LoginStatus.Text = Session.RefusalMessage;
            // The account words are rewritten once the shared sign-in server has answered.
            RefreshAccountWordsAsync();
            Visibility = Visibility.Visible;
            // Focus is deferred to Input priority so it runs after the panel has become visible
            // and laid out; focusing a collapsed element would not take.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.IsNullOrEmpty(InputLogin_Identifier.Text)) InputLogin_Identifier.Focus();
                else InputLogin_Password.FocusInput();
            }), System.Windows.Threading.DispatcherPriority.Input);

            return _answer.Task;
        }

        void Finish(bool signedIn)
        {
            Visibility = Visibility.Collapsed;
            InputLogin_Password.Password = "";
            // TrySetResult, because the close button and a finished sign-in can both reach here
            // and only the first result counts.
            _answer?.TrySetResult(signedIn);
        }

        #region tabs

        void ShowLoginTab(object sender = null, RoutedEventArgs e = null)
        {
            LoginPane.Visibility = Visibility.Visible;
            RecoverPane.Visibility = Visibility.Collapsed;
        }

        void ShowRecoverTab(object sender = null, RoutedEventArgs e = null)
        {
            LoginPane.Visibility = Visibility.Collapsed;
            RecoverPane.Visibility = Visibility.Visible;
            lbl_RecoverStatus.Text = "";
            if (string.IsNullOrEmpty(InputRecover_Email.Text) && InputLogin_Identifier.Text.Contains("@"))
                InputRecover_Email.Text = InputLogin_Identifier.Text.Trim();
            InputRecover_Email.Focus();
        }

        void OnCreateAccount(object sender, RoutedEventArgs e)
        {
            Utility.OpenURL(LauncherSession.AccountServerFor(LauncherServers.Current).RegisterUrl);
            lbl_LoginStatus.Text = "Create your account in the browser, then sign in here.";
        }

        #endregion

        #region server

        /// <summary>Sets the dropdown and the words it shapes, for the server in LauncherServers.Current.</summary>
        void SetUpServerPanel()
        {
            var catalog = LauncherServers.Catalog;
            if (!catalog.HasChoice)
            {
                ServerPanel.Visibility = Visibility.Collapsed;
                return;
            }
            ServerPanel.Visibility = Visibility.Visible;

            // Rebuilding the list and setting SelectedIndex raise SelectionChanged; the flag keeps
            // OnServerChanged from treating that as a user pick. The finally clears it even if
            // populating throws.
            _populatingServers = true;
            try
            {
                Dropdown_Server.Items.Clear();
                foreach (var server in catalog.Offered) Dropdown_Server.Items.Add(ServerSegment.Item(server));
                Dropdown_Server.SelectedIndex = IndexOf(LauncherServers.Current);
            }
            finally { _populatingServers = false; }

            // The list is locked in modal use.
            Dropdown_Server.IsEnabled = !_modal;
            Dropdown_Server.ToolTip = _modal
                ? "Close this to change servers under SERVERS."
                : "Pick the server to play on.";
        }

        static int IndexOf(GameServer server)
        {
            var offered = LauncherServers.Catalog.Offered;
            for (int i = 0; i < offered.Count; i++)
                if (offered[i].Id == server.Id) return i;
            // A current server missing from the offered list falls back to the first entry rather
            // than leaving no selection.
            return 0;
        }

        /// <summary>Puts forward the last username signed in and clears the rest of the form.</summary>
        void ShowServer()
        {
            InputLogin_Identifier.Text = LauncherServers.LastUsername;
            InputLogin_Password.Password = "";
            lbl_LoginStatus.Text = "";
            ShowAccountWords();
        }

        void ShowAccountWords()
        {
            var server = LauncherServers.Current;
            var accounts = LauncherSession.AccountServerFor(server);

            lbl_ServerNote.Text = LauncherServers.AccountsNote;
            // The home server reads like it always has; another server on family sign-in
            // belongs to the same account, but a server on its own account is named.
            lbl_CreateAccountHint.Text = LauncherServers.IsHome(server) || accounts.Id != server.Id
                ? "New to Rallavik? "
                : "New to the " + server.DisplayName + "? ";
            // Throws if RegisterUrl is not an absolute URI.
            lbl_CreateAnAccount.ToolTip = "Opens " + new Uri(accounts.RegisterUrl).Host + " in your browser";
        }

        /// <summary>
        /// Asks the shared sign-in server whether it shares the home account, then
        /// rewrites the account words if the panel is still showing.
        /// </summary>
        async Task RefreshAccountWordsAsync()
        {
            var server = LauncherSession.SharedServer;
            if (server is null) return;

            try { await LauncherSession.For(server).CheckSharesHomeAccountAsync(); }
            catch (Exception ex)
            {
                App.LogError("Shared sign-in check failed: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            // The check is asynchronous and the panel may have been closed meanwhile; hidden
            // panels are not rewritten.
            if (Visibility == Visibility.Visible) ShowAccountWords();
        }

        /// <summary>
        /// Switches to the picked server and resumes its session if it has one;
        /// otherwise the form stays open for signing in there.
        /// </summary>
        async void OnServerChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_populatingServers || _modal) return;

            // A pick made mid-operation is undone by reselecting the current server, with the flag
            // set so the reselection is not handled as another pick.
            if (_busy)
            {
                _populatingServers = true;
                Dropdown_Server.SelectedIndex = IndexOf(LauncherServers.Current);
                _populatingServers = false;
                return;
            }

            var offered = LauncherServers.Catalog.Offered;
            int index = Dropdown_Server.SelectedIndex;
            // Ignores a cleared selection (-1) and a re-pick of the server already current, so no
            // needless resume runs.
            if (index < 0 || index >= offered.Count || offered[index].Id == LauncherServers.Current.Id) return;

            // The server is switched and the form reset before resuming, so a failed or signed-out
            // resume leaves the form on the new server.
            LauncherServers.Select(offered[index]);
            ServerPickedHere = true;
            ShowServer();

            SetBusy(true, "Checking your " + offered[index].DisplayName + " sign-in…");
            SessionStatus result;
            try { result = await LauncherSession.ResumeAsync(); }
            finally { SetBusy(false); }

            if (result == SessionStatus.SignedOut)
            {
                ShowAccountWords();
                // Clears only the "Checking…" progress text set above, keeping any other message.
                if (lbl_LoginStatus.Text.StartsWith("Checking", StringComparison.Ordinal)) lbl_LoginStatus.Text = "";
                if (!string.IsNullOrEmpty(Session.RefusalMessage)) lbl_LoginStatus.Text = Session.RefusalMessage;

                if (string.IsNullOrEmpty(InputLogin_Identifier.Text)) InputLogin_Identifier.Focus();
                else InputLogin_Password.FocusInput();
                return;
            }

            // A resumed session ends the panel just as a sign-in would.
            Finish(true);
        }

        #endregion

        #region sign in

        void OnLoginKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter) { e.Handled = true; OnLogin(); }
        }

        /// <summary>Signs in with the form's username or email and password.</summary>
        public async void OnLogin(object sender = null, RoutedEventArgs e = null)
        {
            if (_busy) return; // An extra click while the first is still running has nothing to say.

            string identifier = InputLogin_Identifier.Text?.Trim() ?? "";
            string password = InputLogin_Password.Password ?? "";
            if (identifier.Length == 0 || password.Length == 0)
            {
                lbl_LoginStatus.Text = "Enter your username or email and your password.";
                return;
            }

            // A pending launcher restart is held off while signing in.
            IDisposable restartHold = null;
            // If the hold cannot be taken a restart is already under way, so sign-in is refused
            // rather than racing it.
            if (!LauncherStartupGate.Current.TryHoldRestart(ref restartHold))
            {
                lbl_LoginStatus.Text = "The launcher is restarting to finish an update. Sign in when it opens again.";
                return;
            }

            SetBusy(true, "Signing in…");
            bool signedIn = false;
            try
            {
                // Asked before the running-game prompt, because an account shared with the home
                // server needs no warning.
                bool sharesHomeAccount = await Session.CheckSharesHomeAccountAsync();
                if (Session.IsGameRunning && Session.HasStoredCredential && !sharesHomeAccount)
                {
                    var answer = MessageBox.Show(Window.GetWindow(this),
                        "Rallavik is open right now and keeps its current account until it restarts. " +
                        "Sign in with this account for the next launch?",
                        "Rallavik is running", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                    // Returning here still runs the finally, releasing the restart hold and
                    // clearing the busy state.
                    if (answer != MessageBoxResult.OK) return;
                }

                await Session.SignInAsync(identifier, password, sharesHomeAccount);

                // Not awaited; sign-in completes without waiting for this follow-up work.
                LauncherSession.AfterSignInAsync(LauncherServers.Current);

                // Remembers the account's own username when known, so an email typed in is
                // replaced by the canonical name next time.
                LauncherServers.RememberUsername(Session.Account?.Username ?? identifier);
                SignedIn = true;
                signedIn = true;
            }
            catch (IdentityApiException ex) { lbl_LoginStatus.Text = ex.Message; }
            catch (CredentialStoreException ex) { lbl_LoginStatus.Text = "Windows could not keep the session on this PC: " + ex.Message; }
            finally
            {
                // Released whether sign-in succeeded, failed or was cancelled.
                restartHold.Dispose();
                SetBusy(false);
            }

            // Called after the finally so the panel closes only once the busy state and restart
            // hold are released.
            if (signedIn) Finish(true);
        }

        #endregion

        #region recover

        void OnSendCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter) { e.Handled = true; OnSendCode(); }
        }

        async void OnSendCode(object sender = null, RoutedEventArgs e = null)
        {
            // The disabled button marks the one-minute cooldown; the Enter key path would
            // otherwise bypass it.
            if (_busy || !SendCodeButton.IsEnabled) return;

            string email = InputRecover_Email.Text?.Trim() ?? "";
            if (!IsPlausibleEmail(email))
            {
                lbl_SendCodeStatus.Text = "Enter the email address of your account.";
                return;
            }

            SetBusy(true);
            try
            {
                // Goes to the server the recovery form is signing in on — see AccountServerFor.
                await AccountSession.Identity.ForgotPasswordAsync(email);
                RecoverCodePanel.Visibility = Visibility.Visible;
                lbl_CodeError.Visibility = lbl_PasswordError.Visibility = Visibility.Collapsed;
                InputRecover_Code.Focus();
            }
            catch (IdentityApiException ex)
            {
                lbl_SendCodeStatus.Text = ex.Message;
                // The busy state is cleared on both paths before the cooldown starts, since the
                // countdown below is not a busy period.
                SetBusy(false);
                return;
            }
            SetBusy(false);

            // Another code can be asked for after a minute.
            SendCodeButton.IsEnabled = false;
            // Counts 60 down to 1, one second each, so the button is re-enabled about a minute
            // after the code was sent.
            for (int remaining = 60; remaining > 0; remaining--)
            {
                lbl_SendCodeStatus.Text = $"Code sent — check your email. You can ask for another in {remaining} s.";
                await Task.Delay(1000);
            }
            lbl_SendCodeStatus.Text = "Didn't get it? Send another code.";
            SendCodeButton.IsEnabled = true;
        }

        void OnResetKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter) { e.Handled = true; OnResetPassword(); }
        }

        async void OnResetPassword(object sender = null, RoutedEventArgs e = null)
        {
            if (_busy) return;

            lbl_CodeError.Visibility = lbl_PasswordError.Visibility = Visibility.Collapsed;

            string email = InputRecover_Email.Text?.Trim() ?? "";
            string code = InputRecover_Code.Text?.Trim() ?? "";
            string password = InputRecover_Password.Password ?? "";
            string confirm = InputRecover_ConfirmPassword.Password ?? "";

            if (code.Length == 0) { ShowFieldError(lbl_CodeError, "Enter the code from the email."); return; }
            // Minimum of 8 characters is checked locally; the server may still reject the
            // password, handled in the catch below.
            if (password.Length < 8) { ShowFieldError(lbl_PasswordError, "Passwords need at least 8 characters."); return; }
            // Ordinal comparison so the confirmation must match character for character.
            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                ShowFieldError(lbl_PasswordError, "The two passwords don't match.");
                return;
            }

            // The password changed on the account server, so its stored session is
            // dropped, and the launcher's own as well when that is another one.
            SetBusy(true);
            try
            {
                var account = AccountSession;
                await account.Identity.ResetPasswordAsync(email, code, password);
                // Both are dropped because the stored sessions were made with the old password.
                account.ForgetLocal();
                // Skipped when the account session is the launcher's own, so it is not forgotten
                // twice.
                if (!ReferenceEquals(account, Session)) Session.ForgetLocal();

                // Back at the sign-in form, ready for the new password.
                InputLogin_Identifier.Text = email;
                InputLogin_Password.Password = "";
                InputRecover_Code.Text = "";
                InputRecover_Password.Password = "";
                InputRecover_ConfirmPassword.Password = "";
                RecoverCodePanel.Visibility = Visibility.Collapsed;
                ShowLoginTab();
                lbl_LoginStatus.Text = "Password changed — sign in with your new password.";
                InputLogin_Password.FocusInput();
            }
            catch (IdentityApiException ex)
            {
                // The server names the field a message concerns, so the reason lands
                // beside what it is objecting to instead of in one general line.
                string codeMessage = ex.FieldMessage("code");
                // The server may name the field either "password" or "newPassword"; the first
                // found is shown.
                string passwordMessage = ex.FieldMessage("password") ?? ex.FieldMessage("newPassword");

                if (codeMessage != null) ShowFieldError(lbl_CodeError, codeMessage);
                if (passwordMessage != null) ShowFieldError(lbl_PasswordError, passwordMessage);
                // Only when no field message applies does the general message appear, so nothing
                // is shown twice.
                if (codeMessage == null && passwordMessage == null) lbl_RecoverStatus.Text = ex.Message;
            }
            finally { SetBusy(false); }
        }

        static void ShowFieldError(TextBlock label, string message)
        {
            label.Text = message;
            label.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Deliberately weaker than what the server accepts: it only decides whether to
        /// send a request — something before an @, and a dot somewhere after it.
        /// </summary>
        static bool IsPlausibleEmail(string email)
        {
            int at = email.IndexOf('@');
            return at > 0 && at < email.Length - 1 && email.IndexOf('.', at) > at;
        }

        #endregion

        void SetBusy(bool busy, string status = null)
        {
            _busy = busy;
            LoginButton.IsEnabled = !busy;
            ResetButton.IsEnabled = !busy;
            InputLogin_Identifier.IsEnabled = !busy;
            InputLogin_Password.IsEnabled = !busy;
            // In modal use the server list stays disabled even after the busy state ends.
            Dropdown_Server.IsEnabled = !busy && !_modal;
            Cursor = busy ? Cursors.Wait : null;

            if (status != null) lbl_LoginStatus.Text = status;
            else if (!busy && lbl_LoginStatus.Text == "Signing in…") lbl_LoginStatus.Text = "";
        }

        #region chrome

        void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) Window.GetWindow(this)?.DragMove();
        }

        void Minimise_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null) window.WindowState = WindowState.Minimized;
        }

        /// <summary>In modal use this ends the panel without a session; otherwise it closes its window.</summary>
        void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_modal) Finish(false);
            else
            {
                // The waiting caller learns the panel ended without a session before the window
                // closes.
                _answer?.TrySetResult(false);
                Window.GetWindow(this)?.Close();
            }
        }

        #endregion
    }

    /// <summary>
    /// A small borderless window showing a single line of launcher-update progress.
    /// </summary>
    public sealed class StartupProgressWindow : Window
    {
        readonly TextBlock text;

        public StartupProgressWindow()
        {
            Width = 340;
            Height = 90;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 24, 28));

            text = new TextBlock
            {
                Text = "Checking for launcher updates…",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(24),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Content = text;
        }

        /// <summary>Updates the single line, from any thread (marshals to the UI thread).</summary>
        public void Report(string message)
        {
            // BeginInvoke lets a background update thread report without blocking on or touching
            // the UI thread directly.
            Dispatcher.BeginInvoke(new Action(() => text.Text = message));
        }
    }

    static class UpdateRepairNotice
    {
        public static void Attach(Window window)
        {
            // Only shown when the app reports a failed repair; a window whose content is not an
            // element is left unchanged.
            if (Application.Current is not App app || !app.NeedsLauncherRepair) return;
            if (window.Content is not UIElement content) return;

            // The content is detached first because a WPF element can have only one logical
            // parent; adding it to the dock panel while still the window's content would throw.
            window.Content = null;
            var panel = new DockPanel();
            var notice = new TextBlock
            {
                Text = "The launcher update could not be repaired. You can continue using this launcher. " +
                       "Recovery will retry on a later launch; after repeated failures it waits up to a day. " +
                       "Close Rallavik before trying again.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 58, 16)),
                Padding = new Thickness(12),
                FontSize = 13,
            };
            DockPanel.SetDock(notice, Dock.Top);
            panel.Children.Add(notice);
            // Added after the docked notice, so as the last child it fills the space below the
            // banner (DockPanel.LastChildFill defaults to true).
            panel.Children.Add(content);
            window.Content = panel;
        }
    }
}
