/*
 * Code-behind for a user control that moves keyboard focus to its StatusList element once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace MIRAController.Views.MainLayout
{
    /// <summary>
    /// Interaction logic for GridLayout.xaml
    /// </summary>
    public partial class GridLayout : UserControl
    {
        public GridLayout()
        {
            InitializeComponent();
            // Focus waits for Loaded because an element outside the visual tree cannot take
            // keyboard focus.
            Loaded += new RoutedEventHandler(GridLayout_Loaded);
        }
        private void GridLayout_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(StatusList);
        }
    }
}
