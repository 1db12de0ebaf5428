using System;
using System.Globalization;
using System.Windows.Data;

namespace MIRAController.Converters
{
    /// <summary>
    /// Packs the values of a MultiBinding into the object array that ProjectsViewModel's
    /// ExportProjectCommand takes: the ProjectConverters value first, then the Project.
    /// </summary>
    public class ExportParameterConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A copy, because WPF may reuse the array it passes in.
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
