using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MIRAController.Views
{
    /// <summary>
    /// The Prepare tab: application area, antenna system, positioning and carrier, with the
    /// instructions for the chosen system.
    /// </summary>
    public partial class PrepareView : UserControl
    {
        public PrepareView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens a reading link in the default browser.
        /// </summary>
        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
