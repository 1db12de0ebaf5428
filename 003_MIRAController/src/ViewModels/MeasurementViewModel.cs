/*
 * Backs the measurement page: it reacts to wheel, position, channel-status and auto-shutdown
 * streams from the event aggregator, runs the start and stop of a measurement, and lays out the
 * map, radargram, trace, top and diagnostics panes. StartCommand cancels the non-measurement
 * pipeline consumer, checks positioning and time lock, opens a new swath through a
 * ChannelTraceHandler shared with the profile, top and map visualizers, and sets up the processing
 * pipeline before it starts the hardware through the connector. StopCommand stops the hardware,
 * the pipeline and the visualizers, then restarts the non-measurement pipeline. MeasurementActive
 * is the shared switch: while it is true, swath selection is frozen and GPS and overspeed
 * notifications are raised. Layout toggles are saved to application settings, and each change
 * re-raises every derived grid value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using NLog;
using GARNOVIO;
using MIRAController.Utils.Navigation;


namespace MIRAController.ViewModels
{
    public class MeasurementViewModel : ViewModelBase, IPageViewModel
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper speed bound used by the overspeed check. It keeps 100 until UpdateApplication
        /// finds a non-zero MaxSpeed in the project settings, or until UpdateSpeedometer copies the
        /// settings value, zero included.
        /// </summary>
        private int _maxSpeed = 100;

        /// <summary>
        /// All stream subscriptions are made here, once per instance. Their error and completion
        /// handlers only log, so a failed stream stops updating its part of the page without any
        /// message to the user.
        /// </summary>
        public MeasurementViewModel(IRdSettings rdSettings,
            IMiraConnector miraConnector, IEventAggregator eventAggregator, IMiraTimeLockService timeLockService)
        {
            _processingPipeline = SimpleIoc.Default.GetInstance<IProcessingPipeline>();
            _miraConnector = miraConnector;
            _miraTimeLockService = timeLockService;

            Name = WorkflowTabs.TabView.Measurement.ToString();
            _rdSettings = rdSettings;
            // Runs through the DiagnosticsModeEnabled setter, which also sets
            // DiagnosticsViewButton. A persisted ShowDiagnosticsInView of true is therefore
            // switched off and saved as false each time this view model is built.
            DiagnosticsModeEnabled = false;
            NotificationCenter = SimpleIoc.Default.GetInstance<NotificationCenter>();


            // Each wheel message feeds UpdateSpeedometer, which assumes these messages arrive
            // about every _subscriptionRate milliseconds.
            eventAggregator.GetEvent<WheelPositionMessage>().Subscribe(UpdateSpeedometer,
                e => { _logger.Error("Wheel position subscription failure: " + e.Message); },
                () => { _logger.Info("Wheel position subscription completed."); });

            // Works as a connection watchdog. Do sets GpsConnected true on every position, and
            // Throttle lets an item through only after 2500 ms with no newer position, at which
            // point GpsConnected goes false. At a steady 1 Hz the throttled stream never emits; if
            // positions stop, the flag drops 2.5 s after the last one.
            eventAggregator.GetEvent<MiraPosition>().Do(UpdateFixLevel).Throttle(TimeSpan.FromMilliseconds(2500))
                .Subscribe(
                    (x) => { GpsConnected = false; },
                    e => { _logger.Error("Fix quality subscription failure: " + e.Message); },
                    () => { _logger.Info("Fix quality subscription completed."); });

            eventAggregator.GetEvent<ChannelStatusDataMessage>().Subscribe(
                UpdateChannelStatus,
                e => { _logger.Error("Channel status subscription failure: " + e.Message); },
                () => { _logger.Info("Channel status subscription completed."); });

            // An auto-shutdown message ends a running measurement through the same path as the
            // stop button.
            eventAggregator.GetEvent<AutoShutdownMessage>()
                .Subscribe((AutoShutdownMessage message) => { StopCommand.Execute(null); },
                    (e) => { _logger.Error("Auto shutdown subscription failure: " + e.Message); },
                    () =>
                    {
                        _logger.Info(
                            "Auto shutdown subscription completed.");
                    });


            // SelectedSwathChange sends this message itself. The handler then assigns the swath
            // that was just made current, so the equality check in SelectedSwath returns at once
            // and no loop follows. The Manual flag is not read here.
            Messenger.Default.Register<SelectSwathMessage>(this,
                (SelectSwathMessage message) => { SelectedSwath = _rdSettings.CurrentSwath; });
            Messenger.Default.Register<PositioningSettingsChangedMessage>(this,
                PositioningSettingsUpdated);
            // Enabling or disabling diagnostics mode also shows or hides the diagnostics pane and
            // saves that choice.
            Messenger.Default.Register<EnableDiagnosticsNotification>(this, (notification) =>
            {
                DiagnosticsModeEnabled = notification.Enable;
            });
        }

        private bool _selected;
        public bool _isSelectable;
        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }

        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                _isSelectable = value;
                RaisePropertyChanged(nameof(IsSelectable));
            }
        }


        public NotificationCenter NotificationCenter
        {
            get; set;
        }

        public void Setup() {
            // Runs when the page is entered; it only broadcasts a request and leaves the settings
            // to whoever handles RewriteSettingsNotification.
            Messenger.Default.Send(new RewriteSettingsNotification());
        }

        public void TearDown() {
            // On leaving the page, the notification is sent with TxSwitchedOff set to false, and
            // the map visualizer is torn down; reading MapViewModel creates the map from the
            // container first if it does not exist yet.
            Messenger.Default.Send(new SwitchedOffTxNotification(){TxSwitchedOff = false});
            MapViewModel.TearDown();
        }

        private void PositioningSettingsUpdated(PositioningSettingsChangedMessage message)
        {
            // Keeps the projection string from the latest positioning settings message for
            // binding.
            Projection = message.Projection;
        }

        public int MaxSpeed
        {
            get { return _maxSpeed; }
            set
            {
                _maxSpeed = value;
                RaisePropertyChanged(nameof(MaxSpeed));
            }
        }

        public ObservableCollection<ChannelStatusViewModel> ChannelStatusViewModels
        {
            get { return _channelStatusViewModels; }
            set
            {
                _channelStatusViewModels = value;
                RaisePropertyChanged(nameof(ChannelStatusViewModels));
            }
        }

        public ChannelStatusViewModel ChannelStatusViewModel
        {
            get { return _channelStatusViewModel; }
            // Also hands the selected channel's VirtualChannel, or null, to the profile visualizer
            // so that the radargram follows the selection. It writes through the _profileViewModel
            // field, which the ProfileViewModel getter fills on its first read.
            set
            {
                _channelStatusViewModel = value;
                _profileViewModel.VirtualChannel = _channelStatusViewModel?.VirtualChannel;
                RaisePropertyChanged(nameof(ChannelStatusViewModel));
            }
        }

        /// <summary>
        /// Width of the side panel. At most one of the four panel flags is true at a time (see
        /// SetSettingsToFalse): the settings panels use 200, the information panel uses 275, and 0
        /// collapses the panel when none is open.
        /// </summary>
        public int SettingsWidth
        {
            get
            {
                if (DisplaySettingsButton || FilterSettingsButton ||
                    ViewSettingsButton)
                    return 200;
                if (ViewInformationButton)
                    return 275;
                return 0;
            }
        }
        
        /// <summary>
        /// One star: the column or row takes the space left over.
        /// </summary>
        private readonly GridLength _asterix = new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// Zero pixels: collapses the column or row of a hidden pane.
        /// </summary>
        private readonly GridLength _hide = new GridLength(0, GridUnitType.Pixel);
        /// <summary>
        /// Fixed width for the trace pane when it shares the screen with the map or radargram;
        /// TopviewWidth uses the next field the same way.
        /// </summary>
        private GridLength _traceWidth = new GridLength(150, GridUnitType.Pixel);
        private GridLength _topviewWidth = new GridLength(150, GridUnitType.Pixel);

        /// <summary>
        /// The visibility flags start from saved user settings, so the layout survives restarts.
        /// The top-view flag has no saved setting and starts false.
        /// </summary>
        bool _showMapVertically = MIRAController.Properties.Settings.Default.ShowMapVertically;
        bool _mapButton = MIRAController.Properties.Settings.Default.ShowMapInView;
        bool _radargramButton = MIRAController.Properties.Settings.Default.ShowRadargramInView;
        bool _traceButton = MIRAController.Properties.Settings.Default.ShowTraceInView;
        bool _diagnosticsViewButton = MIRAController.Properties.Settings.Default.ShowDiagnosticsInView;

        /// <summary>
        /// The map and diagnostics panes share this column, so it stays open while either one is
        /// shown.
        /// </summary>
        public GridLength MapWidth => _mapButton || _diagnosticsViewButton ? _asterix : _hide;

        public GridLength DataWidth => _radargramButton ? _asterix : _hide;

        public GridLength TraceWidth
        {
            get
            {
                // Example: trace alone gives a star and fills the width; trace with the radargram
                // gives the fixed 150 px next to it; trace off gives zero.
                if (!_traceButton) return _hide;
                if (_mapButton || _radargramButton) return _traceWidth;
                return _asterix;
            }
        }

        public GridLength TopviewWidth
        {
            get
            {
                if (!_topviewButton) return _hide;
                if (_mapButton || _radargramButton) return _topviewWidth;
                return _asterix;
            }
        }

        /// <summary>
        /// The row for radargram, trace and top view stays open while any of these three is shown.
        /// </summary>
        public GridLength DataAndTraceHeight => _traceButton || _radargramButton || _topviewButton ? _asterix : _hide;

        /// <summary>
        /// These four place the radargram in a vertical layout (row 0, column 1, two rows tall) or
        /// a horizontal one (row 1, column 0, two columns wide).
        /// </summary>
        public int RadargramRow => ShowMapVertically ? 0 : 1;
        public int RadargramColumnSpan => ShowMapVertically ? 1 : 2;
        public int RadargramnRowSpan => ShowMapVertically ? 2 : 1;
        public int RadargramColumn => ShowMapVertically ? 1 : 0;

        /// <summary>
        /// Example: vertical with diagnostics on puts the map in row 1 with a span of 1, below
        /// diagnostics in row 0; vertical without diagnostics puts the map in row 0 with a span of
        /// 2. Horizontal with diagnostics puts the map in column 1 with a span of 1; without
        /// diagnostics it spans 3 columns from column 0.
        /// </summary>
        public int MapRow => DiagnosticsViewButton && ShowMapVertically ? 1 : 0;
        public int MapColumn => ShowMapVertically ? 0 : _diagnosticsViewButton ? 1 : 0;
        public int MapColumnSpan => ShowMapVertically ? 1 : _diagnosticsViewButton ? 1 : 3;
        public int MapRowSpan => ShowMapVertically && !_diagnosticsViewButton ? 2 : 1;

        public int DiagnosticsRow => 0;
        /// <summary>
        /// Horizontal with the map hidden lets diagnostics span all 3 columns. Vertical with the
        /// map shown halves its height so that the map fits below it.
        /// </summary>
        public int DiagnosticsColumnSpan => ShowMapVertically ? 1 : _mapButton ? 1 : 3;
        public int DiagnosticsRowSpan => ShowMapVertically && MapButton ? 1 : 2;

        /// <summary>
        /// Horizontal without the radargram moves the trace to column 0 and lets it span 3 columns.
        /// </summary>
        public int TraceColumn => ShowMapVertically ? 2 : _radargramButton ? 2 : 0;
        public int TraceColumnSpan => ShowMapVertically ? 1 : _radargramButton ? 1 : 3;

        /// <summary>
        /// The top-view placement is fixed: column 3, two rows tall, whatever the other flags are.
        /// </summary>
        public int TopviewRow => 0;
        public int TopviewColumn => 3;
        public int TopviewColumnSpan => 1;
        public int TopviewRowSpan => 2;

        /// <summary>
        /// Each placement value depends on several flags, so one toggle can move any pane. For that
        /// reason every layout value is re-raised rather than only those tied to the changed flag.
        /// </summary>
        private void ChangeViews()
        {
            RaisePropertyChanged(nameof(MapWidth));
            RaisePropertyChanged(nameof(DataWidth));
            RaisePropertyChanged("DiagnosticsWidth");
            RaisePropertyChanged(nameof(MapRow));
            RaisePropertyChanged(nameof(MapRowSpan));
            RaisePropertyChanged(nameof(MapColumn));
            RaisePropertyChanged(nameof(TraceWidth));
            RaisePropertyChanged(nameof(TopviewWidth));

            RaisePropertyChanged(nameof(RadargramRow));
            RaisePropertyChanged(nameof(RadargramColumnSpan));
            RaisePropertyChanged(nameof(RadargramnRowSpan));
            RaisePropertyChanged(nameof(RadargramColumn));
            RaisePropertyChanged(nameof(MapColumnSpan));
            RaisePropertyChanged(nameof(DataAndTraceHeight));
            RaisePropertyChanged(nameof(TraceColumnSpan));
            RaisePropertyChanged(nameof(TraceColumn));

            RaisePropertyChanged(nameof(TopviewRow));
            RaisePropertyChanged(nameof(TopviewRowSpan));
            RaisePropertyChanged(nameof(TopviewColumnSpan));
            RaisePropertyChanged(nameof(TopviewColumn));

            RaisePropertyChanged(nameof(DiagnosticsRow));
            RaisePropertyChanged(nameof(DiagnosticsRowSpan));
            RaisePropertyChanged(nameof(DiagnosticsColumnSpan));
        }

        /// <summary>
        /// Each Enabled value reads the other flags, so a change to any one toggle can lock or
        /// unlock the rest.
        /// </summary>
        private void UpdateToggleState()
        {
            RaisePropertyChanged(nameof(MapButtonEnabled));
            RaisePropertyChanged(nameof(RadargramButtonEnabled));
            RaisePropertyChanged(nameof(TraceButtonEnabled));
            RaisePropertyChanged(nameof(TopviewButtonEnabled));
            RaisePropertyChanged(nameof(DiagnosticsViewButtonEnabled));
        }

        public bool ShowMapVertically
        {
            get => _showMapVertically;
            set
            {
                // The equality guard skips both the settings save and the layout refresh when the
                // value has not changed; the same pattern is used in each persisted toggle below.
                if (_showMapVertically == value) return;
                _showMapVertically = value;
                MIRAController.Properties.Settings.Default.ShowMapVertically = value;
                MIRAController.Properties.Settings.Default.Save();
                RaisePropertyChanged(nameof(ShowMapVertically));
                ChangeViews();
            }
        }

        public bool MapButton
        {
            get => _mapButton;
            set
            {
                if (_mapButton == value) return;
                _mapButton = value;
                MIRAController.Properties.Settings.Default.ShowMapInView = value;
                MIRAController.Properties.Settings.Default.Save();
                RaisePropertyChanged(nameof(MapButton));
                ChangeViews();
                UpdateToggleState();
            }
        }

        /// <summary>
        /// A toggle may always be switched on, but it may be switched off only while some other
        /// view stays visible; this keeps at least one pane on screen. Example: with only the map
        /// on, this is false and ToggleMapViewCommand does nothing.
        /// </summary>
        public bool MapButtonEnabled =>
            !_mapButton || _radargramButton || _traceButton || _topviewButton || _diagnosticsViewButton;

        public bool RadargramButton
        {
            get => _radargramButton;
            set
            {
                if (_radargramButton == value) return;
                _radargramButton = value;
                MIRAController.Properties.Settings.Default.ShowRadargramInView = value;
                MIRAController.Properties.Settings.Default.Save();
                RaisePropertyChanged(nameof(RadargramButton));
                ChangeViews();
                UpdateToggleState();
            }
        }

        public bool RadargramButtonEnabled =>
            !_radargramButton || _mapButton || _traceButton || _topviewButton || _diagnosticsViewButton;

        public bool TraceButton
        {
            get => _traceButton;
            set
            {
                if (_traceButton == value) return;
                _traceButton = value;
                MIRAController.Properties.Settings.Default.ShowTraceInView = value;
                MIRAController.Properties.Settings.Default.Save();
                RaisePropertyChanged(nameof(TraceButton));
                ChangeViews();
                UpdateToggleState();
            }
        }

        public bool TraceButtonEnabled =>
            !_traceButton || _mapButton || _radargramButton || _topviewButton || _diagnosticsViewButton;

        /// <summary>
        /// Unlike the other view toggles this one is not saved; it lives only for the session.
        /// </summary>
        public bool TopviewButton
        {
            get => _topviewButton;
            set
            {
                if (_topviewButton == value) return;
                _topviewButton = value;
                RaisePropertyChanged(nameof(TopviewButton));
                ChangeViews();
                UpdateToggleState();
            }
        }

        /// <summary>
        /// Constantly false, so ToggleTopViewCommand never changes TopviewButton, and the top view
        /// is shown only if TopviewButton is set directly.
        /// </summary>
        public bool TopviewButtonEnabled => false;

        public bool DiagnosticsViewButton
        {
            get => _diagnosticsViewButton; set
            {
                if (_diagnosticsViewButton == value) return;
                _diagnosticsViewButton = value;
                MIRAController.Properties.Settings.Default.ShowDiagnosticsInView = value;
                MIRAController.Properties.Settings.Default.Save();
                RaisePropertyChanged(nameof(DiagnosticsViewButton));
                ChangeViews();
                UpdateToggleState();
            }
        }

        public bool DiagnosticsModeEnabled
        {
            get => _diagnosticsModeEnabled; set
            {
                _diagnosticsModeEnabled = value;
                // Goes straight to the DiagnosticsViewButton setter, so the keep-one-view rule in
                // DiagnosticsViewButtonEnabled does not apply here, and the choice is saved
                // through that setter.
                DiagnosticsViewButton = _diagnosticsModeEnabled;
                RaisePropertyChanged(nameof(DiagnosticsModeEnabled));
            }
        }

        public bool DiagnosticsViewButtonEnabled => !_diagnosticsViewButton || _mapButton || _radargramButton ||
                    _traceButton || _topviewButton;

        /// <summary>
        /// Clears the four panel flags without notifications; each panel setter calls this, sets
        /// its own flag and then raises all of them at once through RaisePropertySettings. Example:
        /// with Filter open, setting DisplaySettingsButton to true clears Filter and opens Display,
        /// and SettingsWidth stays 200. Setting the open panel to false closes every panel.
        /// </summary>
        private void SetSettingsToFalse()
        {
            _displaySettingsButton = false;
            _viewSettingsButton = false;
            _filterSettingsButton = false;
            _viewInformationButton = false;
        }

        /// <summary>
        /// SettingsWidth is derived from the flags, so it is raised together with them.
        /// </summary>
        private void RaisePropertySettings()
        {
            RaisePropertyChanged(nameof(SettingsWidth));
            RaisePropertyChanged(nameof(FilterSettingsButton));
            RaisePropertyChanged(nameof(ViewInformationButton));
            RaisePropertyChanged(nameof(DisplaySettingsButton));
            RaisePropertyChanged(nameof(ViewSettingsButton));
        }

        public bool DisplaySettingsButton
        {
            get => _displaySettingsButton;
            set
            {
                if (_displaySettingsButton == value) return;
                SetSettingsToFalse();
                _displaySettingsButton = value;
                RaisePropertySettings();
            }
        }

        public bool ViewSettingsButton
        {
            get => _viewSettingsButton;
            set
            {
                if (_viewSettingsButton == value) return;
                SetSettingsToFalse();
                _viewSettingsButton = value;
                RaisePropertySettings();
            }
        }
        
        public RelayCommand ToggleFilterCommand
        {
            get
            {
                // A new command object is built on each read; it flips the filter panel, and
                // through the setter closes any other panel.
                return new RelayCommand(() =>
                {
                    FilterSettingsButton = !_filterSettingsButton;
                });
            }
        }

        public bool FilterSettingsButton
        {
            get => _filterSettingsButton;
            set
            {
                if (_filterSettingsButton == value) return;
                SetSettingsToFalse();
                _filterSettingsButton = value;
                RaisePropertySettings();
            }
        }

        public bool ViewInformationButton
        {
            get => _viewInformationButton;
            set
            {
                if (_viewInformationButton == value) return;
                SetSettingsToFalse();
                _viewInformationButton = value;
                RaisePropertySettings();
            }
        }

        /// <summary>
        /// The setter only raises PropertyChanged. The bound command's CanExecuteChanged is raised
        /// only by SetRelayCommands, so code should change this through SetRelayCommands.
        /// </summary>
        public bool CanExecuteStartCommand
        {
            get => _canExecuteStartCommand;
            set
            {
                _canExecuteStartCommand = value;
                RaisePropertyChanged(nameof(CanExecuteStartCommand));
            }
        }

        public bool CanExecuteStopCommand
        {
            get => _canExecuteStopCommand;
            set
            {
                _canExecuteStopCommand = value;
                RaisePropertyChanged(nameof(CanExecuteStopCommand));
            }
        }

        /// <summary>
        /// Created once and cached in _startCommand. The order below is needed: the non-measurement
        /// consumer must have finished, the user must confirm a missing positioning link, time lock
        /// must be present, and the pipeline must be set up and started before the connector starts
        /// the hardware.
        /// </summary>
        public RelayCommand StartCommand => _startCommand ?? (_startCommand =
            new RelayCommand(async () =>
                {
                    _logger.Info("Called start command...");

                    // While an older swath is shown, pressing start only jumps back to the latest
                    // swath and returns; a second press then starts the measurement. Selecting the
                    // latest swath resets HistoricSwathDisplayed through SelectedSwathChange.
                    if (HistoricSwathDisplayed)
                    {
                        _logger.Info("Historic swath displayed, resetting start button.");
                        this.SelectedSwath = _rdSettings.Swaths.LastOrDefault().Value;
                        return;
                    }

                    // Cancels the non-measurement consumer and polls every 100 ms until its task
                    // ends, so that two pipeline modes never run at once. This depends on
                    // StartNonMeasurementModePipeline having set _pipelineProcessing first.
                    if (_cancelConsumerTokenSrc != null)
                        _cancelConsumerTokenSrc.Cancel();

                    while (!_pipelineProcessing.IsCompleted)
                        await Task.Delay(100);

                    // Clears notifications left from before, so warnings from the last run do not
                    // carry over.
                    NotificationCenter.ClearAllNotifications();

                    // deletePoints stays true only when a positioning method is set and a fix
                    // stream is live. Without positioning, or when the user chooses to go on with
                    // no connection, false is passed to SetupMeasurementPipelineAsync.
                    var deletePoints = true;
                    if ((_rdSettings.ProjectSettings.PositioningMethod == PositioningTypes.NoPositioning))
                    {
                        _logger.Info("NoPositioning selected.");
                        deletePoints = false;
                    }
                    else if (!GpsConnected)
                    {
                        _logger.Info("NoPositioning selected.");
                        var dialogCoordinator = DialogCoordinator.Instance;
                        // Only RtkGps is worded as GNSS; any other method with a connection is
                        // named a total station in the dialog.
                        var settingName = _rdSettings.ProjectSettings.PositioningMethod ==
                                          PositioningTypes.RtkGps
                            ? "GNSS"
                            : "total station";
                        var gpsDisconnectedResult =
                            await dialogCoordinator.ShowMessageAsync(this, "No " + settingName + " connection",
                                "No " + settingName + " connection. Do you want to start measurement?",
                                MessageDialogStyle.AffirmativeAndNegative);

                        // Declining restarts the non-measurement consumer cancelled above and
                        // returns before any other state has changed.
                        if (gpsDisconnectedResult == MessageDialogResult.Negative)
                        {
                            await StartNonMeasurementModePipeline();
                            return;
                        }
                        deletePoints = false;
                    }
                    
                    SimpleIoc.Default.GetInstance<RUISDK>().TrackEvent("Usage", "StartMeasurement", "");
                    // Both buttons are disabled while the start runs, so a second press cannot
                    // start a second measurement.
                    SetRelayCommands(false, false);
                    await Task.Delay(10);
                
                    // Renumbers DisplayId on the settings' virtual channels in
                    // receiver-transmitter order, which UpdateChannelStatus relies on when it
                    // indexes incoming channel data.
                    var channelStatusViewModels = SetupStatusViewModels(_rdSettings.VirtualChannels);
                    ChannelStatusViewModels =
                        new ObservableCollection<ChannelStatusViewModel>(channelStatusViewModels);

                    // The progress dialog stays up, and the start waits, until the time-lock
                    // service reports a lock; time lock is then checked again when it is passed to
                    // the pipeline.
                    if (!_miraTimeLockService.HasTimeLock()) {
                        await new ProgressDialogBuilder()
                            .WithTitle("Awaiting Time Lock")
                            .WithMessage(
                                "The system has an integrated GNSS that provides each collected data point with an exact time stamp (PPS). At the moment the internal GNSS needs to be synced with surrounding GNSS satellites. Please move the MIRA system to a position with better satellite reception.")
                            .ShowingWhile(() => !_miraTimeLockService.HasTimeLock())
                            .Build().Show();
                    }

                    try
                    {
                        // Set before any swath or pipeline work. While it is true,
                        // SelectedSwathChange returns at once, and the GPS and speed setters raise
                        // notifications.
                        MeasurementActive = true;
                        Messenger.Default.Send(new MeasurementStartedNotification());
                        await SimpleIoc.Default.GetInstance<MainWindowViewModel>().PrepareForMeasurement();

                        // The swath added here is the one the new trace handler opens as
                        // _rdSettings.CurrentSwath.
                        _rdSettings.AddSwath();

                        // Closes the files of the handler in use before the new one replaces it;
                        // all three visualizers then receive the same new handler.
                        ChannelTraceHandler?.CloseFiles();
                        ChannelTraceHandler = new ChannelTraceHandler();
                        ChannelTraceHandler.Open(_rdSettings.CurrentSwath, true);

                        ProfileViewModel.StartMeasurement(ChannelTraceHandler);
                        TopViewModel.StartMeasurement(ChannelTraceHandler);
                        MapViewModel.StartMeasurement(ChannelTraceHandler);
                        // A fresh, uncancelled source replaces the one cancelled above;
                        // StartNonMeasurementModePipeline cancels and replaces it again after
                        // stop.
                        _cancelConsumerTokenSrc = new CancellationTokenSource();

                        await _processingPipeline.SetupMeasurementPipelineAsync(deletePoints, _miraTimeLockService.HasTimeLock(), ChannelTraceHandler);
                        _processingPipeline.StartMeasurementPipeline();
                        // Stop is enabled before the hardware start, so that a failed start can be
                        // undone through StopCommand just below.
                        SetRelayCommands(false, true);

                        Stopwatch stw = new Stopwatch();
                        stw.Start();
                        // A non-zero code from StartAsync counts as failure and runs the full stop
                        // path; the stopwatch only logs how long start and stop took.
                        var result = await _miraConnector.StartAsync();
                        _logger.Info($"Time for start command  {stw.ElapsedMilliseconds}ms");
                        if (result != 0)
                        {
                            _logger.Error($"Could not start measurement. Error code {result}");
                            stw.Restart();
                            StopCommand.Execute(null);
                            _logger.Info($"Time for stop command  {stw.ElapsedMilliseconds}ms");
                        }
                        stw = null;
                    }
                    catch (ComstackException e)
                    {
                        // Only ComstackException is handled here. Like a non-zero result, it runs
                        // the full stop path; stop is enabled first so that it can run.
                        SetRelayCommands(false, true);
                        _logger.Error("Could not start measurement. " + e.InnerException?.Message);
                        StopCommand.Execute(null);
                    }

                    _logger.Info("...measurement started");
                },
                () => CanExecuteStartCommand));

        private Swath _selectedSwath;
        /// <summary>
        /// Setting null only raises PropertyChanged. UpdateApplication sets null first so that
        /// assigning the current swath right after passes the equality check and reloads it.
        /// </summary>
        public  Swath SelectedSwath
        {
            get { return _selectedSwath; }
            set
            {
                if (value == _selectedSwath)
                    return;
                _selectedSwath = value;

                if (value != null)
                {
                    SelectedSwathChange(value);
                }
                RaisePropertyChanged(nameof(SelectedSwath));
            }
        }

        /// <summary>
        /// Applies a chosen swath to the rest of the page. If any step throws, the error is logged
        /// and the steps already taken stay done, for example CurrentSwath may already have
        /// changed.
        /// </summary>
        private void SelectedSwathChange(Swath swath)
        {
            
            try
            {
                // Swath selection is frozen during a measurement. The setter has already stored
                // the new value, but nothing is reloaded.
                if (MeasurementActive) return;

                _rdSettings.CurrentSwath = swath;
                // A swath counts as historic when it is not the last entry in the settings'
                // Swaths; null, as passed by RemoveSwath when no swaths remain, never counts.
                HistoricSwathDisplayed = swath != null && swath != _rdSettings.Swaths.LastOrDefault().Value;

                // A stored swath is shown with the project settings saved in its own project file,
                // so its channel layout can differ from the current project's.
                var settings = swath == null
                    ? _rdSettings.ProjectSettings
                    : ProjectSettings.LoadSettings(swath.ProjFile.FullName);

                var virtualChannels = UtilityMethods.SetupChannels(settings);
                var topViewChannels = UtilityMethods.SetChannelSelection(settings.SelectedChannels,
                    virtualChannels);

                // With no swath the current trace handler is left in place; otherwise the old one
                // is closed and a new one opened on the chosen swath with false as the second
                // argument, where StartCommand passes true.
                if (swath != null)
                {
                    ChannelTraceHandler?.CloseFiles();
                    ChannelTraceHandler = new ChannelTraceHandler();
                    ChannelTraceHandler.Open(swath, false);
                }

                this.ProfileViewModel.Setup(settings, swath, ChannelTraceHandler);
                // Only channels whose renumbered DisplayId is in the swath's selected set go to
                // the top view.
                var topViewVirtualChannels = virtualChannels.Where(x => topViewChannels.Contains(x.DisplayId)).ToList();
                this.TopViewModel.Setup(settings, topViewVirtualChannels, swath, ChannelTraceHandler);

                var channelStatusViewModels = SetupStatusViewModels(virtualChannels);
                this.ChannelStatusViewModels = new ObservableCollection<ChannelStatusViewModel>(channelStatusViewModels);
                // First throws when no channel is selected; the catch below logs it.
                ChannelStatusViewModel = ChannelStatusViewModels.First();

                // Broadcasts the change with Manual false; this instance's own handler re-reads
                // CurrentSwath, finds it equal and stops there.
                Messenger.Default.Send(new SelectSwathMessage(){Manual = false});
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating selected swath: " + e.Message);
            }
        }

        /// <summary>
        /// Asks listeners, this instance among them, to re-apply the current swath; Manual true
        /// marks a user request.
        /// </summary>
        public void TriggerSelectedSwathUpdate()
        {
            Messenger.Default.Send(new SelectSwathMessage() { Manual = true });
        }

        public bool MeasurementActive
        {
            get { return _measurementActive; }
            set
            {
                _measurementActive = value;
                RaisePropertyChanged(nameof(MeasurementActive));
            }
        }


        /// <summary>
        /// Keeps only selected channels, sorts them by ReceiverId and then by TransmitterId, and
        /// gives them DisplayId 1, 2, 3 and so on in that order, changing the shared VirtualChannel
        /// objects. Example: (Rx2,Tx1), (Rx1,Tx2) and (Rx1,Tx1) get ids 3, 2 and 1.
        /// </summary>
        private IList<ChannelStatusViewModel> SetupStatusViewModels(IList<VirtualChannel> virtualChannels)
        {
            var virtualChannelsSelected = virtualChannels.Where(x => x.ChannelSelected);
            var displayId = 1;
            var channelStatusViewModels = new List<ChannelStatusViewModel>();
            foreach (var item in virtualChannelsSelected.ToArray().OrderBy(r => r.ReceiverId).ThenBy(t => t.TransmitterId))
            {
                item.DisplayId = displayId++;
                channelStatusViewModels.Add(new ChannelStatusViewModel(item));
            }

            return channelStatusViewModels;
        }

        /// <summary>
        /// Closing files and deleting the swath run on the thread pool. The continuation runs on
        /// the caller's synchronization context, so this must be called from the UI thread, and it
        /// runs whether or not the deletion faulted.
        /// </summary>
        internal async Task RemoveSwath(bool removeCurrentSwath, Swath swath)
        {
            await Task.Run(() => {
                    if (removeCurrentSwath)
                        ChannelTraceHandler?.CloseFiles();

                    _rdSettings.DeleteSwath(swath.SwathId);

                }).ContinueWith((x) =>
                {
                    Swaths.Remove(swath);
                    ((MapViewModel)MapViewModel).RemoveSwath(swath.SwathId);
                    // If the removed swath was selected, or nothing was, selection moves to the
                    // first of Swaths, which is the newest because the list is built reversed. It
                    // writes the field directly to get past the setter's equality and null
                    // handling, then reloads explicitly.
                    _selectedSwath = _selectedSwath == swath || _selectedSwath == null ? Swaths.FirstOrDefault() : _selectedSwath;
                    SelectedSwathChange(_selectedSwath);
                    RaisePropertyChanged(nameof(SelectedSwath));
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Up moves to the previous entry and Down to the next, clamped at both ends. Example with
        /// three channels: Down from index 2 stays at 2; Up from 0 stays at 0. If the current
        /// channel is not in the list, IndexOf gives -1, and either direction lands on index 0.
        /// </summary>
        internal void ChangeChannel(Direction direction)
        {
            var currentIndex = _channelStatusViewModels.IndexOf(_channelStatusViewModel);
            var upperLimit = 0;
            var lowerLimit = _channelStatusViewModels.Count - 1;

            switch (direction)
            {
                case Direction.Up:
                    currentIndex--;
                    currentIndex = (currentIndex < upperLimit) ? upperLimit : currentIndex;
                    break;
                case Direction.Down:
                    currentIndex++;
                    currentIndex = (currentIndex > lowerLimit) ? lowerLimit : currentIndex;
                    break;
            }

            ChannelStatusViewModel = _channelStatusViewModels[currentIndex];
        }

        internal void UpdateApplication()
        {
            // Zero in the project settings means keep the present MaxSpeed, which is 100 by
            // default.
            if (_rdSettings.ProjectSettings.MaxSpeed != 0)
            {
                MaxSpeed = _rdSettings.ProjectSettings.MaxSpeed;

            }
            // Newest swath first.
            this.Swaths = new ObservableCollection<Swath>(_rdSettings.Swaths.Values.Reverse());
            SelectedSwath = null;
            SelectedSwath = _rdSettings.CurrentSwath;

            // For each swath whose position file exists, a sibling file with a txt extension is
            // written with the same name, holding every position with latitude, longitude,
            // altitude, time and trace number. Example: X.ext gives X.txt. An existing target is
            // never rewritten, and a failure is logged for that swath while the loop goes on.
            foreach (var swath in Swaths)
            {
                try
                {
                    if (swath.CorFile != null && File.Exists(swath.CorFile.FullName))
                    {
                        var sourceFile = swath.CorFile.FullName;
                        var targetFile = Path.ChangeExtension(sourceFile, "txt");

                        if (!File.Exists(targetFile))
                        {
                            var miraPositions = UtilityMethods.ReadGpsPositions(sourceFile);
                            var belvarexPositioningFile = new BelvarexPositionFileAccessor();
                            var positionsList = miraPositions
                                .Select<MiraPosition, IPosition>(pos => new BelvarexPosition(pos.Position.Latitude.DecimalDegrees,
                                    pos.Position.Longitude.DecimalDegrees,
                                    pos.Altitude,
                                    pos.PositionTime,
                                    (uint)pos.TraceNumber,
                                    0, 0, 0))
                                .ToList();

                            belvarexPositioningFile.WriteFile(targetFile, positionsList);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(e, $"Could not create belvarex positioning file for swath {swath.SwathId}. ");
                }
            }

            // Top-view channels are matched by the DisplayId values that SetupStatusViewModels
            // assigned earlier.
            var topViewChannels = _rdSettings.VirtualChannels.Where(x => _rdSettings.TopViewChannels.Contains(x.DisplayId)).ToList();

            // The map receives all selected channels and is set up before the check below, so it
            // also runs when there is no current swath.
            this.MapViewModel.Setup(_rdSettings.ProjectSettings,
                _rdSettings.VirtualChannels.Where(x => x.ChannelSelected).ToList(), _rdSettings.CurrentSwath, ChannelTraceHandler);

            // With no current swath the handler is dropped and the views are set up empty;
            // FirstOrDefault allows an empty channel list here.
            if (_rdSettings.CurrentSwath == null)
            {
                ChannelTraceHandler = null;
                this.ProfileViewModel.Setup(_rdSettings.ProjectSettings, null, ChannelTraceHandler);
                this.TopViewModel.Setup(_rdSettings.ProjectSettings, topViewChannels, null, ChannelTraceHandler);
                ChannelStatusViewModels = new ObservableCollection<ChannelStatusViewModel>(SetupStatusViewModels(_rdSettings.VirtualChannels));
                ChannelStatusViewModel = ChannelStatusViewModels.FirstOrDefault();
            }
        }

        public ChannelTraceHandler ChannelTraceHandler;

        /// <summary>
        /// One key or button both starts and stops; each path still respects its CanExecute flag.
        /// </summary>
        public RelayCommand ToggleMeasurementCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    if (MeasurementActive)
                    {
                        if (CanExecuteStopCommand) StopCommand.Execute(null);
                    }
                    else
                    {
                        if (CanExecuteStartCommand) StartCommand.Execute(null);
                    }
                });
            }
        }
        /// <summary>
        /// Created once and cached in _stopCommand. A failed hardware stop only shows a dialog; the
        /// pipeline is still stopped and finished, and the non-measurement pipeline is restarted.
        /// </summary>
        public RelayCommand StopCommand => _stopCommand ?? (_stopCommand = new RelayCommand(async () =>
            {
                _logger.Info("Called stop command...");
                SimpleIoc.Default.GetInstance<RUISDK>().TrackEvent("Usage", "StoppedMeasurement", "");
                // Both buttons stay disabled until the stop is done; if anything below throws,
                // start is not enabled again here.
                SetRelayCommands(false, false);

                try
                {
                    var dialogCoordinator = DialogCoordinator.Instance;

                    if (await _miraConnector.StopAsync(true) != 0)
                    {
                        await dialogCoordinator.ShowMessageAsync(this, "Stopping measurement failed",
                             "Stopping measurement failed with error. You should restart the MIRA System and the MIRA Controller as a precaution.");
                    }
                    await Task.Delay(100);

                    var tracesWrittenPerChannel = await _processingPipeline.StopMeasurementPipelineAsync();
                    await _processingPipeline.FinishMeasurementPipelineAsync();

                    // If the measurement was too short, the user has likely made an error
                    if (tracesWrittenPerChannel < 2)
                    {
                        await dialogCoordinator.ShowMessageAsync(this, "No data written to file",
                            "Please verify that the system is working as expected");
                    }

                    // Restart the processing pipeline in non-measurement mode
                    await StartNonMeasurementModePipeline();

                    _profileViewModel.StopMeasurement();
                    _topViewModel.StopMeasurement();
                    _mapViewModel.StopMeasurement();

                    NotificationCenter.ClearAllNotifications();

                    // The swath list is rebuilt so that the swath just recorded appears first.
                    this.Swaths = null;
                    this.Swaths = new ObservableCollection<Swath>(_rdSettings.Swaths.Values.Reverse());
                    // Cleared before SelectedSwath is set, so that SelectedSwathChange is not
                    // blocked by the measurement check and loads the new swath.
                    MeasurementActive = false;
                    SelectedSwath = _rdSettings.CurrentSwath;

                    // Start is enabled again only while the antenna is reported connected;
                    // otherwise both buttons stay disabled.
                    if (_miraConnector.IsAntennaConnected()) SetRelayCommands(true, false);
                }
                catch (Exception e)
                {
                    _logger.Error("Error when running stop command " + e.Message);
                    _logger.Trace(e);
                }

                // Runs after both the success and the failure path, so the page always leaves
                // measurement mode and the main window is reset.
                MeasurementActive = false;
                SimpleIoc.Default.GetInstance<MainWindowViewModel>().ResetAfterMeasurement();
                _logger.Info("...measurement stopped");
            },
            () => CanExecuteStopCommand));

        /// <summary>
        /// Each visualizer is resolved from the container on its first read and cached. Code that
        /// uses the backing fields directly, such as ChannelStatusViewModel and StopCommand, relies
        /// on a getter having run first.
        /// </summary>
        public I3DVisualizer MapViewModel
        {
            get => _mapViewModel ?? (_mapViewModel = SimpleIoc.Default.GetInstance<MapViewModel>());
            set
            {
                _mapViewModel = value;
                RaisePropertyChanged(nameof(MapViewModel));
            }
        }

        public I2DVisualizer ProfileViewModel
        {
            get => _profileViewModel ?? (_profileViewModel = SimpleIoc.Default.GetInstance<ProfileViewModel>());
            set
            {
                _profileViewModel = value;
                RaisePropertyChanged(nameof(ProfileViewModel));
            }
        }

        public I3DVisualizer TopViewModel
        {
            get => _topViewModel ?? (_topViewModel = SimpleIoc.Default.GetInstance<TopViewModel>());
            set
            {
                _topViewModel = value;
                RaisePropertyChanged(nameof(TopViewModel));
            }
        }

        public RelayCommand ToggleMapViewCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        // Each view toggle checks its Enabled value, so the last visible pane
                        // cannot be hidden through these commands.
                        if (MapButtonEnabled) MapButton = !_mapButton;
                    },
                    () => true);
            }
        }

        public RelayCommand ToggleRadargramViewCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        if (RadargramButtonEnabled) RadargramButton = !_radargramButton;
                    },
                    () => true);
            }
        }

        public RelayCommand ToggleTraceViewCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        if (TraceButtonEnabled) TraceButton = !_traceButton;
                    },
                    () => true);
            }
        }

        public RelayCommand ToggleTopViewCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        if (TopviewButtonEnabled)
                            TopviewButton = !_topviewButton;
                    },
                    () => true);
            }
        }

        public RelayCommand ToggleDiagnosticsViewCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        if (DiagnosticsViewButtonEnabled) DiagnosticsViewButton = !_diagnosticsViewButton;
                    },
                    () => true);
            }
        }


        /// <summary>
        /// A null argument keeps the current value of that flag, so a caller can change one button
        /// and leave the other alone.
        /// </summary>
        public void SetRelayCommands(bool? startCommandEnabled = null, bool? stopCommandEnabled = null)
        {
            CanExecuteStartCommand = startCommandEnabled ?? _canExecuteStartCommand;
            CanExecuteStopCommand = stopCommandEnabled ?? _canExecuteStopCommand;
            // Bound buttons must hear the change on the UI thread; callers run on any thread.
            Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
            {
                StartCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
            }));
        }

        /// <summary>
        /// Cancels any running consumer, waits 250 ms, then starts a new non-measurement run with a
        /// fresh token. The stored task is the one StartCommand polls before a measurement.
        /// </summary>
        public async Task StartNonMeasurementModePipeline()
        {
            _cancelConsumerTokenSrc?.Cancel();

            await Task.Delay(250);

            _cancelConsumerTokenSrc = new CancellationTokenSource();

            _pipelineProcessing = Task.Run(() => _processingPipeline.StartNonMeasurementPipelineAsync(_cancelConsumerTokenSrc.Token));
        }

        public string Projection
        {
            get { return _projection; }
            set
            {
                _projection = value;
                RaisePropertyChanged(nameof(Projection));
            }
        }

        /// <summary>
        /// Channel data is indexed by DisplayId minus 1, so the message must list channels in the
        /// order SetupStatusViewModels numbered them. The NO DATA notification is added when any
        /// channel is not Initialized and deleted once all are.
        /// </summary>
        private void UpdateChannelStatus(ChannelStatusDataMessage channelStatusDataMessage)
        {
            try
            {
                var allInitialized = true;

                foreach (var channelStatusViewModel in ChannelStatusViewModels)
                {
                    var trace = channelStatusDataMessage.Channels[channelStatusViewModel.VirtualChannel.DisplayId - 1];
                    channelStatusViewModel.ProcessData(trace);
                    // The flag is sticky: once one channel is not Initialized, it stays false for
                    // the rest of the loop.
                    allInitialized = allInitialized && channelStatusViewModel.Status == ChannelStatus.Initialized;

                    if (!allInitialized)
                    {
                        _logger.Error($"NO DATA: Channel = {channelStatusViewModel.Channel}, " +
                                     $"ChannelStatus = {channelStatusViewModel.Status}, " +
                                     $"TxRx = " + channelStatusViewModel.TxRx);
                        if (trace == null)
                            _logger.Error("$ Trace is null!");
                    }
                }

                if (!allInitialized)
                    NotificationCenter.AddNotification(new Notification()
                    {
                        NotificationType = NotificationType.NoData,
                        Tag = "NO DATA",
                        Icon = PackIconModernKind.Warning,
                        WarningLevel = NotificationLevel.Error
                    });
                else
                {
                    NotificationCenter.DeleteNotification(new Notification()
                    { NotificationType = NotificationType.NoData });
                }

            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating channel status: " + e.Message);
            }
        }

        /// <summary>
        /// Called for every position before the throttle, so each one marks the link as connected.
        /// A total station always reports the fix number stored for the TOTAL STATION label; other
        /// methods use the position's own fix level.
        /// </summary>
        private void UpdateFixLevel(MiraPosition miraPosition)
        {
            try
            {
                GpsConnected = true;
                FixQuality = _rdSettings.ProjectSettings.PositioningMethod == PositioningTypes.TotalStation
                    ? Constants.LabelToFixNumber["TOTAL STATION"]
                    : miraPosition.FixLevel;
                PositioningData = miraPosition.Position.ToString();
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating fix level: " + e.Message);
            }
        }

        /// <summary>
        /// Shown until the first position arrives, and set back whenever GpsConnected turns false.
        /// </summary>
        string _positioningData = "Disconnected";

        public string PositioningData
        {
            get { return _positioningData; }
            set
            {
                _positioningData = value;
                RaisePropertyChanged(nameof(PositioningData));
            }
        }

        public int FixQuality
        {
            get { return _fixQuality; }
            set
            {
                _fixQuality = value;
                RaisePropertyChanged(nameof(FixQuality));
            }
        }

        /// <summary>
        /// Speed = direction × (int)(counter change ÷ |calibration| ÷ (_subscriptionRate/1000) ×
        /// 3.6), the m/s-to-km/h factor when the change is in metres. Example: calibration 1000 and
        /// counter 5000 to 5200 gives 0.2, which ÷ 0.1 = 2 and × 3.6 = 7.2, so 7. Direction
        /// multiplies after the cast.
        /// </summary>
        private void UpdateSpeedometer(WheelPositionMessage wheelPosition)
        {
            if (wheelPosition.AdditionalData?.Data == null) return;
            try
            {
                // With no wheel chosen, the first configured wheel is used and written back into
                // the project settings.
                var rdWheel = (_rdSettings.ProjectSettings.RdWheel ??
                               (_rdSettings.ProjectSettings.RdWheel = MIRAController.Properties.Settings.Default.RdWheels.First()));

                var changeInWheelPosition = (wheelPosition.AdditionalData.Data[0] - _wheelPosition) /
                                            Math.Abs(rdWheel.Calibration);
                MaxSpeed = _rdSettings.ProjectSettings.MaxSpeed;
                var speedValue = rdWheel.Direction * (int)((changeInWheelPosition /
                                    (_subscriptionRate / 1000d)) * 3.6);

                // Drops single jumps: Speed changes only if the new value is within 20 of the
                // previous computed one. The previous value is always updated, so a lasting change
                // passes on the next message. Example: 7 then 40 is held back; 40 then 41 sets 41.
                if (Math.Abs(speedValue - _prevSpeedValue) < 20)
                    Speed = speedValue;
                // _wheelPosition starts at 0, so the first reading is measured from zero and is
                // usually held back by the jump filter above.
                _wheelPosition = wheelPosition.AdditionalData.Data[0];
                _prevSpeedValue = speedValue;

            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating speedometer: " + e.Message);
            }
        }

        public int Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                // Outside a wheel-triggered measurement with a positive MaxSpeed the value is
                // dropped and only PropertyChanged is raised, so the display keeps the last stored
                // speed.
                if (MeasurementActive
                    && _rdSettings.ProjectSettings.TriggerProperty.Source == TriggerProperty.TSource.Wheel
                    && MaxSpeed > 0)
                {
                    _speed = (value < 0) ? 0 : value;

                    var notification = new Notification()
                    {
                        NotificationType = NotificationType.Overspeeding,
                        WarningLevel = _speed >= _maxSpeed ? NotificationLevel.Error : NotificationLevel.Warning,
                        Tag = "OVERSPEEDING",
                        InformationMessage = $"Max speed is {_maxSpeed}",
                        Icon = PackIconMaterialKind.Speedometer
                    };

                    // Example with MaxSpeed 10: speed 6 deletes the notification, 7 (at least 70%)
                    // raises a warning, and 10 or more raises an error.
                    if (_speed >= (_maxSpeed * 0.7)) NotificationCenter.AddNotification(notification);
                    else NotificationCenter.DeleteNotification(notification);
                }

                RaisePropertyChanged(nameof(Speed));
            }
        }

        public enum SettingsType
        {
            Filter,
            Display
        }

        private bool _historicSwathDisplayed = false;
        public bool HistoricSwathDisplayed
        {
            get
            {
                return _historicSwathDisplayed;
            }
            set
            {
                _historicSwathDisplayed = value;
                RaisePropertyChanged(nameof(HistoricSwathDisplayed));
            }
        }

        private ObservableCollection<Swath> _swaths;
        public ObservableCollection<Swath> Swaths
        {
            get => _swaths;
            set
            {
                _swaths = value;
                RaisePropertyChanged(nameof(Swaths));
            }
        }

        private bool _gpsConnected;

        private bool _canExecuteStartCommand;
        private bool _canExecuteStopCommand;
        // One instance each, so that a bound button hears their CanExecuteChanged.
        private RelayCommand _startCommand;
        private RelayCommand _stopCommand;

        private IMiraConnector _miraConnector;
        private IMiraTimeLockService _miraTimeLockService;

        /// <summary>
        /// Set true by every position and false by the throttled watchdog in the constructor, so
        /// the setter runs many times a second; only real changes are logged.
        /// </summary>
        public bool GpsConnected
        {
            get { return _gpsConnected; }
            set
            {
                var connectionChanged = _gpsConnected != value;
                _gpsConnected = value;

                if (connectionChanged)
                { 
                    _logger.Debug("Gps connection status changed, connected: {}", value);
                }

                // Going false shows Disconnected; going true keeps the current text, which
                // UpdateFixLevel then overwrites.
                PositioningData = !_gpsConnected ? "Disconnected" : _positioningData;

                // No notifications while not measuring
                if (MeasurementActive)
                {
                    var notification = new Notification()
                    {
                        NotificationType = NotificationType.LostPositioning,
                        Tag = "MISSING POSITIONS",
                        Icon = PackIconMaterialKind.SatelliteVariant,
                        WarningLevel = NotificationLevel.Warning
                    };

                    // Losing positions raises a warning at once. Each false assignment also starts
                    // a 5 s check that adds the LOST POSITIONING error if the link is still down
                    // and measuring still runs. Both notifications share the LostPositioning type,
                    // which the else branch deletes when the link returns.
                    if (!_gpsConnected)
                    {
                        NotificationCenter.AddNotification(notification);

                        Task.Run(async () =>
                        {
                            await Task.Delay(5000);

                            if (MeasurementActive && !GpsConnected)
                            {
                                var notificationOffline = new Notification()
                                {
                                    NotificationType = NotificationType.LostPositioning,
                                    Tag = "LOST POSITIONING",
                                    Icon = PackIconMaterialKind.SatelliteUplink,
                                    WarningLevel = NotificationLevel.Error
                                };

                                if (MeasurementActive && !_gpsConnected)
                                {
                                    NotificationCenter.AddNotification(notificationOffline);
                                }
                                else
                                {
                                    NotificationCenter.DeleteNotification(notificationOffline);
                                }
                            }
                        });
                    }
                    else
                    {
                        NotificationCenter.DeleteNotification(notification);
                    }
                }

                RaisePropertyChanged(nameof(GpsConnected));
            }
        }

        private ChannelStatusViewModel _channelStatusViewModel;
        private bool _displaySettingsButton;
        private bool _topviewButton;

        private bool _diagnosticsModeEnabled;
        private bool _viewSettingsButton;
        private bool _filterSettingsButton;
        private bool _viewInformationButton;

        private IRdSettings _rdSettings;

        #region Speedometer

        /// <summary>
        /// Last raw wheel counter; the next message measures its change from here.
        /// </summary>
        private int _wheelPosition;
        /// <summary>
        /// Last computed speed, kept even when the jump filter rejected it.
        /// </summary>
        private int _prevSpeedValue;

        #endregion

        /// <summary>
        /// Assumed gap between wheel messages in milliseconds; UpdateSpeedometer divides by it, so
        /// a different real rate scales the speed in proportion.
        /// </summary>
        private int _subscriptionRate = 100;
        /// <summary>
        /// Cancels the non-measurement pipeline consumer; StartCommand and
        /// StartNonMeasurementModePipeline both cancel and replace it.
        /// </summary>
        private CancellationTokenSource _cancelConsumerTokenSrc;
        /// <summary>
        /// The running non-measurement pipeline task; StartCommand polls it until it is completed.
        /// </summary>
        private Task _pipelineProcessing;
        private readonly IProcessingPipeline _processingPipeline;

        private ObservableCollection<ChannelStatusViewModel> _channelStatusViewModels;

        private I3DVisualizer _mapViewModel;
        private I2DVisualizer _profileViewModel;
        private I3DVisualizer _topViewModel;

        private string _projection;
        private int _fixQuality;
        private bool _measurementActive;

        private int _speed;
    }
}
