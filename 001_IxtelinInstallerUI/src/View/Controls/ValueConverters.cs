/*
 * Two stateless WPF binding converters. One maps a boolean to visibility the inverse way. The
 * other renders SVG markup text into a bitmap that can serve as an image source, and converts one
 * way only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Svg;

namespace Ixtelin.Installer.UI.View.Controls
{
    /// <summary>
    /// True gives Collapsed, false Visible.
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true collapses; false, null or any non-boolean value gives Visible.
            return value is true ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both read back as true, so Hidden is treated like Collapsed.
            return value is Visibility visibility && visibility != Visibility.Visible;
        }
    }

    /// <summary>
    /// Renders SVG markup to an image through the Svg package; markup it cannot read gives no
    /// image.
    /// </summary>
    public class SvgImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string markup || string.IsNullOrWhiteSpace(markup))
            {
                return null;
            }
            try
            {
                // The drawing is rendered to a GDI+ bitmap and saved as PNG bytes, because that
                // bitmap is not a WPF image source.
                using var bitmap = SvgDocument.FromSvg<SvgDocument>(markup).Draw();
                using var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds the stream; without this the decoder would start reading at its end.
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, so the image stays valid after
                // the using statements dispose the stream and bitmap.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
