/*
 * Builds a top-view image in which each row is one CScan and each column is one selected channel.
 * Incoming CScan batches go into a ring buffer. A background thread, started in the constructor,
 * repeatedly calls UpdateTopViewViz through PeriodicTask with a 60 ms Delay. Each pass takes
 * either the scroll snapshot or the ring buffer contents, computes per-channel background
 * averages, and collapses each trace's aperture window to one float with Processor. It then writes
 * those floats as rows of a Gray32Float bitmap on the UI dispatcher and updates the Y axis range.
 * Setup, normally reached through StartMeasurement, must run first because it sets the channel
 * width, bitmap, buffer and project settings. The flags IsUpdated, _processingUpdated and
 * _scrolling are how messages and setters ask the next pass to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using NLog;
using MIRAController.ViewModels.Utils;

namespace MIRAController.ViewModels
{
    public class TopViewModel : ViewModelBase, I3DVisualizer, IGridViewModel
    {
        private readonly IRdSettings _rdSettings;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private int _channelWidth;
        private Models.MiraData.Swath _displaySwath;
        private int _upperAperture;
        private int _lowerAperture;
        private int _firstTrace;
        private int _samples;
        private bool _bandPassFilterEnabled;
        private bool _backgroundRemovalEnabled = false;
        private readonly Delay _delay;
        /// <summary>
        /// Multiplier for the ring buffer capacity and for how many traces per channel are read
        /// when scrolling; it is independent of the user-chosen Scale.
        /// </summary>
        private static int _maxScale = 10;
        private ProjectSettings _projectSettings;
        private double _axisScaleFactor = 1;
        private double _interval = 1;
        /// <summary>
        /// Set after a successful file read so the next pass draws _scrollCScans even while
        /// measuring; GetUpdatedCScans clears it once it has been used.
        /// </summary>
        private bool _scrolling;
        private IList<CScan> _scrollCScans;
        private IList<VirtualChannel> _topViewChannels;
        private ChannelTraceHandler _channelTraceHandler;
        /// <summary>
        /// This buffer is locked by the data callback, the render pass and Setup. Setup swaps in a
        /// new instance while holding the lock on the old one.
        /// </summary>
        private RingBuffer<CScan> _topViewRingBuffer;
        /// <summary>
        /// When set, Processor recomputes each trace's cached AvgFloat instead of reusing it.
        /// </summary>
        private bool _processingUpdated;
        /// <summary>
        /// Keeps a new periodic pass from starting while the previous one is still running.
        /// </summary>
        private bool _processing;
        private TraceProcessingService _traceProcessingService;
        public bool IsVisible { get; set; }
        public bool IsUpdated { get; set; }

        /// <summary>
        /// The bitmap height is Scale times the channel count, for example 10 × 8 channels = 80
        /// rows. The new height is broadcast and the value is saved to the settings on every set.
        /// </summary>
        public int Scale
        {
            get => _scale;
            set
            {
                _scale = value;
                Messenger.Default.Send(new TopViewSettings {TopViewHeight = _scale * _channelWidth});
                Properties.Settings.Default.TopViewScale = _scale;
                Properties.Settings.Default.Save();
                IsUpdated = true;
                RaisePropertyChanged();
            }
        }

        private int _scale = 10;

        public string XTitle
        {
            get => _xTitle;
            set
            {
                _xTitle = value;
                RaisePropertyChanged();
            }
        }

        public string YTitle
        {
            get => _yTitle;
            set
            {
                _yTitle = value;
                RaisePropertyChanged();
            }    
        }

        private string _xTitle = "";
        private string _yTitle = "";

        public TopViewModel(IRdSettings rdSettings, IEventAggregator eventAggregator)
        {
            _rdSettings = rdSettings;
            _topViewRingBuffer = new RingBuffer<CScan>();
            eventAggregator.GetEvent<CScanDataMessage>().Subscribe(x => UpdateData(x.CScans));
            Messenger.Default.Register<ChangeApertureMessage>(this, ChangeAperture);
            _delay = new Delay(TimeSpan.FromMilliseconds(60));
            // The periodic render loop runs on its own thread for the life of this object.
            new System.Threading.Thread(() => { PeriodicTask.Run(UpdateTopViewViz, _delay); }).Start();
            Messenger.Default.Register<DisplaySettingsChangedMessage>(this, UpdateDisplaySettings);

            Messenger.Default.Register<GainChangedMessage>(this, gainChangedMessage =>
            {
                Gain = gainChangedMessage.TopViewGain;
                Contrast = gainChangedMessage.TopViewContrast;
            });
            Messenger.Default.Register<FilterSettingsUpdatedMessage>(this, filterSettingsMessage =>
            {
                _bandPassFilterEnabled = filterSettingsMessage.BandPassFilter;
                _backgroundRemovalEnabled = filterSettingsMessage.BackgroundRemoval;
                IsUpdated = true;
                
            });
            
            
            // Assigning through the setters also sets the redraw and recompute flags for the first
            // pass.
            Contrast = Properties.Settings.Default.TopViewContrast;
            Gain = Properties.Settings.Default.TopViewGain;
        }

        /// <summary>
        /// Reads up to _channelWidth × _maxScale traces per channel starting at startTrace. It then
        /// transposes the channel-major arrays into CScans, so position j across all channels forms
        /// CScans[j] and channel i fills slot i. For example, 4 channels × 40 traces gives 40
        /// CScans of 4 traces each. On an exception it returns whatever was collected and leaves
        /// _scrolling false.
        /// </summary>
        private IList<CScan> ReadDataFromFiles(IList<VirtualChannel> virtualChannels, int startTrace)
        {
            var cscans = new List<CScan>();
            try
            {
                var traces = new List<Models.MiraData.Trace[]>();
                var numChannels = virtualChannels.Count;
                foreach (var ch in virtualChannels)
                {
                    var channelTraces = _channelTraceHandler?.GetTraces(ch.DisplayId, startTrace, _channelWidth * _maxScale) ??
                             new Models.MiraData.Trace[] { };
                    traces.Add(channelTraces);
                }

                for (var i = 0; i < traces.Count; i++)
                {
                    var channelTraces = traces[i];
                    for (var j = 0; j < channelTraces.Length; j++)
                    {
                        var trace = channelTraces[j];
                        if (trace != null)
                        {
                            trace.IntSamples = RdArrayConverter.GetInt32ArrayFromByteArray(trace.Samples);
                            // Only IntSamples is used from here on, so the raw bytes are dropped
                            // to free memory.
                            trace.Samples = null; // No need for this when we have converted to int
                            
                            // When the list is shorter than j+1, one CScan is appended, taking its
                            // TraceId from the first trace seen at that position.
                            if(cscans.Count < j+1)
                                cscans.Add(new CScan
                                {
                                    TraceId = trace.TraceNumber,
                                    CScanDataTraces = new Models.MiraData.Trace[numChannels],
                                    CScanDataFloat = new float[numChannels]
                                });
                            cscans[j].CScanDataTraces[i] = trace;
                        }
                    }
                }

                // Makes the next GetUpdatedCScans pass draw these CScans instead of the ring
                // buffer.
                _scrolling = true;
            }
            catch (Exception e)
            {
                _scrolling = false;
                _logger.Trace(e, "Failure while scrolling in profile view.");
            }
            return cscans;
        }

        /// <summary>
        /// The message is not read, so Setup calls this method with null. It needs
        /// _projectSettings, which Setup assigns first. The Y title follows the trigger source.
        /// Only wheel triggering with feet units switches the X title and sets _axisScaleFactor to
        /// the meter-to-feet constant used by UpdateAxis.
        /// </summary>
        private void UpdateDisplaySettings(DisplaySettingsChangedMessage message)
        {
            if (_projectSettings.TriggerProperty.Source == Models.Triggers.TriggerProperty.TSource.Timer)
            {
                YTitle = "Time [s]";
            }
            else
            {
                YTitle = DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits) ==
                           DisplayOptions.MeasurementUnits.Meters
                    ? "Distance [m]"
                    : "Distance [ft]";
            }

            if (_projectSettings.TriggerProperty.Source == Models.Triggers.TriggerProperty.TSource.Wheel
                && DisplayOptions.StringToMeasurementUnit(Properties.Settings.Default.MeasurementUnits) ==
                DisplayOptions.MeasurementUnits.Feet)
            {
                _axisScaleFactor = Properties.Settings.Default.MeterToFeetConstant;
                XTitle = "Distance [ft]";
            }
            else
            {
                _axisScaleFactor = 1;
                XTitle = "Distance [m]";
            }
            IsUpdated = true;
            
            
        }

        /// <summary>
        /// Ignored until Setup has stored a swath. User-invoked changes reload CScans from files at
        /// FirstTrace. Every change forces Processor to recompute for the new aperture.
        /// </summary>
        private void ChangeAperture(ChangeApertureMessage message)
        {
            if (_displaySwath == null)
                return;
            _upperAperture = message.UpperSample;
            _lowerAperture = message.LowerSample;
            _firstTrace = message.FirstTrace;
            if (message.UserInvoked)
            {
                _scrollCScans = ReadDataFromFiles(_topViewChannels, message.FirstTrace);
            }
            IsUpdated = true;
            _processingUpdated = true;
        }

        /// <summary>
        /// Snapshots the ring buffer into the scroll list, so once measurement stops
        /// GetUpdatedCScans keeps showing the last buffered data.
        /// </summary>
        public void StopMeasurement()
        {
            lock (_topViewRingBuffer)
                _scrollCScans = _topViewRingBuffer.ToList();
            MeasurementActive = false;
        }

        public void StartMeasurement(ChannelTraceHandler channelTraceHandler)
        {
            MeasurementActive = true;
            // Keeps only virtual channels whose DisplayId is listed in TopViewChannels, in
            // VirtualChannels order.
            var selectedChannels = _rdSettings.VirtualChannels
                .Where(x => _rdSettings.TopViewChannels.Contains(x.DisplayId)).ToList();
            Setup(_rdSettings.ProjectSettings, selectedChannels, _rdSettings.CurrentSwath,
                channelTraceHandler);
        }


        /// <summary>
        /// The channel count becomes the bitmap width, and the bitmap height is that count times
        /// _scale. The ring buffer capacity is _maxScale times the channel count, for example 10 ×
        /// 8 = 80 CScans. The interval per trace is the distance interval for wheel triggering, or
        /// TimeInterval divided by 1000 for timer triggering, so 5 becomes 0.005.
        /// </summary>
        public void Setup(ProjectSettings projectSettings, IList<VirtualChannel> selectedChannels, Models.MiraData.Swath swath, ChannelTraceHandler channelTraceHandler)
        {
            _projectSettings = projectSettings;
            _samples = projectSettings.Samples;
            _scrollCScans = new List<CScan>();
            _topViewChannels = selectedChannels;
            _channelTraceHandler = channelTraceHandler;
            _traceProcessingService = SimpleIoc.Default.GetInstance<TraceProcessingService>();
            var channelStr = "";
            foreach (var ch in selectedChannels)
                channelStr += ch.ChannelId + " ";
            Channels = channelStr;
            _channelWidth = selectedChannels.Count;
            Messenger.Default.Send(new TopViewSettings {TopViewHeight = _channelWidth * _scale});
            WritableBitmap = new WriteableBitmap(_channelWidth, _channelWidth * _scale, 96, 96,
                PixelFormats.Gray32Float, null);
            // The lock is taken on the old buffer instance while the field is replaced, so a
            // concurrent add or snapshot holding it finishes first.
            lock (_topViewRingBuffer)
            {
                _topViewRingBuffer = new RingBuffer<CScan>(_maxScale*_channelWidth, true);
            }

            if (projectSettings.TriggerProperty.Source == Models.Triggers.TriggerProperty.TSource.Wheel)
            {
                _interval = projectSettings.DistanceInterval;
            }
            else if (projectSettings.TriggerProperty.Source == Models.Triggers.TriggerProperty.TSource.Timer)
            {
                _interval = (double)projectSettings.TimeInterval / 1000;
            }
            UpdateDisplaySettings(null);
            _displaySwath = swath;
            

            YMin = 0;
            // Sample count scaled by the screen aspect ratio, for example 512 × 1920 / 1080 ≈
            // 910.2.
            YMax = _rdSettings.ProjectSettings.Samples * SystemParameters.FullPrimaryScreenWidth / SystemParameters.FullPrimaryScreenHeight;
            // Clamps both aperture bounds to the sample count so Processor starts within range.
            _lowerAperture = _rdSettings.ProjectSettings.Samples > _lowerAperture ? _lowerAperture : _rdSettings.ProjectSettings.Samples;
            _upperAperture = _rdSettings.ProjectSettings.Samples > _upperAperture ? _upperAperture : _rdSettings.ProjectSettings.Samples;
        }

        public void TearDown()
        {
        }

        public void UpdateData(IList<CScan> cScans)
        {
            if (cScans.Count > 0)
            {
                lock (_topViewRingBuffer)
                {
                    foreach (var cScan in cScans)
                    {
                        // Gives each CScan a fresh output row sized to its channel count before it
                        // enters the buffer.
                        cScan.CScanDataFloat = new float[cScan.CScanDataTraces.Length];
                        _topViewRingBuffer.Add(cScan);
                    }
                }
                // Only non-empty batches request a redraw.
                IsUpdated = true; // Since new data has been added we need to plot it
            }
        }

        
        /// <summary>
        /// Returns one value in [0, 1] per trace, and 0.5 for a missing trace. It walks samples
        /// from the upper to the lower aperture index, capped at the background array length, and
        /// subtracts the background average at each index. Past TimeZero + 30 it applies a linear
        /// gain ramp that never drops below 1. With gain 1, 512 samples and TimeZero 10, the offset
        /// is 40, gainB = 125 / 472 ≈ 0.265, and g at i = 50 is about 3.65.
        /// </summary>
        private float Processor(Models.MiraData.Trace trace, int[] avg)
        {
            if (trace == null)
                return 0.5f;
            const float max = int.MaxValue;
            const float min = int.MinValue;
            var intSamples = trace.IntSamples;
            var area = Math.Max(_lowerAperture - _upperAperture, 1);
            float res = 0;
            float g = 1;
            var timeZeroOffset = (trace.TimeZero + 30);
            var gainB = _gain * 25 * 5f / (_samples - timeZeroOffset);
            for (var i = Math.Max(0, _upperAperture); i <= Math.Min(avg.Length - 1, Math.Max(_upperAperture, _lowerAperture)); i++)
            {
                if (i > timeZeroOffset)
                {
                    g = 1f + gainB * (i - timeZeroOffset);
                }

                var s = (intSamples[i] - (avg[i]))*(g < 1 ? 1 : g);
                // A window wider than one sample averages the absolute normalized magnitude. A
                // single-sample window maps the signed value around the 0.5 midpoint, so positive
                // values are lighter and negative values darker.
                if (area > 1)
                {
                    res += Math.Abs(s) / (max-min);
                }
                else
                {
                    res = s / (max-min) + 0.5f;
                }
            }
            return Math.Min(res / area , 1f);
        }

        /// <summary>
        /// Returns one background array per channel index. Without background removal, every
        /// channel gets the same all-zero array, so nothing is subtracted. With it, the last count
        /// CScans are averaged. Each sample is divided by count before it is added, using integer
        /// division, so with count 4 a value of 10 contributes 2. A channel with no trace gets a
        /// zero array.
        /// </summary>
        private int[][] ArrayAverage(IList<CScan> cScans, int count)
        {
            var averages = new int[_channelWidth][];

            if (!_backgroundRemovalEnabled)
            {
                var empty = new int[_samples];
                for(var i = 0; i < averages.Length; i++)
                    averages[i] = empty;
            }
            else
            {
                // Iterate over all traces and summarize all the values contained in them
                
                for (var k = cScans.Count-1; k >= cScans.Count-count; k--)
                {
                    var traces = cScans[k].CScanDataTraces;
                    for (var i = 0; i < traces.Length; i++)
                    {
                        if (traces[i] == null)
                        {
                            averages[i] = averages[i] ?? new int[_samples];
                            continue;
                        }

                        var intSamples = traces[i].IntSamples;
                        if(averages[i] == null)
                            averages[i] = new int[_samples];
                    
                        for (var j = 0; j < intSamples.Length; j++)
                        {
                            averages[i][j] += intSamples[j] / count;
                        }
                    }
                }
            }

            return averages;
        }

        public void UpdateTopViewViz()
        {
            // Skips this tick if the previous pass is still running.
            if(_processing)
                return;
            try
            {
                _processing = true;
                var cScans = GetUpdatedCScans();
                if (cScans.Count > 0)
                {
                    // Draws at most one screen of rows: with 35 CScans and a height of 80 rows,
                    // count is 35.
                    var count = cScans.Count < _scale * _channelWidth ? cScans.Count : _scale * _channelWidth;
                    var avg = ArrayAverage(cScans, count);
                    // Skips CScans before the aperture's first trace and takes at most count rows
                    // from there.
                    var toProcess = cScans.SkipWhile(x => x.TraceId < _firstTrace).Take(count).ToList();

                    foreach (var cScan in toProcess)
                    {
                        var traces = cScan.CScanDataTraces;
                        var forward = DirectionCalculator.IsTxMovingForward(_projectSettings);
                        for (var j = 0; j < traces.Length; j++)
                        {
                            // When the transmitter is not moving forward, channel order is
                            // reversed so that pixel columns stay spatially consistent.
                            var traceIndex = forward ? j : traces.Length-1-j;
                            if (traces[traceIndex] == null)
                                cScan.CScanDataFloat[j] = 0.5f;
                            else
                            {
                                // Is a new region of interest selected or is the gain changed, then recalculate avg
                                if (_processingUpdated)
                                {
                                    traces[traceIndex].AvgFloat = Processor(traces[traceIndex], avg[traceIndex]);
                                }
                                
                                // Reuses the cached value when no recompute was requested, and
                                // uses 0.5 if the trace was never processed.
                                cScan.CScanDataFloat[j] = traces[traceIndex].AvgFloat ?? 0.5f;
                            }
                        }
                    }
                    // Pixels are written on the UI thread asynchronously. The bitmap is recreated
                    // when Scale has changed its required height. Rows are written from the bottom
                    // up, so toProcess[0] lands on the bottom row. The stride is 4 bytes per float
                    // pixel.
                    Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        try
                        {
                            if (Math.Abs(_writableBitmap.Height - (_scale * _channelWidth)) > 0.5) //Resize of bitmap is needed
                            {
                                WritableBitmap = new WriteableBitmap(_channelWidth, _scale * _channelWidth, 96, 96,
                                    PixelFormats.Gray32Float, null);
                            }
                            
                            _writableBitmap.Lock();
                            var y = WritableBitmap.PixelHeight-1;
                            var numCscans = toProcess.Count < WritableBitmap.PixelHeight ? toProcess.Count : WritableBitmap.PixelHeight;
                            for (var i = 0; i < numCscans; i++)
                            {
                                var average = toProcess[i].CScanDataFloat;
                                WritableBitmap.WritePixels(new Int32Rect(0, y--, average.Length, 1), average, 4 * average.Length,
                                    0);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Error while trying to update bitmap. Error: " + e.Message);
                        }
                        finally
                        {
                            // The whole bitmap is marked dirty and unlocked even after a write
                            // error, so the bitmap is not left locked.
                            WritableBitmap.AddDirtyRect(new Int32Rect(0, 0, _writableBitmap.PixelWidth,
                                _writableBitmap.PixelHeight));
                            WritableBitmap.Unlock();
                        }
                    }));
                    // The axis is updated from the background thread. Clearing IsUpdated makes
                    // later ticks do nothing until new data or a setting change sets it again.
                    UpdateAxis(toProcess);
                    IsUpdated = false;
                }
            }
            catch (Exception e)
            {
                _logger.Trace(e, "Error while updating TopView");
            }
            finally
            {
                _processing = false;
            }
        }

        /// <summary>
        /// While fewer CScans than rows are shown, the axis spans the full window starting at 0.
        /// Otherwise it runs from the first to the last TraceId times interval and scale factor.
        /// For example, TraceIds 100 to 179 at a 0.05 interval give 5 to 8.95.
        /// </summary>
        private void UpdateAxis(IList<CScan> cScans)
        {
            if (_scale*_channelWidth > cScans.Count)
            {
                YMin = 0;
                YMax = _scale * _channelWidth * _interval * _axisScaleFactor;
            }
            else
            {
                YMin = cScans.First().TraceId * _interval * _axisScaleFactor;
                YMax = cScans.Last().TraceId * _interval * _axisScaleFactor;
            }
        }

        /// <summary>
        /// Returns an empty list unless the view is visible and a redraw was requested. After
        /// scrolling or when not measuring, it returns the scroll list; otherwise it returns a
        /// locked snapshot of the ring buffer.
        /// </summary>
        private IList<CScan> GetUpdatedCScans()
        {
            IList<CScan> cScans = null;
            if (IsVisible && IsUpdated)
            {
                if (_scrolling || !MeasurementActive)
                {
                    cScans = _scrollCScans;
                    _scrolling = false;
                }
                else // Were measuring - use ringbuffer
                {
                    lock (_topViewRingBuffer)
                    {
                        cScans = _topViewRingBuffer.ToList();
                    }
                }
            }

            return cScans ?? new List<CScan>();
        }

        
        /// <summary>
        /// Raises no PropertyChanged; setting Contrast only flags a recompute and a redraw for the
        /// next pass.
        /// </summary>
        public float Contrast
        {
            get => _contrast;
            set
            {
                _contrast = value;
                _processingUpdated = true;
                IsUpdated = true;
            }
        }

        public float Gain
        {
            get => _gain;
            set
            {
                _gain = value;
                _processingUpdated = true;
                IsUpdated = true;
            }
        }

        public string Channels
        {
            get => _channels;
            set
            {
                _channels = value;
                RaisePropertyChanged();
            }
        }
        
        public int Zoom
        {
            get => _zoom;
            set
            {
                _zoom = value;
                RaisePropertyChanged();
            }
        }
        
        public double YMin
        {
            get => _yMin;
            set
            {
                _yMin = value;
                RaisePropertyChanged();
            }
        }
        
        public double YMax
        {
            get => _yMax;
            set
            {
                _yMax = value;
                RaisePropertyChanged();
            }
        }
        public bool MeasurementActive 
        {
            get => _measurementActive;
            set
            {
                _measurementActive = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Fills the new bitmap with 1.0, which is white in Gray32Float, before publishing it, so
        /// unwritten rows show blank.
        /// </summary>
        public WriteableBitmap WritableBitmap
        {
            get => _writableBitmap;
            set
            {
                _writableBitmap = value;
                var data = Enumerable.Repeat(1.0f, _writableBitmap.PixelWidth * _writableBitmap.PixelHeight).ToArray();
                _writableBitmap.WritePixels(new Int32Rect(0, 0, _writableBitmap.PixelWidth, _writableBitmap.PixelHeight), data, 4 * _writableBitmap.PixelWidth, 0);
                RaisePropertyChanged();
            }
        }
        
        private float _contrast;
        private float _gain;
        
        private string _channels;
        private double _yMin = 0;
        private int _zoom = 10;
        private double _yMax = 0;
        private WriteableBitmap _writableBitmap;
        private bool _measurementActive;

    }
}
