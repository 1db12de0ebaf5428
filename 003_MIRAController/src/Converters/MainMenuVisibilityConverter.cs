using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MIRAController.Utils.Navigation;

namespace MIRAController.Converters
{
    /// <summary>
    /// Shows a page's entry in the main menu only when WorkflowTabs lets that page name be listed
    /// there; the pages reached through the workflow tabs are left out.
    /// </summary>
    public class MainMenuVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return WorkflowTabs.IsVisibleInMainMenu(value as string) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
