/*
 * Shows a BootstrapResult in a themed window: a status icon and title, created and skipped totals,
 * per-category counts and any error messages. The constructor applies the theme and performance
 * helpers before filling the controls. Every count is shown as 0 unless the result is Committed,
 * so an uncommitted run reports nothing created or skipped even if its counters were raised.
 */
using System.Windows;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    public partial class BootstrapResultWindow : Window
    {
        public BootstrapResultWindow(BootstrapResult result)
        {
            InitializeComponent();

            // Theme and helper run before PopulateResult, so the brushes it looks up with
            // FindResource come from the applied theme.
            ThemeManager.ApplyTheme(this);
            WindowPerformanceHelper.Apply(this);

            PopulateResult(result);
        }

        // Decides color and wording of the main icon/title line on result.Committed
        // and error presence, fills the summary and per-category lines, and shows
        // the error list if any.
        private void PopulateResult(BootstrapResult result)
        {
            // For a null result only the icon and title change. The icon keeps its markup color,
            // and the subtitle, counts and error panel keep their markup values.
            if (result == null)
            {
                iconTextBlock.Text = "✗";
                titleTextBlock.Text = Localizer.Get("Bootstrap_Result_Failed");
                return;
            }

            bool hasErrors = result.Errors != null && result.Errors.Count > 0;

            if (result.Committed && !hasErrors)
            {
                // Green check mark
                iconTextBlock.Text = "✓";
                iconTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("SuccessLightBrush");
                titleTextBlock.Text = Localizer.Get("Bootstrap_Result_Title");
            }
            else if (result.Committed && hasErrors)
            {
                // Orange warning triangle: partial success
                iconTextBlock.Text = "⚠";
                iconTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                titleTextBlock.Text = Localizer.Get("Bootstrap_Result_PartialTitle");
            }
            else
            {
                // Red cross: nothing committed (aborted transaction, missing database or template)
                iconTextBlock.Text = "✗";
                iconTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("ErrorLightBrush");
                titleTextBlock.Text = Localizer.Get("Bootstrap_Result_Failed");
            }

            // For a committed run with 4 layers and 2 text styles created and 1 dim style skipped,
            // this gives 6 created and 1 skipped.
            int totalCreated = (result.Committed ? result.LayersCreated : 0)
                             + (result.Committed ? result.DimStylesCreated : 0)
                             + (result.Committed ? result.TextStylesCreated : 0);
            int totalSkipped = (result.Committed ? result.LayersSkipped : 0)
                             + (result.Committed ? result.DimStylesSkipped : 0)
                             + (result.Committed ? result.TextStylesSkipped : 0);

            subtitleTextBlock.Text = Localizer.Format("Bootstrap_Result_Subtitle", totalCreated, totalSkipped);

            layersCreatedTextBlock.Text = (result.Committed ? result.LayersCreated : 0).ToString();
            dimStylesCreatedTextBlock.Text = (result.Committed ? result.DimStylesCreated : 0).ToString();
            textStylesCreatedTextBlock.Text = (result.Committed ? result.TextStylesCreated : 0).ToString();

            int layersSkipped = result.Committed ? result.LayersSkipped : 0;
            int dimStylesSkipped = result.Committed ? result.DimStylesSkipped : 0;
            int textStylesSkipped = result.Committed ? result.TextStylesSkipped : 0;

            // Skipped suffixes are written only when the count is above 0, so otherwise those text
            // blocks keep whatever the markup sets.
            if (layersSkipped > 0)
                layersSkippedTextBlock.Text = Localizer.Format("Bootstrap_Result_SkippedSuffix", layersSkipped);
            if (dimStylesSkipped > 0)
                dimStylesSkippedTextBlock.Text = Localizer.Format("Bootstrap_Result_SkippedSuffix", dimStylesSkipped);
            if (textStylesSkipped > 0)
                textStylesSkippedTextBlock.Text = Localizer.Format("Bootstrap_Result_SkippedSuffix", textStylesSkipped);

            // Error section.
            if (hasErrors)
            {
                errorPanel.Visibility = Visibility.Visible;
                // The window binds the result's own Errors list directly, not a copy.
                errorListView.ItemsSource = result.Errors;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove is called only for the left button, which lets the borderless window be
                // dragged by its title bar.
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
