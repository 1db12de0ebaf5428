using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The Upgrade page, shown through the main window's page templates.
    /// </summary>
    public partial class UpgradeView : UserControl
    {
        public UpgradeView()
        {
            InitializeComponent();
        }
    }
}
