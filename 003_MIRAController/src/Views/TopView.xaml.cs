using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The top view panel of the measurement page.
    /// </summary>
    public partial class TopView : UserControl
    {
        public TopView()
        {
            InitializeComponent();
        }
    }
}
