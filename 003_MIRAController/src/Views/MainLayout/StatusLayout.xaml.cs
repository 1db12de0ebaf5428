using System.Windows.Controls;

namespace MIRAController.Views.MainLayout
{
    /// <summary>
    /// The status of every channel (MeasurementViewModel.ChannelStatusViewModels) with its last
    /// trace; selecting a channel makes it the channel the profile shows. A ListBox, so GridLayout
    /// can give it the keyboard focus and the arrow keys move through the channels.
    /// </summary>
    public partial class StatusLayout : ListBox
    {
        public StatusLayout()
        {
            InitializeComponent();
        }
    }
}
