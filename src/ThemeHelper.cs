/*
 * Looks up theme resources on a WPF element and returns magenta instead of null when a key is
 * missing or has another type.
 */
using System.Windows;
using System.Windows.Media;

namespace Ralsalio.Plugin
{
    public static class ThemeHelper
    {
        public static SolidColorBrush GetBrush(FrameworkElement el, string key)
        {
            return el.TryFindResource(key) as SolidColorBrush ?? new SolidColorBrush(Colors.Magenta);
        }

        public static Color GetColor(FrameworkElement el, string key)
        {
            var res = el.TryFindResource(key);
            // Both a Color resource and a brush resource yield a color.
            if (res is Color c) return c;
            if (res is SolidColorBrush b) return b.Color;
            return Colors.Magenta;
        }
    }
}
