// Stand-in for the MahApps.Metro package: Flyout, a panel that is shown while IsOpen is true and
// collapsed otherwise, drawn as its Background and border behind its content (Themes/Generic.xaml).
// Where it appears is up to the view that places it.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class Flyout : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => d.CoerceValue(VisibilityProperty)));

        static Flyout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
            VisibilityProperty.OverrideMetadata(typeof(Flyout),
                new FrameworkPropertyMetadata(Visibility.Visible, null, (d, value) => ((Flyout)d).IsOpen ? value : Visibility.Collapsed));
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }
}
