/*
 * Picks dark or light variants of the add-in's icons from one shared static flag, which starts in
 * dark mode and is switched by SetDarkMode. Each icon method hands a resource name to LoadIcon,
 * choosing the dark name while the flag is set. A caller therefore sees a theme change only on its
 * next call.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ai
{
    internal static partial class ThemeIcons
    {
        /// <summary>
        /// Read by every icon method. It starts true, so icons are dark until SetDarkMode(false) is
        /// called.
        /// </summary>
        private static bool _dark = true;
        public static void SetDarkMode(bool dark) => _dark = dark;
        public static bool IsDark => _dark;

        public static BitmapSource LogoIcon(int size = 32)
            => LoadIcon(_dark ? "morphocad-logo-dark" : "morphocad-logo-final");

        public static BitmapSource ExportTemplateIcon(int size = 32)
            => LoadIcon(_dark ? "export-template-dark" : "export-template");

        public static BitmapSource ExportTemplateAltIcon(int size = 32)
            => LoadIcon(_dark ? "export-template-dark" : "export-template");

        public static BitmapSource BatchProcessIcon(int size = 32)
            => LoadIcon(_dark ? "batch-process-dark" : "batch-process");

        public static BitmapSource StyleReviewIcon(int size = 32)
            => LoadIcon(_dark ? "style-review-dark" : "style-review");

        public static BitmapSource ComplianceIcon(int size = 32)
            => LoadIcon(_dark ? "compliance-dark" : "compliance");

        public static BitmapSource LispLibraryIcon(int size = 32)
            => LoadIcon(_dark ? "lisp-library-dark" : "lisp-library");

        public static BitmapSource PlotStylesIcon(int size = 32)
            => LoadIcon(_dark ? "plot-styles-dark" : "plot-styles");

        public static BitmapSource LogoutIcon(int size = 32)
            => LoadIcon(_dark ? "logout-dark" : "logout");

        public static BitmapSource ThemeToggleIcon(int size = 32)
            => LoadIcon(_dark ? "theme-toggle-dark" : "theme-toggle");

        private static BitmapSource CreateEmptyIcon()
        {
            // A 32 by 32 Pbgra32 bitmap at 96 DPI with nothing rendered into it, so every pixel is
            // fully transparent.
            var rt = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // Freezing makes the bitmap read-only, so one instance can be shared, including across
            // threads.
            rt.Freeze();
            return rt;
        }
    }
}
