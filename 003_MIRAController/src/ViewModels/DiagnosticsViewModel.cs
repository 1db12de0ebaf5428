/*
 * Holds live diagnostic readings for four batteries and a pair of wheel encoders, fed by three
 * event-aggregator subscriptions. Smart-battery messages update the voltage, temperature or charge
 * percentage of one battery, keyed 1 to 4. Charger messages zero the readings of a battery whose
 * charger state is 0. Wheel-position messages overwrite both encoder counts. Updates change the
 * existing nested Battery and DualWheelEncoder objects in place, and those objects raise their own
 * property-changed events, so views must bind through them rather than rely on the Batteries or
 * WheelEncoder setters firing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MIRAController.Controls.Diagnostics;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Services;
using MIRAController.Utils;
using NLog;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;

namespace MIRAController.ViewModels
{
    public class DiagnosticsViewModel : ViewModelBase
    {
        public bool IsVisible { get; set; }
        private readonly Stopwatch _sw = new Stopwatch();
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// After the constructor runs, the keys are battery numbers 1 to 4. The handlers index this
        /// dictionary directly, so an unknown key throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, Battery> _batteries = new Dictionary<int, Battery>();
        private DualWheelEncoder _wheelEncoder = new DualWheelEncoder();

        public Dictionary<int,  Battery> Batteries
        {
            get { return _batteries; }
            set
            {
                _batteries = value;
                RaisePropertyChanged(nameof(Batteries));
            }
        }

        public DualWheelEncoder WheelEncoder
        {
            get { return _wheelEncoder; }
            set
            {
                _wheelEncoder = value;
                RaisePropertyChanged(nameof(WheelEncoder));
            }
        }

        public DiagnosticsViewModel(IEventAggregator eventAggregator)
        {
            #region Diagnostics

            // Each subscription logs stream errors and completion instead of rethrowing them.
            eventAggregator.GetEvent<SmartBatteryStatusMessage>().Subscribe(UpdateBatteryDiagnostics,
                e =>
                {
                    this._logger.Error("Diagnostics status subscription failure: " + e.Message);
                },
                () =>
                {
                    this._logger.Info("Diagnostics status subscription completed.");
                });

            eventAggregator.GetEvent<DualWheelPositionMessage>().Subscribe(UpdateWheelEncoderDiagnostics,
                e =>
                {
                    this._logger.Error("Diagnostics status subscription failure: " + e.Message);
                },
                () =>
                {
                    this._logger.Info("Diagnostics status subscription completed.");
                });

            eventAggregator.GetEvent<ChargerStatusMessage>().Subscribe(UpdateBatteryStatusFromChargerMessage,
                e =>
                {
                    this._logger.Error("Charger status subscription failure: " + e.Message);
                },
                () =>
                {
                    this._logger.Info("Charger status subscription completed.");
                });
            #endregion

            // Replaces the empty initial dictionary with four zeroed batteries keyed 1 to 4, the
            // only keys the handlers look up.
            Batteries = new Dictionary<int, Battery>
            {
                {1, new Battery { Percentage = 0, Voltage = 0.0d, Temperature = 0.0d }},
                {2, new Battery { Percentage = 0, Voltage = 0.0d, Temperature = 0.0d }},
                {3, new Battery { Percentage = 0, Voltage = 0.0d, Temperature = 0.0d }},
                {4, new Battery { Percentage = 0, Voltage = 0.0d, Temperature = 0.0d }}
            };

            // Replaces the default encoder with an explicitly zeroed one; the handlers later
            // change its properties in place.
            WheelEncoder = new DualWheelEncoder { Wheel1 = 0, Wheel2 = 0 };
        }

        private void UpdateWheelEncoderDiagnostics(DualWheelPositionMessage message)
        {
            _sw.Restart();
            // Data[0] and Data[1] are taken as the first and second wheel counts.
            int wheel1 = message.AdditionalData.Data[0];
            int wheel2 = message.AdditionalData.Data[1];

            WheelEncoder.Wheel1 = wheel1;
            WheelEncoder.Wheel2 = wheel2;
        }
        
        //If battery is not showing let's update it based on charger message
        private void UpdateBatteryStatusFromChargerMessage(ChargerStatusMessage chargerStatusMessage)
        {
            _sw.Restart();

            // A Data[0] of 1 selects batteries 1 and 2, and any other value selects 3 and 4. For
            // example, Data[0] = 2 gives batteryId1 = 3 and batteryId2 = 4.
            int batteryId1 = chargerStatusMessage.AdditionalData.Data[0] == 1 ? 1 : 3;
            int batteryId2 = batteryId1 + 1;
            // Data[1] and Data[2] are the charger states for the first and second battery of the
            // pair, each truncated to a byte.
            byte chargerstateOne = (byte) chargerStatusMessage.AdditionalData.Data[1];
            byte chargerstateTwo = (byte) chargerStatusMessage.AdditionalData.Data[2];

            //if there is no cable let's make sure that battery is not showing anything 
            if (chargerstateOne == 0)
            {
                // Reset zeroes temperature, voltage and percentage, and raises notifications only
                // for fields that were not already zero.
                Batteries[batteryId1].Reset();
            }
            if (chargerstateTwo == 0)
            {
                Batteries[batteryId2].Reset();
            }
        }

        private void UpdateBatteryDiagnostics(SmartBatteryStatusMessage smartBatStatusMessage)
        {
            try
            {
                _sw.Restart();

                // Data[0] is the battery number and is used directly as the Batteries key, so only
                // 1 to 4 update a battery. Any other number throws inside the try and is logged.
                // The reading in Data[1] is cast to 16 bits, and a reading of 0 is skipped before
                // any field changes.
                byte batteryId = (byte)smartBatStatusMessage.AdditionalData.Data[0];
                UInt16 batteryValue = (UInt16)smartBatStatusMessage.AdditionalData.Data[1];

                //Invalid value - dont update
                if (batteryValue == 0)
                    return;

                // The message ID picks which battery field the reading updates; IDs that match no
                // case below change nothing.
                switch (smartBatStatusMessage.ID)
                {
                    // Battery voltage
                    case Constants.ELEMENT_BATTERY_VOLTAGE:
                        // The reading is divided by 1000, so 12345 becomes 12.345.
                        var voltage = ((float)batteryValue / 1000f);
                        Batteries[batteryId].Voltage = voltage;
                        break;
                    // Battery temperature
                    case Constants.ELEMENT_BATTERY_TEMPERATURE:
                        // The reading is divided by 10, then 273.15 (the Kelvin-to-Celsius offset)
                        // is subtracted, so 2981 gives 298.1 - 273.15 = 24.95.
                        var temperature = ((float)batteryValue / 10.0f) - 273.15f;
                        Batteries[batteryId].Temperature = temperature;
                        break;
                    // Remaining percentage
                    case Constants.ELEMENT_BATTERY_RELATIVE_STATE_OF_CHARGE:
                        // Stored as received, so 87 stays 87.
                        Batteries[batteryId].Percentage = batteryValue;
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing battery key or a too-short Data array, is logged
                // and that update is dropped.
                this._logger.Error("Failure while updating smart battery status: " + e.Message);
            }

        }
        /// <summary>
        /// Change-notifying pair of encoder counts; its setters notify on every set, even when the
        /// value is unchanged.
        /// </summary>
        public class DualWheelEncoder : INotifyPropertyChanged
        {
            private int _wheel1;
            private int _wheel2;

            public int Wheel1
            {
                get { return _wheel1; }
                set
                {
                    _wheel1 = value;
                    RaisePropertyChanged(nameof(Wheel1));
                }
            }

            public int Wheel2
            {
                get { return _wheel2; }
                set
                {
                    _wheel2 = value;
                    RaisePropertyChanged(nameof(Wheel2));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void RaisePropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One battery's readings with change notification. Each setter returns early when the
        /// value is unchanged, so only real changes reach the view.
        /// </summary>
        public class Battery : INotifyPropertyChanged
        {
            private int _id;
            private int _percentage;
            private double _voltage;
            private double _temperature;

            public int Id
            {
                get { return _id; }
                set
                {
                    if (_id == value)
                        return;

                    _id = value;
                    RaisePropertyChanged(nameof(Id));
                }
            }

            public int Percentage
            {
                get { return _percentage; }
                set
                {
                    if (_percentage == value)
                        return;

                    _percentage = value;
                    RaisePropertyChanged(nameof(Percentage));
                }
            }

            public double Voltage
            {
                get { return _voltage; }
                set
                {
                    if (_voltage == value)
                        return;

                    _voltage = value;
                    RaisePropertyChanged(nameof(Voltage));
                }
            }

            public double Temperature
            {
                get { return _temperature; }
                set
                {
                    if (_temperature == value)
                        return;

                    _temperature = value;
                    RaisePropertyChanged(nameof(Temperature));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void RaisePropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Assigns through the setters rather than the fields, so the zeroing shows up in bound
            /// views.
            /// </summary>
            public void Reset()
            {      
                Temperature = 0.0d;
                Voltage = 0.0d;
                Percentage = 0;
            }
        }
    }
}
