using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The help and support page, shown through the main window's page templates.
    /// </summary>
    public partial class HelpAndSupportView : UserControl
    {
        public HelpAndSupportView()
        {
            InitializeComponent();
        }
    }
}
