/*
 * Code-behind for a user control that only loads its XAML-defined content and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace MIRAController.Views.MainLayout
{
    /// <summary>
    /// Interaction logic for FlipViewLayout.xaml
    /// </summary>
    public partial class FlipViewLayout : UserControl
    {
        public FlipViewLayout()
        {
            InitializeComponent();
        }
    }
}
