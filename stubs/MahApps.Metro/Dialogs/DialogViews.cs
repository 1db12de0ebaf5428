// Stand-in for the MahApps.Metro package: the plain views of the message, input and progress dialogs
// (a title, the text, and a row of buttons).
using System;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    internal static class DialogViews
    {
        public static StackPanel Frame(string title, string message)
        {
            var view = new StackPanel
            {
                MinWidth = 320,
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            view.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 22,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            view.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            return view;
        }

        /// <summary>The text block that holds the message of a view built by Frame.</summary>
        public static TextBlock MessageOf(StackPanel view)
        {
            return (TextBlock)view.Children[1];
        }

        public static StackPanel ButtonRow(StackPanel view)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            view.Children.Add(row);
            return row;
        }

        public static Button AddButton(StackPanel row, string text, Action click)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 80,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0)
            };
            button.Click += (s, e) => click();
            row.Children.Add(button);
            return button;
        }

        /// <summary>Runs the focus step once the element is on screen.</summary>
        public static void FocusWhenLoaded(FrameworkElement element, Action focus)
        {
            RoutedEventHandler loaded = null;
            loaded = (s, e) =>
            {
                element.Loaded -= loaded;
                focus();
            };
            element.Loaded += loaded;
        }
    }
}
