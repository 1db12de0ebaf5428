using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The Start tab: new project, and continuing with a recent one.
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
