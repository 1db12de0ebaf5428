using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The Export tab.
    /// </summary>
    public partial class ExportView : UserControl
    {
        public ExportView()
        {
            InitializeComponent();
        }
    }
}
