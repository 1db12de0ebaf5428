/*
 * Edits the device's power settings (the mode, a power-off level and a maximum level) and shows a
 * live voltage reading. Levels are held as whole thousandths in uint fields and shown as decimal
 * strings, so 8500 is shown as "8.5". Setup fills the mode list and, once a connection has been
 * reported, reads the device's values in the background. Messenger notifications keep IsConnected,
 * IsEnabled and the power source label current, and an event-aggregator stream feeds the voltage.
 * The write command sends the fields to the device and then broadcasts them.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Messages.Power;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using static MIRAController.Services.MiraComLib;
using NLog;

namespace MIRAController.ViewModels.Setting
{
    public class PowerViewModel : ViewModelBase, IPageViewModel
    {
        protected readonly Logger _logger;
        private readonly IMiraConnector _miraConnector;
        private bool _isEnabled = true;
        private bool _isConnected;
        private IRdSettings _rdSettings;
        private bool _isExternalPower;
        private string _powerSourceLabel;
        /// <summary>
        /// Held in thousandths. 8500 is also the floor that the PowerOffLevel setter applies.
        /// </summary>
        private uint _powerOffLevel = 8500;
        /// <summary>
        /// Cached display text. While it is null or empty, the getter rebuilds it from
        /// _powerOffLevel.
        /// </summary>
        private string _powerOffLevelString;

        /// <summary>
        /// Held in thousandths, so the default is shown as "12".
        /// </summary>
        private uint _maxPowerLevel = 12000;
        private string _maxPowerLevelString;
        private PowerModesEnum _powerMode = PowerModesEnum.PowerOffAtLevel;

        public string Name { get; set; }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                RaisePropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged();
            }
        }

        public IRdSettings RdSettings
        {
            get => _rdSettings;
            set
            {
                _rdSettings = value;
                RaisePropertyChanged();
            }
        }

        public bool IsExternalPower
        {
            get => _isExternalPower;
            set
            {
                _isExternalPower = value;
                RaisePropertyChanged();
            }
        }

        public string PowerSourceLabel
        {
            get => _powerSourceLabel;
            set
            {
                _powerSourceLabel = value;
                RaisePropertyChanged();
            }
        }
        public string PowerOffLevel
        {
            get
            {
                // Built lazily with invariant formatting, so the default 8500 becomes "8.5" with a
                // dot whatever the UI culture.
                if (string.IsNullOrEmpty(_powerOffLevelString))
                {
                    _powerOffLevelString = (_powerOffLevel / 1000d).ToString(CultureInfo.InvariantCulture);
                }
                return _powerOffLevelString;
            }

            set
            {

                // Empty input is ignored, which leaves both the number and the last text
                // unchanged.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                try
                {
                    // Commas are turned into dots before an invariant parse, so "8,7" and "8.7"
                    // both give 8.7. Text that still does not parse throws, is logged, and changes
                    // nothing.
                    var powerOffLevel = double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture);
                    // Values below 8500 thousandths are raised to 8500: "7.5" gives 7500, which is
                    // stored as 8500. The text field keeps the typed "7.5", so the shown text and
                    // the stored number can differ.
                    _powerOffLevel = (uint)(powerOffLevel * 1000) < 8500 ? 8500 : (uint)(powerOffLevel * 1000);
                    _powerOffLevelString = value;
                    RaisePropertyChanged();
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed parse: {e}");
                }

            }

        }

        public string MaxPowerLevel
        {
            get
            {
                if (string.IsNullOrEmpty(_maxPowerLevelString))
                {
                    _maxPowerLevelString = (_maxPowerLevel / 1000d).ToString(CultureInfo.InvariantCulture);
                }
                return _maxPowerLevelString;
            }

            set
            {

                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                try
                {
                    // Commas and failed parses are handled the same way as in PowerOffLevel.
                    var maxPowerLevel = double.Parse(value.Replace(",", "."), CultureInfo.InvariantCulture);
                    // Unlike the power-off level, no floor is applied here: "12.3" stores 12300.
                    _maxPowerLevel = (uint)(maxPowerLevel * 1000);
                    _maxPowerLevelString = value;
                    RaisePropertyChanged();
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed parse: {e}");
                }
            }

        }

        public ObservableCollection<PowerModesEnum> PowerModes
        {
            get => _powerModes;
            set
            {
                _powerModes = value;
                RaisePropertyChanged();
            }
        }

        public PowerModesEnum PowerMode
        {
            get => _powerMode;
            set
            {
                _powerMode = value;
                RaisePropertyChanged();
            }
        }

        public double CurrentPowerVoltage
        {
            get => _currentPowerVoltage;
            set
            {
                _currentPowerVoltage = value;
                RaisePropertyChanged();
            }
        }

        public bool Selected { get; set; }

        public bool IsSelectable { get => true; set { } }

        public void TearDown()
        {
            _rdSettings.SaveSettings();
            _rdSettings.SaveSettings();
        }
        public virtual void Setup()
        {
            _logger.Info("Setting up power settings..");


            // The list is rebuilt on every Setup with the two modes this page offers.
            PowerModes = new ObservableCollection<PowerModesEnum>() { PowerModesEnum.PowerOffAtLevel, PowerModesEnum.AlwaysOn };
            try
            {
                // _isConnected is set only by MiraConnectedNotification. Without one, the page
                // shows no power source.
                if (_isConnected)
                {
                    _logger.Info("Updating power properties...");
                    // The device read runs in the background and Setup does not wait for it; a
                    // failure is logged when it ends. The levels pass through the string setters,
                    // so they are parsed and clamped like user input. ToString() uses the current
                    // culture and may produce "8,5", which the setter accepts.
                    Task.Run(async () =>
                    {
                        var powerProperties = await _miraConnector.GetPowerPropertiesAsync();
                        PowerMode = (PowerModesEnum)powerProperties.nPowerState;
                        PowerOffLevel = (powerProperties.nBatteryLevel / 1000.0).ToString();
                        MaxPowerLevel = (powerProperties.nPowerLevel / 1000.0).ToString();
                    }).ContinueWith(t => _logger.Error(t.Exception, "Failure while updating power properties."), TaskContinuationOptions.OnlyOnFaulted);
                    // The logged values are those held when this line runs, which can be before
                    // the background read has finished.
                    _logger.Info("...PowerMode {}, BatteryOffLevel {}, BatteryPowerLevel {}", PowerMode, PowerOffLevel, MaxPowerLevel);
                }
                else
                {
                    HideSettings();
                }
            }
            catch (Exception e)
            {
                // Only failures raised while starting the read reach this catch. Faults inside the
                // task go to the ContinueWith above.
                _logger.Error(e, "Failure while updating power properties.");
            }
        }

        /// <summary>
        /// The subscriptions are made once, at construction, so connection, project and
        /// power-source state are tracked even while the page is not shown.
        /// </summary>
        public PowerViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IEventAggregator eventAggregator)
        {
            Name = "Advanced";
            _logger = LogManager.GetCurrentClassLogger();
            _rdSettings = rdSettings;
            _miraConnector = miraConnector;

            Messenger.Default.Register<ProjectChangedNotification>(this, notification => { IsEnabled = notification.IsProjectSetup; });
            Messenger.Default.Register<PowerSourceTypeNotification>(
                this,
                notification =>
                {
                    // Any power source other than ExternalPower is labelled as smart batteries.
                    IsExternalPower = notification.PowerSource == PowerSourceType.ExternalPower;
                    PowerSourceLabel = IsExternalPower ? "External" : "Smart batteries";
                });
            Messenger.Default.Register<MiraConnectedNotification>(this,
                notification =>
                {
                    IsConnected = notification.IsConnected;

                    // On disconnect only the source display is reset. IsEnabled and the level
                    // fields keep their values.
                    if (!IsConnected)
                    {
                        HideSettings();
                    }
                }
            );

            // Errors and completion of the stream are only logged. After either one, no further
            // voltage updates arrive through this subscription.
            eventAggregator.GetEvent<ExternalPowerStatusMessage>().Subscribe(UpdateBatteryStatus,
                e =>
                {
                    _logger.Error("Battery status subscription failure: " + e.Message);
                }, () =>
                {
                    _logger.Info("Battery status subscription completed.");
                });
            _logger.Info("Constructor power settings..");
        }

        /// <summary>
        /// Shared by Setup and the disconnect handler to show that no power source is known.
        /// </summary>
        private void HideSettings()
        {
            IsExternalPower = false;
            PowerSourceLabel = "None";
        }

        private void UpdateBatteryStatus(ExternalPowerStatusMessage batteryStatusMessage)
        {
            try
            {
                // The first data item is read as whole thousandths, so 24500 gives a
                // CurrentPowerVoltage of 24.5. A missing item or one that cannot be cast throws
                // and is only logged, and the last voltage stays shown.
                var batteryTotal = (UInt32)batteryStatusMessage.AdditionalData.Data[0];
                CurrentPowerVoltage = batteryTotal / 1000d;
            }
            catch (Exception e)
            {
                _logger.Error("Failure while updating battery status: " + e.Message);
            }

        }

        /// <summary>
        /// The property builds a new command on every read. It writes the current levels with power
        /// state 0 and, unlike the write command below, sends no notification.
        /// </summary>
        public RelayCommand PowerSystemDown => new RelayCommand(
            async () =>
            {
                try
                {//Set Device in shutdown state
                    var powerProperty = new CPowerProperty()
                    {
                        nBatteryLevel = _powerOffLevel,
                        nPowerState = 0,
                        nPowerLevel = _maxPowerLevel
                    };
                    await _miraConnector.SetPowerPropertiesAsync(powerProperty);
                    
                }
                catch (Exception e)
                {
                    _logger.Info("Power system down failed. " + e.Message);
                }
            });

        private ObservableCollection<PowerModesEnum> _powerModes;
        private double _currentPowerVoltage;

        public RelayCommand WriteFactorySettingToHDRCommand => new RelayCommand(
            async () =>
            {
                try
                {
                    // PowerMode is sent as a byte, which mirrors the cast from nPowerState when
                    // Setup reads the device.
                    var powerProperty = new CPowerProperty { nBatteryLevel = _powerOffLevel, nPowerState = (byte)PowerMode, nPowerLevel = _maxPowerLevel };
                    await _miraConnector.SetPowerPropertiesAsync(powerProperty);

                    // The broadcast happens only after the device write completes without
                    // throwing. A failure skips it and is logged.
                    Messenger.Default.Send(new PowerSettingsNotification
                    {
                        PowerMode = PowerMode,
                        PowerOffLevel = _powerOffLevel,
                        MaxPowerLevel = _maxPowerLevel
                    });

                }
                catch (Exception e)
                {
                    _logger.Info("Write Power properties failed. " + e.Message);
                }
            }, () => true, false);
    }
}
