using System;
using System.Globalization;
using System.Windows.Data;
using MIRAController.Utils;

namespace MIRAController.Converters
{
    /// <summary>
    /// Shows an enum value by its Description attribute, or by its name when it has none.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Enum enumValue ? UtilityMethods.GetEnumDescription(enumValue) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
