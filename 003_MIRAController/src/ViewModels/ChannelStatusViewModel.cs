/*
 * Keeps one virtual channel's display state: a status derived from peak detection on its latest
 * trace, a transmitter/receiver label, and a polyline of the trace scaled for drawing. Setup seeds
 * the status from the channel's stored LastTrace. ProcessData, or ProcessDataAsync off the UI
 * thread, updates the status, stores the trace back on the VirtualChannel and rebuilds the point
 * collection. Decoded integer samples are cached on the Trace, so the status check and the drawing
 * decode the byte array at most once per trace.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.ViewModels.Utils;
using Point = System.Windows.Point;
using MIRAController.Utils;

namespace MIRAController.ViewModels
{
    public class ChannelStatusViewModel : ViewModelBase
    {
        private ChannelStatus _status;
        private int _channel;
        private string _txRx;
        private PointCollection _trace;
        private int _traceLength;
        private int _traceHeight;

        public ChannelStatus Status {
            get => _status;
            set {
                _status = value;
                RaisePropertyChanged("Status");
            }
        }

        public int Channel {
            get => _channel;
            set {
                _channel = value;
                RaisePropertyChanged("Channel");
            }
        }

        public string TxRx {
            get => _txRx;
            set {
                _txRx = value;
                RaisePropertyChanged("TxRx");
            }
        }

        public VirtualChannel VirtualChannel { get; set; }

        /// <summary>
        /// Assigns the backing fields for Channel and TxRx directly, so no change notification
        /// fires for them here; transmitter 2 and receiver 3 give the label "T2-R3".
        /// </summary>
        public ChannelStatusViewModel(VirtualChannel virtualChannel) {
            Status = ChannelStatus.Uninitialized;
            VirtualChannel = virtualChannel;
            _channel = VirtualChannel.DisplayId;
            _txRx = "T" + VirtualChannel.TransmitterId + "-R" + virtualChannel.ReceiverId;

        }

        /// <summary>
        /// A null trace resets the status to Uninitialized. Otherwise a trace with no peaks found
        /// by IntPeakDet at 5000 is Faulty, and any other trace is Initialized. Status is
        /// reassigned only when it differs, so an unchanged result raises no PropertyChanged.
        /// </summary>
        private void SetStatus(Trace trace)
        {
            if (trace == null) {
                Status = ChannelStatus.Uninitialized;
                return;
            }

            var samples = trace.IntSamples ?? (trace.IntSamples = RdArrayConverter.GetInt32ArrayFromByteArray(trace.Samples));
            var newStatus = samples.IntPeakDet(5000).Count == 0 ? ChannelStatus.Faulty : ChannelStatus.Initialized;
            if (newStatus != Status) Status = newStatus;
        }

        public void Setup()
        {
            SetStatus(VirtualChannel.LastTrace);            
        }

        public void TearDown()
        {
            
        }

        /// <summary>
        /// Runs ProcessData on a thread-pool thread; the Dispatcher.Invoke inside it then blocks
        /// that worker until the UI thread has built the PointCollection.
        /// </summary>
        public async Task ProcessDataAsync(Trace trace)
        {
            await Task.Run(() =>
            {
                ProcessData(trace);
            });
        }

        public void ProcessData(Trace trace)
        {
            SetStatus(trace);
            if (trace == null) return;

            VirtualChannel.LastTrace = trace;

            var samples = trace.IntSamples ?? (trace.IntSamples = RdArrayConverter.GetInt32ArrayFromByteArray(trace.Samples));

            var min = 1f * samples.Min();
            var max = 1f * samples.Max();

            // Scales samples to the range 0..1. E.g. min -200, max 600 and sample 200 give 0.5,
            // which is drawn at X = 50. A flat trace (max equal to min) is drawn at 0.5.
            var scaledSamples = samples.Select(x => max > min ? (x - min) / (max - min) : 0.5f).ToArray();

            // Each sample becomes one point, with X as its scaled value times 100 and Y as its
            // index, so the trace runs top to bottom; TraceLength 100 matches the X range and
            // TraceHeight the sample count.
            var pointlist = scaledSamples.Select(
                                    (t, i) => new Point
                                    {
                                        X = t * 100,
                                        Y = i
                                    }).ToList();

            TraceLength = 100;
            TraceHeight = pointlist.Count;

            // The PointCollection is a WPF Freezable bound to the view, so it is created on the UI
            // thread; when there is no dispatcher, Trace keeps its old value.
            Application.Current.Dispatcher?.Invoke(() =>
            {
                Trace = new PointCollection(pointlist);
            });
        }

        public PointCollection Trace
        {
            get => _trace;
            set
            {
                _trace = value;
                RaisePropertyChanged("Trace");
            }
        }

        public int TraceLength
        {
            get => _traceLength;
            set
            {
                _traceLength = value;
                RaisePropertyChanged("TraceLength");
            }
        }

        public int TraceHeight
        {
            get => _traceHeight;
            set
            {
                _traceHeight = value;
                RaisePropertyChanged("TraceHeight");
            }
        }
    }
}
