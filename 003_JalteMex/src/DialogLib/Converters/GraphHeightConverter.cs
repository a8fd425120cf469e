/*
 * Splits a panel's height evenly between its graphs for a WPF multi-binding, where values[0] is
 * the total height and values[1] is the graph count.
 */
using System;
using System.Windows.Data;

namespace JalteMex.DialogLib.Converters
{
    public class GraphHeightConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Reserves 22 units before dividing, so a height of 422 with 4 graphs gives 100 each.
            double totalHeight = System.Convert.ToDouble(values[0]) - 22;
            int graphCount = System.Convert.ToInt32(values[1]);

            // A count of zero or less returns the whole remaining height, which avoids dividing by
            // zero.
            return graphCount > 0 ? totalHeight / graphCount : totalHeight;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
