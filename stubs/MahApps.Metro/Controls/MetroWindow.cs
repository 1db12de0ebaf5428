// Stand-in for the MahApps.Metro package: MetroWindow, a window whose template (Themes/Generic.xaml)
// has a layer above its content. Dialogs are shown in that layer: each one sits on a band across the
// window in the window's colours, the content below cannot be used while any dialog is open, and only
// the dialog on top takes input.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        private static readonly Duration FadeDuration = new Duration(TimeSpan.FromMilliseconds(200));

        private UIElement _content;
        private Grid _dialogLayer;

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _content = GetTemplateChild("PART_Content") as UIElement;
            _dialogLayer = GetTemplateChild("PART_DialogLayer") as Grid;
        }

        /// <summary>
        /// Puts the dialog on top of the layer; the task ends once it is fully shown.
        /// </summary>
        internal Task AddDialogAsync(FrameworkElement dialog, MetroDialogSettings settings)
        {
            ApplyTemplate();
            if (_dialogLayer == null)
            {
                throw new InvalidOperationException("The window's template has no dialog layer.");
            }
            if (dialog.Parent != null)
            {
                throw new InvalidOperationException("The dialog is already shown.");
            }

            var band = new Border
            {
                Child = dialog,
                Padding = new Thickness(24, 16, 24, 16),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            ApplyColorScheme(band, settings.ColorScheme);
            _dialogLayer.Children.Add(band);
            UpdateDialogLayer();
            return settings.AnimateShow && IsVisible ? Fade(band, 0, 1) : Task.CompletedTask;
        }

        /// <summary>
        /// Takes the dialog out of the layer; the task ends once it is gone.
        /// </summary>
        internal async Task RemoveDialogAsync(FrameworkElement dialog, MetroDialogSettings settings)
        {
            var band = dialog.Parent as Border;
            if (_dialogLayer == null || band == null || !_dialogLayer.Children.Contains(band))
            {
                throw new InvalidOperationException("The dialog is not shown in this window.");
            }

            if (settings.AnimateHide && IsVisible)
            {
                await Fade(band, 1, 0);
            }
            // Freed from the band, the same dialog can be shown again later.
            band.Child = null;
            _dialogLayer.Children.Remove(band);
            UpdateDialogLayer();
        }

        private void ApplyColorScheme(Border band, MetroDialogColorScheme scheme)
        {
            switch (scheme)
            {
                case MetroDialogColorScheme.Theme:
                    band.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
                    band.SetBinding(TextElement.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
                    break;
            }
        }

        private void UpdateDialogLayer()
        {
            var count = _dialogLayer.Children.Count;
            _dialogLayer.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_content != null)
            {
                _content.IsEnabled = count == 0;
            }
            for (var i = 0; i < count; i++)
            {
                _dialogLayer.Children[i].IsEnabled = i == count - 1;
            }
        }

        private static Task Fade(UIElement element, double from, double to)
        {
            var done = new TaskCompletionSource<bool>();
            var animation = new DoubleAnimation(from, to, FadeDuration);
            animation.Completed += (s, e) => done.TrySetResult(true);
            element.BeginAnimation(OpacityProperty, animation);
            return done.Task;
        }
    }
}
