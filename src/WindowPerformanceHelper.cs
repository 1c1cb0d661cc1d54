/*
 * Decides once per process whether windows may use transparency and, when they may not, makes a
 * window opaque. ShouldUseTransparency caches the result of DetectTransparencySupport in a
 * nullable static field. Apply reads that result and, when transparency is off, swaps in the theme
 * background brush.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using Point = System.Windows.Point;

namespace Ralsalio.Plugin
{
    public static class WindowPerformanceHelper
    {
        private static bool? _transparencyEnabled;

        public static bool ShouldUseTransparency
        {
            get
            {
                if (!_transparencyEnabled.HasValue)
                    _transparencyEnabled = DetectTransparencySupport();
                return _transparencyEnabled.Value;
            }
        }

        private static bool DetectTransparencySupport()
        {
            if (SystemParameters.IsRemoteSession)
                return false;

            // The render tier sits in the high word, and tier 0 means no hardware acceleration, so
            // transparency is turned off.
            if (RenderCapability.Tier >> 16 < 1)
                return false;

            try
            {
                // A file at this path switches transparency off whatever its contents, and errors
                // while checking for it are ignored.
                string disableFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Ralsalio", "disable_transparency");
                if (File.Exists(disableFile))
                    return false;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Applies performance optimizations to a window dynamically.
        /// Call this in the constructor AFTER InitializeComponent().
        /// When transparency is not supported, turns off AllowsTransparency and removes the drop shadow.
        /// </summary>
        public static void Apply(Window window)
        {
            if (ShouldUseTransparency)
                return;

            window.AllowsTransparency = false;
            // GetBrush looks the key up on the window itself, so the theme must already be merged
            // or the background turns magenta.
            window.Background = ThemeHelper.GetBrush(window, "WindowBackgroundBrush");

            if (window.Content is Border border)
            {
                border.Effect = null;
                border.Margin = new Thickness(0);
            }
        }
    }
}
