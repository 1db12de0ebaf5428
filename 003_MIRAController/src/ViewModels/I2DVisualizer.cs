/*
 * Grid view model for one virtual channel of a swath. Setup takes the project settings, the swath
 * and a channel trace handler, and StartMeasurement takes a handler again.
 */
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Services;

namespace MIRAController.ViewModels
{
    public interface I2DVisualizer : IGridViewModel
    {
        VirtualChannel VirtualChannel { get; set; }
        void Setup(ProjectSettings projectSettings, Swath swath, ChannelTraceHandler channelTraceHandler);
        void StopMeasurement();
        void StartMeasurement(ChannelTraceHandler channelTraceHandler);
    }
}
