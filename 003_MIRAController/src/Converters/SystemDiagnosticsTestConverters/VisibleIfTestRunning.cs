/*
 * A one-way WPF converter that shows an element while the test named by the parameter has no entry
 * among the latest runs, and collapses it once one appears.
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
    public class VisibleIfTestRunning : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var latestRuns = value as IEnumerable<SystemDiagnosticsTestRun>;
            string testId= parameter as string;

            // A binding value that is not a run collection counts as null, so the element is then
            // visible.
            return latestRuns == null || !latestRuns.Any(f => f.SystemDiagnosticsTestId == testId) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("MethodToValueConverter can only be used for one way conversion.");
        }

    }
}
