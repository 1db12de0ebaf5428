using System.Windows.Controls;

namespace MIRAController.Views
{
    /// <summary>
    /// The Measurement tab: start and stop, the map, profile, trace, top view and diagnostics
    /// panels, channel status and the read-outs.
    /// </summary>
    public partial class MeasurementView : UserControl
    {
        public MeasurementView()
        {
            InitializeComponent();
        }
    }
}
