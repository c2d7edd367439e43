/*
 * One-way WPF converters for a Color binding value. InvertColorConverter gives the colour with each
 * of red, green and blue replaced by 255 minus itself, alpha kept. NegativeReverseColorConverter
 * gives a brush for text drawn over that colour: black over a light colour, white over a dark one,
 * judged by its perceived brightness. Any non-Color input is passed through unchanged. Converting
 * back is not supported and always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace FancyInput.Views
{
    public class InvertColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color color)
            {
                return Color.FromArgb(color.A, (byte)(255 - color.R), (byte)(255 - color.G), (byte)(255 - color.B));
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class NegativeReverseColorConverter : IValueConverter
    {
        /// <summary>
        /// Brightness uses the usual 0.299/0.587/0.114 weights of red, green and blue, so pure
        /// yellow (226) gets black text and pure blue (29) gets white text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color color)
            {
                double brightness = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
                return brightness > 128 ? Brushes.Black : Brushes.White;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
