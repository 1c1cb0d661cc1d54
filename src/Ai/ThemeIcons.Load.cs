using System;
using System.Windows.Media.Imaging;

namespace Ai
{
    internal static partial class ThemeIcons
    {
        /// <summary>
        /// Loads Resources/Icons/&lt;name&gt;.png, built into the plug-in assembly as a WPF
        /// Resource. When no such image is there, the blank 32×32 icon from CreateEmptyIcon
        /// stands in, so a ribbon button never lacks an image.
        /// </summary>
        private static BitmapSource LoadIcon(string name)
        {
            try
            {
                var uri = new Uri($"pack://application:,,,/Ralsalio.Plugin;component/Resources/Icons/{name}.png", UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // OnLoad reads the image now, so a missing resource fails here rather than
                // when the ribbon first draws it; the frozen bitmap can be shared across threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception)
            {
                return CreateEmptyIcon();
            }
        }
    }
}
