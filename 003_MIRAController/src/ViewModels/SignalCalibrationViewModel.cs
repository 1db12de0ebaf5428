/*
 * Drives the signal calibration page: it reads each receiver unit's per-transmitter delay step and
 * clipped-sample offsets from the MIRA System through IMiraConnector, fetches traces, computes
 * offsets that line up the first peaks, and writes them back. CheckSystemReady fills _noOfRxUnits
 * and _noOfTx, and Setup and the three commands call it before touching the device; the delay and
 * clip tables are indexed by receiver unit and transmitter, while traces are kept by receiver
 * channel and transmitter. A position is delay * NO_OF_RUNS + clip, so one delay step spans 32
 * clip samples and a unit's two channels must share one delay per transmitter. The first
 * successful read is kept as a backup that ResetSignalPositionAsync writes back. Long runs report
 * through one shared MahApps progress dialog, stop when the shared CancellationTokenSource is
 * cancelled, and raise App.IsSignalCalibrating so the dialog's polling loop knows when they end.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Messages;
using static MIRAController.Models.DisplayOptions;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Models;
using MIRAController.Properties;
using MIRAController.Services;
using static MIRAController.Services.MiraComLib;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using MIRAController.Views;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Settings = MIRAController.Properties.Settings;


namespace MIRAController.ViewModels
{
    public class SignalCalibrationViewModel : ViewModelBase, IPageViewModel
    {
        protected readonly Logger _logger;
        protected readonly IMiraConnector _miraConnector;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// True from GetCurrentSignalPositions until FindBestTraceAlignmentAsync has written its
        /// settings; while it is false GetNewTraces only patches traces, without processing or
        /// storing them.
        /// </summary>
        private bool _calibrateSignalPosition;
        /// <summary>
        /// Chooses in GetNewTraces between processing each trace for display and only storing it;
        /// GetCurrentSignalPositions sets it to true before each fetch.
        /// </summary>
        private bool _displayNewSignalPosition;
        /// <summary>
        /// Set once FindBestTraceAlignmentAsync starts writing to the device; RunCalibrationAsync
        /// reads it after a failed search to decide whether the backup must be written back.
        /// </summary>
        private bool _calibrationSettingsWritten;
        /// <summary>
        /// Pre-calibration traces indexed by receiver channel minus one and transmitter minus one,
        /// sized _noOfRxUnits * 2 by _noOfTx in GetCurrentSignalPositions;
        /// FindBestTraceAlignmentAsync takes their first peaks.
        /// </summary>
        private Trace[,] _newPreCalTraces;

        /// <summary>
        /// Clip samples per delay step: a signal position is delay * NO_OF_RUNS + clip, so clip
        /// runs 0 to 31 within one step. It is also the run count sent to the receivers and the
        /// limit of the zero-level search.
        /// </summary>
        protected const int NO_OF_RUNS = 32;
        /// <summary>
        /// Samples per trace and stack count passed to UpdateReceiverSettingsAsync by Setup;
        /// RunCalibrationAsync passes 1 for stacks directly.
        /// </summary>
        private const int NO_OF_SAMPLES = 512;
        private const int NO_OF_STACKS = 1;
        /// <summary>
        /// Inclusive bounds accepted by SetLineAdjustmentCommand.
        /// </summary>
        private const uint MIN_LINE_ADJUSTMENT = 0;
        private const uint MAX_LINE_ADJUSTMENT = 1000;

        /// <summary>
        /// Counts traces handled in calibration mode during one GetNewTraces call; reset to zero at
        /// its start.
        /// </summary>
        private int _noOfChReceived;
        /// <summary>
        /// Set by CheckSystemReady only when the system is ready: receiver units are the distinct
        /// receiver ids halved, since each unit carries two channels, and transmitters are the
        /// distinct transmitter ids.
        /// </summary>
        protected int _noOfRxUnits;
        protected int _noOfTx;

        /// <summary>
        /// Delay and clip tables indexed [receiver unit, transmitter - 1]. The current ones hold
        /// what was last read or computed; the initial ones are a one-time copy of the first
        /// successful read, used to restore positions.
        /// </summary>
        protected CDelayPeriod[,] _currentDefaultDelays;
        protected ClippedSamples[,] _currentDefaultClippedSamples;
        protected CDelayPeriod[,] _initialDefaultDelays;
        protected ClippedSamples[,] _initialDefaultClippedSamples;

        /// <summary>
        /// The one progress dialog shared by Setup, the commands and CancelCalibrationProcessAsync;
        /// the field holds whichever was opened last, and UpdateCalibrationProgress writes into it.
        /// </summary>
        private ProgressDialogController _calibrationProgressController;
        private CancellationTokenSource _cancelCalibrationTokenSource;

        /// <summary>
        /// Delay step written as the default and the base of every alignment;
        /// UpdateSingleRxUnitPositionAsync rejects positions whose delay falls below it.
        /// </summary>
        protected int _defaultDelay = 7;

        /// <summary>
        /// _setupDone marks a finished Setup sequence so later page visits skip it;
        /// _isSystemConnected mirrors the last connection notification and _wasSystemConnected the
        /// one before.
        /// </summary>
        private bool _setupDone;
        private bool _isSystemConnected;
        private bool _wasSystemConnected;

        private ObservableCollection<ReceiverUnit> _rxUnits;
        /// <summary>
        /// The selection is ordered by DisplayId, so a trace's 1-based Channel number picks its
        /// entry; the previous list is the selection from the visit before, used to detect changes.
        /// </summary>
        private ObservableCollection<VirtualChannel> _selectedVirtualChannels;
        private ObservableCollection<VirtualChannel> _previousVirtualChannels;
        private ObservableCollection<VirtualChannel> _virtualChannels;

        public string Name { get; set; }

        private MeasurementUnits _displayUnit;

        public MeasurementUnits DisplayUnit
        {
            get => _displayUnit;
            set
            {
                _displayUnit = value;
                RaisePropertyChanged(nameof(DisplayUnit));
            }
        }

        private bool _signalCalibrationUpdated;

        /// <summary>
        /// Set by the calibrate command from its outcome, and cleared by the reset command and on
        /// disconnect.
        /// </summary>
        public bool SignalCalibrationUpdated
        {
            get => _signalCalibrationUpdated;
            set
            {
                _signalCalibrationUpdated = value;
                RaisePropertyChanged(nameof(SignalCalibrationUpdated));
            }
        }

        private bool _calibrationReady;

        /// <summary>
        /// False while the Setup sequence runs and after a disconnect; true once setup finishes or
        /// a ready system connects.
        /// </summary>
        public bool CalibrationReady
        {
            get => _calibrationReady;
            set
            {
                _calibrationReady = value;
                RaisePropertyChanged(nameof(CalibrationReady));
            }
        }

        
        private bool _systemReady;
        /// <summary>
        /// Refreshed from CheckSystemReady by Setup, the connection handler and the calibrate
        /// command.
        /// </summary>
        public bool SystemReady
        {
            get => _systemReady;
            set
            {
                _systemReady = value;
                RaisePropertyChanged(nameof(SystemReady));
            }
        }

        private bool _isEnabled = true;

        /// <summary>
        /// Follows ProjectChangedNotification.IsProjectSetup, registered in the constructor.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        private bool _showLineAdjustmentButton;
        public bool ShowLineAdjustmentButton
        {
            get => _showLineAdjustmentButton;
            set
            {
                _showLineAdjustmentButton = value;
                RaisePropertyChanged(nameof(ShowLineAdjustmentButton));
            }
        }
        
        private ObservableCollection<Trace> _traces;

        /// <summary>
        /// Cleared in place before each fetch and replaced as a whole once a full set arrives, so
        /// the view gets one PropertyChanged per fetch.
        /// </summary>
        public ObservableCollection<Trace> Traces
        {
            get => _traces;
            set
            {
                _traces = value;
                RaisePropertyChanged(nameof(Traces));
            }
        }

        protected IRdSettings _rdSettings;
        /// <summary>
        /// Sample offset of the zero level. The constructor starts it at 15, ProcessTrace
        /// overwrites it with each processed trace's level so the last trace wins, and
        /// FindBestTraceAlignmentAsync steps it upward from 30 while searching.
        /// </summary>
        private int _zeroLevelSampleOffset;

        public int ZeroLevelSampleOffset
        {
            get => _zeroLevelSampleOffset;
            set
            {
                _zeroLevelSampleOffset = value;
                RaisePropertyChanged(nameof(ZeroLevelSampleOffset));
            }
        }

        #region IPageViewModel

        public bool Selected { get; set; }
        /// <summary>
        /// Always selectable; assignments are ignored.
        /// </summary>
        public bool IsSelectable { get => true; set { } }

        /// <summary>
        /// Saves settings, then cancels any run using the current token source, so calibration
        /// steps stop at their next UpdateCalibrationProgress call.
        /// </summary>
        public void TearDown()
        {
            _rdSettings.SaveSettings();
            _cancelCalibrationTokenSource?.Cancel();
        }

        /// <summary>
        /// Channel lists and receiver units are rebuilt on every call, even when the device
        /// sequence is skipped afterwards.
        /// </summary>
        public void Setup()
        {
            _logger.Info("Setting up advanced settings..");

            StopWatchHandler.StopClockInMainViewToPreventRestart(this.GetType().Name);
            // The display unit comes from the saved application setting on each visit.
            DisplayUnit = DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits);


            // Null only on the first call, so _previousVirtualChannels stays null until a second
            // visit; copying first lets HasSelectedVirtualChannelsChanged compare the old list
            // with the new one.
            if (_selectedVirtualChannels != null)
            {
                _previousVirtualChannels = new ObservableCollection<VirtualChannel>(_selectedVirtualChannels);
            }

            // Sorted by DisplayId because PatchTraceWithChannelData maps a trace's Channel number
            // to a position in this list.
            _selectedVirtualChannels = new ObservableCollection<VirtualChannel>(_rdSettings.VirtualChannels
                .Where(x => x.ChannelSelected).OrderBy(x => x.DisplayId));
            _virtualChannels = new ObservableCollection<VirtualChannel>(_rdSettings.VirtualChannels);

            _logger.Trace("Virtual channels: {}", _virtualChannels.Count);
            _logger.Trace("Selected virtual channels: {}", string.Join(":",
                _selectedVirtualChannels.Select(selectedChannel => selectedChannel.DisplayId + "-" + selectedChannel.ChannelId)));


            // Distinct non-null receiver units referenced by any virtual channel, selected or not;
            // Contains skips repeats.
            _rxUnits = new ObservableCollection<ReceiverUnit>();
            foreach (var virtualChannel in _rdSettings.VirtualChannels)
            {
                if (!_rxUnits.Contains(virtualChannel.Receiver.RxUnit) && virtualChannel.Receiver.RxUnit != null)
                {
                    _rxUnits.Add(virtualChannel.Receiver.RxUnit);
                }
            }
            _logger.Trace("RxUnits: {}", string.Join<int>(":", _rxUnits.Select(rxUnit => rxUnit.Id)));

            // Example: a first visit while connected runs the sequence; a later visit with the
            // same ChannelId order and no reconnect returns here.
            if (!IsSetupRequired())
            {
                return;
            }

            // Cleared before readiness is checked, so a system that is not ready shows no traces.
            Traces.Clear();
            try
            {
                SystemReady = CheckSystemReady();
                // Check again here to avoid "Resource temporarily unavailable" Tcp exceptions
                if (SystemReady)
                {
                    // Invoke returns once the lambda reaches its first await, so Setup returns
                    // while the rest of the sequence still runs on the dispatcher; the flags set
                    // inside tell the view when it has ended.
                    System.Windows.Application.Current.Dispatcher?.Invoke(async () =>
                    {
                        // CalibrationReady reports false while the sequence runs.
                        _setupDone = false;
                        CalibrationReady = false;

                        _logger.Debug("Updating MIRA System channel configuration... ");

                        // A fresh source for this sequence; TearDown cancels it.
                        InitializeCancellationTokenSource();

                        // Receiver settings and the shooting table are sent first so traces are
                        // fetched with the run, stack and sample counts above and the current
                        // channel selection.
                        await UpdateReceiverSettingsAsync(NO_OF_RUNS, NO_OF_STACKS, NO_OF_SAMPLES);
                        await UpdateShootingTableAsync();

                        var window = System.Windows.Application.Current.MainWindow as MetroWindow;

                        // Checked once, after those two sends; a cancel later in the sequence is
                        // only seen through UpdateCalibrationProgress during the read.
                        if (_cancelCalibrationTokenSource.IsCancellationRequested) return;

                        // Stored in the shared field so UpdateCalibrationProgress calls made
                        // during the read write their messages into this dialog.
                        _calibrationProgressController = await DialogManager.ShowProgressAsync(window, "Please wait",
                            "Retrieving traces for signal calibration", true);
                        _calibrationProgressController.SetIndeterminate();

                        await GetCurrentSettingsAsync();

                        // GetCurrentSettingsAsync may already have closed the dialog, hence the
                        // IsOpen check.
                        if (_calibrationProgressController.IsOpen)
                        {
                            await (_calibrationProgressController?.CloseAsync());
                        }

                        _logger.Debug("... MIRA System channel configuration updated.");

                        // Marked done even when the read returned no traces; only a selection
                        // change, or a reconnect while not ready, makes a later visit run it
                        // again.
                        _setupDone = true;
                        CalibrationReady = true;
                        StopWatchHandler.RestartClockInMainView(this.GetType().Name);
                    });
                }
            }
            catch (Exception e)
            {
                // Catches failures from CheckSystemReady and from the lambda up to its first
                // await.
                _logger.Error(e, "Failure while updating MIRA System configuration.");
            }
        }

        #endregion

        /// <summary>
        /// Example: _setupDone true, selection unchanged and connected gives false; the same with
        /// one channel added gives true; any case while disconnected gives false.
        /// </summary>
        private bool IsSetupRequired()
        {
            //Only set up if not set up before, or selected virtual channels changed, and system is connected
            if ((!_setupDone || HasSelectedVirtualChannelsChanged()) && _isSystemConnected)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Compares ChannelIds in DisplayId order, so a reordering also counts as a change; a null
        /// current selection yields false. It is only called once _setupDone is true, by which time
        /// Setup has filled _previousVirtualChannels.
        /// </summary>
        private bool HasSelectedVirtualChannelsChanged()
        {
            return !_selectedVirtualChannels?.Select(vc => vc.ChannelId)
                .SequenceEqual(_previousVirtualChannels?.Select(vc => vc.ChannelId)) ?? false;
        }

        /// <summary>
        /// The old source is disposed before replacing it, and a cancellation requested on it does
        /// not carry over to the new one.
        /// </summary>
        private void InitializeCancellationTokenSource()
        {
            _cancelCalibrationTokenSource?.Dispose();
            _cancelCalibrationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// The Messenger.Default registrations keep this instance subscribed to connection, project
        /// and production-mode messages for its lifetime.
        /// </summary>
        public SignalCalibrationViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IEventAggregator eventAggregator)
        {
            Name = "SignalCalibration";
            _zeroLevelSampleOffset = 15;
            _traces = new ObservableCollection<Trace>();
            _logger = LogManager.GetCurrentClassLogger();
            _eventAggregator = eventAggregator;
            _rdSettings = rdSettings;
            
            _miraConnector = miraConnector;
            _showLineAdjustmentButton = false;

            Messenger.Default.Register<MiraConnectedNotification>(this, HandleConnectionNotification);

            Messenger.Default.Register<ProjectChangedNotification>(this, notification =>
            {
                IsEnabled = notification.IsProjectSetup;
            });
            Messenger.Default.Register<ProductionModeMessage>(this, notification =>
            {
                ShowLineAdjustmentButton = notification.ProductionMode;
            });
        }

        /// <summary>
        /// A disconnect clears CalibrationReady and SignalCalibrationUpdated; a connect with a
        /// ready system sets CalibrationReady; a fresh connect to a system that is not ready clears
        /// _setupDone so the next Setup runs the sequence again. A connect to a ready system leaves
        /// _setupDone as it was.
        /// </summary>
        private void HandleConnectionNotification(MiraConnectedNotification notification)
        {
            // Saved before overwriting so the third branch can tell a fresh connect from a
            // repeated one.
            _wasSystemConnected = _isSystemConnected;

            _isSystemConnected = notification.IsConnected;
            SystemReady = CheckSystemReady();

            if (!_isSystemConnected)
            {
                CalibrationReady = false;
                SignalCalibrationUpdated = false;
            }
            else if (_isSystemConnected && SystemReady)
            {
                CalibrationReady = true;
            }
            else if (!_wasSystemConnected && _isSystemConnected)
            {
                _setupDone = false;
            }
        }

        /// <summary>
        /// Fills RXno and TXno from the selected virtual channel at position Channel - 1. A Channel
        /// outside the selection throws, which is logged and leaves the trace's ids as received; a
        /// null IntSamples is logged but does not stop the lookup.
        /// </summary>
        private void PatchTraceWithChannelData(Trace newTrace)
        {
            if (newTrace == null)
            {
                return;
            }
            _logger.Trace("Processing trace {} for Channel {}.", (newTrace?.TraceNumber), (newTrace?.Channel));

            if (newTrace.IntSamples == null)
            {
                _logger.Error("Samples is null in Trace, aborting.");
            }

            try
            {
                var channel = _selectedVirtualChannels[newTrace.Channel - 1];

                newTrace.RXno = channel.ReceiverId;
                newTrace.TXno = channel.TransmitterId;
                
                _logger.Trace("Trace {} for channel {}, receiver {}, transmitter {}.", newTrace.TraceNumber,
                    newTrace.Channel, newTrace.RXno, newTrace.TXno);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while processing trace.");
            }
        }

        /// <summary>
        /// Prepares one trace for display and reads its unit's stored delay and clip. Receivers
        /// pair two per unit: RXno 1 and 2 give unit 0, RXno 3 and 4 give unit 1. The current
        /// tables must be filled by ReadCurrentSignalPositionAsync; if they are null the lookup
        /// throws and GetNewTraces catches it.
        /// </summary>
        private void ProcessTrace(Trace trace)
        {
            var rxModuleNo = (trace.RXno - 1) / 2;
            ZeroLevelSampleOffset = UtilityMethods.CalculateZerolevel(trace);

            trace.Min = 0.0f;
            trace.Max = trace.FloatSamples.Length;
            // Height follows the sample count but is capped at 500; 512 samples give 500.
            trace.TraceHeight = (trace.FloatSamples.Length < 500 ? trace.FloatSamples.Length : 500);
            trace.TraceLength = 200;
            trace.ZeroLevelOffset = ZeroLevelSampleOffset;
            ZeroLevelSampleOffset = ZeroLevelSampleOffset;
            trace.ChangedTrace = 0;
            trace.TimeZero = ZeroLevelSampleOffset;
            trace.ToolTip1 = "";
            trace.ToolTip2 = "";
            trace.nRuns = NO_OF_RUNS;
            var delay = _currentDefaultDelays[rxModuleNo,trace.TXno-1].delayValue;
            var clippSamples = _currentDefaultClippedSamples[rxModuleNo, trace.TXno - 1].csch2;
            // Example: a trace with TXno 1, RXno 3, an odd Channel, zero level 15, delay 7 and
            // csch2 4 gets ChannelInfo Tx1Rx3 Z:15[7,4].
            if (trace.Channel % 2 == 0)//Even channels are connected to CH1
                clippSamples = _currentDefaultClippedSamples[rxModuleNo, trace.TXno - 1].csch1;

            trace.ChannelInfo = "Tx" + trace.TXno + "Rx" + trace.RXno + " Z:" + ZeroLevelSampleOffset +
                                "[" + delay + "," + clippSamples + "]";
            trace.SignalPositionSliderToolTip = trace.ChannelInfo;
            _logger.Trace("Tx: " + trace.TXno + " ChannelNo: " + trace.Channel + "  traceNo: " + trace.TraceNumber + "  TimeZero: " + trace.TimeZero);
        }

        /// <summary>
        /// Joins samples with commas at two decimals; commas produced by the number format become
        /// dots first so they do not read as separators. An empty array throws on its first
        /// element.
        /// </summary>
        private string GetDebugFloatSamplesArray(float[] floatSamples)
        {
            var samples = floatSamples[0].ToString("N2").Replace(",", ".");
            for (var k = 1; k < floatSamples.Length; k++)
            {
                samples += "," + floatSamples[k].ToString("N2").Replace(",", ".");
            }
            return samples;
        }

        /// <summary>
        /// Moves one receiver unit's two channels for one transmitter by the given clip offsets,
        /// using the unit's current delay as the base; rxNo is 1-based into RxModules. Positions
        /// start from that delay times NO_OF_RUNS plus zero clip, since setClippedSamples is new.
        /// Example: read delay 8 with offsets 5 and 20 gives positions 261 and 276, both on delay
        /// 8, so csch1 5 and csch2 20 are written.
        /// </summary>
        private async Task UpdateSingleRxUnitPositionAsync(int rxNo, int txNo, int clipSamples1, int clipSamples2)
        {
            // Positions firstTraceIndex and firstTraceIndex + 1 in Traces are taken as this unit's two traces when
            // a change is rejected.
            var firstTraceIndex = (txNo * _noOfTx) + ((rxNo - 1) * _noOfRxUnits * 2);
            
            // Single-entry arrays: one transmitter entry is requested and written for this unit.
            // Example for the trace index above: txNo 1, _noOfTx 3, rxNo 2 and _noOfRxUnits 2 give
            // 1*3 + 1*2*2 = 7.
            const uint noOfRxUnits = 1;
            const int id = 0;
            CDelayPeriod[] setDelay = new CDelayPeriod[noOfRxUnits];
            ClippedSamples[] setClippedSamples = new ClippedSamples[noOfRxUnits];
            CDelayPeriod[] getDelayPeriod = new CDelayPeriod[noOfRxUnits];
            ClippedSamples[] getClippedSamples = new ClippedSamples[noOfRxUnits];
            CSignalProperty[] signalProperty = new CSignalProperty[noOfRxUnits];

            // The request carries the transmitter and default values; only the delay of the reply
            // is used.
            getDelayPeriod[id].txNo = (ushort) txNo;
            getDelayPeriod[id].delayValue = (ushort) _defaultDelay;
            getClippedSamples[id].txNo = (ushort) txNo;
            getClippedSamples[id].csch1 = 0;
            getClippedSamples[id].csch2 = 0;
            // The reply holds one delay entry per requested transmitter, so entry 0 is this
            // transmitter's current delay.
            signalProperty[id] = await _miraConnector.GetCalibrationSettingsAsync(_rdSettings.RxModules.ElementAt(rxNo-1).ReceiverHandle, noOfRxUnits, getDelayPeriod, getClippedSamples);
            setDelay[id].txNo = (ushort)txNo;
            setDelay[id].delayValue = signalProperty[id].delayperiod.ElementAt(id).delayValue;

            var position1 = setDelay[id].delayValue * NO_OF_RUNS + setClippedSamples[id].csch1;
            var position2 = setDelay[id].delayValue * NO_OF_RUNS + setClippedSamples[id].csch2;
            position1 += clipSamples1;
            position2 += clipSamples2;

            // Integer division splits each position back into delay and clip. Both channels must
            // land on the same delay because one delay is stored per unit and transmitter: offsets
            // 5 and 40 on delay 8 give 261 and 296, delays 8 and 9, and the change is rejected.
            var delay1 = position1 / NO_OF_RUNS;
            var delay2 = position2 / NO_OF_RUNS;
            if (delay1 != delay2)
            {
                await ShowMessage("New trace signal position save failed",
                    $"Failed to save TX{txNo}:RX{rxNo}, not within same delay. Resetting to previous trace position");

                // Rejection clears the change marks on the unit's two traces, and reassigning
                // Traces sorted by Channel raises PropertyChanged.
                Traces.ElementAt(firstTraceIndex).ChangedTrace = 0;
                Traces.ElementAt(firstTraceIndex+1).ChangedTrace = 0;
                Traces = new ObservableCollection<Trace>(Traces.OrderBy(x => x.Channel));
                return;
            }
            // Example: read delay 7 with offsets -10 and -5 gives 214 and 219, delay 6 for both,
            // below _defaultDelay 7, so it is rejected.
            if (delay1 < _defaultDelay)
            {
                await ShowMessage("New trace signal position save failed",
                    $"Failed to save TX{txNo}:RX{rxNo}, delay invalid. Resetting to previous trace position");

                Traces.ElementAt(firstTraceIndex).ChangedTrace = 0;
                Traces.ElementAt(firstTraceIndex + 1).ChangedTrace = 0;
                Traces = new ObservableCollection<Trace>(Traces.OrderBy(x => x.Channel));
                return;
            }
            setClippedSamples[id].txNo = (ushort)txNo;
            setDelay[id].delayValue = (ushort) delay1;
            // Remainders within the delay step, 0 to 31 for non-negative positions.
            setClippedSamples[id].csch1 = (ushort)(position1 - delay1 * NO_OF_RUNS);
            setClippedSamples[id].csch2 = (ushort)(position2 - delay2 * NO_OF_RUNS);

            var delayText = string.Join(",", setDelay);
            var clippedSamplesText = string.Join(",", setClippedSamples);
            _logger.Info(
                $"SetCalibrationSettings for RxModule {_rdSettings.RxModules.ElementAt(rxNo-1)}, Delay {delayText}, ClippedSamples {clippedSamplesText}");
            // Written with a count of 1 to match the single entry; the result is only logged.
            var retDelayPeriod =
                await _miraConnector.SetCalibrationSettingsAsync(_rdSettings.RxModules.ElementAt(rxNo-1).ReceiverHandle, 1, setDelay, setClippedSamples);
            _logger.Info("SetCalibrationSettingsAsync result {}", retDelayPeriod);
        }
        /// <summary>
        /// ResetSignalPositions sets the delays and clippsamples back to the last calibrated values, 
        /// except in the case where calibration of singal positions has not been performed, in which case
        /// the default signalpositions are used.
        /// To initialize the viewmodel back to default positions, use SetDefaultSignalPositionAsync(true)
        /// </summary>
        /// <returns></returns>
        private async Task<bool> ResetSignalPositionAsync()
        {
            var fResult = false;
            try
            {
                var progress = 0.0;
                UpdateCalibrationProgress("Reset to old trace position", progress);
                var cnt = 0;
                // Pairs the n-th module in RxModules with row n of the backup and stops after
                // _noOfRxUnits modules. If no backup was taken, the array access throws and the
                // method returns false. With two units progress reads 0.5, then 1.0.
                foreach (var rxModule in _rdSettings.RxModules)
                {
                    if (cnt == _noOfRxUnits) break;
                    progress = (cnt + 1.0) / _noOfRxUnits;
                    UpdateCalibrationProgress(
                        $"Reset to old calibration settings for RX Unit {cnt + 1} of total {_noOfRxUnits}", progress);
                    
                    var pSigDelayInfo = new CDelayPeriod[_noOfTx];
                    var pClippedSamples = new ClippedSamples[_noOfTx];
                    for (var i = 0; i < _noOfTx; i++)
                    {
                        pSigDelayInfo[i] = _initialDefaultDelays[cnt, i];
                        pClippedSamples[i] = _initialDefaultClippedSamples[cnt, i];
                    }

                    var delayText = string.Join(",", pSigDelayInfo);
                    var clippedSamplesText = string.Join(",", pClippedSamples);
                    _logger.Info(
                        $"SetCalibrationSettings for RxModule {rxModule.Id}, Delay {delayText}, ClippedSamples {clippedSamplesText}");
                    await _miraConnector.SetCalibrationSettingsAsync(rxModule.ReceiverHandle, (uint)_noOfTx, pSigDelayInfo,
                        pClippedSamples);

                    cnt++;
                }

                fResult = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while resetting signal position.");
            }

            return fResult;
        }
        /// <summary>
        /// This method is used for both Init of view model and reset to 
        /// factory default settings. 
        /// </summary>
        /// <param name="fInit"></param>
        /// <returns></returns>
        private async Task<bool> SetDefaultSignalPositionAsync(bool fInit)
        {
            var fResult = false;
            try
            {
                // Both tables are replaced with delay _defaultDelay and zero clip for every unit
                // and transmitter, giving alignment a known base; fInit only changes the progress
                // text.
                _currentDefaultDelays = new CDelayPeriod[_noOfRxUnits, _noOfTx];
                _currentDefaultClippedSamples = new ClippedSamples[_noOfRxUnits, _noOfTx];
                var progress = 0.0;
                UpdateCalibrationProgress(fInit ? "Init default trace position" : "Reset to default trace position", progress);

                for (var j = 0; j < _noOfRxUnits; j++)
                {
                    for (var i = 0; i < _noOfTx; i++)
                    {
                        _currentDefaultDelays[j, i].txNo = (ushort) (i + 1);
                        _currentDefaultDelays[j, i].delayValue = (ushort)_defaultDelay;
                        _currentDefaultClippedSamples[j, i].txNo = (ushort) (i + 1);
                        _currentDefaultClippedSamples[j, i].csch1 = 0;
                        _currentDefaultClippedSamples[j, i].csch2 = 0;
                    }
                }

                // Each unit's full row is written in one call for all _noOfTx transmitters.
                var cnt = 0;
                foreach (var rxModule in _rdSettings.RxModules)
                {
                    if (cnt == _noOfRxUnits) break;
                    progress = (cnt + 1.0) / _noOfRxUnits;
                    UpdateCalibrationProgress(fInit ? $"Init default calibration settings for RX Unit {cnt + 1} of total {_noOfRxUnits}" : "Reset to" + $"default calibration settings for RX Unit {cnt + 1} of total {_noOfRxUnits}", progress);

                    var pSigDelayInfo = new CDelayPeriod[_noOfTx];
                    var pClippedSamples = new ClippedSamples[_noOfTx];
                    for (var i = 0; i < _noOfTx; i++)
                    {
                        pSigDelayInfo[i] = _currentDefaultDelays[cnt, i];
                        pClippedSamples[i] = _currentDefaultClippedSamples[cnt, i];
                    }

                    await _miraConnector.SetCalibrationSettingsAsync(rxModule.ReceiverHandle, (uint)_noOfTx, pSigDelayInfo, pClippedSamples);

                    cnt++;
                }

                fResult = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while setting default signal position.");
            }

            return fResult;
        }

        /// <summary>
        /// This method reads the current delayperiod and clippedsamples from MIRA System
        /// and sets the _currentDefaultDelays and _currentDefaultClippedSamples datastructures.
        /// These structures contains signalpositions, either previously calibrated values or
        /// factory default values. To view the current signal positions, the calling function
        /// must call the method FetchTracesAsync().
        /// </summary>
        /// <returns></returns>
        protected virtual async Task<bool> ReadCurrentSignalPositionAsync()
        {
            _logger.Debug("Reading current signal positions from MIRA System.");
            // Fresh zeroed tables; on failure they are set to null, so ProcessTrace throws rather
            // than show stale positions.
            _currentDefaultDelays = new CDelayPeriod[_noOfRxUnits, _noOfTx];
            _currentDefaultClippedSamples = new ClippedSamples[_noOfRxUnits, _noOfTx];

            var fResult = false;
            try
            {
                // rxIdx counts modules in RxModules order and is the table row; the loop stops
                // after _noOfRxUnits modules.
                var rxIdx = 0;
                foreach (var rxModule in _rdSettings.RxModules)
                {
                    if (rxIdx == _noOfRxUnits)
                    {
                        break;
                    }

                    // Progress is module Id over module count, capped at 1.0; module 2 of 4 gives
                    // 0.5.
                    var progress = rxModule.Id / (double)_rdSettings.RxModules.Count > 1.0
                        ? 1.0
                        : (double)rxModule.Id / _rdSettings.RxModules.Count;
                    var message = $"Reading current calibration settings for RX Unit {rxModule.Id} of total {_rdSettings.RxModules.Count}";
                    UpdateCalibrationProgress(message, progress);

                    _logger.Trace(message);

                    var pSigDelayInfo = new CDelayPeriod[_noOfTx];
                    var pClippedSamples = new ClippedSamples[_noOfTx];
                    // The request is the zeroed row with transmitter numbers 1 to _noOfTx; the
                    // reply's delayperiod and ClippedSamples arrays are read back by the same
                    // index.
                    for (var i = 0; i < _noOfTx; i++)
                    {
                        pSigDelayInfo[i] = _currentDefaultDelays[rxIdx, i];
                        pSigDelayInfo[i].txNo = (ushort)(i + 1);
                        pClippedSamples[i] = _currentDefaultClippedSamples[rxIdx, i];
                        pClippedSamples[i].txNo = (ushort)(i + 1);
                    }

                    var delayText = string.Join(",", pSigDelayInfo);
                    var clippedSamplesText = string.Join(",", pClippedSamples);
                    _logger.Info(
                        $"SetCalibrationSettings for RxModule {rxModule.Id}, nr of tx {_noOfTx} Delay {delayText}, ClippedSamples {clippedSamplesText}");
                    var getsignalOffsetTable = await _miraConnector.GetCalibrationSettingsAsync(rxModule.ReceiverHandle,
                        (uint)_noOfTx, pSigDelayInfo, pClippedSamples);

                    // Transmitter numbers are set by index, not taken from the reply.
                    for (var k = 0; k < _noOfTx; k++)
                    {
                        _currentDefaultDelays[rxIdx, k].txNo = (ushort)(k + 1);
                        _currentDefaultDelays[rxIdx, k].delayValue = getsignalOffsetTable.delayperiod[k].delayValue;
                        _currentDefaultClippedSamples[rxIdx, k].txNo = (ushort)(k + 1);
                        _currentDefaultClippedSamples[rxIdx, k].csch1 = getsignalOffsetTable.ClippedSamples[k].csch1;
                        _currentDefaultClippedSamples[rxIdx, k].csch2 = getsignalOffsetTable.ClippedSamples[k].csch2;
                    }

                    rxIdx++;
                }

                // Backup initial signal positions, in case of reset, to be able to set back to initial trace positions
                // E.g after line reflection
                if (_initialDefaultDelays == null)
                {
                    // Taken only once per view model, so ResetSignalPositionAsync returns to the
                    // first positions read. If that first read happens inside RunCalibrationAsync,
                    // right after the defaults were written, the backup holds the defaults.
                    _logger.Info("Backing up original signal position values to allow for reset.");
                    _initialDefaultDelays = new CDelayPeriod[_noOfRxUnits, _noOfTx];
                    _initialDefaultClippedSamples = new ClippedSamples[_noOfRxUnits, _noOfTx];
                    rxIdx = 0;
                    foreach (var rxModule in _rdSettings.RxModules)
                    {
                        if (rxIdx == _noOfRxUnits)
                        {
                            break;
                        }
                        for (var i = 0; i < _noOfTx; i++)
                        {
                            _initialDefaultDelays[rxIdx, i].txNo = _currentDefaultDelays[rxIdx, i].txNo;
                            _initialDefaultDelays[rxIdx, i].delayValue = _currentDefaultDelays[rxIdx, i].delayValue;
                            _initialDefaultClippedSamples[rxIdx, i].txNo = _currentDefaultClippedSamples[rxIdx, i].txNo;
                            _initialDefaultClippedSamples[rxIdx, i].csch1 = _currentDefaultClippedSamples[rxIdx, i].csch1;
                            _initialDefaultClippedSamples[rxIdx, i].csch2 = _currentDefaultClippedSamples[rxIdx, i].csch2;
                        }

                        rxIdx++;
                    }
                }

                fResult = true;
            }
            catch (Exception e)
            {
                // With the tables null, later ProcessTrace calls fail into the handler in
                // GetNewTraces, which leaves Traces empty and makes GetCurrentSignalPositions
                // report false.
                _currentDefaultDelays = null;
                _currentDefaultClippedSamples = null;
                _logger.Error(e, "Failure while reading in signal positions.");
            }

            return fResult;
        }

        /// <summary>
        /// Reads positions, then fetches and processes traces; traces are fetched even when the
        /// read failed.
        /// </summary>
        private async Task<bool> GetCurrentSignalPositions()
        {
            var status = false;

            Traces.Clear();
            try
            {
                // Sized from the counts CheckSystemReady set last; a trace RXno or TXno beyond
                // these bounds throws in GetNewTraces.
                _newPreCalTraces = new Trace[_noOfRxUnits * 2, _noOfTx];
                var positionsRead = await ReadCurrentSignalPositionAsync();

                // Both flags on, so every fetched trace is processed for display and stored for
                // FindBestTraceAlignmentAsync.
                _calibrateSignalPosition = true;
                _displayNewSignalPosition = true;
                await GetNewTraces();

                // GetNewTraces fills Traces only when the traces were fetched and processed.
                status = positionsRead && Traces.Count > 0;
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show($"Errors detected\nTrace position will be aborted and reverted to default values ({_defaultDelay},0,0)", "Please check the MIRA System configuration!", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                _logger.Error(e, "Failure while fetching current signal position.");
            }

            return status;
        }

        /// <summary>
        /// A NoChannelsConfigured result returns with Traces empty. Any failure shows a message box
        /// and also leaves Traces empty, because it is assigned only after every trace has been
        /// handled.
        /// </summary>
        private async Task GetNewTraces()
        {
            _logger.Debug("Get new traces.");

            Traces.Clear();
            try
            {
                _noOfChReceived = 0;

                var traces = await _miraConnector.GetTracesAsync();

                if (traces.Status == TraceCollection.ResultStatus.NoChannelsConfigured)
                {
                    return;
                }

                foreach (var trace in traces)
                {
                    // Every trace is patched, also outside calibration mode, so displayed traces
                    // carry RXno and TXno.
                    PatchTraceWithChannelData(trace);
                    if (_calibrateSignalPosition)
                    {
                        _logger.Trace("Float samples = [" + GetDebugFloatSamplesArray(trace.FloatSamples) + "]");
                        if (_displayNewSignalPosition)
                        {
                            ProcessTrace(trace);
                            // Stored under the channel and transmitter that
                            // PatchTraceWithChannelData set; a later trace with the same pair
                            // replaces the earlier one.
                            _newPreCalTraces[trace.RXno - 1, trace.TXno - 1] = trace;
                        }
                        else
                        {
                            // Only one channel in RX unit, display that one, and save for later
                            if (_noOfChReceived != _noOfRxUnits * 2)
                            {
                                _newPreCalTraces[trace.RXno - 1, trace.TXno - 1] = trace;
                            }
                        }

                        _noOfChReceived++;
                    }
                }
                // Sorted by transmitter, then channel: all Tx1 traces by channel come before the
                // Tx2 traces.
                Traces = new ObservableCollection<Trace>(traces.OrderBy(x => x.TXno).ThenBy(x => x.Channel));
                    
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show($"Errors detected\nTrace position will be aborted and reverted to default values ({_defaultDelay},0,0)", "Please check the MIRA System configuration!", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                _logger.Error(e, "Failure while fetching traces for signal calibration");
            }
        }

        /// <summary>
        /// Computes one delay and two clip offsets per receiver unit and transmitter from
        /// first-peak positions, writes them into the current tables, and counts the cases that
        /// could not be placed exactly. firstPeak is indexed [channel - 1, transmitter - 1]. Module
        /// Ids serve as 1-based unit rows, so an Id above _noOfRxUnits with a selected channel
        /// throws and Result stays false.
        /// </summary>
        private SignalPositionResult CalculateTraceAlignment(int[,] firstPeak)
        {
            var retVal = new SignalPositionResult {Result = false, ClipError = 0, DelayError = 0, OutOfRange = "", BestOption = ""};
            
            try
            {
                var txIndex = 0;
                while (txIndex < _noOfTx)
                {
                    foreach (var rxModule in _rdSettings.RxModules)
                    {
                        // Unit Id 2 owns channels 3 and 4.
                        var ch1 = ((rxModule.Id - 1) * 2) + 1;
                        var ch2 = ((rxModule.Id - 1) * 2) + 2;

                        var vc1 = _rdSettings.VirtualChannels.Where(x => x.ChannelSelected).FirstOrDefault(x => x.TransmitterId == txIndex + 1 && x.ReceiverId == ch1);
                        var vc2 = _rdSettings.VirtualChannels.Where(x => x.ChannelSelected).FirstOrDefault(x => x.TransmitterId == txIndex + 1 && x.ReceiverId == ch2);

                        // Pairs where neither channel is selected leave the tables untouched.
                        if (vc1 != null || vc2 != null)
                        {
                            var first_Peak1 = firstPeak[ch1-1, txIndex];
                            var first_Peak2 = firstPeak[ch2-1, txIndex];
                            // A unit with one selected channel copies that channel's peak to the
                            // other, so both land on the same delay and no error is counted.
                            if (vc1 == null)
                            {
                                first_Peak1 = first_Peak2;
                            }
                            if (vc2 == null)
                            {
                                first_Peak2 = first_Peak1;
                            }

                            var delay = _defaultDelay;
                            var cs1 = 0;
                            var cs2 = 0;

                            // The base is delay _defaultDelay with zero clip, the values
                            // RunCalibrationAsync writes before taking the traces, shifted by each
                            // peak's distance from the zero level. Example: peak 40 at zero level
                            // 30 gives diff 10, n = 7*32 + 10 = 234, delay 7 and clip 10.
                            var firstPeakDiff1 = first_Peak1 - ZeroLevelSampleOffset;
                            var firstPeakDiff2 = first_Peak2 - ZeroLevelSampleOffset;

                            var n1 = (delay) * NO_OF_RUNS + cs1 + firstPeakDiff1;
                            var n2 = (delay) * NO_OF_RUNS + cs2 + firstPeakDiff2;

                            // The divisor 32 matches NO_OF_RUNS; for non-negative n the remainder
                            // below is 0 to 31.
                            var delay1 = (uint)Math.Floor(Math.Abs(n1 / 32f));
                            var delay2 = (uint)Math.Floor(Math.Abs(n2 / 32f));

                            cs1 = n1 - (int)(delay1 * NO_OF_RUNS);
                            cs2 = n2 - (int)(delay2 * NO_OF_RUNS);

                            // Peaks more than 32 samples apart cannot share one delay; diffs 5 and
                            // 45 differ by 40. The case is counted as a delay error and skipped,
                            // so this unit and transmitter keep whatever the tables already held.
                            if (Math.Abs(firstPeakDiff1 - firstPeakDiff2) > NO_OF_RUNS)
                            {                      
                                _logger.Info($"Z-Lev:{ZeroLevelSampleOffset}: Perfect trace position not possible for RxModule: {rxModule.Id}. The difference in channel 1 and 2 {Math.Abs(firstPeakDiff1 - firstPeakDiff2)} is larger than NoOfRuns {NO_OF_RUNS}. Using optimal settings for ch1");
                                retVal.OutOfRange = retVal.OutOfRange + (retVal.OutOfRange == "" ? "" : ",") +
                                                    $"TX{txIndex + 1}:RXUnit{rxModule.Id}";
                                retVal.DelayError++;
                                continue;
                            }
                            
                            // Here the peaks are within 32 samples but fall on different delay
                            // steps. The average position picks the shared delay. The channel on
                            // the other step is pinned to that step's edge: 31 if it lay later, 0
                            // if it lay earlier. Example: n1 = 250 (delay 7, clip 26) and n2 = 260
                            // (delay 8, clip 4) average to 255, so sharedDelay = 7, cs1 stays 26 and
                            // cs2 becomes 31.
                            if (delay1 != delay2)
                            {
                                var sharedDelay = (uint)Math.Floor(Math.Abs((n1 + n2) / 2 / 32f));
                                //Take the best solution that gives a perfect calibration for both channelss. Must be 32 samples between the peaks,
                                //and the peaks should only close our far from the middle of the RunsNr (0 or maxSamples). 
                                if (delay1 == sharedDelay)
                                {
                                    cs2 = (delay2 > sharedDelay ? 31 : 0);
                                }
                                else
                                {
                                    cs1 = (delay1 > sharedDelay ? 31 : 0);
                                }
                                delay1 = sharedDelay;
                                delay2 = sharedDelay;
                                retVal.BestOption = retVal.BestOption + (retVal.BestOption == "" ? "" : ",") +
                                                    $"TX{txIndex + 1}:RXUnit{rxModule.Id}";
                                retVal.ClipError++;

                            } 

                            // Written only for units with a selected channel; the txNo fields keep
                            // what the read stored.
                            _currentDefaultDelays[rxModule.Id - 1, txIndex].delayValue = (ushort)delay1;
                            _currentDefaultClippedSamples[rxModule.Id - 1, txIndex].csch1 = (ushort)cs1;
                            _currentDefaultClippedSamples[rxModule.Id - 1, txIndex].csch2 = (ushort)cs2;
                        }
                    }

                    txIndex++;
                }
                retVal.Result = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while calculating tracealignment.");
            }

            return retVal;
        }

        /// <summary>
        /// Searches for a zero level at which every unit's two peaks fit one delay, then writes the
        /// resulting tables to the device one unit and transmitter at a time. Returns false on
        /// cancellation at any progress update or on any exception; _calibrationSettingsWritten
        /// tells the caller whether writing had begun.
        /// </summary>
        private async Task<bool> FindBestTraceAlignmentAsync()
        {
            var status = false;
            try
            {
                var zeroLevelAutoUpdate = true;
                var startZeroLevel = ZeroLevelSampleOffset;
                var progress = 0.0;
                // Rows are receiver channels and columns transmitters, matching _newPreCalTraces.
                var firstPeak = new int[_noOfRxUnits * 2, _noOfTx];

                // Each selected pair's first peak comes from the zero-level routine applied to its
                // stored pre-calibration trace; unselected pairs get 0.
                for (var i = 0; i < _noOfTx; i++)
                {
                    for (var j = 0; j < _noOfRxUnits * 2; j++)
                    {
                        var vc = _rdSettings.VirtualChannels.Where(x => x.ChannelSelected && x.TransmitterId == i + 1 && x.ReceiverId == j + 1).FirstOrDefault();
                        if (vc != null)
                        {
                            firstPeak[j, i] = UtilityMethods.CalculateZerolevel(_newPreCalTraces[j, i]);
                        }
                        else
                        {
                            firstPeak[j, i] = 0;
                        }
                    }
                }

                progress = 0.0;
                // A false return means the token was cancelled; nothing has been written to the
                // device yet at this point.
                if (!UpdateCalibrationProgress($"Calculating optimal trace positions starting from ZeroLevel={ZeroLevelSampleOffset}", progress)) return false;

                var alignmentFound = false;
                var progressText = "Calculating ";
                var resultsByZeroLevel = new Dictionary<int, SignalPositionResult>();
                var passIndex = 0;
                // alignmentFound turns true once a pass reports no clip or delay errors. Otherwise
                // ZeroLevelSampleOffset rises by one per pass. Starting from 30, as
                // RunCalibrationAsync sets it, the loop stops after the pass at 62, once the
                // offset is more than NO_OF_RUNS past the start, so at most 33 passes run.
                while (!alignmentFound)
                {
                    // Progress per pass, out of the 33 passes the loop can run.
                    progress = (passIndex++ + 1.0) / 33;
                    if (!UpdateCalibrationProgress(progressText + $"optimal trace positions using ZeroLevel={ZeroLevelSampleOffset}", progress)) return false;

                    var result = CalculateTraceAlignment(firstPeak);
                    
                    if (!result.Result)
                    {
                        _logger.Error("CalculateSigPosAsync failed");
                        throw new Exception("CalculateSigPosAsync failed");
                    }
                    
                    // Each pass uses a new offset, so keys never repeat.
                    resultsByZeroLevel.Add(ZeroLevelSampleOffset, result);
                    if ((result.ClipError + result.DelayError > 0) & zeroLevelAutoUpdate)
                    {
                        progressText = "Could not find optimal trace position for ZeroLevel=" + ZeroLevelSampleOffset +
                                  ".\nRecalculating with ZeroLevel=" + (ZeroLevelSampleOffset + 1) + ".";
                        ZeroLevelSampleOffset += 1;
                    }
                    else
                    {
                        alignmentFound = true;
                    }

                    if (ZeroLevelSampleOffset - startZeroLevel > NO_OF_RUNS)
                    {
                        break;
                    }
                }

                // The search ran out without an exact fit. Each offset is scored as clip errors
                // plus ten times delay errors, so one delay error weighs as much as ten clip
                // errors. For example, 3 clip errors and 1 delay error score 13, which beats 2
                // delay errors at 20. The strict comparison keeps the lowest offset on ties, and
                // the alignment is computed again for the offset chosen.
                if (!alignmentFound)
                {
                    var lowestErrorKey = -1;
                    var lowestError = 9999;
                    foreach (var pair in resultsByZeroLevel)
                    {
                        var newError = pair.Value.ClipError + (pair.Value.DelayError * 10);
                        if (newError < lowestError)
                        {
                            lowestError = newError;
                            lowestErrorKey = pair.Key;
                        }
                    }
                    ZeroLevelSampleOffset = lowestErrorKey;
                    // The recomputed tables are the ones written below. Entries that hit a delay
                    // error at this offset are not rewritten and keep the values an earlier pass
                    // left.
                    CalculateTraceAlignment(firstPeak);
                    _logger.Info(
                        $"Failed to found a perfect calibration by adjusting ZeroLevel offset, using {ZeroLevelSampleOffset} for the best fit");
                    zeroLevelAutoUpdate = false;
                }
                else
                {
                    progress = 1.0;
                    if (!UpdateCalibrationProgress($"Found optimal trace alignment using ZeroLevelSampleOffset {ZeroLevelSampleOffset}", progress)) return false;

                    _logger.Info("Found perfect settings for signal calibration on all channels");
                }

                progress = 0.0;
                if (!UpdateCalibrationProgress("Updating new delay and clip settings for RX Units", progress)) return false;
                // Set before the first write so a failure or cancellation part-way through lets
                // RunCalibrationAsync restore the backup.
                _calibrationSettingsWritten = true;

                // Transmitters outside, units inside: one SetCalibrationSettingsAsync call per
                // pair, each with a single entry. Progress is per transmitter, so with 3
                // transmitters it reads 1/3, 2/3, then 1.
                for (var txCol = 0; txCol < _noOfTx; txCol++)
                {
                    progress = (txCol + 1.0) / _noOfTx;
                    var rxModCount = 0;
                    foreach (var rxModule in _rdSettings.RxModules)
                    {
                        if (rxModCount == _noOfRxUnits)
                        {
                            break;
                        }

                        if (!UpdateCalibrationProgress($"Using ZeroLevel {ZeroLevelSampleOffset}. Updating new delay and clip settings for RX Units for TX{txCol + 1}", progress)) return false;

                        var delayInfo = new CDelayPeriod[1];
                        var samples = new ClippedSamples[1];
                        delayInfo[0].txNo = (ushort)(txCol + 1);
                        delayInfo[0].delayValue = _currentDefaultDelays[rxModCount, txCol].delayValue;
                        samples[0].txNo = (ushort)(txCol + 1);
                        samples[0].csch1 = _currentDefaultClippedSamples[rxModCount, txCol].csch1;
                        samples[0].csch2 = _currentDefaultClippedSamples[rxModCount, txCol].csch2;

                        var delayText = string.Join(",", delayInfo);
                        var clippedSamplesText = string.Join(",", samples);
                        _logger.Info(
                            $"SetCalibrationSettings for RxModule {_rdSettings.RxModules.ElementAt(rxModule.Id-1)}, Delay {delayText}, ClippedSamples {clippedSamplesText}");
                        await _miraConnector.SetCalibrationSettingsAsync(rxModule.ReceiverHandle, 1, delayInfo, samples);

                        rxModCount++;
                    }
                }

                // Settings are finalized once after all writes; clearing _calibrateSignalPosition
                // ends calibration mode until GetCurrentSignalPositions sets it again.
                await _miraConnector.FinalizeSettingsAsync();
                
                _calibrateSignalPosition = false;
                status = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while finding best tracealignment.");
            }

            return status;
        }

        /// <summary>
        /// Builds trace properties through the connector and sends them to the receiver at a
        /// module's IP address. If CreateTraceProperty returns null, the module's existing
        /// ReceiverSettings are sent. Exceptions are logged and not rethrown, so callers continue.
        /// </summary>
        protected virtual async Task<bool> UpdateReceiverSettingsAsync(ushort nrOfRuns, ushort nrOfStacks, ushort nrOfSamples)
        {
            _logger.Info("Update receiver settings: Runs {}, Stacks {}, Samples {} ...", nrOfRuns, nrOfStacks, nrOfSamples);
            var status = false;
            try
            {
                foreach (var rxModule in _rdSettings.RxModules)
                {
                    var traceProperty = _miraConnector.CreateTraceProperty(nrOfRuns, nrOfStacks, nrOfSamples);
                    if (traceProperty != null)
                    {
                        rxModule.ReceiverSettings = traceProperty.GetValueOrDefault();
                    }
                    _logger.Debug("Sending receiver settings to module {} with ip adress {}, ...", rxModule.Id, rxModule.IpAddress);
                    var res = await _miraConnector.SetReceiverSettingsAsync(rxModule.IpAddress, rxModule.ReceiverSettings);
                    _logger.Debug("... result {}", res);
                    break;

                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure sending receiver settings.");
            }

            return (status);
        }

        /// <summary>
        /// Updates the shared dialog when one exists and returns false once the current token
        /// source is cancelled; callers return early on false. With no dialog or no token source it
        /// just returns true.
        /// </summary>
        protected bool UpdateCalibrationProgress(string message, double progress)
        {
            _calibrationProgressController?.SetProgress(progress);
            _calibrationProgressController?.SetMessage(message);
            if (_cancelCalibrationTokenSource?.IsCancellationRequested ?? false)
            {
               return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the cancelable progress dialog and stores it in the shared field, so the running
        /// calibration's progress updates appear in it. It polls every 100 ms: a cancel click
        /// cancels the token, then it keeps waiting until App.IsSignalCalibrating clears, and
        /// finally closes the dialog if it is still open.
        /// </summary>
        private async Task CancelCalibrationProcessAsync(string title, string message)
        {
            var window = System.Windows.Application.Current.MainWindow as MetroWindow;
            _calibrationProgressController = await DialogManager.ShowProgressAsync(window, title, message, true);
            while (_cancelCalibrationTokenSource.IsCancellationRequested == false && App.IsSignalCalibrating)
            {
                // The first loop ends on a cancel or when the run finishes; the second covers the
                // time the run needs to stop after a cancel.
                if (_calibrationProgressController?.IsCanceled ?? false)
                {
                    _cancelCalibrationTokenSource?.Cancel();
                }
                await Task.Delay(100);
            }
            while (App.IsSignalCalibrating)
            {
                await Task.Delay(100);
            }
            if (_calibrationProgressController?.IsOpen ?? false)
            {
                await _calibrationProgressController.CloseAsync();
            }
        }

        /// <summary>
        /// Awaits the message dialog on the main window, so callers continue only after it is
        /// dismissed.
        /// </summary>
        protected async Task ShowMessage(string title, string message)
        {
            var window = System.Windows.Application.Current.MainWindow as MetroWindow;
            await DialogManager.ShowMessageAsync(window, title, message);
        }

        /// <summary>
        /// Runs a full automatic calibration and returns whether the new positions were written.
        /// App.IsSignalCalibrating must be set before the first await. CancelCalibrationProcessAsync
        /// starts right after this method yields and polls the flag, and it would close its dialog
        /// at once if the flag were still false.
        /// </summary>
        private async Task<bool> RunCalibrationAsync()
        {
            var calibrated = false;
            App.IsSignalCalibrating = true;
            try
            {
                // Defaults are written before any trace is taken so CalculateTraceAlignment can
                // measure every peak against delay _defaultDelay with zero clip.
                await UpdateReceiverSettingsAsync(NO_OF_RUNS, 1, NO_OF_SAMPLES);
                await SetDefaultSignalPositionAsync(true);
                await UpdateShootingTableAsync();
                await _miraConnector.FinalizeSettingsAsync();

                // This read also takes the backup if none exists yet; at this point that backup
                // would be the defaults just written.
                if (!await GetCurrentSignalPositions())
                {
                    await ShowMessage("Failed reading current trace positions settings",
                        "Failed reading signal position settings from MIRA System.");
                }
                else
                {
                    // The zero-level search starts at 30 and rises by one per failed pass.
                    ZeroLevelSampleOffset = 30;
                    if (!await FindBestTraceAlignmentAsync())
                    {
                        // The backup is restored only when writing had begun; a failure before
                        // that leaves the defaults written above in place.
                        if (_calibrationSettingsWritten)
                        {
                            await ResetSignalPositionAsync();
                        }
                    }
                    else
                    {
                        calibrated = true;
                        // After success the shooting table is sent again and the new positions and
                        // traces are read back for display; a failed read-back is reported but the
                        // run still counts as calibrated.
                        await UpdateShootingTableAsync();
                        await _miraConnector.FinalizeSettingsAsync();
                        if (!await GetCurrentSignalPositions())
                        {
                            await ShowMessage("Failed reading new trace positions settings",
                                "Failed reading new signal position settings from MIRA System.");
                        }
                    }
                }
            }
            finally
            {
                // Clearing the flag lets CancelCalibrationProcessAsync leave its wait loops, also
                // when a step above throws.
                App.IsSignalCalibrating = false;
            }
            // CancelCalibrationProcessAsync also closes the dialog after the flag clears; the
            // IsOpen check lets either side close it.
            if (_calibrationProgressController?.IsOpen ?? false)
            {
                await (_calibrationProgressController?.CloseAsync());
            }
            return calibrated;
        }

        /// <summary>
        /// Builds one row per project receiver, indexed by ReceiverId - 1, with one cell per
        /// transmitter holding the DisplayId of the selected channel on that pair, and sends only
        /// rows that got a cell. Example: four receivers, two transmitters, selected (Rx1,Tx1)
        /// DisplayId 1, (Rx1,Tx2) 2 and (Rx3,Tx1) 3 give rows 0 and 2 with cells 1,2 and 3,0, so
        /// two wires are sent. A ReceiverId beyond the receiver count throws, is logged, and
        /// returns false.
        /// </summary>
        private async Task<bool> UpdateShootingTableAsync()
        {
            _logger.Info("Updating shooting table.");
            var status = false;
            try
            {
                var receivercount = _rdSettings.ProjectSettings.Receivers.Count;
                // The transmitter count includes transmitters of unselected channels, so every row
                // has a cell for each of them.
                var transmittercount = _rdSettings.VirtualChannels.DistinctBy(vc => vc.TransmitterId).Count();

                var shootingTable = new ShootingtableRow[receivercount];
                foreach (var vc in _rdSettings.VirtualChannels.Where(x => x.ChannelSelected && x.Receiver.RxUnit != null))
                {
                    // The first selected channel of a receiver creates its row and sets the unit
                    // address and channel index; later channels only fill cells.
                    if (shootingTable[vc.ReceiverId - 1].Cells == null)
                    {
                        shootingTable[vc.ReceiverId - 1].Cells = new uint[transmittercount];
                        shootingTable[vc.ReceiverId - 1].UnitIp = vc.Receiver.RxUnit.IpAddress;
                        shootingTable[vc.ReceiverId - 1].ChannelId = vc.Receiver.Index;
                    }
                    shootingTable[vc.ReceiverId - 1].Cells[vc.TransmitterId - 1] = (vc.ChannelSelected ? uint.Parse(vc.DisplayId.ToString()) : 0);
                }
                
                var tableValues = new List<uint>();
                uint noOfWires = 0;
                // noOfWires counts the receivers that have at least one selected channel with a
                // unit.
                foreach (var row in shootingTable)
                {
                    if (row.Cells != null)
                    {
                        tableValues.AddRange(row.GetRow());
                        noOfWires++;
                    }
                }
                _logger.Debug($"Updating shooting table. Transmittercount {transmittercount}, receivercount {receivercount}, shooting table {string.Join(":", tableValues)} ...");
                await _miraConnector.SendShootingTableAsync((uint)transmittercount, noOfWires,
                    tableValues.ToArray());

                _logger.Debug("... finalize settings ...");
                await _miraConnector.FinalizeSettingsAsync();
                _logger.Debug("... shooting table updated.");

                // True only when both the send and the finalize completed.
                status = true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failure while updating shooting table.");
            }

            return status;
        }

        /// <summary>
        /// Writes defaults and reads positions and traces back with App.IsSignalCalibrating raised,
        /// then closes the shared dialog if it is still open.
        /// </summary>
        private async Task ResetCalibrationAsync()
        {
            App.IsSignalCalibrating = true;
            await SetDefaultSignalPositionAsync(true);
            await GetCurrentSignalPositions();
            App.IsSignalCalibrating = false;
            if (_calibrationProgressController?.IsOpen ?? false)
            {
                await (_calibrationProgressController?.CloseAsync());
            }
        }

        /// <summary>
        /// Wraps GetCurrentSignalPositions with App.IsSignalCalibrating raised and closes the
        /// shared dialog afterwards; the success flag is dropped, so callers cannot tell a failed
        /// read.
        /// </summary>
        private async Task GetCurrentSettingsAsync()
        {
            App.IsSignalCalibrating = true;
            await GetCurrentSignalPositions();
            App.IsSignalCalibrating = false;
            if (_calibrationProgressController?.IsOpen ?? false)
            {
                await (_calibrationProgressController?.CloseAsync());
            }
        }

        /// <summary>
        /// True when any displayed trace carries a nonzero ChangedTrace mark; an empty Traces gives
        /// false.
        /// </summary>
        private bool IsSignalPositionUpdated()
        {
            var updated = false;
            foreach (var trace in Traces)
            {
                if (trace.ChangedTrace != 0)
                {
                    updated = true;
                    break;
                }
            }
            return updated;
        }

        /// <summary>
        /// Clears the change marks on the displayed traces only; nothing is sent to the device.
        /// </summary>
        private void ResetSignalPosition()
        {
            foreach (var trace in Traces)
            {
                if (trace.ChangedTrace != 0)
                {
                    trace.ChangedTrace = 0;
                }
            }
        }

        /// <summary>
        /// Ready means a receiver module with channels and a nonzero IP address, at least one
        /// selected project channel, and a live connection. Only then are _noOfRxUnits and _noOfTx
        /// recomputed; otherwise they keep earlier values. Example: receiver ids 1 to 4 and
        /// transmitters 1 to 3 give two units and three transmitters; three receiver ids give one
        /// unit.
        /// </summary>
        private bool CheckSystemReady()
        {
            if (_rdSettings.RxModules == null)
            {
                return false;
            }
            var rxUnitReady = _rdSettings.RxModules.FirstOrDefault(x => x.NumberOfChannels > 0 && x.IpAddress != 0) != null;

            var channelsSelected = _rdSettings.ProjectSettings.SelectedChannels.Count > 0;
            var result =  rxUnitReady && channelsSelected && _isSystemConnected;
            if (result)
            {
                _noOfRxUnits = _rdSettings.VirtualChannels.DistinctBy(vc => vc.ReceiverId).Count() / 2;
                _noOfTx = _rdSettings.VirtualChannels.DistinctBy(vc => vc.TransmitterId).Count();
            }
            return result;
        }

        /// <summary>
        /// Each get builds a new RelayCommand. Readiness is stored in SystemReady as it is checked,
        /// so the view reflects a failed check.
        /// </summary>
        public RelayCommand CalibrateSignalPositionCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    if (!(SystemReady = CheckSystemReady()))
                    {
                        await ShowMessage("MIRA System not ready",
                            "Verify that MIRA System is started and connection (ethernet cable) with MIRA Controller unit is connected.");
                        return;
                    }

                    var window = System.Windows.Application.Current.MainWindow as MetroWindow;
                    // A Negative answer ends the command before anything is sent.
                    if (await window.ShowMessageAsync("Start calibration",
                        "Start automatic calibration of signal positions?", MessageDialogStyle.AffirmativeAndNegative) ==
                        MessageDialogResult.Negative)
                    {
                        return;
                    }

                    var calibrated = false;
                    try
                    {
                        StopWatchHandler.StopClockInMainViewToPreventRestart(this.GetType().Name);
                        InitializeCancellationTokenSource();

                        // Started without awaiting so the dialog loop below can run alongside it
                        // on the UI thread. Its completion is seen through
                        // App.IsSignalCalibrating. Its task is awaited once that loop has ended,
                        // so its exceptions reach the catch below.
                        var calibration = RunCalibrationAsync();
                        await CancelCalibrationProcessAsync("Automatic trace position alignment",
                            "Preparing for automatic trace position alignment.");
                        calibrated = await calibration;
                        // Storing current calibrated channels to know when new calibration is required from UI.
                        if (calibrated)
                        {
                            // The selection is saved only after a run that reports success; an
                            // exception anywhere leaves calibrated false, and so
                            // SignalCalibrationUpdated false.
                            MIRAController.Properties.Settings.Default.CalibratedChannels =
                                (List<string>)_rdSettings.ProjectSettings.SelectedChannels;
                            MIRAController.Properties.Settings.Default.Save();
                        }
                        // The main view clock restarts only when no exception was thrown.
                        StopWatchHandler.RestartClockInMainView(this.GetType().Name);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failure while executing calibrate signalposition command.");
                        await ShowMessage("Unexpected error", "Trace position alignment failed !\nVerify MIRA System configuration and rerun trace alignment or check manual trace alignments.");
                    }

                    SignalCalibrationUpdated = calibrated;
                },
                () => true);
            }
        }

        /// <summary>
        /// Writes the backed-up initial positions back, resends the shooting table, finalizes, and
        /// reads positions and traces again for display. A failed restore is logged inside
        /// ResetSignalPositionAsync and the remaining steps still run.
        /// </summary>
        public RelayCommand ResetSignalPositionCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    if (!CheckSystemReady())
                    {
                        await ShowMessage("MIRA System not ready",
                            "Verify that MIRA System is started and connection (ethernet cable) with MIRA Controller unit is connected.");
                        return;
                    }

                    var window = System.Windows.Application.Current.MainWindow as MetroWindow;

                    if (await window.ShowMessageAsync("Reset signal positions",
                        "Reset signal positions to previous calibrated values?",
                        MessageDialogStyle.AffirmativeAndNegative) == MessageDialogResult.Negative) return;

                    try
                    {
                        StopWatchHandler.StopClockInMainViewToPreventRestart(this.GetType().Name);
                        InitializeCancellationTokenSource();
                        // Stored in the shared field so ResetSignalPositionAsync and the read can
                        // update its message.
                        _calibrationProgressController = await DialogManager.ShowProgressAsync(window, "Please wait",
                            "Retrieving traces for signal calibration", true);
                        _calibrationProgressController.SetIndeterminate();

                        await ResetSignalPositionAsync();
                        await UpdateShootingTableAsync();
                        await _miraConnector.FinalizeSettingsAsync();
                        await GetCurrentSettingsAsync();

                        if (_calibrationProgressController.IsOpen)
                        {
                            await (_calibrationProgressController?.CloseAsync());
                        }

                        // After a reset the page no longer reports an updated calibration.
                        SignalCalibrationUpdated = false;
                        StopWatchHandler.RestartClockInMainView(this.GetType().Name);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failure while executing reset signalposition command.");
                        await ShowMessage("Unexpected error", "Trace position alignment failed !\nVerify MIRA System configuration and rerun trace alignment or check manual trace alignments.");
                    }
                },
                () => true);
            }
        }

        /// <summary>
        /// Reads the current line adjustment, asks for a new value and writes it only when it
        /// parses and lies within MIN_LINE_ADJUSTMENT to MAX_LINE_ADJUSTMENT. A cancelled input
        /// dialog returns null and nothing is done.
        /// </summary>
        public RelayCommand SetLineAdjustmentCommand
        {
            get
            {
                return new RelayCommand(async () =>
                {
                    if (!CheckSystemReady())
                    {
                        await ShowMessage("MIRA System not ready",
                            "Verify that MIRA System is started and connection (ethernet cable) with MIRA Controller unit is connected.");
                        return;
                    }

                    try
                    {
                        var window = System.Windows.Application.Current.MainWindow as MetroWindow;
                        var currentDelay = await _miraConnector.GetDelayAdjustmentAsync();
                        _logger.Info("Set line adjustment value, current value set in MIRA System is {}", currentDelay);
                        var result = await window.ShowInputAsync("Set line adjustment value", $"Current value set in MIRA System is {currentDelay}. Input new value ({MIN_LINE_ADJUSTMENT} - {MAX_LINE_ADJUSTMENT})?");
                        if (result != null)
                        {
                            var delayValue = (uint)0;
                            var valid = true;
                            try
                            {
                                // Convert.ToUInt32 throws on text that is not a whole number and
                                // on values that do not fit a uint, such as -5. After such a
                                // failure delayValue stays 0, which passes the range check below,
                                // so only one message is shown. Example: 1500 parses but fails the
                                // range check.
                                delayValue = Convert.ToUInt32(result);
                            }
                            catch (Exception)
                            {
                                _logger.Warn("Invalid line adjustment value provided. Must be between {} and {}", MIN_LINE_ADJUSTMENT, MAX_LINE_ADJUSTMENT);
                                await ShowMessage("Invalid line adjustment value provided.", $"Must be between {MIN_LINE_ADJUSTMENT} and {MAX_LINE_ADJUSTMENT}");    
                                valid = false;
                            }
                            if(delayValue < MIN_LINE_ADJUSTMENT || delayValue > MAX_LINE_ADJUSTMENT)
                            {
                                _logger.Warn("Invalid delay provided. Must be between {} and {}", MIN_LINE_ADJUSTMENT, MAX_LINE_ADJUSTMENT);
                                await ShowMessage("Invalid delay provided.", $"Must be between {MIN_LINE_ADJUSTMENT} and {MAX_LINE_ADJUSTMENT}");
                                valid = false;
                            }

                            if (valid)
                            {
                                // Only the value is written; the confirmation shows what was sent,
                                // not a value read back.
                                await _miraConnector.SetDelayAdjustmentAsync(delayValue);
                                _logger.Info("Line adjustment updated. Now set to {}.", delayValue);
                                await ShowMessage("Line adjustment updated.", $"Now set to {delayValue}");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failure while setting lineadjustment");
                        await ShowMessage("Unexpected error", "Set line adjustment failed !\nVerify MIRA System configuration and re-run set operation.");
                    }
                },
                () => true);
            }
        }
    };
}
