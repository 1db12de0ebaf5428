/*
 * Turns the hosted Browser off while the pointer is outside the view and back on when it enters.
 * On leave, focus moves to the next element so keyboard input does not stay with the disabled
 * browser.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MIRAController.Views
{
    /// <summary>
    /// Interaction logic for MapView.xaml
    /// </summary>
    public partial class MapView : UserControl
    {
        public MapView()
        {
            InitializeComponent();
        }

        private void Wb_OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (Browser != null)
            {
                Browser.IsEnabled = false;
                Browser.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void MapView_OnMouseEnter(object sender, MouseEventArgs e)
        {
            if (Browser != null)
            {
                Browser.IsEnabled = true;
            }
        }
    }
}
