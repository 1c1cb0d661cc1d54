/*
 * Shows a dialog for choosing which parts of a template to apply: layers, dimension styles and
 * text styles. The constructor fills the labels with counts from the template info and disables
 * the checkbox of each empty category. Apply turns the checkboxes into Options and closes only if
 * at least one part is chosen, while Cancel closes with Applied false.
 */
using System.Windows;
using System.Windows.Input;
using Ralsalio.Plugin.Resources;

namespace Ralsalio.Plugin
{
    public partial class ApplyTemplateOptionsWindow : Window
    {
        /// <summary>
        /// Set on every Apply click, even one rejected for having nothing selected, so check
        /// Applied before using it.
        /// </summary>
        public ApplyTemplateOptions Options { get; private set; }
        /// <summary>
        /// Defaults to false, so any close other than an accepted Apply leaves it false.
        /// </summary>
        public bool Applied { get; private set; }

        /// <param name="info">Parsed template metadata, or null if nothing was loaded.</param>
        public ApplyTemplateOptionsWindow(TemplateInfo info)
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this, null);
            WindowPerformanceHelper.Apply(this);

            // With null info, the labels and checkboxes keep their XAML defaults.
            if (info != null)
            {
                nameText.Text = info.Name ?? "";
                // A null Content list counts as zero layers, which disables the layers checkbox
                // below.
                int layerCount   = info.Content?.Count ?? 0;
                int dimstyleCount = info.DimStyleCount;
                int textstyleCount = info.TextStyleCount;

                layersText.Text     = Localizer.Format("Bootstrap_Checkbox_Layers",     layerCount);
                dimStylesText.Text  = Localizer.Format("Bootstrap_Checkbox_DimStyles",  dimstyleCount);
                textStylesText.Text = Localizer.Format("Bootstrap_Checkbox_TextStyles", textstyleCount);

                // Disable checkboxes for item types not in the template
                if (layerCount == 0)
                {
                    layersCheckBox.IsChecked = false;
                    layersCheckBox.IsEnabled  = false;
                }
                if (dimstyleCount == 0)
                {
                    dimStylesCheckBox.IsChecked = false;
                    dimStylesCheckBox.IsEnabled  = false;
                }
                if (textstyleCount == 0)
                {
                    textStylesCheckBox.IsChecked = false;
                    textStylesCheckBox.IsEnabled  = false;
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Apply_Click(object s, RoutedEventArgs e)
        {
            // Comparing with true treats an unset (null) IsChecked as not selected.
            Options = new ApplyTemplateOptions
            {
                IncludeLayers     = layersCheckBox.IsChecked     == true,
                IncludeDimStyles  = dimStylesCheckBox.IsChecked  == true,
                IncludeTextStyles = textStylesCheckBox.IsChecked == true,
            };

            // Example: with all three boxes unchecked or disabled, a warning shows, the window
            // stays open and Applied is unchanged.
            if (!Options.IncludeLayers && !Options.IncludeDimStyles && !Options.IncludeTextStyles)
            {
                MessageBox.Show(Localizer.Get("Bootstrap_Error_NoneSelected"), Localizer.Get("Bootstrap_TitleBarLabel"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Applied = true;
            Close();
        }

        private void Cancel_Click(object s, RoutedEventArgs e)
        {
            Applied = false;
            Close();
        }
    }
}
