/*
 * Stores and reads traces for a swath. A swath is opened for reading or writing, traces are
 * written, and stored traces are read by channel, swath and count as arrays, through a task, or as
 * a cancellable observable stream. Files are closed at the end.
 */
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface ITraceStorageHandler
    {
        void Open(Swath swath, bool fWrite);
        int StopWriting(IRdSettings rdSettings);
        Trace[] Write(Trace trace);
        IList<Trace> GetHistoricalData(int channel, int swath, int count);
        Task<Trace[]> GetHistoricalDataAsync(int channel, int swath, int count);
        Trace[] GetData(int channel, int swath, int count);
        System.IObservable<Trace> StartReading(CancellationToken token, int channel, int swath, int count);
        void CloseFiles();
    }
}
