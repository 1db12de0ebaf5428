/*
 * Draws the trace image for one displayed channel. Live traces collect in a ring buffer, and
 * scrolled or stopped views read a window of traces through the channel trace handler. A thread
 * started in the constructor runs UpdateProfileViz on a 60 ms delay, and each run paints the
 * current traces as gray columns of a WriteableBitmap on the UI dispatcher. IsUpdated is the
 * shared dirty flag: new data, scrolling, gain, contrast, filter and display-setting changes set
 * it, and GetUpdatedTraces clears it, so a frame only does work after a change. Setup, called
 * directly or through StartMeasurement, sizes the ring buffer and bitmap that the channel switch
 * and paint code rely on. Changes to the visualization region reach the top view through a 50 ms
 * throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Properties;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;

namespace MIRAController.ViewModels
{
    /// <summary>
    /// State here is touched from several threads: the periodic update thread, messenger and
    /// event-aggregator callbacks, the throttled top-view subscription, and the UI dispatcher that
    /// paints the bitmap. Only the ring buffer and the bitmap are guarded by locks, and plain
    /// fields such as IsUpdated and the scroll values are shared without one.
    /// </summary>
    public class ProfileViewModel : ViewModelBase, I2DVisualizer, IGridViewModel
    {
        private readonly IRdSettings _rdSettings;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Holds the live traces of the displayed channel. Its capacity is _bufferSize once Setup
        /// has run. Until then it is the parameterless buffer built in the constructor.
        /// </summary>
        private RingBuffer<Trace> _profileRingBuffer;
        private bool _bandPassFilterEnabled;
        public  bool _backgroundRemovalEnabled;
        /// <summary>
        /// The trace window shown while scrolling or after a measurement ends. It is loaded from
        /// the channel trace handler starting at _scrollValue, or copied from the ring buffer by
        /// StopMeasurement.
        /// </summary>
        private IList<Trace> _scrollTraces;
        public string Name { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Dirty flag polled every frame by GetUpdatedTraces, which clears it. Any code that wants
        /// a repaint sets it to true.
        /// </summary>
        public bool IsUpdated { get; set; }
        private float[] _traceData;
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private Delay _delay;
        private ProjectSettings _projectSettings;
        private ChannelTraceHandler _channelTraceHandler;
        /// <summary>
        /// Number of trace columns in the bitmap and capacity of the ring buffer. Setup derives it
        /// from the sample count scaled by the screen aspect. For example, 512 samples with
        /// FullPrimaryScreenWidth 1920 and FullPrimaryScreenHeight 1040 gives 512 * 1920 / 1040 =
        /// 945.2, truncated to 945.
        /// </summary>
        private int _bufferSize;
        /// <summary>
        /// Frame period in milliseconds. It is also the amount EnableScrollTimer grows by on each
        /// frame.
        /// </summary>
        private readonly int _frameRateInterval = 60;
        private Swath _displaySwath;
        /// <summary>
        /// Subscription to the throttled top-view subject, created at the end of the constructor.
        /// </summary>
        private IDisposable _topViewDelay;
        /// <summary>
        /// Held while the bitmap is replaced and while pixels are written into it, so a paint never
        /// runs against a bitmap that Setup or a channel switch is swapping out.
        /// </summary>
        private readonly object _bitmapLock = new object();
        // Guards _profileRingBuffer, which is replaced on setup and on a channel switch.
        private readonly object _ringBufferLock = new object();
        /// <summary>
        /// Raw samples of the newest trace painted, set each frame from the unprocessed list. The
        /// bitmap setter resets it to an empty array.
        /// </summary>
        public float[] TraceData
        {
            get => _traceData;
            set
            {
                _traceData = value;
                this.RaisePropertyChanged("TraceData");
            }
        }
        
        public VisualizationRegions VisualizationRegions
        {
            get => _visualizationRegions;
            set
            {
                if (_visualizationRegions == value)
                    return;

                // if the region start is undefined, set to zero
                if (value.UpperSample < 0) value.UpperSample = 0;

                // Every accepted region change pushes LastTrace into the throttled subject. The
                // top view therefore gets one aperture message only after 50 ms pass with no
                // further change.
                _visualizationRegions = value;
                _topViewDelaySubject.OnNext(_visualizationRegions.LastTrace);
                this.RaisePropertyChanged("VisualizationRegions");
            }
        }
        private VisualizationRegions _visualizationRegions;
        private VirtualChannel _virtualChannel;
        /// <summary>
        /// Switching channel keeps the top-view bounds, sets the profile span to
        /// FirstTrace.._bufferSize and uses the new channel's sample count as LowerSample. It then
        /// rebuilds the bitmap at that height. During a measurement it starts an empty ring buffer;
        /// otherwise it rereads the scroll range and trace window for the new channel from the
        /// swath files.
        /// </summary>
        public VirtualChannel VirtualChannel
        {
            get => _virtualChannel;
            set
            {
                if (value == null || _virtualChannel == value)
                    return;
                
                _virtualChannel = value;
                //set region with same lower limits to keep topview in sync
                VisualizationRegions =
                    GetUpdatedVisualizationRegion(
                        _visualizationRegions.FirstTrace,
                        _bufferSize,
                        _visualizationRegions.FirstTopViewTrace,
                        _visualizationRegions.LastTopViewTrace,
                        _visualizationRegions.UpperSample,
                        _virtualChannel.ChannelSettings.Samples,
                        _visualizationRegions.UpperTopViewSample,
                        _visualizationRegions.LowerTopViewSample);

                lock (_bitmapLock)
                {
                    // The bitmap height must equal VisualizationRegions.LowerSample, because
                    // UpdateProfileViz writes LowerSample rows into every column.
                    WritableBitmap = new WriteableBitmap(_bufferSize, VisualizationRegions.LowerSample, 96, 96, PixelFormats.Gray8, null);
                }
                if (MeasurementActive)
                {
                    lock (_ringBufferLock)
                    {
                        // The old channel's traces are dropped here. ReceiveData refills the
                        // buffer only with traces whose Channel matches the new DisplayId.
                        _profileRingBuffer = new RingBuffer<Trace>(_bufferSize, true);
                        //switch displayed channel
                        IsUpdated = true;
                    }
                }
                else
                {
                    if (_displaySwath != null)
                    {
                        // Scroll metrics come from the file's trace count. For example, 5000
                        // traces with a buffer of 945 give ScrollMaxValue 4055, SmallChange
                        // max(41, 9) = 41, LargeChange max(406, 94) = 406 and viewport 945. A file
                        // holding fewer traces than the buffer gives 0 for both the maximum and
                        // the viewport.
                        var numberOfTraces = UtilityMethods.GetNumTracesFromFile(_displaySwath.rdFiles[VirtualChannel.DisplayId].Item1);
                        numberOfTraces = numberOfTraces > 0 ? numberOfTraces : 0;
                        ScrollMaxValue = (numberOfTraces - _bufferSize) > 0 ? numberOfTraces - _bufferSize : 0;
                        // Keeps the current position unless the new channel has fewer traces, in
                        // which case the position is clamped to the new maximum.
                        ScrollValue = ScrollMaxValue > _scrollValue ? _scrollValue : ScrollMaxValue;
                        ScrollSmallChange = (int)Math.Max(Math.Round(ScrollMaxValue / 100d), Math.Round(_bufferSize / 100d));
                        ScrollLargeChange = (int)Math.Max(Math.Round(ScrollMaxValue / 10d),Math.Round(_bufferSize / 10d));
                        ScrollViewportSize = numberOfTraces > _bufferSize ? _bufferSize : 0;
                        // The window is reloaded here as well, because the ScrollValue setter does
                        // nothing when the position has not changed.
                        _scrollTraces = _channelTraceHandler?.GetTraces(VirtualChannel.DisplayId, _scrollValue, _bufferSize) ?? new Trace[0];
                        // update scroll view
                        Messenger.Default.Send(new NewScrollPosMessage { TraceNumber = _scrollValue });
                        // GetUpdatedTraces returns null unless something set IsUpdated since the
                        // last frame, and it clears the flag. IsUpdated is therefore set again
                        // below so the next frame repaints with the new channel.
                        var traces = GetUpdatedTraces();
                        if (!traces.IsNullOrEmpty() && VirtualChannel.TimeZero == 0)
                        {
                            // Time zero is detected from the newest trace only while the channel
                            // has none yet. A non-positive result leaves it at 0, so detection is
                            // tried again later.
                            var zeroLevel = UtilityMethods.CalculateZerolevel(traces.Last());
                            if (zeroLevel > 0) VirtualChannel.TimeZero = zeroLevel;
                        }
                        // update display since no proper trace with zerolevel comes in to the
                        // profileview when it is not running
                        UpdateDisplaySettings();
                        IsUpdated = true;
                    }
                }
                // Published through the cached channel on every switch. The constructor's one-shot
                // subscription logs only the first selection.
                _eventAggregator.PublishCached(new SelectChannelMessage(_virtualChannel.DisplayId));
                this.RaisePropertyChanged("VirtualChannel");
            }
        }
        
        private int _zeroLevel;
        public int ZeroLevel
        {
            get => _zeroLevel;
            set
            {
                _zeroLevel = value;
                this.RaisePropertyChanged("ZeroLevel");
            }
        }

        private double _verticalAxisStartOffset;
        public double VerticalAxisStartOffset
        {
            get => _verticalAxisStartOffset;
            set
            {
                _verticalAxisStartOffset = value;
                this.RaisePropertyChanged("VerticalAxisStartOffset");
            }
        }

        private string _verticalAxisLabel = "";
        public string VerticalAxisLabel
        {
            get => _verticalAxisLabel;
            set
            {
                _verticalAxisLabel = value;
                this.RaisePropertyChanged("VerticalAxisLabel");
            }
        }

        private string _horizontalAxisLabel = "";
        public string HorizontalAxisLabel
        {
            get => _horizontalAxisLabel;
            set
            {
                _horizontalAxisLabel = value;
                this.RaisePropertyChanged("HorizontalAxisLabel");
            }
        }

        private double _horizontalAxisStart;
        public double HorizontalAxisStart
        {
            get => _horizontalAxisStart;
            set
            {
                _horizontalAxisStart = value;
                this.RaisePropertyChanged("HorizontalAxisStart");
            }
        }

        private double _horizontalAxisEnd;
        public double HorizontalAxisEnd
        {
            get => _horizontalAxisEnd;
            set
            {
                _horizontalAxisEnd = value;
                this.RaisePropertyChanged("HorizontalAxisEnd");
            }
        }

        private double _verticalAxisStart;
        public double VerticalAxisStart
        {
            get => _verticalAxisStart;
            set
            {
                _verticalAxisStart = value;
                this.RaisePropertyChanged("VerticalAxisStart");
            }
        }

        private double _verticalAxisEnd;
        public double VerticalAxisEnd
        {
            get => _verticalAxisEnd;
            set
            {
                _verticalAxisEnd = value;
                this.RaisePropertyChanged("VerticalAxisEnd");
            }
        }
        private WriteableBitmap _writableBitmap;
        /// <summary>
        /// A new bitmap is filled with byte 255 on every pixel, which is white in Gray8. One byte
        /// per pixel makes the stride equal PixelWidth; for example, 945 x 512 needs 483,840 bytes.
        /// TraceData is cleared at the same time so the raw-trace display starts empty.
        /// </summary>
        public WriteableBitmap WritableBitmap
        {
            get => _writableBitmap;
            set
            {
                _writableBitmap = value;
                var initialColor = Enumerable.Repeat((byte)255,
                        _writableBitmap.PixelWidth * _writableBitmap.PixelHeight)
                    .ToArray();
                TraceData = new float[0];
                // Updating the pixelArray (Grayscale 8bits, thus amount of pixels == byte_size )
                _writableBitmap.WritePixels(new Int32Rect(0, 0, _writableBitmap.PixelWidth, _writableBitmap.PixelHeight), initialColor, _writableBitmap.PixelWidth, 0);
                this.RaisePropertyChanged("WritableBitmap");
            }
        }

        private bool _measurementActive;
        public bool MeasurementActive
        {
            get => _measurementActive;
            set
            {
                _measurementActive = value;
                this.RaisePropertyChanged("MeasurementActive");
            }
        }

        private float _gain;
        public float Gain
        {
            get => _gain;
            set
            {
                _gain = value;
                // Marks a repaint so the next frame reprocesses the current traces with the new
                // gain.
                IsUpdated = true;
                this.RaisePropertyChanged("Gain");
            }
        }

        private float _contrast;
        public float Contrast
        {
            get => _contrast;
            set
            {
                _contrast = value;
                // Marks a repaint in the same way as Gain when the contrast changes.
                IsUpdated = true;
                this.RaisePropertyChanged("Contrast");
            }
        }

        private bool _scrolling;

        private int _enableScrollTimer;
        /// <summary>
        /// Milliseconds since traces last arrived. ReceiveData resets it to 0 and each visible
        /// frame adds 60. Scrolling unlocks once it exceeds 600 and there is something to scroll;
        /// for example, after 11 frames without data the timer is 660.
        /// </summary>
        public int EnableScrollTimer
        {
            get => _enableScrollTimer;
            set
            {
                _enableScrollTimer = value;
                // Runs on every frame, so ScrollEnabled and the top-view selector state are
                // recomputed continuously while the view is visible.
                ScrollEnabled = _enableScrollTimer > (_frameRateInterval * 10) && ScrollMaxValue > 0;
            }
        }

        private bool _scrollEnabled;
        public bool ScrollEnabled
        {
            get => _scrollEnabled;
            set
            {
                _scrollEnabled = value;
                // Top-view selectors are usable whenever no measurement runs, and during a
                // measurement only once scrolling has been unlocked.
                TopViewSelectorsEnabled = !MeasurementActive || ScrollEnabled;
                // The scroll window is loaded on demand the first time scrolling becomes possible
                // and no window exists yet.
                if (_scrollEnabled && _scrollTraces==null)
                {
                    _scrollTraces = _channelTraceHandler.GetTraces(VirtualChannel.DisplayId, _scrollValue, _bufferSize);
                }
                this.RaisePropertyChanged("ScrollEnabled");
            }
        }

        private bool _topViewSelectorsEnabled;
        public bool TopViewSelectorsEnabled
        {
            get => _topViewSelectorsEnabled;
            set
            {
                _topViewSelectorsEnabled = value;
                this.RaisePropertyChanged("TopViewSelectorsEnabled");
            }
        }
        
        private int _scrollValue;
        /// <summary>
        /// Positions up to ScrollMaxValue load the window starting at that trace number and set
        /// _scrolling, so GetUpdatedTraces shows it. A value above the maximum, which ReceiveData
        /// sets as maximum + 1, clears _scrolling so frames show the live ring buffer again.
        /// </summary>
        public int ScrollValue
        {
            get => _scrollValue;
            set
            {
                if (_scrollValue == value)
                    return;
                _scrollValue = value;
                
                if (_scrollValue <= ScrollMaxValue)
                {
                    // update traces that profile shows
                    _scrollTraces = _channelTraceHandler?.GetTraces(VirtualChannel.DisplayId, _scrollValue, _bufferSize) ?? new Trace[0];
                    IsUpdated = true;
                    _scrolling = true;
                    // Tells other views the new first trace of the profile window. This is sent
                    // only when the position is within range.
                    Messenger.Default.Send(new NewScrollPosMessage { TraceNumber = _scrollValue });
                }
                else
                {
                    _scrolling = false;
                }

                this.RaisePropertyChanged("ScrollValue");
            }
        }

        private int _scrollMaxValue;
        public int ScrollMaxValue
        {
            get => _scrollMaxValue;
            set
            {
                _scrollMaxValue = value;
                this.RaisePropertyChanged("ScrollMaxValue");
            }
        }

        private int _scrollViewportSize;
        public int ScrollViewportSize
        {
            get => _scrollViewportSize;
            set
            {
                _scrollViewportSize = value;
                this.RaisePropertyChanged("ScrollViewportSize");
            }
        }

        private int _scrollSmallChange = 10;
        public int ScrollSmallChange
        {
            get => _scrollSmallChange;
            set
            {
                _scrollSmallChange = value;
                this.RaisePropertyChanged("ScrollSmallChange");
            }
        }

        private int _scrollLargeChange = 100;
        public int ScrollLargeChange
        {
            get => _scrollLargeChange;
            set
            {
                _scrollLargeChange = value;
                this.RaisePropertyChanged("ScrollLargeChange");
            }
        }

        private double _horizontalTickInterval = 1;
        public double HorizontalTickInterval
        {
            get => _horizontalTickInterval;
            set
            {
                _horizontalTickInterval = value;
                this.RaisePropertyChanged("HorizontalTickInterval");
            }
        }

        private double _axisScaleFactor = 1d;
        /// <summary>
        /// Carries the last profile trace number whenever the region changes. The constructor
        /// throttles it to drive UpdateTopView.
        /// </summary>
        private readonly ISubject<int> _topViewDelaySubject = new Subject<int>();

        /// <summary>
        /// The update thread starts before the saved gain and contrast are loaded. Its loop does
        /// nothing until IsVisible is set, and the loaded values set IsUpdated so the first visible
        /// frame paints with them.
        /// </summary>
        public ProfileViewModel(IRdSettings rdSettings, IEventAggregator eventAggregator)
        {
            _rdSettings = rdSettings;
            _eventAggregator = eventAggregator;
            _profileRingBuffer = new RingBuffer<Trace>();
            _visualizationRegions = new VisualizationRegions();
            // Take(1) keeps only the first channel selection, which is logged once.
            _eventAggregator.GetCachedEvent<SelectChannelMessage>().Take(1).Subscribe(x =>
            {
                _logger.Info($"Selected channel: {x.Channel}");
            });
            // Register profile data
            _eventAggregator.GetEvent<ProfileDataMessage>().Subscribe(x => ReceiveData(x.Traces));
            // Register callbacks for specific messages
            Messenger.Default.Register<TopViewSettings>(
                this, 
                x => UpdateTopViewViz(x.TopViewHeight, VisualizationRegions.FirstTopViewTrace));
            // Display option changes recompute the axis labels and ranges and request a repaint.
            Messenger.Default.Register<DisplaySettingsChangedMessage>(
                this, 
                x => UpdateDisplaySettings());
            // Setting each property also sets IsUpdated, so one message triggers a single repaint
            // on the next frame.
            Messenger.Default.Register<GainChangedMessage>(
                this, 
                gainChangedMessage =>
                {
                    Gain = gainChangedMessage.ProfileGain;
                    Contrast = gainChangedMessage.ProfileContrast;
                });
            // The background-removal flag is read each frame and passed to ProcessTraces.
            Messenger.Default.Register<FilterSettingsUpdatedMessage>(
                this,
                filterSettingsMessage =>
                {
                    _bandPassFilterEnabled = filterSettingsMessage.BandPassFilter;
                    _backgroundRemovalEnabled = filterSettingsMessage.BackgroundRemoval;
                    IsUpdated = true;
                });
            // Setup loop that updates the profile view
            _delay = new Delay(TimeSpan.FromMilliseconds(_frameRateInterval));

            // Runs UpdateProfileViz repeatedly on its own thread, with the 60 ms delay between
            // runs.
            var updateThread = new Thread(() => PeriodicTask.Run(UpdateProfileViz, _delay));
            updateThread.Start();

            // Load parameters from config file
            Contrast = Settings.Default.ProfileViewContrast;
            Gain = Settings.Default.ProfileViewGain;
            // Throttle emits a value only after 50 ms with no newer one, so rapid region changes
            // collapse into one top-view update.
            _topViewDelay = _topViewDelaySubject.Throttle(TimeSpan.FromMilliseconds(50)).Subscribe(_ => UpdateTopView());
        }

        /// <summary>
        /// Sends the current top-view sample and trace bounds, together with whether the selectors
        /// may be moved.
        /// </summary>
        private void UpdateTopView()
        {
            Messenger.Default.Send(new ChangeApertureMessage(VisualizationRegions.UpperTopViewSample, VisualizationRegions.LowerTopViewSample, VisualizationRegions.FirstTopViewTrace, VisualizationRegions.LastTopViewTrace, TopViewSelectorsEnabled));
        }

        /// <summary>
        /// Returns until Setup has supplied project settings and a channel is chosen. Distance mode
        /// shows depth in metres or feet, and any other vertical scale shows two-way time in
        /// nanoseconds. The horizontal tick is seconds per trace for timer triggering and
        /// DistanceInterval otherwise.
        /// </summary>
        private void UpdateDisplaySettings()
        {
            if (_projectSettings == null | VirtualChannel == null)
                return;

            UtilityMethods.GetDepth(out var depthTwt, out var depthFreespace, out var depthTwtVelocityCorrection, out var depthFreespaceVelocityCorrection, Settings.Default.GroundVelocity, Settings.Default.VacumVelocity, _projectSettings.SamplingFrequency, VirtualChannel.Transmitter, VirtualChannel.Receiver, VirtualChannel.TimeZero, _projectSettings.Samples);
            var measurementUnits = Models.DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits);
            if (Settings.Default.VerticalScale.Equals(Models.DisplayOptions.VerticalScales.Distance.ToString()))
            {
                if (measurementUnits == Models.DisplayOptions.MeasurementUnits.Meters)
                {
                    VerticalAxisLabel = "Depth [m]";
                    VerticalAxisStart = depthFreespaceVelocityCorrection;
                    VerticalAxisEnd = depthFreespace;
                }
                else
                {
                    VerticalAxisLabel = "Depth [ft]";
                    // The *= also overwrites the local depth values, which are not used again
                    // afterwards.
                    VerticalAxisStart = depthFreespaceVelocityCorrection *= Settings.Default.MeterToFeetConstant;
                    VerticalAxisEnd = depthFreespace *= Settings.Default.MeterToFeetConstant;
                }
            }
            else
            {
                VerticalAxisLabel = "Time [ns]";
                VerticalAxisStart = depthTwtVelocityCorrection;
                VerticalAxisEnd = depthTwt;
            }

            if (_projectSettings.TriggerProperty.Source == TriggerProperty.TSource.Timer)
            {
                // TimeInterval is treated as milliseconds. For example, 250 gives a tick of 0.25 s
                // per trace.
                HorizontalTickInterval = _projectSettings.TimeInterval / 1000.0;
                HorizontalAxisLabel = "Time [s]";
            }
            else
            {
                HorizontalTickInterval = _projectSettings.DistanceInterval;
                HorizontalAxisLabel = measurementUnits == Models.DisplayOptions.MeasurementUnits.Meters ? "Distance [m]" : "Distance [ft]";
            }

            _axisScaleFactor = 1;
            // Only wheel-triggered distances are scaled to feet. For every other trigger source
            // the factor stays 1.
            if (_projectSettings.TriggerProperty.Source == TriggerProperty.TSource.Wheel && measurementUnits == Models.DisplayOptions.MeasurementUnits.Feet)
                _axisScaleFactor = Settings.Default.MeterToFeetConstant;

            // Requests a repaint so the new axis values are applied by UpdateAxis on the next
            // frame.
            IsUpdated = true;
        }

        /// <summary>
        /// A height of 0 is ignored. Otherwise the top-view trace window becomes
        /// firstTrace..firstTrace + height, and all other bounds are kept; for example, a first
        /// trace of 100 and a height of 200 give 100..300.
        /// </summary>
        private void UpdateTopViewViz(int topViewHeight, int firstTrace)
        {
            if (topViewHeight == 0)
            {
                return;
            }
            VisualizationRegions = GetUpdatedVisualizationRegion(
                _visualizationRegions.FirstTrace,
                _visualizationRegions.LastTrace,
                firstTrace,
                firstTrace + topViewHeight,
                _visualizationRegions.UpperSample,
                _visualizationRegions.LowerSample,
                _visualizationRegions.UpperTopViewSample,
                _visualizationRegions.LowerTopViewSample);
        }

        /// <summary>
        /// _projectSettings is stored first because UpdateDisplaySettings returns without it.
        /// LowerSample is changed in place, so no property change or top-view message results from
        /// that step. The swath and trace handler are stored last, after the bitmap is built.
        /// </summary>
        public void Setup(ProjectSettings projectSettings, Swath swath, ChannelTraceHandler channelTraceHandler)
        {
            // save project settings for easier usage
            _projectSettings = projectSettings;
            // set initial region to show all data
            VisualizationRegions.LowerSample = projectSettings.Samples;
            // Clears the raw-trace data and scroll window left from a previous setup.
            TraceData = new float[0];
            _scrollTraces = new List<Trace>();
            //paint only as many traces into profile as can fit to screen
            _bufferSize = (int)(projectSettings.Samples * SystemParameters.FullPrimaryScreenWidth / SystemParameters.FullPrimaryScreenHeight);
            lock (_ringBufferLock)
            {
                _profileRingBuffer = new RingBuffer<Trace>(_bufferSize, true);
            }
            lock (_bitmapLock) {
                WritableBitmap = new WriteableBitmap(_bufferSize, VisualizationRegions.LowerSample, 96, 96, PixelFormats.Gray8, null);
            }
            UpdateDisplaySettings();

            _displaySwath = swath;
            _channelTraceHandler = channelTraceHandler;
        }

        /// <summary>
        /// Builds a new region object from eight bounds. Callers pass the current values for every
        /// bound they want to keep.
        /// </summary>
        private VisualizationRegions GetUpdatedVisualizationRegion(int firstTrace, int lastTrace,
            int firstTopViewTrace, int lastTopViewTrace, int upperSample, int lowerSample,
            int upperTopViewSample, int lowerTopViewSample)
        {
            return new VisualizationRegions
            {
                FirstTrace = firstTrace,
                LastTrace = lastTrace,
                FirstTopViewTrace = firstTopViewTrace,
                LastTopViewTrace = lastTopViewTrace,
                UpperSample = upperSample,
                LowerSample = lowerSample,
                UpperTopViewSample = upperTopViewSample,
                LowerTopViewSample = lowerTopViewSample
            };
        }

        /// <summary>
        /// MeasurementActive is set before Setup, so frames after setup read the live ring buffer.
        /// </summary>
        public void StartMeasurement(ChannelTraceHandler channelTraceHandler)
        {
            MeasurementActive = true; 
            Setup(_rdSettings.ProjectSettings, _rdSettings.CurrentSwath, channelTraceHandler);
        }

        /// <summary>
        /// After this call GetUpdatedTraces takes _scrollTraces, which now holds the last live
        /// buffer. On the next visible frame the ScrollEnabled setter recomputes
        /// TopViewSelectorsEnabled as true, because no measurement is active.
        /// </summary>
        public void StopMeasurement()
        {
            // populate scroll traces with old profileRingbuffer to keep it displayed after measurement
            lock (_ringBufferLock)
            {
                _scrollTraces = _profileRingBuffer.ToList();
            }
            MeasurementActive = false;
            //disable automatic updating of topview selectors until scroll update is done
            TopViewSelectorsEnabled = false;
        }

        /// <summary>
        /// An empty batch changes nothing, including the scroll timer. Traces of other channels are
        /// skipped. For example, trace number 1200 with a buffer of 945 gives ScrollMaxValue 255,
        /// ScrollValue 256 (which ends scrolling), SmallChange 9, LargeChange 94 and viewport 945.
        /// </summary>
        public void ReceiveData(IList<Trace> inData)
        {
            if (inData.Count > 0)
            {
                // Incoming data keeps scrolling locked until no traces arrive for more than 600
                // ms.
                EnableScrollTimer = 0;
                lock (_ringBufferLock)
                {
                    foreach (var trace in inData)
                    {
                        if (trace.Channel == _virtualChannel.DisplayId)
                        {
                            _profileRingBuffer.Add(trace);
                            //update scroll observables with new max scroll value
                            ScrollMaxValue = trace.TraceNumber > _bufferSize ? trace.TraceNumber - _bufferSize : 0;
                            ScrollValue = ScrollMaxValue + 1;
                            ScrollSmallChange = (int)Math.Max(Math.Round(ScrollMaxValue / 100d), Math.Round(_bufferSize / 100d));
                            ScrollLargeChange = (int)Math.Max(Math.Round(ScrollMaxValue / 10d), Math.Round(_bufferSize / 10d));
                            ScrollViewportSize = trace.TraceNumber > _bufferSize ? _bufferSize : 0;
                        }
                    }
                }
                // Set once per batch, after the lock is released, so the next frame picks up the
                // whole batch.
                IsUpdated = true;
            }
        }
        
        /// <summary>
        /// Skipped entirely while hidden, which also stops EnableScrollTimer from growing. The
        /// traces are processed on this thread, and only the pixel writes and axis updates are sent
        /// to the UI dispatcher.
        /// </summary>
        private void UpdateProfileViz()
        {
            if(!IsVisible) return;
            try
            {
                EnableScrollTimer += _frameRateInterval;

                var traces = GetUpdatedTraces();
                // Null or empty means nothing changed since the last frame, so the frame ends
                // here.
                if (!traces.IsNullOrEmpty())
                {
                    //offset might have changed when new transmitter information comes
                    //zerolevel calculation needs raw traces
                    if (VirtualChannel.TimeZero == 0)
                    {
                        var zeroLevel = UtilityMethods.CalculateZerolevel(traces.Last());
                        if(zeroLevel>0) VirtualChannel.TimeZero = zeroLevel; 
                        UpdateDisplaySettings();
                    }

                    // The processing service receives the current region before processing.
                    // ProcessTraces returns one pixel column per trace, which is painted below.
                    var traceProcessingService = SimpleIoc.Default.GetInstance<TraceProcessingService>();
                    traceProcessingService.SetVisualizationRegions(VisualizationRegions);
                    var processedTraces = traceProcessingService.ProcessTraces(traces, _backgroundRemovalEnabled, _gain);
                    TraceData = traces.Last().FloatSamples;
                    // WPF bitmaps must be written on their owning UI thread. The closure captures
                    // this frame's processed columns and raw traces.
                    Application.Current.Dispatcher?.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            // The same lock is taken by Setup and the channel switch when they
                            // replace the bitmap.
                            lock (_bitmapLock)
                            {
                                try
                                {
                                    // Lock buffer
                                    WritableBitmap.Lock();
                                    // Write traces on picture
                                    for (var i = 0; i < processedTraces.Length; i++)
                                    {
                                        // Column i of the image receives the i-th processed trace
                                        // as a one-pixel-wide strip of LowerSample rows, with a
                                        // stride of 1.
                                        _writableBitmap.WritePixels(
                                            new Int32Rect(i, 0, 1, VisualizationRegions.LowerSample),
                                            processedTraces[i], 1, 0);
                                    }
                                    // The whole image is marked dirty so WPF redraws every column
                                    // written.
                                    WritableBitmap.AddDirtyRect(new Int32Rect(0, 0, _writableBitmap.PixelWidth,
                                        _writableBitmap.PixelHeight));
                                }
                                catch (Exception e)
                                {
                                    _logger.Error("Profileview : Error while trying to update bitmap. Error=" + e.Message);
                                }
                                finally
                                {
                                    // Runs in finally so the bitmap is released even when a pixel
                                    // write throws.
                                    WritableBitmap.Unlock();
                                }
                            }

                            // Runs after painting and only with the non-empty list this frame
                            // drew.
                            UpdateAxis(traces);
                        }));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while updating ProfileView: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when IsUpdated is false. While scrolling or after a measurement it returns
        /// the scroll window. During a live measurement it returns a copy of the ring buffer taken
        /// under the lock, so ReceiveData can keep adding while this frame is processed.
        /// </summary>
        private IList<Trace> GetUpdatedTraces()
        {
            if (!IsUpdated) return default(IList<Trace>);
            // Cleared before the traces are read, so data, scrolling or settings arriving while
            // this frame is drawn set it again for the next frame.
            IsUpdated = false;
            IList<Trace> traceCollection;

            if (_scrolling || !_measurementActive)
            {
                traceCollection = _scrollTraces ?? new List<Trace>();
            }
            else
            {
                lock (_ringBufferLock)
                {
                    traceCollection = _profileRingBuffer.ToList();
                }
            }

            return traceCollection;
        }

        /// <summary>
        /// Called only from UpdateProfileViz with a non-empty list. Before the buffer fills, the
        /// axis spans the full buffer width from 0. Once full, it runs from (first trace - 1) to
        /// the last trace; for example, traces 1001..1945 at a 0.05 m tick give 50.0 to 97.25.
        /// </summary>
        private void UpdateAxis(IList<Trace> data)
        {
            //horizontal axis
            HorizontalAxisStart = data.Count < _bufferSize
                ? 0
                : (data.First().TraceNumber - 1) * _horizontalTickInterval * _axisScaleFactor;
            HorizontalAxisEnd = data.Count < _bufferSize
                ? _bufferSize * _horizontalTickInterval * _axisScaleFactor
                : data.Last().TraceNumber * _horizontalTickInterval * _axisScaleFactor;
            // The top view's trace span, as reported by the current region.
            var topviewTraceRegion = _visualizationRegions.GetTraceRegion();
            //set visualization region to cover all traces when number of traces is smaller than displayed tracecount in profileview
            if (data.Count < topviewTraceRegion)
            {
                VisualizationRegions = 
                    GetUpdatedVisualizationRegion(
                        0,
                        _bufferSize,
                        0,
                        topviewTraceRegion,
                        _visualizationRegions.UpperSample,
                        _visualizationRegions.LowerSample,
                        _visualizationRegions.UpperTopViewSample,
                        _visualizationRegions.LowerTopViewSample);
            }
            //set visualization region to only cover topview traces if there is no profileview buffer full of data
            else if (data.Count < _bufferSize)
            {
                // For example, a span of 200 and 500 traces ending at trace number 500 place the
                // top-view window at 300..500.
                VisualizationRegions = 
                    GetUpdatedVisualizationRegion(
                        0,
                        _bufferSize,
                        data.Last().TraceNumber - topviewTraceRegion,
                        data.Last().TraceNumber,
                        _visualizationRegions.UpperSample,
                        _visualizationRegions.LowerSample,
                        _visualizationRegions.UpperTopViewSample,
                        _visualizationRegions.LowerTopViewSample);
            }
            //set topview visualization region when buffer is full
            else
            {
                VisualizationRegions = 
                    GetUpdatedVisualizationRegion(
                        data.First().TraceNumber,
                        data.Last().TraceNumber,
                        data.Last().TraceNumber - topviewTraceRegion,
                        data.Last().TraceNumber,
                        _visualizationRegions.UpperSample,
                        _visualizationRegions.LowerSample,
                        _visualizationRegions.UpperTopViewSample,
                        _visualizationRegions.LowerTopViewSample);
            }
            // Pushes again after the region update. The throttle merges this with the push from
            // the setter into one aperture message.
            _topViewDelaySubject.OnNext(VisualizationRegions.LastTrace);
        }
    }
}
