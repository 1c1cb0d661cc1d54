/*
 * Shows a themed two-button window and records which button was pressed in Result before closing.
 * Show builds the window, displays it modally through AutoCAD's ShowModalWindow and returns Result
 * once it closes. ShowInfo turns it into a single-button notice by collapsing the no button.
 */
using System.Windows;
using System.Windows.Input;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    /// <summary>Ralsalio Plugin'in kendi modern dialog kutusu.</summary>
    public partial class RalsalioDialog : Window
    {
        /// <summary>
        /// Only the yes handler sets this to true, so closing the window any other way reads as No.
        /// </summary>
        public bool Result { get; private set; }

        public RalsalioDialog(string title, string message,
            string yesText = null, string noText = null)
        {
            InitializeComponent();
            // Runs after InitializeComponent because the named elements exist only once the XAML
            // has loaded.
            ThemeManager.ApplyTheme(this, null);
            WindowPerformanceHelper.Apply(this);

            titleText.Text = title;
            messageText.Text = message;
            // Only null falls back to the localized caption. An empty string is shown as given.
            yesButton.Content = yesText ?? Localizer.Get("Common_Yes");
            noButton.Content = noText ?? Localizer.Get("Common_No");
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, so this check ignores presses of other
            // buttons.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        /// <summary>Evet/Hayır diyalog kutusu gösterir. True=Evet.</summary>
        public static bool Show(string title, string message,
            string yesText = null, string noText = null)
        {
            var dlg = new RalsalioDialog(title, message, yesText, noText);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
            // ShowModalWindow blocks until the window closes, so this reads the final choice.
            return dlg.Result;
        }

        /// <summary>Bilgi diyalog kutusu gösterir (Tamam butonu).</summary>
        public static void ShowInfo(string title, string message)
        {
            var dlg = new RalsalioDialog(title, message,
                yesText: "OK", noText: "");
            // Collapsed also removes the button's space from the layout.
            dlg.noButton.Visibility = Visibility.Collapsed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        }
    }
}
