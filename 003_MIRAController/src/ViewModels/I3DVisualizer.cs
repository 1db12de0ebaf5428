/*
 * Grid view model for several selected virtual channels of a swath. Unlike the 2D view, it is set
 * up with a list of channels and has a TearDown step.
 */
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Services;
using System.Collections.Generic;

namespace MIRAController.ViewModels
{
    public interface I3DVisualizer : IGridViewModel
    {
        void Setup(ProjectSettings projectSettings, IList<VirtualChannel> selectedChannels, Swath swath, ChannelTraceHandler channelTraceHandler);
        void StopMeasurement();
        void StartMeasurement(ChannelTraceHandler channelTraceHandler);
        void TearDown();
    }
}
