/*
 * Shows device production options: the hardware variant, USB-C charging, the GPS antenna used for
 * time lock, a diagnostics switch and a command that switches off transmission. On each connection
 * notification and on Setup the same three reads run in order. The variant read has to come first,
 * because the charging and antenna reads act only when the variant is Rev2. Reads store into
 * backing fields so that nothing is written back to the device. The charging and antenna setters
 * write to the device off the UI thread and take the new value only after the device confirms it.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Messages;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;
using NLog;

namespace MIRAController.ViewModels.Setting
{
    public class ProductionViewModel : ViewModelBase, IPageViewModel
    {
        private readonly IMiraConnector _miraConnector;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private bool _miraConnected;
        /// <summary>
        /// Stays Rev1 until the first variant read.
        /// </summary>
        private MiraSystemVariant _miraSystemVariant = MiraSystemVariant.Rev1;
        private IRdSettings _rdSettings;
        private TimeLockAntenna _selectedGPS;
        /// <summary>
        /// Only Internal and External are offered. None can appear as the selection but cannot be
        /// chosen from this list.
        /// </summary>
        public TimeLockAntenna[] AvailableTimeLockAntennaOptions { get; } = new TimeLockAntenna[] { TimeLockAntenna.Internal, TimeLockAntenna.External };
        /// <summary>
        /// True while a GPS antenna write is in flight, and blocks further selections until it
        /// ends.
        /// </summary>
        private bool _selectingGpsAntennaForTimeLock;
        /// <summary>
        /// Set by a Rev2 antenna read. The public SelectGpsEnabled also needs a connection and no
        /// write in flight.
        /// </summary>
        private bool _selectGpsEnabled;
        public bool Selected { get; set; }
        /// <summary>
        /// A plain auto-property, so it starts false.
        /// </summary>
        public bool IsSelectable { get; set; }
        public bool MiraConnected
        {
            get => _miraConnected;
            set
            {
                _miraConnected = value;
                RaisePropertyChanged();
                // SelectGpsEnabled depends on the connection flag, so its binding is refreshed
                // here too.
                RaisePropertyChanged(nameof(SelectGpsEnabled));
            }
        }

        public MiraSystemVariant MiraSystemVariant
        {
            get => _miraSystemVariant;
            set
            {
                // Equal values return early, so repeated reads of the same variant raise no
                // notification.
                if (_miraSystemVariant == value)
                {
                    return;
                }

                _miraSystemVariant = value;
                RaisePropertyChanged();
            }
        }

        private bool _productionModeEnabled = false;
        private bool _enableDiagnostics = false;
        private bool _enableUsbcCharging;

        public ProductionViewModel(IRdSettings rdSettings, IMiraConnector miraConnector)
        {
            Name = "Production";
            IsEnabled = true;
            RdSettings = rdSettings;
            _miraConnector = miraConnector;

            // The messenger does not await this async handler. On a disconnect the reads still
            // run: the variant becomes Invalid and the other two reads return early.
            Messenger.Default.Register<MiraConnectedNotification>(this, async notification =>
            {
                MiraConnected = notification.IsConnected;
                await UpdateSystemVariant();
                await GetUSBChargingEnabledStatus();
                await GetActiveGpsAntennaForTimeLock();
            });

            Messenger.Default.Register<ProductionModeMessage>(this, notification =>
            {
                ProductionModeEnabled = notification.ProductionMode;
            });
        }

        public string Name { get; set; }


        public void Setup()
        {
            // The reads are queued on the UI dispatcher, so their property changes are raised on
            // that thread. Setup returns before they finish.
            Application.Current.Dispatcher.InvokeAsync<Task>(async () =>
            {
                await UpdateSystemVariant();
                await GetUSBChargingEnabledStatus();
                await GetActiveGpsAntennaForTimeLock();
            });
        }

        private async Task UpdateSystemVariant()
        {
            // Without an antenna connection the variant is marked Invalid, which also stops the
            // Rev2-only reads that follow.
            if (!_miraConnector.IsAntennaConnected())
            {
                MiraSystemVariant = MiraSystemVariant.Invalid;
                return;
            }
            MiraSystemVariant = await _miraConnector.GetMiraSystemVariantAsync();
        }

        private async Task GetUSBChargingEnabledStatus()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                return;
            }
            if (_miraSystemVariant.Equals(MiraSystemVariant.Rev2))
            {
                // Only 1 counts as enabled, and any other returned number shows charging as off.
                // The backing field is set directly so the setter's device write is not triggered.
                int usbcChargingEnabled = await _miraConnector.GetUSBChargingEnabledAsync();
                _enableUsbcCharging = (usbcChargingEnabled == 1);
                RaisePropertyChanged(nameof(EnableUsbcCharging));
            }
        }
        private async Task GetActiveGpsAntennaForTimeLock()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                return;
            }
            if (_miraSystemVariant.Equals(MiraSystemVariant.Rev2))
            {
                // The device's number is cast to the enum. A number with no matching member falls
                // back to None. The backing field is set directly so that no write goes back to
                // the device.
                var activeGpsAntennaForTimeLock = (TimeLockAntenna)(uint)await _miraConnector.GetGpsAntennaForTimeLock();
                if (Enum.IsDefined(typeof(TimeLockAntenna), activeGpsAntennaForTimeLock))
                {
                    _selectedGPS = activeGpsAntennaForTimeLock;
                }
                else
                {
                    _selectedGPS = TimeLockAntenna.None;
                }

                RaisePropertyChanged(nameof(SelectedGPS));
                // Selection is turned on only after a Rev2 read. Within this class nothing turns
                // it off again, so a later disconnect disables it through MiraConnected instead.
                SelectGpsEnabled = true;
            }
        }


        /// <summary>
        /// Nothing is released on leaving the page, and the messenger registrations stay active.
        /// </summary>
        public void TearDown()
        {
        }
        public bool IsEnabled { get; set; }

        public IRdSettings RdSettings
        {
            get => _rdSettings;
            set
            {
                _rdSettings = value;
                RaisePropertyChanged();
            }
        }

        public TimeLockAntenna SelectedGPS
        {
            get => _selectedGPS;
            set
            {
                // A selection is ignored while a write is in flight or when the value is
                // unchanged.
                if (SelectingGpsAntennaForTimeLock || _selectedGPS == value)
                {
                    return;
                }
                SelectingGpsAntennaForTimeLock = true;

                // The device write runs off the UI thread and is given 3 seconds. The selection is
                // taken only when the device returns the requested value. On a mismatch, a failed
                // write or a timeout the field keeps its old value, and a late reply is ignored.
                Task.Run(async () =>
               {
                   var setGpsTimeLock = _miraConnector.SetGpsAntennaForTimeLock(value);

                   if (await Task.WhenAny(setGpsTimeLock, Task.Delay(3000)) == setGpsTimeLock)
                   {
                       // A faulted or cancelled write, or a reply other than the requested value,
                       // leaves the old selection.
                       if (setGpsTimeLock.Status != TaskStatus.RanToCompletion || setGpsTimeLock.Result != (uint)value)
                       {
                           SelectingGpsAntennaForTimeLock = false;
                           return;
                       }

                       _selectedGPS = value;
                       RaisePropertyChanged(nameof(SelectedGPS));
                   }

                   SelectingGpsAntennaForTimeLock = false;
               });
            }
        }

        public bool SelectingGpsAntennaForTimeLock
        {
            get => _selectingGpsAntennaForTimeLock;
            set
            {
                _selectingGpsAntennaForTimeLock = value;
                RaisePropertyChanged(nameof(SelectingGpsAntennaForTimeLock));
                RaisePropertyChanged(nameof(SelectGpsEnabled));
            }
        }

        public bool SelectGpsEnabled
        {
            // All three conditions must hold: a Rev2 read has happened, no write is running, and
            // the device is connected.
            get => _selectGpsEnabled && !_selectingGpsAntennaForTimeLock && _miraConnected;
            set
            {
                _selectGpsEnabled = value;
                RaisePropertyChanged(nameof(SelectGpsEnabled));
            }
        }

        public bool ProductionModeEnabled
        {
            get => _productionModeEnabled;
            set
            {
                _productionModeEnabled = value;
                RaisePropertyChanged(nameof(ProductionModeEnabled));
            }
        }

        public bool EnableDiagnostics
        {
            get => _enableDiagnostics;
            set
            {
                _enableDiagnostics = value;
                // The notification is sent on every assignment, even when the value is unchanged.
                Messenger.Default.Send(new EnableDiagnosticsNotification() { Enable = _enableDiagnostics });
                RaisePropertyChanged(nameof(EnableDiagnostics));
            }
        }

        /// <summary>
        /// A new command is built on every read, and the dialog gets its view model from the
        /// SimpleIoc container.
        /// </summary>
        public RelayCommand RunSystemDiagnosticsTest => new RelayCommand(async () =>
        {
            var systemDiagnosticsTestDialog = new SystemDiagnosticsTestDialog
            {
                DataContext = SimpleIoc.Default.GetInstance<SystemDiagnosticsTestViewModel>()
            };
            var customDialogManager = new CustomDialogManager();
            await customDialogManager.ShowDialogAsync(systemDiagnosticsTestDialog, new MetroDialogSettings());
        });

        public RelayCommand SwitchOffTxCommand => new RelayCommand(async () =>
        {
            try
            {
                var result = await _miraConnector.SwitchOffTxAsync();
                // A non-zero result is treated as failure and goes to the catch, so the
                // notification is sent only when the result is 0.
                if (result != 0)
                {
                    throw new Exception("Failed to switch of tx");
                }

                Messenger.Default.Send(new SwitchedOffTxNotification() { TxSwitchedOff = true });
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
            }

        }, true);

        public bool EnableUsbcCharging
        {
            get => _enableUsbcCharging;
            set
            {
                // The device write runs off the UI thread. The value is taken, and a change
                // notification raised, only when the device returns 0.
                Task.Run(async () =>
                {
                    var result = await _miraConnector.SetUSBChargingEnabledAsync(value);
                    if (result != 0)
                    {
                        return;
                    }
                    _enableUsbcCharging = value;
                    RaisePropertyChanged(nameof(EnableUsbcCharging));
                });
            }
        }
    }
}
