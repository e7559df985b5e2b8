/*
 * Runs a two-tab sign-in window. The login tab checks a username or email and password through the
 * shared launcher session. The recovery tab asks for an emailed code, then resets the password
 * with it. Every network step goes through SetBusy, whose _busy flag stops a second request from
 * starting while one is awaited. A successful login either ends a modal dialog with a true result
 * or opens the main window and closes this one. A completed reset forgets the local session and
 * returns to the login tab with the email filled in.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalviLia.Auth;
using GameLauncher.Models;
using GameLauncher.Models.Auth;
using GameLauncher.Models.Patcher;

namespace GameLauncher.Views
{
    /// <summary>
    /// The one place that signs a person in. Username + password against
    /// staging identity. In the launcher it is the entry screen; opened modally it
    /// reports the outcome through its dialog result.
    /// </summary>
    public partial class SignInWindow : Window
    {
        /// <summary>
        /// Fixed at construction; OnLoginSuccess and CloseWindow use it to choose between setting
        /// DialogResult and opening or leaving the main window.
        /// </summary>
        private readonly bool _modal;
        /// <summary>
        /// Set and cleared only by SetBusy. Each async handler checks it first, so pressing Enter
        /// and clicking a button cannot start overlapping requests.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// The parameterless form is the non-modal entry screen.
        /// </summary>
        public SignInWindow() : this(false) { }

        public SignInWindow(bool modal)
        {
            _modal = modal;
            InitializeComponent();

            // The optional event parameters let ShowLoginTab be called directly here as well as
            // bound as a mouse handler.
            ShowLoginTab();

            // The ?? "" keeps Text non-null for the Loaded check and for the Trim and Contains
            // calls later.
            InputLogin_Identifier.Text = SettingsManager.Settings.LastUsername ?? "";

            // Focus is chosen once the window has loaded.
            Loaded += (_, _) =>
            {
                // Land on whatever is still missing — usually just the password.
                if (string.IsNullOrEmpty(InputLogin_Identifier.Text))
                    InputLogin_Identifier.Focus();
                else
                    InputLogin_Password.FocusInput();
            };
        }

        /// <summary>True when this round signed the person in.</summary>
        public bool SignedIn { get; private set; }

        /// <summary>
        /// Reads LauncherSession.Instance on each use rather than caching it.
        /// </summary>
        private RallavikSession Session => LauncherSession.Instance;

        // ---- the two screens -----------------------------------------------

        private void ShowLoginTab(object sender = null, MouseButtonEventArgs e = null)
        {
            // Index 0 is the login tab; the link labels switch so only the ones that lead away
            // from the current tab show.
            tabControl.SelectedIndex = 0;
            lbl_CreateAnAccount.Visibility = Visibility.Visible;
            lbl_ForgotPassword.Visibility = Visibility.Visible;
            lbl_BackToSignIn.Visibility = Visibility.Collapsed;
        }

        private void ShowRecoverTab(object sender = null, MouseButtonEventArgs e = null)
        {
            tabControl.SelectedIndex = 1;
            lbl_CreateAnAccount.Visibility = Visibility.Collapsed;
            lbl_ForgotPassword.Visibility = Visibility.Collapsed;
            lbl_BackToSignIn.Visibility = Visibility.Visible;
            // Clears any leftover recovery message from an earlier attempt.
            lbl_RecoverStatus.Text = "";

            // Carry over whatever the person already typed, if it looks like it is the email.
            if (string.IsNullOrEmpty(InputRecover_Email.Text) &&
                InputLogin_Identifier.Text.Contains('@'))
                InputRecover_Email.Text = InputLogin_Identifier.Text.Trim();

            // Focus always moves to the email box, whether or not it was prefilled.
            InputRecover_Email.Focus();
        }

        private void OnCreateAccount(object sender, MouseButtonEventArgs e)
        {
            // There is no in-launcher account creation; send people to the site instead.
            Utility.OpenURL("https://accounts.example/account/create");
            // Account creation happens outside the launcher; this status tells the person to come
            // back and sign in.
            lbl_LoginStatus.Text = "Create your account in the browser, then sign in here.";
        }

        // ---- signing in ---------------------------------------------------

        private void OnLoginKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled keeps Enter from being processed further after the login
                // starts.
                e.Handled = true;
                OnLogin();
            }
        }

        public async void OnLogin(object sender = null, RoutedEventArgs e = null)
        {
            if (_busy) return;

            // The identifier is trimmed but the password is not, so spaces around the password are
            // sent as typed.
            var identifier = InputLogin_Identifier.Text?.Trim() ?? "";
            var password = InputLogin_Password.Password ?? "";

            if (identifier.Length == 0 || password.Length == 0)
            {
                lbl_LoginStatus.Text = "Enter your username or email and your password.";
                return;
            }

            SetBusy(true, "Signing in…");
            try
            {
                // Asks for confirmation only when the game is running and a credential is already
                // stored. Cancel returns inside the try, so the finally block still clears the
                // busy state.
                if (Session.IsGameRunning && Session.HasStoredCredential)
                {
                    var swap = MessageBox.Show(this,
                        "Rallavik is open right now and keeps its current account until it restarts. " +
                        "Sign in with this account for the next launch?",
                        "Rallavik is running",
                        MessageBoxButton.OKCancel, MessageBoxImage.Information);
                    if (swap != MessageBoxResult.OK) return;
                }

                // A failure throws, so SignedIn stays false, the window stays open and a catch
                // block shows the reason.
                await Session.SignInAsync(identifier, password);

                // Whoever last signed in on this PC is who the window offers by default next time.
                SettingsManager.Settings.LastUsername = Session.Account?.Username ?? identifier;
                SettingsManager.SaveSettings();

                // Set before OnLoginSuccess closes the window, so a modal caller can read it
                // afterwards.
                SignedIn = true;
                OnLoginSuccess();
            }
            catch (IdentityApiException ex)
            {
                lbl_LoginStatus.Text = ex.Message;
            }
            catch (CredentialStoreException ex)
            {
                // A failure to keep the session locally is reported separately from a server
                // rejection.
                lbl_LoginStatus.Text = "Windows could not keep the session on this PC: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including Cancel and after a successful Close.
                SetBusy(false);
            }
        }

        private void OnLoginSuccess()
        {
            if (_modal)
            {
                DialogResult = true;
                Close();
                return;
            }

            // The main window is shown and activated before this one closes.
            var main = new MainWindow();
            main.Show();
            main.Activate();
            main.Focus();
            Close();
        }

        // ---- changing the password ----------------------------------------

        private void OnSendCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                OnSendCode();
            }
        }

        private async void OnSendCode(object sender = null, RoutedEventArgs e = null)
        {
            // A disabled SendCodeButton means the cooldown below is still running, so Enter cannot
            // bypass it.
            if (_busy || !SendCodeButton.IsEnabled) return;

            var email = InputRecover_Email.Text?.Trim() ?? "";
            if (!IsPlausibleEmail(email))
            {
                lbl_SendCodeStatus.Text = "Enter the email address of your account.";
                return;
            }

            // No status text is passed, so the login status label is left as it is.
            SetBusy(true);
            try
            {
                await Session.Identity.ForgotPasswordAsync(email);

                // Reveal the code form once the request went through.
                RecoverCodePanel.Visibility = Visibility.Visible;
                lbl_CodeError.Visibility = Visibility.Collapsed;
                lbl_PasswordError.Visibility = Visibility.Collapsed;
                InputRecover_Code.Focus();
            }
            catch (IdentityApiException ex)
            {
                // The error path clears busy and returns before the cooldown, so the person can
                // correct the email and retry at once.
                lbl_SendCodeStatus.Text = ex.Message;
                SetBusy(false);
                return;
            }
            SetBusy(false);

            // Don't invite a second mail straight away — hold the button for a while.
            SendCodeButton.IsEnabled = false;
            // Counts 60 down to 1 with a one-second delay each, about a minute. _busy is already
            // false here, so the other handlers stay usable during the wait.
            for (var remaining = 60; remaining > 0; remaining--)
            {
                lbl_SendCodeStatus.Text = $"Code sent — check your email. You can ask for another in {remaining} s.";
                await Task.Delay(1000);
            }
            lbl_SendCodeStatus.Text = "Didn't get it? Send another code.";
            SendCodeButton.IsEnabled = true;
        }

        private void OnResetKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                OnResetPassword();
            }
        }

        /// <summary>
        /// Checks run in order: code present, password length, then match. Only the first failure
        /// is shown.
        /// </summary>
        private async void OnResetPassword(object sender = null, RoutedEventArgs e = null)
        {
            if (_busy) return;

            // Hides errors from an earlier attempt before validating again.
            lbl_CodeError.Visibility = Visibility.Collapsed;
            lbl_PasswordError.Visibility = Visibility.Collapsed;

            var email = InputRecover_Email.Text?.Trim() ?? "";
            var code = InputRecover_Code.Text?.Trim() ?? "";
            var password = InputRecover_Password.Password ?? "";
            var confirm = InputRecover_ConfirmPassword.Password ?? "";

            if (code.Length == 0)
            {
                ShowFieldError(lbl_CodeError, "Enter the code from the email.");
                return;
            }
            // Length counts characters, so a 7-character password stops here and an 8-character
            // one passes.
            if (password.Length < 8)
            {
                ShowFieldError(lbl_PasswordError, "Passwords need at least 8 characters.");
                return;
            }
            // Ordinal comparison, so the two entries must match exactly, including case.
            if (!string.Equals(password, confirm, StringComparison.Ordinal))
            {
                ShowFieldError(lbl_PasswordError, "The two passwords don't match.");
                return;
            }

            SetBusy(true);
            try
            {
                await Session.Identity.ResetPasswordAsync(email, code, password);

                // No login comes back, so a token still held from earlier is not this account's.
                Session.ForgetLocal();

                // Land on the sign-in screen with the email filled in and ready for the new password.
                InputLogin_Identifier.Text = email;
                // Clears the secret fields so the code and passwords are not left in the window.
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
                // Put the server's complaint next to the box it is about instead of leaving it up top.
                var codeProblem = ex.FieldMessage("code");
                // The password problem is looked up under "password" first, then "newPassword".
                var passwordProblem = ex.FieldMessage("password") ?? ex.FieldMessage("newPassword");

                if (codeProblem != null) ShowFieldError(lbl_CodeError, codeProblem);
                if (passwordProblem != null) ShowFieldError(lbl_PasswordError, passwordProblem);
                // The general status is used only when the error matched neither field.
                if (codeProblem == null && passwordProblem == null)
                    lbl_RecoverStatus.Text = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private static void ShowFieldError(System.Windows.Controls.TextBlock label, string message)
        {
            label.Text = message;
            label.Visibility = Visibility.Visible;
        }

        private static bool IsPlausibleEmail(string email)
        {
            var at = email.IndexOf('@');
            // IndexOf returns -1 when no '.' follows the '@', which fails the > at test.
            return at > 0 && at < email.Length - 1 && email.IndexOf('.', at) > at;
        }

        // ---- shared --------------------------------------------------------

        private void SetBusy(bool busy, string status = null)
        {
            // Only the login fields and the two action buttons are disabled; the recovery inputs
            // and SendCodeButton are left as they are.
            _busy = busy;
            LoginButton.IsEnabled = !busy;
            ResetButton.IsEnabled = !busy;
            InputLogin_Identifier.IsEnabled = !busy;
            InputLogin_Password.IsEnabled = !busy;

            // A null cursor returns the window to its default cursor.
            Cursor = busy ? Cursors.Wait : null;

            // When busy ends, only the "Signing in…" text is cleared. An error written by a catch
            // block just before the finally block is kept.
            if (status != null)
                lbl_LoginStatus.Text = status;
            else if (!busy && lbl_LoginStatus.Text == "Signing in…")
                lbl_LoginStatus.Text = "";
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // A modal caller receives false, telling it the person closed the window without
            // signing in.
            if (_modal)
            {
                DialogResult = false;
                Close();
                return;
            }
            Close();
        }
    }
}
