/*
 * One-way WPF converter that inverts a bool binding value and yields false for null or any
 * non-bool input. Converting back is not supported and always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FancyInput.Views
{
    public class AllowClearConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool result)
            {
                return !result;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
