// Stand-in for the MahApps.Metro package: FlipView, which shows one item at a time (the selected one)
// with back and forward buttons; the look is in Themes/Generic.xaml.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Only the two buttons move the selection here, one item at a time, stopping at either end;
    /// the package's FlipView also offers circular navigation, a banner and a vertical orientation.
    /// </summary>
    public class FlipView : Selector
    {
        private ButtonBase _back;
        private ButtonBase _forward;

        static FlipView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlipView), new FrameworkPropertyMetadata(typeof(FlipView)));
        }

        public override void OnApplyTemplate()
        {
            if (_back != null) _back.Click -= Back_Click;
            if (_forward != null) _forward.Click -= Forward_Click;
            base.OnApplyTemplate();
            _back = GetTemplateChild("PART_Back") as ButtonBase;
            _forward = GetTemplateChild("PART_Forward") as ButtonBase;
            if (_back != null) _back.Click += Back_Click;
            if (_forward != null) _forward.Click += Forward_Click;
            UpdateButtons();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // Something is always shown while there are items.
            if (SelectedIndex < 0 && Items.Count > 0)
            {
                SelectedIndex = 0;
            }
            UpdateButtons();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateButtons();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedIndex > 0) SelectedIndex--;
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedIndex < Items.Count - 1) SelectedIndex++;
        }

        private void UpdateButtons()
        {
            if (_back != null) _back.Visibility = SelectedIndex > 0 ? Visibility.Visible : Visibility.Hidden;
            if (_forward != null) _forward.Visibility = SelectedIndex < Items.Count - 1 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
