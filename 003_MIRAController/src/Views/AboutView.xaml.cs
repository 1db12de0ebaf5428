using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The About page, shown through the main window's page templates.
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
