/*
 * Code-behind for a WPF sign-in window that takes an email and password, sends them to a login
 * service and saves the returned tokens before closing. Pressing Enter in the email field moves
 * focus to the password field. Pressing Enter in the password field, or clicking the login button,
 * runs the same sign-in routine. After the window closes, callers read LoggedIn to tell a
 * successful sign-in from a dismissal. Failures show a localized dialog, which is picked by
 * matching text in the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralsalio.Plugin {
    public partial class LoginWindow : Window {
        /// <summary>
        /// This is set to true only after the tokens are saved, just before closing. It stays false
        /// when the window is closed by Escape, the close button or after a failure.
        /// </summary>
        public bool LoggedIn { get; private set; } = false;
        /// <summary>
        /// The window holds one service instance, and its AccessToken and RefreshToken are read
        /// after LoginAsync succeeds.
        /// </summary>
        private readonly SupabaseService _svc = new SupabaseService();

        public LoginWindow() {
            this.InitializeComponent();
            ThemeManager.ApplyTheme(this);
            WindowPerformanceHelper.Apply(this);
            usernameBox.KeyDown += TxtField_KeyDown;
            passwordBox.KeyDown += PasswordBox_KeyDown;
        }

        /// <summary>
        /// This is async void because it is an event handler; DoLogin catches exceptions from the
        /// login call itself.
        /// </summary>
        private async void PasswordBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter)
                await DoLogin();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e) {
            await DoLogin();
        }

        private async Task DoLogin() {
            // The email is trimmed, but the password is passed exactly as typed.
            var email = usernameBox.Text.Trim();
            var password = passwordBox.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) {
                RalsalioDialog.ShowInfo(Ralsalio.Plugin.Resources.Localizer.Get("Login_DialogTitle"), Ralsalio.Plugin.Resources.Localizer.Get("Login_EmptyFields"));
                return;
            }

            // The finally block restores the button's state and label on every path, including
            // after a successful Close.
            signInButton.IsEnabled = false;
            signInButton.Content = Ralsalio.Plugin.Resources.Localizer.Get("Login_SigningIn");

            try {
                bool ok = await _svc.LoginAsync(email, password);

                if (ok) {
                    // The access token is saved every time, but the refresh token only when the
                    // service returned one.
                    ConfigManager.SaveToken(_svc.AccessToken);
                    if (_svc.RefreshToken != null)
                        ConfigManager.SaveRefreshToken(_svc.RefreshToken);
                    LoggedIn = true;
                    this.Close();
                } else {
                    // A false result means the credentials were rejected, so the password is
                    // cleared and focused for retyping.
                    RalsalioDialog.ShowInfo(Ralsalio.Plugin.Resources.Localizer.Get("Login_DialogTitle"), Ralsalio.Plugin.Resources.Localizer.Get("Login_InvalidCredentials"));
                    passwordBox.Clear();
                    passwordBox.Focus();
                }
            } catch (Exception ex) {
                // Network text is checked first. For example, a message containing
                // "SocketException" shows the no-internet text, and any unmatched message falls
                // through to the generic error.
                if (ex.Message.Contains("No such host") || ex.Message.Contains("SocketException"))
                    RalsalioDialog.ShowInfo(Ralsalio.Plugin.Resources.Localizer.Get("Login_DialogTitle"), Ralsalio.Plugin.Resources.Localizer.Get("Login_NoInternet"));
                else if (ex.Message.Contains("Invalid login") || ex.Message.Contains("invalid_credentials"))
                    RalsalioDialog.ShowInfo(Ralsalio.Plugin.Resources.Localizer.Get("Login_DialogTitle"), Ralsalio.Plugin.Resources.Localizer.Get("Login_InvalidCredentialsShort"));
                else
                    RalsalioDialog.ShowInfo(Ralsalio.Plugin.Resources.Localizer.Get("Login_DialogTitle"), Ralsalio.Plugin.Resources.Localizer.Get("Login_GenericError"));
            } finally {
                signInButton.IsEnabled = true;
                signInButton.Content = Ralsalio.Plugin.Resources.Localizer.Get("Login_SignInButton");
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // DragMove works only while the left button is down, so the check guards it.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();
        }

        private void TxtField_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter)
                passwordBox.Focus();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape)
                this.Close();
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e) {
            try {
                // UseShellExecute lets the system's default handler open the address, and any
                // failure to launch is silently ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cadportal.example/register") { UseShellExecute = true });
            } catch (Exception) { }
        }

        private void HlForgot_Click(object sender, RoutedEventArgs e) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cadportal.example/forgot-password") { UseShellExecute = true });
            } catch (Exception) { }
        }
    }
}
