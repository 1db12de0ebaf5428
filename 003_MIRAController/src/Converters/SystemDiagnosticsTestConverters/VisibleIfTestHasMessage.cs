/*
 * A one-way WPF converter that shows an element only when the latest run of the test named by the
 * converter parameter carries a non-empty result message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using MIRAController.Services.Diagnostics.Models;

namespace MIRAController.Converters.SystemDiagnosticsTestConverters
{
    public class VisibleIfTestHasMessage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var latestRuns = value as IEnumerable<SystemDiagnosticsTestRun>;
            string testId= parameter as string;

            // The first run with a matching test id is used. A null collection or no match gives a
            // null message, and so Collapsed.
            var message = latestRuns?.ToArray().FirstOrDefault(f => f.SystemDiagnosticsTestId == testId)?.Result.Message;

            return !string.IsNullOrEmpty(message) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("MethodToValueConverter can only be used for one way conversion.");
        }

    }
}
