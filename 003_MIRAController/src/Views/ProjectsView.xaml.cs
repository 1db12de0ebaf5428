using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// Interaction logic for ProjectsView.xaml
    /// </summary>
    public partial class ProjectsView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; it defines no handlers.
        /// </summary>
        public ProjectsView()
        {
            InitializeComponent();
        }
    }
}
