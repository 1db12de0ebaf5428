using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MIRAController.Converters
{
    /// <summary>
    /// Turns a trace (one value per sample) into the points of a vertical line: X is the value
    /// moved so that the smallest is 0, Y the sample index. A view stretches the line to its size.
    /// </summary>
    public class TracePointsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var points = new PointCollection();
            if (!(value is float[] samples) || samples.Length == 0)
                return points;

            var min = samples.Min();
            for (var i = 0; i < samples.Length; i++)
            {
                points.Add(new Point(samples[i] - min, i));
            }
            return points;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
