using System.Windows.Controls;

namespace MIRAController.Controls.Diagnostics
{
    /// <summary>
    /// The diagnostics panel of the measurement view: the readings of the four smart batteries and
    /// the counts of the two wheel encoders. Its DataContext is a DiagnosticsViewModel.
    /// </summary>
    public partial class DiagnosticsPanel : UserControl
    {
        public DiagnosticsPanel()
        {
            InitializeComponent();
        }
    }
}
