using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Messages.Power;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Services;
using static MIRAController.Services.MiraComLib;
using MIRAController.Utils;
using MIRAController.Utils.Navigation;
using MIRAController.ViewModels.Dialogs;
using MIRAController.ViewModels.Setting;
using MIRAController.ViewModels.Utils;
using MIRAController.Views.Dialogs;
using NLog;

namespace MIRAController.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IPageViewModel
    {
        #region fields

        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        protected readonly Stopwatch _sw = new Stopwatch();
        private HashSet<string> _swClients = new HashSet<string>();
        private readonly int _subscriptionRate = 100;

        protected IRdSettings _rdSettings;
        protected readonly IMiraConnector _miraConnector;
        private readonly ISoftwareVersionService _softwareVersionService;
        private MiraSystemVariant _miraSystemVariant;
        private readonly IAddressService _addressService;
        private readonly IMiraTimeLockService _miraTimeLockService;
        private readonly BatteryService _batteryService;
        private bool _isLowBatteryWarningDisplayed;
        protected readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        protected readonly ITelemetryService _telemetryService;

        private CancellationTokenSource _updateStatusCancellationTokenSource;

        private Worker _gpsLockWorker;
        private Worker _checkConnectionWorker;
        protected AutomationStep _currentStep;

        private bool _gpsLockWorkerActive;

        protected bool _firstPing = true;
        protected bool _isRev2 = false;
        private bool _txOff;
        private int _retrieveModuleCount;

        private IEventAggregator _eventAggregator;
        private readonly SoundEffectService _soundEffectService;

        protected bool _pingReply;
        private PowerSourceType _powerSource;
        private ObservableCollection<SmartBattery> _batteries;
        private bool _hasReceivedInitialBatteryInfo;

        public bool _isSelectable;
        private bool _selected;
        private bool _displaySettingsWindow;
        private bool _filterSettingsWindow;
        private bool _demoMode;
        private IPageViewModel _currentPageViewModel;
        private ObservableCollection<IPageViewModel> _pageViewModels;
        private int _selectedTabIndex;
        private uint _cutOffBatteryLevel;
        private uint _maxBatteryLevel;
        private bool _hasExternalPower;
        private string _viewMode;
        private bool _projectSelected;
        private I3DVisualizer _mapViewModel;
        private I2DVisualizer _profileViewModel;
        private MeasurementViewModel _measurementViewModel;
        private I3DVisualizer _topViewModel;
        protected bool _miraSystemConnected;
        private uint _batteryLevel;
        private string _batteryLabel;
        private string _applicationProjectName;
        private bool _showWarning;
        private bool _currentNetworkStatus;
        private Task _configurationTask;
        private ApplicationStatusMessage _applicationStatusMessage = ApplicationStatusMessage.Empty();

        #endregion

        #region properties

        public NotificationCenter NotificationCenter { get; set; }

        public ObservableCollection<LogEntry> LogEntries { get; set; } = new ObservableCollection<LogEntry>();

        internal async Task PrepareForMeasurement()
        {
            ApplicationStatusMessage = ApplicationStatusMessage.Empty();
            await _gpsLockWorker.Stop();
            await _checkConnectionWorker.Stop();
            RaisePropertyChanged("MeasurementActive");
            RaisePropertyChanged("CurrentPageViewModel");
        }

        internal void ResetAfterMeasurement()
        {
            _checkConnectionWorker.Run();
            _gpsLockWorker.Run();
            RaisePropertyChanged("MeasurementActive");
            RaisePropertyChanged("CurrentPageViewModel");
        }

        public PowerSourceType PowerSource
        {
            get => _powerSource;
            set
            {
                if (_powerSource == value)
                    return;

                _powerSource = value;
                HasExternalPower = _powerSource == PowerSourceType.ExternalPower;
                Messenger.Default.Send(new PowerSourceTypeNotification {PowerSource = _powerSource});
            }
        }

        public ObservableCollection<SmartBattery> Batteries
        {
            get => _batteries;
            set
            {
                _batteries = value;
                RaisePropertyChanged("Batteries");
            }
        }

        public bool HasReceivedInitialBatteryInfo
        {
            get => _hasReceivedInitialBatteryInfo;
            set
            {
                if (_hasReceivedInitialBatteryInfo == value)
                    return;

                _hasReceivedInitialBatteryInfo = value;
                RaisePropertyChanged("HasReceivedInitialBatteryInfo");
            }
        }

        public IPageViewModel CurrentPageViewModel
        {
            get => _currentPageViewModel;
            set
            {
                if (_currentPageViewModel != null)
                {
                    _currentPageViewModel.Selected = false;
                }

                if (!ProjectSelected && (value.Name == "Measurement" || value.Name == "Settings" ||
                                         value.Name == "Advanced Settings"))
                {
                    _currentPageViewModel = SimpleIoc.Default.GetInstance<HomeViewModel>();
                    _currentPageViewModel.Selected = true;

                    RaisePropertyChanged("CurrentPageViewModel");

                    return;
                }

                if (_currentPageViewModel == value)
                {
                    _currentPageViewModel?.Setup();
                }
                else
                {
                    _currentPageViewModel?.TearDown();
                    _currentPageViewModel = value;
                    _currentPageViewModel?.Setup();
                }

                if (_currentPageViewModel?.Name != "Measurement")
                {
                    SetGridViewModelVisibility(false, false, false);
                }
                else
                {
                    _currentPageViewModel.Selected = true;
                    SetGridViewModelVisibility(true, false, true);
                }

                _currentPageViewModel.Selected = true;

                RaisePropertyChanged("CurrentPageViewModel");
            }
        }

        public string Name { get; set; } = "Measurement";

        public bool IsSelectable
        {
            get => _isSelectable;
            set
            {
                _isSelectable = value;
                RaisePropertyChanged("IsSelectable");
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                RaisePropertyChanged("Selected");
            }
        }

        public ObservableCollection<IPageViewModel> PageViewModels
        {
            get => _pageViewModels;
            set
            {
                _pageViewModels = value;
                RaisePropertyChanged("PageViewModels");
            }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                _selectedTabIndex = value;
                RaisePropertyChanged("SelectedTabIndex");
            }
        }

        public bool DisplaySettingsWindow
        {
            get => _displaySettingsWindow;
            set
            {
                _displaySettingsWindow = value;
                RaisePropertyChanged("DisplaySettingsWindow");
            }
        }

        public bool FilterSettingsWindow
        {
            get => _filterSettingsWindow;
            set
            {
                _filterSettingsWindow = value;
                RaisePropertyChanged("FilterSettingsWindow");
            }
        }

        public uint CutOffBatteryLevel
        {
            get => _cutOffBatteryLevel;
            set
            {
                _cutOffBatteryLevel = value;
                RaisePropertyChanged("CutOffBatteryLevel");
            }
        }

        private byte _batteryPowerMode = 3;

        public byte BatteryPowerMode
        {
            get => _batteryPowerMode;
            set
            {
                _batteryPowerMode = value;
                RaisePropertyChanged("BatteryPowerMode");
            }
        }

        public uint MaxBatteryLevel
        {
            get => _maxBatteryLevel;
            set
            {
                _maxBatteryLevel = value;
                RaisePropertyChanged("MaxBatteryLevel");
            }
        }

        public bool HasExternalPower
        {
            get => _hasExternalPower;
            set
            {
                if (_hasExternalPower == value)
                    return;

                _hasExternalPower = value;
                if (_hasExternalPower)
                    Messenger.Default.Send(new PowerSourceTypeNotification {PowerSource = PowerSourceType.ExternalPower});

                RaisePropertyChanged("HasExternalPower");
            }
        }

        public string Version { get; set; }

        public bool DemoMode
        {
            get => _demoMode;
            set
            {
                _demoMode = value;
                RaisePropertyChanged("DemoMode");
            }
        }


        public string ViewMode
        {
            get => _viewMode;
            set
            {
                _viewMode = value;
                RaisePropertyChanged("ViewMode");
            }
        }

        public bool ProjectSelected
        {
            get => _projectSelected;
            set
            {
                if (_projectSelected == value)
                    return;

                _projectSelected = value;
                SimpleIoc.Default.GetInstance<AdvancedSettingsViewModel>().IsSelectable = value;
                SimpleIoc.Default.GetInstance<SettingsViewModel>().IsSelectable = value;
                SimpleIoc.Default.GetInstance<MeasurementViewModel>().IsSelectable = value;

                RaisePropertyChanged("ProjectSelected");
            }
        }

        public I3DVisualizer MapViewModel
        {
            get => _mapViewModel ?? (_mapViewModel = SimpleIoc.Default.GetInstance<MapViewModel>());
            set
            {
                _mapViewModel = value;
                RaisePropertyChanged("MapViewModel");
            }
        }

        public I2DVisualizer ProfileViewModel
        {
            get => _profileViewModel ?? (_profileViewModel = SimpleIoc.Default.GetInstance<ProfileViewModel>());
            set
            {
                _profileViewModel = value;
                RaisePropertyChanged("ProfileViewModel");
            }
        }

        public MeasurementViewModel MeasurementViewModel
        {
            get => _measurementViewModel ?? (_measurementViewModel = SimpleIoc.Default.GetInstance<MeasurementViewModel>());
            set
            {
                _measurementViewModel = value;
                RaisePropertyChanged("MeasurementViewModel");
            }
        }

        public I3DVisualizer TopViewModel
        {
            get => _topViewModel ?? (_topViewModel = SimpleIoc.Default.GetInstance<TopViewModel>());
            set
            {
                _topViewModel = value;
                RaisePropertyChanged("TopViewModel");
            }
        }

        public bool MiraSystemConnected
        {
            get => _miraSystemConnected;
            set
            {
                if (_miraSystemConnected != value)
                {
                    _logger.Debug("MIRA System connection status changed, connected: {}", value);
                }

                _miraConnector.SetConnected(value);

                _miraSystemConnected = value;
                MeasurementViewModel.Speed = 0;

                if (!_miraSystemConnected)
                {
                    HasReceivedInitialBatteryInfo = false;
                    HasExternalPower = false;
                }

                if (MeasurementViewModel.MeasurementActive)
                {
                    var disconnectedNotification = new Notification
                    {
                        NotificationType = NotificationType.MiraDisconnected,
                        WarningLevel = NotificationLevel.Error,
                        Tag = "DISCONNECTED",
                        InformationMessage = "MIRA System disconnected",
                        Icon = (MahApps.Metro.IconPacks.PackIconModernKind) 319
                    };

                    if (!_miraSystemConnected)
                    {
                        NotificationCenter.AddNotification(disconnectedNotification);
                    }
                    else
                    {
                        if (_batteryService.IsAnyBatteryPresent())
                        {
                            HasExternalPower = false;
                            HasReceivedInitialBatteryInfo = true;
                        }
                        else
                        {
                            HasExternalPower = true;
                            HasReceivedInitialBatteryInfo = false;
                        }

                        NotificationCenter.DeleteNotification(disconnectedNotification);
                        MeasurementViewModel.SetRelayCommands(false, true);
                    }
                }
                else if (!_miraSystemConnected)
                {
                    MeasurementViewModel.SetRelayCommands(false, false);
                }

                RaisePropertyChanged("MiraSystemConnected");
            }
        }

        public string BatteryLabel
        {
            get => _batteryLabel;
            set
            {
                _batteryLabel = value;
                RaisePropertyChanged("BatteryLabel");
                RaisePropertyChanged("HasBatteryLabel");
            }
        }

        public bool HasBatteryLabel => !string.IsNullOrWhiteSpace(BatteryLabel);

        public ApplicationStatusMessage ApplicationStatusMessage
        {
            get => _applicationStatusMessage;
            set
            {
                _applicationStatusMessage = value ?? ApplicationStatusMessage.Empty();

                RaisePropertyChanged("ApplicationStatusMessage");
                RaisePropertyChanged("HasApplicationStatusMessage");
                RaisePropertyChanged("ShowApplicationStatusSpinner");
                RaisePropertyChanged("ShowApplicationStatusWarn");
            }
        }

        public bool ShowApplicationStatusSpinner =>
            !ApplicationStatusMessage.IsEmpty &&
            ApplicationStatusMessage.MessageType == ApplicationStatusMessageType.Transient;

        public bool ShowApplicationStatusWarn =>
            !ApplicationStatusMessage.IsEmpty &&
            ApplicationStatusMessage.MessageType == ApplicationStatusMessageType.UnRecoverable;

        public bool HasApplicationStatusMessage => !string.IsNullOrWhiteSpace(ApplicationStatusMessage.Text);

        public string ApplicationProjectName
        {
            get => _applicationProjectName ?? "";
            set
            {
                _applicationProjectName = value;
                RaisePropertyChanged("ApplicationProjectName");
            }
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set
            {
                _showWarning = value;
                RaisePropertyChanged("ShowWarning");
            }
        }

        public RelayCommand ConnectionHelp => new RelayCommand(async () =>
        {
            try
            {
                CustomDialogManager manager = new CustomDialogManager();
                switch (_currentStep)
                {
                    case AutomationStep.CheckFirewallSettings:
                        var firewallHelpDialog = new FirewallHelp()
                            {DataContext = new FirewallHelpViewModel()};
                        await manager.ShowDialogAsync(firewallHelpDialog, new MetroDialogSettings());
                        return;
                    case AutomationStep.CheckNetworkAvailability:
                        var connectionHelpDialog = new ConnectionHelp()
                            {DataContext = new ConnectionHelpViewModel()};
                        await manager.ShowDialogAsync(connectionHelpDialog, new MetroDialogSettings());
                        return;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while showing dialog: " + e.Message);
            }
        });

        public RelayCommand StartupCommand => new RelayCommand(async () =>
        {
            Messenger.Default.Send(new MiraControllerAppInitiated());
            
            if (IsDebug())
                return;

            try
            {
                var newVersionInfo = await _softwareVersionService.GetVersionAvailableForDownloadAsync();
                if (newVersionInfo != null)
                {
                    var dialog = new NewVersionAvailableDialog
                    {
                        DataContext = new NewVersionAvailableViewModel()
                        {
                            SoftwareVersionName = newVersionInfo.VersionName,
                            SoftwareDownloadUrl = newVersionInfo.DownloadUrl
                        }
                    };
                    await new CustomDialogManager().ShowDialogAsync(dialog, new MetroDialogSettings());
                }
            } catch (SoftwareVersionCommunicationException e)
            {
                _logger.Warn("Unable to check if new version exists, message: " + e.Message);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        });

        static bool IsDebug()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        public RelayCommand<Swath> DeleteSwathCommand => new RelayCommand<Swath>(async swath =>
        {
            IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;
            try
            {
                var asyncConfirm = await dialogCoordinator.ShowMessageAsync(this, "Delete swath",
                    $@"Delete swath '{swath.SwathId}' along with all data?",
                    MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
                    {
                        AnimateHide = false,
                        AnimateShow = false,
                    });
                if (asyncConfirm == MessageDialogResult.Affirmative)
                {
                    var isSelectedSwath = swath.SwathId ==
                                          MeasurementViewModel.SelectedSwath.SwathId;
                    await MeasurementViewModel.RemoveSwath(isSelectedSwath, swath);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while showing dialog: " + e.Message);
            }
        });

        public RelayCommand<bool> ToggleProductionMode => new RelayCommand<bool>(
            async param =>
            {
                IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;
                string result = await dialogCoordinator.ShowInputAsync(this, "Enable production options",
                    "Input password to enable production options in MIRA Controller: ");

                if (result != null)
                {
                    if (result == ConfigurationManager.AppSettings["ProductionModePassword"])
                    {
                        Messenger.Default.Send(new ProductionModeMessage {ProductionMode = true});
                        await dialogCoordinator.ShowMessageAsync(this, "Productions mode enabled",
                            "Provided password validated successfully. Production features are now enabled in MIRA Controller, please read internal FAQ for more information.");
                    }
                }
            }, true);

        public RelayCommand<Direction> ChangeChannel => new RelayCommand<Direction>(
            param =>
            {
                MeasurementViewModel.ChangeChannel(param);
            }, true);

        public RelayCommand HelpViewCommand => new RelayCommand(
            () =>
            {
                if (!MeasurementViewModel.MeasurementActive)
                {
                    CurrentPageViewModel = SimpleIoc.Default.GetInstance<AboutViewModel>();
                }
            }, () => true, false);

        #endregion

        public MainWindowViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IEventAggregator eventAggregator,
            SoundEffectService soundEffectService, ISoftwareVersionService softwareVersionService, IMiraTimeLockService miraTimeLockService, ITelemetryService telemetryService, IAddressService addressService)
        {
            _batteryService = new BatteryService();
            Batteries = _batteryService.GetBatteries();

            _telemetryService = telemetryService;

            NotificationCenter = SimpleIoc.Default.GetInstance<NotificationCenter>();

            _rdSettings = rdSettings;

            _telemetryService.TrackEvent("Started MIRA Controller version: " + _rdSettings.Version,
                new Dictionary<string, string> {{"Version", _rdSettings.Version ?? ""}});

            _miraConnector = miraConnector;
            _softwareVersionService = softwareVersionService;
            _addressService = addressService;
            _miraTimeLockService = miraTimeLockService;

            _eventAggregator = eventAggregator;
            _soundEffectService = soundEffectService;
            _eventAggregator.GetEvent<ExternalPowerStatusMessage>()
                .Subscribe(UpdateExternalPowerStatus, e => { _logger.Error("Battery status subscription failure: " + e.Message); }, () =>
                {
                    _logger.Info("Battery status subscription completed.");
                });

            _eventAggregator.GetEvent<SmartBatteryStatusMessage>()
                .Subscribe(UpdateSmartBatteryStatus, e => { _logger.Error("Smart battery status subscription failure: " + e.Message); }, () =>
                {
                    _logger.Info("Smart battery status subscription completed.");
                });

            _eventAggregator.GetEvent<ChargerStatusMessage>()
                .Subscribe(HandleBatteryPresenceAndChargingStatus, e => { _logger.Error("Charger status subscription failure: " + e.Message); }, () =>
                {
                    _logger.Info("Charger status subscription completed.");
                });

            _eventAggregator.GetEvent<MiraErrorMessage>()
                .Subscribe(HandleErrorMessage, e => { _logger.Error("Error message subscription failure: " + e.Message); }, () =>
                {
                    _logger.Info("Error message subscription completed.");
                });

            _eventAggregator.GetEvent<ChangePageMessage>()
                .Subscribe(OnPageChange);

            Messenger.Default.Register<StopWatchMessage>(this, HandleStopWatchMessage);
            Messenger.Default.Register<ProjectChangedNotification>(this, ProjectChanged);
            Messenger.Default.Register<MiraControllerErrorMessage>(this, ErrorMessageHandler);
            Messenger.Default.Register<RewriteSettingsNotification>(this, RewriteSettings);
            Messenger.Default.Register<ShowUpgradeViewNotification>(this, ShowUpgradeView);
            Messenger.Default.Register<ShowProjectViewNotification>(this, ShowProjectView);
            Messenger.Default.Register<ShowAboutViewNotification>(this, ShowAboutView);
            Messenger.Default.Register<PowerSettingsNotification>(this, UpdatePowerSettings);
            
            Messenger.Default.Register<SwitchedOffTxNotification>(this, (msg) =>
            {
                _txOff = msg.TxSwitchedOff;
            });

            SetupHeartBeat();
            SetupSettingsViewModels();
            SetupProjectSettings();
            
            Version = _rdSettings.Version;
            DemoMode = App.RunInDemoMode;

            NetworkChange.NetworkAddressChanged += OnAddressChanged;
        }

        public void OnPageChange(ChangePageMessage message)
        {
            if (message.pageName == "Settings")
            {
                CurrentPageViewModel = SimpleIoc.Default.GetInstance<SettingsViewModel>();
            }
        }
        
        private async void OnAddressChanged(Object o, EventArgs ev)
        {
            var currentHostIpAddresses = _addressService.GetLocalIPs();
            var networkFound =
                _addressService.SetMiraControllerIpAddressIfValid(currentHostIpAddresses);

            if (!networkFound)
            {
                MiraSystemConnected = false;
                CurrentStep = AutomationStep.CheckNetworkAvailability;

                try
                {
                    var channels = _rdSettings.VirtualChannels.Where(x => x.ChannelSelected);
                    foreach (var virtualChannel in channels)
                    {
                        virtualChannel.Receiver.Status = ReceiverStatus.Uninitialized;
                    }

                    Messenger.Default.Send(new MiraConnectedNotification {IsConnected = MiraSystemConnected});
                }
                catch (Exception exception)
                {
                    _logger.Debug(exception, "Failure while updating channel status.");
                }
            }
            else if (networkFound && MeasurementActive)
            {
                try
                {
                    await _miraConnector.MiraMasterReConnectDuringMeasurementAsync();
                    MiraSystemConnected = true;
                    Messenger.Default.Send(new MiraConnectedNotification {IsConnected = MiraSystemConnected});
                    ApplicationStatusMessage = ApplicationStatusMessage.Empty();
                }
                catch (Exception exception)
                {
                    _logger.Debug(exception, "Failed to reconnect during measurement");
                }
            }
            else if (networkFound && networkFound != _currentNetworkStatus && _rdSettings.ProjectSettings != null)
            {
                RestartConfigAutomation(AutomationStep.CheckFirewallSettings);
            }

            _currentNetworkStatus = networkFound;
        }

        private void ShowUpgradeView(ShowUpgradeViewNotification notification)
        {
            CurrentPageViewModel = SimpleIoc.Default.GetInstance<UpgradeViewModel>();
        }

        private void ShowProjectView(ShowProjectViewNotification notification)
        {
            CurrentPageViewModel = SimpleIoc.Default.GetInstance<ProjectsViewModel>();
        }

        private void ShowAboutView(ShowAboutViewNotification notification)
        {
            CurrentPageViewModel = SimpleIoc.Default.GetInstance<AboutViewModel>();
        }

        private void RewriteSettings(RewriteSettingsNotification notification)
        {
            UpdateApplication();
        }


        private int _index;

        private void ErrorMessageHandler(MiraControllerErrorMessage errorMessage)
        {
            LogEntry log;
            if (errorMessage.Exception == null)
            {
                log = new LogEntry
                {
                    Index = _index++,
                    DateTime = DateTime.Now,
                    Message = errorMessage.ErrorMessage
                };
            }
            else
            {
                log = new CollapsibleLogEntry
                {
                    Index = _index++,
                    DateTime = DateTime.Now,
                    Message = errorMessage.ErrorMessage,
                    Contents = new List<LogEntry>
                    {
                        new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = errorMessage.Exception.Message
                        }
                    }
                };
            }

            AddLogEntry(log);
        }

        private void AddLogEntry(LogEntry logEntry)
        {
            Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal,
                new Action(() => { LogEntries.Add(logEntry); }));
        }
        
        
        private void HandleErrorMessage(MiraErrorMessage miraSystemErrorMessage)
        {
            try
            {
                RestartStopWatch();

                var error = miraSystemErrorMessage.CCollectErrorMsg.value1;

                switch (error)
                {
                    case (uint) ErrorMessage.Ok:
                        _logger.Error("Recived error code 0");
                        break;
                    case (uint) ErrorMessage.ERROR_RAM:
                        _logger.Error(
                            "Recived error code 1, ERROR_RAM: The SRAM memory chip has failed the memory test");
                        AddLogEntry(GetErrorLogEntry("ERROR_RAM",
                            "The SRAM memory chip has failed the memory test."));
                        break;
                    case (uint) ErrorMessage.ERROR_I2C:
                        _logger.Error("Recived error code 2, ERROR_I2C:  No communication with clock chip");
                        AddLogEntry(GetErrorLogEntry("ERROR_I2C",
                            "No communication with clock chip."));
                        break;
                    case (uint) ErrorMessage.ERROR_FPGA:
                        _logger.Error(
                            "Recived error code 3, ERROR_FPGA:  FPGA image loading failed." +
                            "Executed only at startup since the pins needed for FPGA loading must be first " +
                            "set to GPIO before they can be used as pins for the miniflexbus");
                        AddLogEntry(GetErrorLogEntry("ERROR_FPGA",
                            "FPGA image loading failed."));
                        break;
                    case (uint) ErrorMessage.ERROR_FPGA_BUS:
                        _logger.Error("Recived error code 4, ERROR_FPGA:  R / W error in communication on " +
                                      "miniflexbus to FPGA." +
                                      "This test can be executed at any time.");
                        AddLogEntry(GetErrorLogEntry("ERROR_FPGA_BUS",
                            "R / W error in communication on miniflexbus to FPGA."));
                        break;
                    case (uint) ErrorMessage.ERROR_SPI_FLASH:
                        _logger.Error("Recived error code 5, ERROR_SPI_FLASH:  Not executed since this " +
                                      "test will destroy the contents of the flash memory." +
                                      "The contents are configuration data for the FPGA.");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_SPI_FLASH"
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_ETH:
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                MeasurementViewModel.StopCommand.Execute(null);
                            }));

                        _logger.Error("Recived error code 6, ERROR_ETH:  R / W error in communication on " +
                                      "miniflexbus to FPGA." +
                                      "This test can be executed at any time.");
                        AddLogEntry(GetErrorLogEntry("ERROR_ETH",
                            "Data transmitted before the previous transmission is finished"));
                        break;
                    case (uint) ErrorMessage.ERROR_NO_ADC_CLOCK_LOCK:
                        _logger.Error("Recived error code 7, ERROR_NO_ADC_CLOCK_LOCK:  The FPGA cannot " +
                                      "establish a lock to the ADC clock.");
                        AddLogEntry(GetErrorLogEntry("ERROR_NO_ADC_CLOCK_LOCK",
                            "The FPGA cannot establish a lock to the ADC clock."));
                        break;
                    case (uint) ErrorMessage.ERROR_PATTERN_BIT_ERROR:
                        _logger.Error("Recived error code 9, ERROR_PATTERN_BIT_ERROR:  Error in ADC test " +
                                      "pattern received form the FPGA.");
                        AddLogEntry(GetErrorLogEntry("ERROR_PATTERN_BIT_ERROR",
                            "Error in ADC test pattern received form the FPGA."));
                        break;
                    case (uint) ErrorMessage.ERROR_PATTERN_CROSSTALK:
                        _logger.Error("Recived error code 10, ERROR_PATTERN_CROSSTALK:  Error in ADC " +
                                      "test pattern received form the FPGA .");
                        AddLogEntry(GetErrorLogEntry("ERROR_PATTERN_CROSSTALK",
                            "Error in ADC test pattern received form the FPGA ."));
                        break;
                    case (uint) ErrorMessage.ERROR_MEASUREMENT:
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() => { MeasurementViewModel.StopCommand.Execute(null); }));

                        _logger.Error("Recived error code 11, ERROR_MEASUREMENT.");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_MEASUREMENT",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_OVERSPEED_RESYNC:
                        Application.Current.Dispatcher?.BeginInvoke(DispatcherPriority.Normal,
                            new Action(() => { MeasurementViewModel.StopCommand.Execute(null); }));

                        _logger.Error("Recived error code 12: ERROR_OVERSPEED_RESYNC. " +
                                      "Trying to stop measurement");

                        AddLogEntry(GetErrorLogEntry("ERROR_OVERSPEED_RESYNC",
                            "Error resyncing after over speeding due to continuous over speeding."));
                        break;
                    case (uint) ErrorMessage.ERROR_GPS_INIT:
                        _logger.Error("Recived error code 13, ERROR_GPS_INIT:  Error while " +
                                      "initializing the GPS module.");
                        AddLogEntry(GetErrorLogEntry("ERROR_GPS_INIT",
                            "Error while initializing the GPS module."));
                        break;
                    case (uint) ErrorMessage.BATTERY_LOW:
                        _logger.Error("Recived error code 15, BATTERY_LOW: Battery level critically low.");
                        AddLogEntry(GetErrorLogEntry("BATTERY_LOW",
                            "System shutting down, battery level critically low."));

                        _eventAggregator?.Publish(new AutoShutdownMessage());
                        DisplayAutoShutdownWarning();
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_0:
                        _logger.Error("Recived error code 100, ERROR_RX_UNIT_0. No communication with RX unit 0");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_0. No communication with RX unit 0",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_1:
                        _logger.Error("Recived error code 101, ERROR_RX_UNIT_1. No communication with RX unit 1");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_1. No communication with RX unit 1",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_2:
                        _logger.Error("Recived error code 102, ERROR_RX_UNIT_2. No communication with RX unit 2");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_2. No communication with RX unit 2",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_3:
                        _logger.Error("Recived error code 103, ERROR_RX_UNIT_3. No communication with RX unit 3");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_3. No communication with RX unit 3",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_4:
                        _logger.Error("Recived error code 104, ERROR_RX_UNIT_4. No communication with RX unit 4");

                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_4. No communication with RX unit 4",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_5:
                        _logger.Error("Recived error code 105, ERROR_RX_UNIT_5. No communication with RX unit 5");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_5. No communication with RX unit 5",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_6:
                        _logger.Error("Recived error code 106, ERROR_RX_UNIT_6. No communication with RX unit 6");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_6. No communication with RX unit 6",
                        });
                        break;
                    case (uint) ErrorMessage.ERROR_RX_UNIT_7:
                        _logger.Error("Recived error code 107, ERROR_RX_UNIT_7. No communication with RX unit 7");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = "ERROR_RX_UNIT_7. No communication with RX unit 7",
                        });
                        break;

                    default:
                        _logger.Error($"Error code {miraSystemErrorMessage.CCollectErrorMsg.value1}");
                        AddLogEntry(new LogEntry
                        {
                            Index = _index++,
                            DateTime = DateTime.Now,
                            Message = $"MIRA System Error code {miraSystemErrorMessage.CCollectErrorMsg.value1}"
                        });
                        break;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failure while handling error message from MIRA System: " + e.Message);
                _logger.Trace(e);
            }
        }


        private LogEntry GetErrorLogEntry(string heading, string message)
        {
            return new CollapsibleLogEntry
            {
                Index = _index++,
                DateTime = DateTime.Now,
                Message = heading,
                Contents = new List<LogEntry>
                {
                    new LogEntry
                    {
                        Index = _index++,
                        DateTime = DateTime.Now,
                        Message = message
                    }
                }
            };
        }

        private async Task ConnectStatus()
        {
            if (SimpleIoc.Default.GetInstance<ConnectionStatusManager>()
                    .ShouldReconnect(MeasurementViewModel.MeasurementActive, MiraSystemConnected, _sw, _subscriptionRate))
            {
                Messenger.Default.Send(new MiraConfiguredNotification {IsConfigured = false});

                try
                {
                    await _gpsLockWorker.Stop();
                    _currentStep = AutomationStep.ConnectHardWare;
                }
                catch (Exception e)
                {
                    _logger.Error("Error while reseting system: " + e.Message);
                    _logger.Trace(e);
                }

                RestartConfigAutomation(AutomationStep.CheckFirewallSettings);
            }
        }

        private void UpdateSmartBatteryStatus(SmartBatteryStatusMessage smartBatStatusMessage)
        {
            RestartStopWatch();

            if (!this._hasReceivedInitialBatteryInfo)
                return;

            try
            {
                byte batteryId = (byte) smartBatStatusMessage.AdditionalData.Data[0];
                ushort batteryLevel = (ushort) smartBatStatusMessage.AdditionalData.Data[1];

                if (smartBatStatusMessage.ID != (uint) MiraMessageID.CBATTERY_LEVEL_MESSAGE)
                    return;

                _batteryService.UpdateBatteryLevel(batteryId, batteryLevel);
                CheckLowBattery();
                UpdateBatteryIcons();
            }
            catch (Exception exception)
            {
                _logger.Error($"Failure while updating smart battery status: {exception.Message}");
            }
        }

        private void UpdateBatteryIcons()
        {
            bool batteryIsCharging = _batteryService.IsAnyBatteryCharging();

            foreach (var battery in Batteries)
            {
                battery.UpdateIcon(batteryIsCharging);
            }
        }

        private uint _lowBatteryLevelCounter =
            Constants.LOW_POWER_WARNING_FREQUENCY - Constants.LOW_POWER_WARNING_FREQUENCY / 30;

        private void CheckLowBattery()
        {
            if (!this._hasReceivedInitialBatteryInfo)
                return;

            if (!_batteryService.IsAnyBatteryPresent())
                return;

            if (_batteryService.IsAnyBatteryCharging())
                return;

            if (!_batteryService.IsBatteryLow())
                return;

            _lowBatteryLevelCounter += 1;

            if (_lowBatteryLevelCounter <= Constants.LOW_POWER_WARNING_FREQUENCY)
                return;

            _lowBatteryLevelCounter = 0u;

            if (_isLowBatteryWarningDisplayed)
                return;

            DisplayLowBatteryWarning();
            _isLowBatteryWarningDisplayed = true;
        }

        private async void DisplayLowBatteryWarning()
        {
            await DisplayNotification("Low battery level", "Consider charging the batteries");
            _isLowBatteryWarningDisplayed = false;
        }

        private async Task DisplayNotification(string title, string text, bool playWarnSound = true)
        {
            IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;
            try
            {
                if (playWarnSound)
                {
                    _soundEffectService.PlayWarnSoundAsync();
                }

                await dialogCoordinator.ShowMessageAsync(this, title, text, MessageDialogStyle.Affirmative,
                    new MetroDialogSettings
                    {
                        AnimateHide = false,
                        AnimateShow = false,
                    });
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while showing dialog, message: " + e.Message);
            }
        }


        private void HandleBatteryPresenceAndChargingStatus(ChargerStatusMessage chargerStatusMessage)
        {
            try
            {
                RestartStopWatch();

                byte batId1 = (byte) (((byte) chargerStatusMessage.AdditionalData.Data[0] == 1)
                    ? 1
                    : 3);

                byte batId2 = (byte) (batId1 + 1);

                bool bat1IsPresent = (byte) chargerStatusMessage.AdditionalData.Data[1] == 1;
                bool bat2IsPresent = (byte) chargerStatusMessage.AdditionalData.Data[2] == 1;
                bool bat1IsCharging = (byte) chargerStatusMessage.AdditionalData.Data[3] == 1;
                bool bat2IsCharging = (byte) chargerStatusMessage.AdditionalData.Data[4] == 1;


                if (!UpdateBatteryPresenceAndChargerStatus(batId1, batId2, bat1IsPresent, bat2IsPresent, bat1IsCharging, bat2IsCharging))
                    return;

                _batteryService.SetChargingStatusForAllPresentBatteries();

                _batteryService.StartNewUpdateCycle();

                PowerSource = _batteryService.IsAnyBatteryPresent()
                    ? PowerSourceType.SmartBatteries
                    : PowerSourceType.ExternalPower;
                
                if (PowerSource == PowerSourceType.SmartBatteries)
                {
                    UpdateBatteryIcons();
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Failure while updating charger status: {exception.Message}");
            }
        }

        private bool UpdateBatteryPresenceAndChargerStatus(byte batId1, byte batId2, bool bat1IsPresent, bool bat2IsPresent, bool bat1IsCharging, bool bat2IsCharging)
        {
            _batteryService.UpdateBatteryPresence(batId1, bat1IsPresent);
            _batteryService.UpdateBatteryPresence(batId2, bat2IsPresent);

            _batteryService.UpdateBatteryCharging(batId1, bat1IsCharging);
            _batteryService.UpdateBatteryCharging(batId2, bat2IsCharging);

            return _batteryService.IsAllBatteriesUpdated();
        }

        private void RestartStopWatch()
        {
            if (_swClients.Count != 0) return;

            _sw.Restart();
        }

        private void UpdateExternalPowerStatus(ExternalPowerStatusMessage batteryStatusMessage)
        {
            RestartStopWatch();

            if (_batteryService.IsAnyBatteryPresent())
                return;

            try
            {
                uint miraPSU = (uint) batteryStatusMessage.AdditionalData.Data[0];

                float maxLevel = _maxBatteryLevel - _cutOffBatteryLevel;
                var subLevel = miraPSU > _cutOffBatteryLevel ? miraPSU - _cutOffBatteryLevel : 0;
                var percentageLevel = Math.Floor(subLevel / maxLevel * 100);

                var rounded = Math.Floor(_batteryLevel / 10d) * 10d;
                if (rounded - percentageLevel >= 2 || percentageLevel - rounded >= 12)
                {
                    _batteryLevel = (uint) percentageLevel;
                }
                    
                _batteryLevel = (uint) Math.Min(Math.Max(_batteryLevel, 0), 100);

                BatteryLabel = string.Format("{0:F1}V / {1}%", miraPSU / 1000.0, _batteryLevel);

                HasExternalPower = true;
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating battery status: " + e.Message);
            }
        }

        private void UpdatePowerSettings(PowerSettingsNotification powerSettingsMessage)
        {
            try
            {
                RestartStopWatch();
                MaxBatteryLevel = powerSettingsMessage.MaxPowerLevel;
                CutOffBatteryLevel = powerSettingsMessage.PowerOffLevel;
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating power settings: " + e.Message);
            }
        }

        private void SetupHeartBeat()
        {
            _sw.Start();

            _checkConnectionWorker = new Worker(async () => { await ConnectStatus(); }, 1000);

            _gpsLockWorker = new Worker(async () =>
            {
                if (!_gpsLockWorkerActive && !MeasurementViewModel.MeasurementActive &&
                    CurrentStep == AutomationStep.SetupFinished)
                {
                    _gpsLockWorkerActive = true;

                    try
                    {
                        await _miraTimeLockService.CheckHavingTimeLockAsync();

                        if (_miraTimeLockService.HasTimeLock())
                        {
                            Messenger.Default.Send(new MiraTimeLockMessage {TimeLockStatus = GpsTimeLockStatus.Locked});
                            await _gpsLockWorker.Stop();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failure while acquiring time lock: " + e.Message);
                        _logger.Trace(e);
                    }

                    _gpsLockWorkerActive = false;
                }
            }, 1000);
        }

        private void SetupSettingsViewModels()
        {
            PageViewModels = new ObservableCollection<IPageViewModel>()
            {
                SimpleIoc.Default.GetInstance<HomeViewModel>(),
                SimpleIoc.Default.GetInstance<MeasurementViewModel>(),
                SimpleIoc.Default.GetInstance<ProjectsViewModel>(),
                SimpleIoc.Default.GetInstance<SettingsViewModel>(),
                SimpleIoc.Default.GetInstance<AdvancedSettingsViewModel>(),
                SimpleIoc.Default.GetInstance<HelpAndSupportViewModel>(),
                SimpleIoc.Default.GetInstance<AboutViewModel>(),
                SimpleIoc.Default.GetInstance<PlanViewModel>(),
                SimpleIoc.Default.GetInstance<ExportViewModel>(),
                SimpleIoc.Default.GetInstance<PrepareViewModel>(),
                // Listed so that the menu, which follows CurrentPageViewModel, can show it selected.
                SimpleIoc.Default.GetInstance<UpgradeViewModel>()
            };

            CurrentPageViewModel = SimpleIoc.Default.GetInstance<HomeViewModel>();
        }

        private void SetupProjectSettings()
        {
            ProjectSelected = false;
            ApplicationStatusMessage = ApplicationStatusMessage.Empty();
        }

        public Exception Unwrap(TargetInvocationException root)
        {
            if (root.InnerException == null)
            {
                return root;
            }

            if (!(root.InnerException is TargetInvocationException exception))
            {
                return root.InnerException;
            }

            return Unwrap(exception);
        }

        private void HandleStopWatchMessage(StopWatchMessage message)
        {
            if (message.Stop)
            {
                _swClients.Add(message.Sender);
                _sw.Reset();
            }
            else
            {
                _swClients.Remove(message.Sender);

                if (_swClients.Count == 0)
                    _sw.Restart();
            }
        }

        private void ProjectChanged(ProjectChangedNotification notification)
        {
            if (notification.IsProjectSetup)
            {
                UpdateApplication();
                ApplicationStatusMessage = ApplicationStatusMessage.Empty();
                ApplicationProjectName = _rdSettings.WorkingProjectName + " (" +
                                    _rdSettings.ProjectSettings.OriginTemplate + ")";
                ProjectSelected = true;

                if (notification.IsNewlyCreatedProject)
                {
                    GoToTab(WorkflowTabs.TabView.Plan);
                }
                else if (_miraConnector.IsAntennaConnected() || _rdSettings.Swaths.Count > 0)
                {
                    GoToTab(WorkflowTabs.TabView.Measurement);
                }
                else
                {
                    GoToTab(WorkflowTabs.TabView.Prepare);
                }
            }
            else
            {
                MeasurementViewModel.SetRelayCommands(false, false);
                ApplicationStatusMessage = ApplicationStatusMessage.Empty();
                ApplicationProjectName = "No project selected.";
                CurrentPageViewModel = SimpleIoc.Default.GetInstance<ProjectsViewModel>();
            }
        }

        private void GoToTab(WorkflowTabs.TabView tabView)
        {
            var workflowTab = WorkflowTabs.GetViewModelTypeByTabView(tabView);
            CurrentPageViewModel = SimpleIoc.Default.GetInstance(workflowTab) as IPageViewModel;

            SelectedTabIndex = WorkflowTabs.GetTabIndexByTabView(tabView);
        }

        private void UpdateApplication()
        {
            if (!_rdSettings.IsSetup) return;

            MeasurementViewModel.UpdateApplication();

            RestartConfigAutomation(AutomationStep.StartConsumer);
        }

        private async Task DisplayAutoShutdownWarning()
        {
            await DisplayNotification("System shutdown", "The system is shutting down within 30 seconds due to low battery level.");
        }

        public enum AutomationStep
        {
            CheckFirewallSettings,
            CheckNetworkAvailability,
            ConnectHardWare,
            Connecting,
            GetApiVersion,
            Discover,
            CreateReceivers,
            GetInitialBatteryState,
            GetVersions,
            StartConsumer,
            SetShootingTable,
            SetReceiverSettings,
            SetReceiverProperties,
            SetSubscriptions,
            SetPowerProperties,
            SetupFinished
        }

        private void RestartConfigAutomation(AutomationStep step)
        {
            _updateStatusCancellationTokenSource?.Cancel();
            _updateStatusCancellationTokenSource = new CancellationTokenSource();

            if (_configurationTask != null)
            {
                while (!_configurationTask.IsCompleted)
                {
                    Task.Delay(100);
                }
            }

            if (step <= _currentStep)
            {
                CurrentStep = step;
            }

            _configurationTask = Task.Run(() =>
            {
                UpdateApplicationStatus(_updateStatusCancellationTokenSource.Token);
            });
        }

        private void SetGridViewModelVisibility(bool profileViewVisibility, bool topViewVisibility,
            bool mapViewVisibility)
        {
            if (ProfileViewModel != null)
            {
                ProfileViewModel.IsVisible = profileViewVisibility;
            }

            if (TopViewModel != null)
            {
                TopViewModel.IsVisible = topViewVisibility;
            }

            if (MapViewModel != null)
            {
                MapViewModel.IsVisible = mapViewVisibility;
            }
        }

        public AutomationStep CurrentStep
        {
            get => _currentStep;
            set
            {
                _currentStep = value;
                RaisePropertyChanged("CurrentStep");
            }
        }

        private async void UpdateApplicationStatus(CancellationToken cancellationToken)
        {
            bool semaphoreAcquired = false;
            try
            {
                await _semaphoreSlim.WaitAsync(cancellationToken);
                semaphoreAcquired = true;
                StopWatchHandler.StopClockInMainViewToPreventRestart(GetType().Name);

                await MeasurementViewModel.StartNonMeasurementModePipeline();

                while (_currentStep != AutomationStep.SetupFinished && !cancellationToken.IsCancellationRequested)
                {
                    MeasurementViewModel.SetRelayCommands(false, false);

                    switch (_currentStep)
                    {
                        case AutomationStep.CheckFirewallSettings:
                        {
                            if (CheckFirewall())
                            {
                                CurrentStep = AutomationStep.CheckNetworkAvailability;
                            }

                            break;
                        }
                        case AutomationStep.CheckNetworkAvailability:
                        {
                            await _gpsLockWorker.Stop();
                            await _checkConnectionWorker.Stop();

                            var currentHostIpAddresses = _addressService.GetLocalIPs();
                            var networkFound =
                                _addressService.SetMiraControllerIpAddressIfValid(currentHostIpAddresses);

                            if (networkFound)
                            {
                                CurrentStep = AutomationStep.ConnectHardWare;
                            }
                            else
                            {
                                ApplicationStatusMessage = new ApplicationStatusMessage(
                                    "No system found, click here for guidance",
                                    ApplicationStatusMessageType.UnRecoverable);
                            }

                            break;
                        }
                        case AutomationStep.ConnectHardWare:
                        {
                            var status = await PingSystemAsync();
                            if (status)
                            {
                                CurrentStep = AutomationStep.Connecting;
                            }

                            break;
                        }
                        case AutomationStep.Connecting:
                        {
                            var status = await ConnectToMiraAsync();
                            if (status)
                            {
                                await _miraConnector.StopAsync(false);
                                CurrentStep = AutomationStep.GetApiVersion;
                            }

                            break;
                        }
                        case AutomationStep.GetApiVersion:
                        {
                            var status = await GetMiraSystemVersionsAsync();
                            if (status)
                            {
                                CurrentStep = AutomationStep.Discover;
                            }

                            break;
                        }
                        case AutomationStep.Discover:
                        {
                            if (_isRev2)
                                await Discover();

                            CurrentStep = AutomationStep.CreateReceivers;

                            break;
                        }
                        case AutomationStep.CreateReceivers:
                        {
                            var hostIpAddress = _addressService.GetHostIPAddress();

                            if (_isRev2 && !await _miraConnector.SetMiraControllerIpAddressAsync(hostIpAddress))
                            {
                                ApplicationStatusMessage = new ApplicationStatusMessage(
                                    "Could not set MIRAController IP address, try rebooting the system",
                                    ApplicationStatusMessageType.UnRecoverable);
                                break;
                            }

                            var status = await RetrieveReceiverModulesAsync();

                            if (status)
                            {
                                CurrentStep = AutomationStep.GetInitialBatteryState;
                            }

                            break;
                        }
                        case AutomationStep.GetInitialBatteryState:
                        {
                            if (_isRev2 && !await InitialBatterySetup())
                            {
                                break;
                            }

                            if (_rdSettings.IsSetup)
                            {
                                CurrentStep = AutomationStep.GetVersions;
                            }

                            break;
                        }
                        case AutomationStep.GetVersions:
                        {
                            await FetchAndSaveVersions();
                            CurrentStep = AutomationStep.StartConsumer;
                            break;
                        }
                        case AutomationStep.StartConsumer:
                        {
                            var status = await StartConsumingAsync();
                            if (status)
                            {
                                CurrentStep = AutomationStep.SetSubscriptions;
                            }

                            break;
                        }
                        case AutomationStep.SetSubscriptions:
                        {
                            if (_rdSettings.IsSetup && await SetupSubscriptionsAsync())
                            {
                                CurrentStep = AutomationStep.SetReceiverSettings;
                            }

                            break;
                        }
                        case AutomationStep.SetReceiverSettings:
                        {
                            if (_rdSettings.IsSetup && await UpdateReceiverSettingsAsync())
                            {
                                CurrentStep = AutomationStep.SetReceiverProperties;
                            }

                            break;
                        }
                        case AutomationStep.SetReceiverProperties:
                        {
                            if (_rdSettings.IsSetup && await UpdateTriggerPropertiesAsync())
                            {
                                CurrentStep = AutomationStep.SetPowerProperties;
                            }

                            break;
                        }
                        case AutomationStep.SetPowerProperties:
                        {
                            if (_rdSettings.IsSetup && await GetPowerPropertiesAsync())
                            {
                                CurrentStep = AutomationStep.SetShootingTable;
                            }

                            break;
                        }
                        case AutomationStep.SetShootingTable:
                        {
                            if (_rdSettings.IsSetup && await UpdateShootingTableAsync())
                            {
                                var rxAvailable = _rdSettings.RxModules
                                                      .FirstOrDefault(x => x.NumberOfChannels > 0 &&
                                                                           x.IpAddress != 0) != null;
                                var txAvailable = _rdSettings.ProjectSettings.SelectedChannels.Count > 0;
                                var measurementAvailable = rxAvailable && txAvailable;
                                if (measurementAvailable)
                                {
                                    ApplicationStatusMessage = ApplicationStatusMessage.Empty();
                                    _gpsLockWorker.Run();
                                }
                                else if (txAvailable)
                                {
                                    ApplicationStatusMessage = new ApplicationStatusMessage("No receivers available",
                                        ApplicationStatusMessageType.UnRecoverable);
                                }
                                else if (rxAvailable)
                                {
                                    ApplicationStatusMessage = new ApplicationStatusMessage("No channels selected",
                                        ApplicationStatusMessageType.UnRecoverable);
                                }

                                MeasurementViewModel.SetRelayCommands(measurementAvailable, false);

                                Messenger.Default.Send(new MiraConfiguredNotification {IsConfigured = true});

                                CurrentStep = AutomationStep.SetupFinished;
                                _checkConnectionWorker.Run();
                            }

                            break;
                        }
                    }
                }

                StopWatchHandler.RestartClockInMainView(GetType().Name);
            }
            catch (OperationCanceledException)
            {
                _logger.Info("UpdateApplicationStatus was cancelled");
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating application status: " + e.Message);
            }
            finally
            {
                if (semaphoreAcquired)
                {
                    _semaphoreSlim.Release();
                }
            }
        }

        private async Task FetchAndSaveVersions()
        {
            _rdSettings.ProjectSettings.MIRAControllerVersion = VersionHelper.GetCurrentApplicationVersionString();

            var firmwareVersions = new List<FirmwareVersion>();

            var blockMaster = new FirmwareVersion() {UnitName = "Block Master"};
            try
            {
                blockMaster.Version = string.Format("{0:D}",
                    await _miraConnector.GetVersionInfoAsync(VersionOrRevisionType.MiraFirmware));

                if (blockMaster.Version.Equals("0"))
                {
                    blockMaster.Version = "Couldn't read";
                }
            }
            catch (Exception)
            {
                blockMaster.Version = "Couldn't read";
            }

            firmwareVersions.Add(blockMaster);

            foreach (var module in _rdSettings.RxModules ?? new List<ReceiverUnit>())
            {
                var rx = new FirmwareVersion() {UnitName = $"RX{module.Id}"};
                try
                {
                    rx.Version = string.Format("{0:D}",
                        await _miraConnector.GetReceiverVersionInfoAsync(module.ReceiverHandle, 3));

                    if (rx.Version.Equals("0"))
                    {
                        rx.Version = "Couldn't read";
                    }
                }
                catch (Exception)
                {
                    rx.Version = "Couldn't read";
                }

                firmwareVersions.Add(rx);
            }

            _rdSettings.ProjectSettings.SystemFirmwareVersions = firmwareVersions;

            _rdSettings.SaveSettings();
        }

        private async Task<bool> InitialBatterySetup()
        {
            var batteryStates = await GetInitialBatteryState();
            if (batteryStates == null)
            {
                _logger.Error("Failed to retrieve initial battery state");
                return false;
            }

            foreach (var b in batteryStates)
            {
                bool isPresent = true;

                _batteryService.AddOrUpdateBattery(b.id, b.chargePercent, isPresent, b.isCharging == 1);
            }
            
            _batteryService.SetChargingStatusForAllPresentBatteries();

            _batteryService.StartNewUpdateCycle();

            PowerSource =
                _batteryService.IsAnyBatteryPresent() ? PowerSourceType.SmartBatteries : PowerSourceType.ExternalPower;

            UpdateBatteryIcons();

            HasReceivedInitialBatteryInfo = true;
            return true;
        }

        public bool MeasurementActive => MeasurementViewModel.MeasurementActive;

        private bool CheckFirewall()
        {
            try
            {
                var firewallConfigured = SimpleIoc.Default.GetInstance<FirewallService>().ConfigureFirewall();
                if (firewallConfigured)
                {
                    ApplicationStatusMessage = ApplicationStatusMessage.Empty();
                }
                else
                {
                    ApplicationStatusMessage = new ApplicationStatusMessage(
                        "The firewall is not configured correctly, click here for guidance",
                        ApplicationStatusMessageType.UnRecoverable);
                }

                return firewallConfigured;
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get information about firewall {0}", e));
            }

            return false;
        }

        private async Task<bool> PingSystemAsync()
        {
            MiraSystemConnected = false;

            ApplicationStatusMessage = new ApplicationStatusMessage("Establishing connection to MIRA System...",
                ApplicationStatusMessageType.Transient);

            MeasurementViewModel.SetRelayCommands(false, false);

            var response = false;
            try
            {
                if (_firstPing)
                {
                    _logger.Info($"pinging GPR System to check for connectivity...");
                }

                var pingReply = _miraConnector.PingSystem(2000, new byte[32], new PingOptions());
                response = pingReply?.Status == IPStatus.Success;

                _logger.Info(
                    $"Pingresponse: {pingReply?.Status}");

                if (_firstPing || _pingReply != response)
                {
                    _logger.Info("GPR System available: {}.", pingReply?.Status ?? IPStatus.Unknown);
                    _pingReply = response;
                    _firstPing = false;
                }
            }
            catch (Exception e)
            {
                await Task.Delay(2000);
                _logger.Warn("Could not ping MIRA System: " + e.Message + ".");
            }

            Messenger.Default.Send(new MiraConnectedNotification {IsConnected = _miraSystemConnected});

            return response;
        }

        private async Task<bool> ConnectToMiraAsync()
        {
            MiraSystemConnected = false;

            ApplicationStatusMessage = new ApplicationStatusMessage("Connecting to MIRA System ...",
                ApplicationStatusMessageType.Transient);

            MeasurementViewModel.SetRelayCommands(false, false);

            try
            {
                await _miraConnector.MiraMasterConnectAsync();
                ApplicationStatusMessage = new ApplicationStatusMessage("Connected to MIRA System.",
                    ApplicationStatusMessageType.Transient);
                MiraSystemConnected = true;
                FailedCommandCounter(true);
                _logger.Info("Connected to MIRA System.");
            }
            catch (Exception e)
            {
                _logger.Warn("Could not connect to MIRA System, status: " + e.Message + ".");
                await Task.Delay(2000);
                await Discover();
            }

            Messenger.Default.Send(new MiraConnectedNotification {IsConnected = _miraSystemConnected});

            return _miraSystemConnected;
        }

        private async Task<bool> StartConsumingAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Prepare to receive data from MIRA System ...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                await _miraConnector.StartConsumingAsync();
                ApplicationStatusMessage = new ApplicationStatusMessage("Ready to receive data from MIRA System.",
                    ApplicationStatusMessageType.Transient);
                FailedCommandCounter(true);
                status = true;
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                _logger.Warn("Could not setup bus consumer to MIRA, status: " + e.Message + ".");
            }

            Messenger.Default.Send(new MiraConnectedNotification {IsConnected = _miraSystemConnected});

            return status;
        }

        private async Task<bool> GetMiraSystemVersionsAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Retrieving API version ...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                _miraSystemVariant = await _miraConnector.GetMiraSystemVariantAsync();
                _isRev2 = _miraSystemVariant == MiraSystemVariant.Rev2;
                FailedCommandCounter(true);
                status = true;
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                _logger.Warn("Could not retrive MIRA System API version: " + e.Message);

                await Task.Delay(500);
            }

            return status;
        }

        private async Task Discover()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Fetching MIRA System receivers...",
                ApplicationStatusMessageType.Transient);
            await _miraConnector.Discover();
        }

        private async Task<bool> RetrieveReceiverModulesAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Configure MIRA System receivers...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                if (_rdSettings?.RxModules != null)
                {
                    foreach (var rxModule in _rdSettings?.RxModules)
                    {
                        await Task.Run(() => { return MiraComLib.DestroyMiraReceiver(rxModule.ReceiverHandle); });
                    }

                    _rdSettings?.RxModules.Clear();
                    _logger.Debug("RxModules cleared...");
                }

                var expectedReceiverUnitCount =
                    _rdSettings.VirtualChannels.Where(x => x.ChannelSelected)
                        .DistinctBy(x => (x.Receiver.Id + 1) / 2).Count();

                var receiverUnits = await _miraConnector.GetReceiversAsync();

                if (receiverUnits.Count > 0)
                {
                    _retrieveModuleCount += 1;

                    foreach (var receiverUnit in receiverUnits)
                    {
                        var trace = new CTraceProperty
                        {
                            nRuns = Convert.ToByte(_rdSettings.ProjectSettings.SamplingFrequency /
                                                   _rdSettings.ProjectSettings.Frequency),
                            nStacks = (ushort) _rdSettings.ProjectSettings.Stacks,
                            nSamples = (ushort) _rdSettings.ProjectSettings.Samples
                        };

                        receiverUnit.ReceiverSettings = trace;
                    }

                    _rdSettings.RxModules = receiverUnits;

                    if (receiverUnits.Count < expectedReceiverUnitCount && _retrieveModuleCount <= 3)
                    {
                        FailedCommandCounter(false);
                        ApplicationStatusMessage = new ApplicationStatusMessage(
                            $"Found {receiverUnits.Count} of {expectedReceiverUnitCount} receiver units, updating...",
                            ApplicationStatusMessageType.Transient);
                        _logger.Warn(
                            $"Found {receiverUnits.Count} of {expectedReceiverUnitCount} receiver units, updating...");
                        await Discover();
                        return false;
                    }

                    _retrieveModuleCount = 0;
                    FailedCommandCounter(true);
                    ApplicationStatusMessage = new ApplicationStatusMessage(
                        $"Configured {receiverUnits.Count} receiver modules.",
                        ApplicationStatusMessageType.Transient);

                    status = true;
                }
                else
                {
                    FailedCommandCounter(false);
                }
            }
            catch (ComstackException e)
            {
                FailedCommandCounter(false);
                _logger.Error($"Could not retrieve rx modules. {e.ErrorCode}. {e.Message}.");
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                _logger.Error("Could not retrieve rx modules. " + e.Message);
                _logger.Trace(e);
            }

            return status;
        }

        private async Task<bool> UpdateShootingTableAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Updating MIRA System shooting table...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                var rxModuleCount = _rdSettings.ProjectSettings.Receivers.Count;
                var txModuleCount = _rdSettings.VirtualChannels.DistinctBy(vc => vc.TransmitterId).Count();

                var shootingTableRows = new ShootingtableRow[rxModuleCount];
                foreach (var channel in _rdSettings.VirtualChannels.Where(x => x.ChannelSelected && x.Receiver.RxUnit != null))
                {
                    if (shootingTableRows[channel.ReceiverId - 1].Cells == null)
                    {
                        shootingTableRows[channel.ReceiverId - 1].Cells = new uint[txModuleCount];
                        shootingTableRows[channel.ReceiverId - 1].UnitIp = channel.Receiver.RxUnit.IpAddress;
                        shootingTableRows[channel.ReceiverId - 1].ChannelId = channel.Receiver.Index;
                    }

                    shootingTableRows[channel.ReceiverId - 1].Cells[channel.TransmitterId - 1] = !channel.ChannelSelected
                        ? 0
                        : uint.Parse(channel.DisplayId.ToString());
                }

                var shootingtableList = new List<uint>();
                uint rxUnitCount = 0;
                foreach (var shootingtableRow in shootingTableRows)
                {
                    if (shootingtableRow.Cells != null)
                    {
                        shootingtableList.AddRange(shootingtableRow.GetRow());
                        rxUnitCount++;
                    }
                }

                string dbgString = string.Join(",", shootingtableList.Select(n => n.ToString()).ToArray());

                if (!_txOff)
                {
                    _logger.Info(
                        $"Updating shooting table. Transmittercount {txModuleCount}, receivercount {rxModuleCount}, shooting table {dbgString}");

                    await _miraConnector.SendShootingTableAsync((uint) txModuleCount, rxUnitCount,
                        shootingtableList.ToArray());

                    await _miraConnector.FinalizeSettingsAsync();
                }

                FailedCommandCounter(true);
                status = true;
                ApplicationStatusMessage = new ApplicationStatusMessage("Shooting table updated.",
                    ApplicationStatusMessageType.Transient);
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                ApplicationStatusMessage =
                    new ApplicationStatusMessage($"Failure while updating shooting table. {e.Message}",
                        ApplicationStatusMessageType.UnRecoverable);
                MeasurementViewModel.SetRelayCommands(false, false);
            }

            return status;
        }

        private async Task<bool> SetupSubscriptionsAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Setting up data subscriptions from MIRA System...",
                ApplicationStatusMessageType.Transient);

            var status = false;
            uint subscriptionBits = 0;

            subscriptionBits |= (uint) MiraClassIdentifier.CDATA_LOG_PACK;

            subscriptionBits |= (uint) MiraClassIdentifier.CDATA_LOG_ELEMENT;

            subscriptionBits |= (uint) MiraClassIdentifier.CDATA_LOG_DIR_DEG;
            subscriptionBits |= (uint) MiraClassIdentifier.CDATA_GPS_POSITION;

            subscriptionBits |= (uint) MiraClassIdentifier.CDATA_GPS_NMEA;

            subscriptionBits |= 8192;

            subscriptionBits |= 16384;

            subscriptionBits |= 262144;

            subscriptionBits |= (uint) MiraClassIdentifier.CMIRA_MASTER;

            var subProp = new CSubscriptionProperty
            {
                op = (int) UpdateOp.SUBSCRIPTION_SET,
                rate = (ushort) _subscriptionRate,
                bitVector = subscriptionBits
            };

            _logger.Info("CSubscriptionProperty: " + subProp.ToString());

            try
            {
                await _miraConnector.SetSubscriptionAsync(subProp);
                ApplicationStatusMessage = new ApplicationStatusMessage("Subscriptions setup.",
                    ApplicationStatusMessageType.Transient);
                FailedCommandCounter(true);
                status = true;
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                _logger.Error($"Could not setup subscriptions, {subProp}. Errormessage: {e.Message}");
                _logger.Trace(e);
            }

            return status;
        }

        private async Task<bool> UpdateReceiverSettingsAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Updating receivers...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                foreach (var rxModule in _rdSettings.RxModules)
                {
                    rxModule.ReceiverSettings = new CTraceProperty
                    {
                        nRuns = Convert.ToByte(_rdSettings.ProjectSettings.SamplingFrequency /
                                               _rdSettings.ProjectSettings.Frequency),
                        nStacks = (ushort) _rdSettings.ProjectSettings.Stacks,
                        nSamples = (ushort) _rdSettings.ProjectSettings.Samples
                    };

                    await _miraConnector.SetReceiverSettingsAsync(rxModule.IpAddress, rxModule.ReceiverSettings);

                    _logger.Info(
                        $"Sending receiver settings to MIRA System: runs {rxModule.ReceiverSettings.nRuns}, stacks {rxModule.ReceiverSettings.nStacks}, samples {rxModule.ReceiverSettings.nSamples}");
                    break;
                }

                foreach (var channel in _rdSettings.VirtualChannels
                    .DistinctBy(vc => vc.ReceiverId))
                {
                    var rx = channel.Receiver;
                    var rxUnit = _rdSettings.RxModules.FirstOrDefault(x =>
                        x.Id == (rx.Id + 1) / 2 && !(x.NumberOfChannels < rx.Index));

                    rx.RxUnit = rxUnit;
                }

                ApplicationStatusMessage = new ApplicationStatusMessage("Receivers updated with new settings.",
                    ApplicationStatusMessageType.Transient);
                FailedCommandCounter(true);
                status = true;
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                _logger.Error("Could not update receiversettings: " + e.Message);
                _logger.Trace(e);
            }

            return status;
        }

        protected virtual async Task<bool> UpdateTriggerPropertiesAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Updating MIRA System trigger settings...",
                ApplicationStatusMessageType.Transient);

            var status = false;

            try
            {
                var triggerProperty = _rdSettings.ProjectSettings.TriggerProperty.Value;
                var selectedRdWheel = _rdSettings.ProjectSettings.RdWheel ??
                                      (_rdSettings.ProjectSettings.RdWheel = Properties.Settings.Default.RdWheels.First());
                var triggerConfiguration = new CTriggerProperty
                {
                    triggerSource = (byte) _rdSettings.ProjectSettings.TriggerProperty.Source,
                    triggerCond = (uint) triggerProperty,
                    mode = (byte) _rdSettings.ProjectSettings.TriggerProperty.Mode,
                    dir = (sbyte) (_rdSettings.ProjectSettings.TriggerProperty.Source ==
                                   Models.Triggers.TriggerProperty.TSource.Wheel
                        ? (sbyte) selectedRdWheel.Direction
                        : 1)
                };

                _logger.Info(
                    $"Updating MIRA System triggerproperty, dir {triggerConfiguration.dir},  mode {triggerConfiguration.mode},  triggercond {triggerConfiguration.triggerCond},  triggersource {triggerConfiguration.triggerSource}");

                await _miraConnector.SetTriggerPropertyAsync(triggerConfiguration);
                ApplicationStatusMessage = new ApplicationStatusMessage("Updated trigger properties.",
                    ApplicationStatusMessageType.Transient);
                FailedCommandCounter(true);
                status = true;
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                ApplicationStatusMessage = new ApplicationStatusMessage("Failed to update trigger properties.",
                    ApplicationStatusMessageType.Transient);
                _logger.Error("Could not update trigger properties: " + e.Message);
                _logger.Trace(e);
            }

            return status;
        }

        private async Task<bool> GetPowerPropertiesAsync()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Retrieving battery information...",
                ApplicationStatusMessageType.Transient);

            try
            {
                var battProp = await _miraConnector.GetPowerPropertiesAsync();

                BatteryPowerMode = battProp.nPowerState;
                CutOffBatteryLevel = battProp.nBatteryLevel;
                MaxBatteryLevel = battProp.nPowerLevel;

                FailedCommandCounter(true);

                ApplicationStatusMessage =
                    new ApplicationStatusMessage(
                        $"Battery max level {_maxBatteryLevel} mv, cutoff level {_cutOffBatteryLevel} mv",
                        ApplicationStatusMessageType.Transient);
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                ApplicationStatusMessage = new ApplicationStatusMessage("Failed to retrieve battery properties.",
                    ApplicationStatusMessageType.UnRecoverable);
                _logger.Info($"Failed to retrieve battery properties: {e.Message}");
            }

            return true;
        }

        private async Task<CBatteryState[]> GetInitialBatteryState()
        {
            ApplicationStatusMessage = new ApplicationStatusMessage("Retrieving initial battery state...",
                ApplicationStatusMessageType.Transient);

            CBatteryState[] batteryStates = null;

            try
            {
                batteryStates = await _miraConnector.GetInitialBatteryStatesAsync();
            }
            catch (Exception e)
            {
                FailedCommandCounter(false);
                ApplicationStatusMessage = new ApplicationStatusMessage("Failed to retrieve initial battery state.",
                    ApplicationStatusMessageType.UnRecoverable);
                _logger.Info($"Failed to retrieve initial battery state: {e.Message}");
            }

            return batteryStates;
        }

        private int _failedCommandCounter;

        private async void FailedCommandCounter(bool reset = false)
        {
            if (reset)
            {
                _failedCommandCounter = 0;
            }
            else
            {
                _failedCommandCounter += 1;

                if (_failedCommandCounter == 5)
                {
                    _failedCommandCounter = 0;
                    await Discover();
                    await ConnectStatus();
                }
            }
        }

        public override void Cleanup()
        {
            _telemetryService.TrackEvent("Stopped MIRA Controller");
            _telemetryService.Flush();
            var message = "Application resources cleaned up.";
            try
            {
                _miraConnector.StopAsync(false);
                _miraConnector.CleanupMiraComAsync();
            }
            catch (Exception e)
            {
                message += "Exception while cleaning up: " + e.Message;
            }

            _logger.Info(message);
            base.Cleanup();
        }

        public void Setup()
        {
            UpdateApplication();
        }

        public void TearDown()
        {
                
        }

        public bool IsEnabled { get; set; }

        public System.Windows.Controls.ItemCollection WorkflowTabItems { get; set; }
    }
}
