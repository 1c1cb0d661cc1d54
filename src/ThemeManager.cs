/*
 * Loads the dark or light WPF resource dictionary into a window, while ConfigManager holds the
 * saved choice. ApplyTheme does the loading and ToggleSavedTheme flips only the stored setting.
 * ToggleTheme does both in that order, so the window shows the theme that was just saved.
 */
using System;

namespace Ralsalio.Plugin
{
    public static class ThemeManager
    {
        /// <summary>Apply the given theme ("dark" or "light") to a window.</summary>
        public static void ApplyTheme(System.Windows.Window window, string? theme = null)
        {
            theme = theme ?? ConfigManager.GetTheme();
            // Any value other than light, including an unknown name, selects the dark dictionary.
            string dictName = theme == "light" ? "LightTheme.xaml" : "DarkTheme.xaml";

            try
            {
                var uri = new Uri($"pack://application:,,,/Ralsalio.Plugin;component/{dictName}", UriKind.Absolute);
                // Setting Source loads the dictionary at once, so a missing resource throws here
                // before Clear runs, and the window keeps its current dictionaries.
                var dict = new System.Windows.ResourceDictionary { Source = uri };
                window.Resources.MergedDictionaries.Clear();
                window.Resources.MergedDictionaries.Add(dict);
            }
            catch (Exception)
            {
                try
                {
                    var dict = new System.Windows.ResourceDictionary { Source = new Uri(dictName, UriKind.Relative) };
                    window.Resources.MergedDictionaries.Clear();
                    window.Resources.MergedDictionaries.Add(dict);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Toggle between dark and light themes. Returns the new theme name.</summary>
        public static string ToggleTheme(System.Windows.Window window)
        {
            string next = ToggleSavedTheme();
            ApplyTheme(window, next);
            return next;
        }

        /// <summary>Flips the saved theme, for the windows opened afterwards. Returns the new theme name.</summary>
        public static string ToggleSavedTheme()
        {
            string current = ConfigManager.GetTheme();
            // Light and any unexpected stored value both become dark.
            string next = current == "dark" ? "light" : "dark";
            ConfigManager.SaveTheme(next);
            return next;
        }

        public static bool IsLight => ConfigManager.GetTheme() == "light";
    }
}
