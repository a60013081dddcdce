/*
 * Gives a bound width minus a 30-unit margin, floored at zero, so 20 gives 0 while 100 gives 70;
 * converting back adds the 30 again.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace miderix
{
    /// <summary>
    /// ширина панели коллекции: ширина CollectionTabControl минус 30
    /// </summary>
    public class WindowWidth30Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Math.Max(0, (double)value - 30);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (double)value + 30;
        }
    }
}
