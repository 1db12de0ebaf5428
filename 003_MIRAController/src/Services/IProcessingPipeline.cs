/*
 * Covers the measurement data pipeline: setup with GPS and time-lock availability and a channel
 * trace handler, start, stop with an int status, and finish. A separate cancellable pipeline runs
 * outside measurements.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface IProcessingPipeline
    {
        Task SetupMeasurementPipelineAsync(bool gpsAvailable, bool miraSystemTimeLockAvailable, ChannelTraceHandler channelTraceHandler);
        void StartMeasurementPipeline();
        Task<int> StopMeasurementPipelineAsync();
        Task FinishMeasurementPipelineAsync();
        Task StartNonMeasurementPipelineAsync(CancellationToken token);        
    }
}
