/*
 * Backs a settings page that loads project settings into bindable properties, lets the user choose
 * channels, sampling, stacks, trace triggering and encoder wheels, and writes everything back to
 * the project in TearDown. Setup must run first, because most setters write through to the virtual
 * channels of the injected settings object and the derived values assume its project settings are
 * present. Changes ripple through shared fields: channel selection sets MaxSamples, which rebuilds
 * the sampling frequency choices, sampling frequency sets Runs, and samples, stacks, runs, ticks
 * and receivers feed CalcMaxSpeed and CalculateMeasurementDepth. Encoder tick counts arrive as
 * event-aggregator messages, and the calibration commands turn the tick change over a known
 * distance into wheel entries saved in user settings. Trigger wheel changes go to the connected
 * unit on a background task and take effect only after a valid reply within three seconds.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Properties;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using static MIRAController.Models.DisplayOptions;

namespace MIRAController.ViewModels.Setting
{
    public class AntennaViewModel : GalaSoft.MvvmLight.ViewModelBase, IPageViewModel
    {
        /// <summary>
        /// Largest number of selected channels that share one receiver unit.
        /// UpdateMaxChannelsPerReceiverUnit sets it and only CalcMaxSpeed reads it; it is 0 when
        /// nothing is selected.
        /// </summary>
        private int _maxChannels;
        private readonly IMiraConnector _miraConnector;
        /// <summary>
        /// Caps on samples per channel. SelectChannels picks one by the number of distinct
        /// transmitters in the selection: up to four, five to eight, or nine and more.
        /// </summary>
        private const int MAX_SAMPLES_4_TRANSMITTERS = 8 * 248;
        private const int MAX_SAMPLES_8_TRANSMITTERS = 8 * 216;
        private const int MAX_SAMPLES_16_TRANSMITTERS = 8 * 84;

        protected readonly IEventAggregator _eventAggregator;
        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private int _nrOfDetectedEncoders;
        private bool _selectingTriggerWheelTaskIsRunning;
        private double _timeWindow;
        private DisplayOptions.MeasurementUnits _displayUnit;
        private double _depthWindow;
        private double _minGroundVelocity;
        private double _maxGroundVelocity;
        /// <summary>
        /// Held in metres-based units; the GroundVelocity property converts to and from the display
        /// unit on each access.
        /// </summary>
        protected double _groundVelocity;
        private bool _calibratedChannelsWarning;
        private ObservableCollection<ChannelConfigurationViewModel> _virtualChannels;
        private ObservableCollection<ChannelConfigurationViewModel> _selectedVirtualChannels;
        private ObservableCollection<Receiver> _receivers;
        private ObservableCollection<Transmitter> _transmitters;
        private int _minTimeBetweenTraces;
        private int _antennaFrequency;
        private DoubleCollection _samplingFrequencys;
        private double _minSamplingFrequency;
        private double _maxSamplingFrequency;
        private double _samplingFrequency;
        protected int _stacks;
        protected string _currentOption;
        private ObservableCollection<RdWheel> _calibratedWheels;
        private RdWheel _selectedCalibratedWheel;
        private string _activatedTriggerWheel;
        private int _transmitterCount;
        private int _receiverCount;
        protected IRdSettings _rdSettings;
        private int _numberOfSamples;
        protected int _timeBetweenTraces;
        /// <summary>
        /// Trace spacing in metres. TicksToTrigger and InitializeProperties write it, CalcMaxSpeed
        /// and TearDown read it, while the DistanceBetweenTraces getter recomputes the spacing from
        /// the wheel instead of reading this field.
        /// </summary>
        protected double _distanceBetweenTraces;
        private bool _productionModeEnabled;
        private bool _miraConnected;
        private Visibility _activeTriggerWheelVisibility;

        public string Page1Title { get; } = "1. Information";
        public string Page2Title { get; } = "2. Encoder calibration";
        public string Page3Title { get; } = "3. Calibration settings";
        public string Page4Title { get; } = "4. Results";
        public bool Selected { get; set; }
        public bool IsSelectable { get => true; set { } }
        public string Name { get; set; }

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; RaisePropertyChanged(nameof(IsEnabled)); } }

        public int NrOfDetectedEncoders
        {
            get => _nrOfDetectedEncoders;
            set
            {
                _nrOfDetectedEncoders = value;
                RaisePropertyChanged(nameof(NrOfDetectedEncoders));
            }
        }

        /// <summary>
        /// A new command is built on every get. Running it resets the name array to two empty slots
        /// and snapshots the current tick count of both encoders, which CreateCalibrations later
        /// subtracts, so it must run before the wheel is moved over the calibration distance.
        /// </summary>
        public RelayCommand StartCalibrationCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        try
                        {
                            NewWheelName = new string[2];
                            for (int i = 0; i < 2; i++)
                            {
                                startEncoderTickCount[i] = encoderCounter.encoderTicks[i];
                            }
                        }
                        catch (ComstackException e)
                        {
                            _logger.Error($"Starting to calibrate wheel returned with error: {e.ErrorCode}. Canceling wheel calibration.");
                            await DialogCoordinator.Instance.ShowMessageAsync(this, "Wheel calibration failed", "Calibration failed. Please check that MIRA unit is connected.", MessageDialogStyle.Affirmative);
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new MiraControllerErrorMessage() { ErrorMessage = "Wheel calibration failed. Please check that MIRA unit is connected." });
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Tick counts of encoders 0 and 1 at calibration start, in the same slots as encoderTicks.
        /// </summary>
        private int[] startEncoderTickCount = new int[2];
        /// <summary>
        /// Its tick array is overwritten by UpdateEncoderCountRev1 and UpdateEncoderCountRev2 from
        /// aggregator messages and is read during calibration.
        /// </summary>
        private EncoderCounter encoderCounter = new EncoderCounter();
        /// <summary>
        /// Changes only after the unit, or demo mode, confirms the request made in the
        /// SelectedTriggerWheel setter.
        /// </summary>
        private EncoderWheelOptions _selectedTriggerWheel = EncoderWheelOptions.NONE;
        /// <summary>
        /// Measures the tick change of both encoders since StartCalibrationCommand and turns it
        /// into wheel entries. Any exception, including the one thrown when neither encoder moved
        /// enough, clears the pending results, shows a dialog and broadcasts an error message.
        /// </summary>
        public virtual RelayCommand FinishCalibrationCommand
        {
            get
            {
                return new RelayCommand(
                    async () =>
                    {
                        try
                        {
                            CreateCalibrations(2);
                        }
                        catch (Exception e)
                        {
                            ClearCalibrationData();
                            await DialogCoordinator.Instance.ShowMessageAsync(this, "Wheel calibration failed", "Calibration failed. Please check that MIRA unit is connected.", MessageDialogStyle.Affirmative);
                            Messenger.Default.Send(new MiraControllerErrorMessage() { ErrorMessage = "Wheel calibration failed", Exception = e });
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Resets the result properties so that no partial calibration is shown. NewWheelName
        /// becomes null, and AddDetectedEncoders reads its first element, so
        /// StartCalibrationCommand has to run again before the next finish.
        /// </summary>
        private void ClearCalibrationData()
        {
            NrOfDetectedEncoders = 0;
            NewWheelTickValue = null;
            NewEncoderTicksPerMeter = null;
            NewWheelName = null;
        }

        /// <summary>
        /// Compared with raw tick differences, not with a length: more than 4 ticks in either
        /// direction counts as movement.
        /// </summary>
        private float MINIMUM_CALIBRATION_DISTANCE = 4;

        /// <summary>
        /// For each encoder index below the given count it takes current ticks minus start ticks,
        /// and records the index of every encoder whose difference passes CheckDistanceChanged.
        /// Example: start {100, 50} and now {1100, 52} give differences {1000, 2}, so only index 0
        /// is detected.
        /// </summary>
        private void CreateCalibrations(uint nrOfPossibleEncoders)
        {
            int[] tickValues = new int[nrOfPossibleEncoders];
            uint detectedEncoders = 0;
            List<int> detectedEncoderIndices = new List<int>();
            for (int i = 0; i < nrOfPossibleEncoders; i++)
            {
                int encoderTicks = GetEncoderTickCount((uint)i) - startEncoderTickCount[i];
                tickValues[i] = encoderTicks;
                if (CheckDistanceChanged(encoderTicks))
                {
                    detectedEncoders++;
                    detectedEncoderIndices.Add(i);
                }
            }
            AddDetectedEncoders(detectedEncoders, tickValues, detectedEncoderIndices);
        }

        /// <summary>
        /// Throws when nothing was detected. Each detected encoder becomes a wheel with ticks per
        /// metre equal to its ticks divided by _newDistance. With two encoders each wheel is named
        /// after the base name plus its lowercased enum name, and a combined BOTH wheel from the
        /// average ticks is added in front. The result arrays then list the combined entry first
        /// and the per-encoder entries after it.
        /// </summary>
        private void AddDetectedEncoders(uint nrDetectedEncoders, int[] tickValues, List<int> detectedEncoderIndices)
        {
            if (nrDetectedEncoders < 1)
            {
                throw new AccessViolationException("No encoder wheel detected");
            }

            List<string> newWheelName = new List<string>();
            List<float> newWheelTickValue = new List<float>();
            List<int> absoluteTickValue = new List<int>();
            int tickSum = 0;
            for (int i = 0; i < nrDetectedEncoders; i++)
            {
                // The enum value is the encoder index plus one, so encoder 0 maps to value 1 and
                // encoder 1 to value 2.
                string encoderName = Enum.GetName(typeof(EncoderWheelOptions), detectedEncoderIndices[i] + 1).ToLowerInvariant();
                if (nrDetectedEncoders > 1)
                {
                    newWheelName.Add(NewWheelName[0] + " (" + encoderName + ")");
                    // Ticks are summed only when two encoders were detected, because the average
                    // is used only then.
                    tickSum += tickValues[detectedEncoderIndices[i]];
                }
                else
                {
                    newWheelName.Add(NewWheelName[0]);
                }
                absoluteTickValue.Add(tickValues[detectedEncoderIndices[i]]);
                // The distance is taken in metres, so the rate is in ticks per metre.
                newWheelTickValue.Add(tickValues[detectedEncoderIndices[i]] / _newDistance);

                // Per-encoder wheels go in at position i, so with two encoders they land at 0 and
                // 1 and are then pushed down one place by the combined wheel inserted at 0. Each
                // insert saves the settings and selects the new wheel, so the wheel inserted last
                // ends up selected.
                InsertNewWheelCalibration(newWheelName.Last(), tickValues[detectedEncoderIndices[i]] / _newDistance, i, (EncoderWheelOptions)(detectedEncoderIndices[i] + 1));

            }
            if (nrDetectedEncoders > 1)
            {
                // An int divided by a uint gives a long and drops the remainder: ticks 1003 and
                // 998 sum to 2001, giving 1000, and with _newDistance 2 the combined rate is 500
                // ticks per metre.
                long averageTickValue = tickSum / nrDetectedEncoders;
                newWheelName.Insert(0, NewWheelName[0]);
                absoluteTickValue.Insert(0, (int)averageTickValue);
                newWheelTickValue.Insert(0, averageTickValue / _newDistance);

                InsertNewWheelCalibration(NewWheelName[0], averageTickValue / _newDistance, 0, EncoderWheelOptions.BOTH);
            }
            // The public results are assigned only after every wheel was inserted, so a throw
            // above leaves the earlier values until the command's catch clears them.
            NrOfDetectedEncoders = (int)nrDetectedEncoders;
            NewWheelTickValue = absoluteTickValue.ToArray();
            NewEncoderTicksPerMeter = newWheelTickValue.ToArray();
            NewWheelName = newWheelName.ToArray();
        }

        /// <summary>
        /// Reads the latest value pushed by the message handlers; the index has to be 0 or 1.
        /// </summary>
        private int GetEncoderTickCount(uint encoderIndex)
        {
            return encoderCounter.encoderTicks[(int)encoderIndex];
        }

        /// <summary>
        /// Uses the magnitude, so travel in either direction counts.
        /// </summary>
        private bool CheckDistanceChanged(int newWheelTickValue)
        {
            return Math.Abs(newWheelTickValue) > MINIMUM_CALIBRATION_DISTANCE;
        }

        /// <summary>
        /// Builds a user-defined wheel from the rate and saves it at once. A positive rate gives
        /// Direction -1 and a negative one +1. Intervals use the magnitude: 500 ticks per metre
        /// gives MinimumDistanceInterval 0.002 m and DistanceInterval 0.02 m, so selecting the
        /// wheel sets TicksToTrigger to 10. The index is clamped to the list length for both the
        /// saved list and CalibratedWheels, and selecting the wheel also sends its encoder mode to
        /// the unit.
        /// </summary>
        private void InsertNewWheelCalibration(string name, float ticksPerMeter, int index, EncoderWheelOptions encoderMode)
        {
            RdWheel wheel = new RdWheel
            {
                Calibration = ticksPerMeter,
                Name = name,
                Direction = ticksPerMeter > 0 ? -1 : 1,
                DistanceInterval = 10 / Math.Abs(ticksPerMeter),
                MinimumDistanceInterval = 1 / Math.Abs(ticksPerMeter),
                IsSelected = true,
                IsUserDefined = true,
                encoderMode = encoderMode,
            };
            int size = Settings.Default.UserDefinedRdWheels.Count;
            Settings.Default.UserDefinedRdWheels.Insert(index < size ? index : size, wheel);
            Settings.Default.Save();
            CalibratedWheels.Insert(index < CalibratedWheels.Count ? index : CalibratedWheels.Count, wheel);
            SelectedCalibratedWheel = wheel;
        }

        /// <summary>
        /// Calibration distance in metres; NewDistance converts it from the display unit. The
        /// starting value 1 means a one-metre run.
        /// </summary>
        protected float _newDistance = 1;
        private string[] _newWheelName = new string[2];
        private int[] _newWheelTickValue = new int[2];
        private float[] _newEncoderTicksPerMeter = new float[2];
        protected int _runs = 1;
        /// <summary>
        /// Starts at the four-transmitter cap until SelectChannels computes the real limit.
        /// </summary>
        private int _maxSamples = 8 * 248;
        private int _maxSpeed = 100;

        /// <summary>
        /// The setter returns at once while the request runs on a background task, and any request
        /// that arrives while one is running is dropped. The getter keeps the old value until a
        /// reply comes: in demo mode the requested value is echoed after two seconds, when
        /// connected the unit answers, and with neither nothing is sent.
        /// </summary>
        public EncoderWheelOptions SelectedTriggerWheel
        {
            get => _selectedTriggerWheel;
            set
            {
                if (SelectingTriggerWheelTaskIsRunning)
                {
                    return;
                }
                SelectingTriggerWheelTaskIsRunning = true;
                Task.Run(async () =>
                {
                    Task<uint> t;

                    if (App.RunInDemoMode)
                    {
                        t = Task.Run(
                            async () =>
                            {
                                await Task.Delay(2000);
                                return (uint)value;
                            });
                    }
                    else if (_miraConnected)
                    {
                        t =  _miraConnector.SetWheelEncoderMode(value);
                    }else
                    {
                        t = null;
                    }

                    // A reply that comes after three seconds is ignored, even if it is valid, and
                    // the selection stays as it was.
                    if (t != null)
                    {
                        // set timeout to 3 sec
                        if (await Task.WhenAny(t, Task.Delay(3000)) == t)
                        {
                            // Only a reply that is a defined EncoderWheelOptions value is
                            // accepted, and a failed call leaves the selection unchanged. The
                            // requested value is stored, not the reply.
                            if (t.Status == TaskStatus.RanToCompletion && IsWheelEncoderModeResponseCorrect((int)t.Result))
                            {
                                _selectedTriggerWheel = value;
                                RaisePropertyChanged(nameof(SelectedTriggerWheel));
                            }
                        }
                    }

                    // Cleared after success, timeout, a rejected reply, a failed call and the
                    // no-connection case alike.
                    SelectingTriggerWheelTaskIsRunning = false;
                });
            }
        }

        /// <summary>
        /// Accepts any integer equal to one of the enum's defined values, as Enum.IsDefined
        /// reports.
        /// </summary>
        private bool IsWheelEncoderModeResponseCorrect(int response)
        {
            return Enum.IsDefined(typeof(EncoderWheelOptions), response);
        }

        /// <summary>
        /// Default choices offered before UpdateActiveTriggerWheels replaces the list.
        /// </summary>
        private ObservableCollection<EncoderWheelOptions> _activeTriggerWheels = new ObservableCollection<EncoderWheelOptions>
        {
            EncoderWheelOptions.BOTH,
            EncoderWheelOptions.RIGHT,
            EncoderWheelOptions.LEFT
        };

        /// <summary>
        /// async void, so its callers go on without waiting. With no antenna connected the choice
        /// is hidden and the list left as it was. Otherwise the system variant is queried: Rev2 or
        /// demo mode offers all three options and reads the current mode from the unit, while any
        /// other variant hides the choice and leaves an empty list.
        /// </summary>
        private async void UpdateActiveTriggerWheels()
        {
            if (!_miraConnector.IsAntennaConnected())
            {
                ActiveTriggerWheelVisibility = Visibility.Hidden;
                return;
            }

            var miraSystemVariant = await _miraConnector.GetMiraSystemVariantAsync();
            var newList = new List<EncoderWheelOptions>();

            if (miraSystemVariant.Equals(MiraSystemVariant.Rev2) || App.RunInDemoMode)
            {
                newList.Add(EncoderWheelOptions.BOTH);
                newList.Add(EncoderWheelOptions.RIGHT);
                newList.Add(EncoderWheelOptions.LEFT);
                // The guard is cleared first so that the assignment below is not dropped by the
                // check in SelectedTriggerWheel; that assignment then sends the read mode back
                // through the same confirmation path.
                SelectingTriggerWheelTaskIsRunning = false;
                var result = await _miraConnector.GetWheelEncoderModeAsync();
                SelectedTriggerWheel = (EncoderWheelOptions)(int)result;
                ActiveTriggerWheelVisibility = Visibility.Visible;
            }
            else
            {
                ActiveTriggerWheelVisibility = Visibility.Hidden;
            }
            ActiveTriggerWheels = new ObservableCollection<EncoderWheelOptions>(newList);
        }

        public ObservableCollection<ChannelConfigurationViewModel> VirtualChannels
        {
            get => _virtualChannels;
            set { _virtualChannels = value; RaisePropertyChanged("VirtualChannels"); }
        }

        public ObservableCollection<ChannelConfigurationViewModel> SelectedVirtualChannels
        {
            get => _selectedVirtualChannels;
            set { _selectedVirtualChannels = value; RaisePropertyChanged("SelectedVirtualChannels"); }
        }

        public ObservableCollection<Receiver> Receivers
        {
            get => _receivers;
            // Assigning the same instance is ignored; a new collection triggers CalcMaxSpeed.
            set { if (_receivers == value) { return; } _receivers = value; RaisePropertyChanged("Receivers"); CalcMaxSpeed(); }
        }

        public ObservableCollection<Transmitter> Transmitters
        {
            get => _transmitters;
            set { _transmitters = value; RaisePropertyChanged("Transmitters"); }
        }

        public int MinTimeBetweenTraces
        {
            get => _minTimeBetweenTraces;
            set { _minTimeBetweenTraces = value; RaisePropertyChanged("MinTimeBetweenTraces"); }
        }

        public int AntennaFrequency
        {
            get => _antennaFrequency;
            set { _antennaFrequency = value; RaisePropertyChanged("AntennaFrequency"); }
        }

        public DoubleCollection SamplingFrequencys
        {
            get => _samplingFrequencys;
            set { _samplingFrequencys = value; RaisePropertyChanged("SamplingFrequencys"); }
        }

        public double MinSamplingFrequency
        {
            get => _minSamplingFrequency;
            set { _minSamplingFrequency = value; RaisePropertyChanged("MinSamplingFrequency"); }
        }

        public double MaxSamplingFrequency
        {
            get => _maxSamplingFrequency;
            set { _maxSamplingFrequency = value; RaisePropertyChanged("MaxSamplingFrequency"); }
        }

        /// <summary>
        /// Pushes the value to every virtual channel and derives Runs as sampling frequency divided
        /// by project frequency, rounded by Convert.ToInt32 with halves going to the even number.
        /// Example: 12000 with a project frequency of 400 gives Runs 30. The project settings must
        /// be set before this runs.
        /// </summary>
        public double SamplingFrequency
        {
            get => _samplingFrequency;
            set
            {
                _samplingFrequency = value;

                foreach (var channel in _rdSettings.VirtualChannels)
                {
                    channel.ChannelSettings.Frequency = _samplingFrequency;
                }

                Runs = Convert.ToInt32(_samplingFrequency / _rdSettings.ProjectSettings.Frequency);
                RaisePropertyChanged(nameof(SamplingFrequency));
            }
        }

        /// <summary>
        /// Equal values return early, so CalcMaxSpeed runs only on a real change. Runs is also the
        /// step of the sample-count loop in SelectChannels.
        /// </summary>
        public int Runs
        {
            get => _runs;
            set
            {
                if (_runs == value)
                {
                    return;
                }

                _runs = value;
                CalcMaxSpeed();
                RaisePropertyChanged(nameof(Runs));
            }
        }

        /// <summary>
        /// Each set rebuilds the sampling frequency choices, even when the value is unchanged.
        /// </summary>
        public int MaxSamples
        {
            get => _maxSamples;
            set
            {
                _maxSamples = value;
                CalcNrOfRuns();
                RaisePropertyChanged(nameof(MaxSamples));
            }
        }

        /// <summary>
        /// Equal values are skipped; otherwise every channel gets the new stack count and the
        /// maximum speed is recalculated.
        /// </summary>
        public int Stacks
        {
            get => _stacks;
            set
            {
                if (_stacks == value)
                {
                    return;
                }
                _stacks = value;
                foreach (var channel in _rdSettings.VirtualChannels)
                {
                    channel.ChannelSettings.Stacks = _stacks;
                }
                CalcMaxSpeed();
                RaisePropertyChanged(nameof(Stacks));
            }
        }

        /// <summary>
        /// The incoming value is treated as metric, converted to the display unit and truncated to
        /// int, so the getter returns display units, and assigning the getter's value back would
        /// convert it a second time.
        /// </summary>
        public int MaxSpeed
        {
            get => _maxSpeed;
            set { _maxSpeed = (int)UnitsConverter.ConvertBetweenKmhAndMph(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), value); RaisePropertyChanged(nameof(MaxSpeed)); }
        }

        /// <summary>
        /// "Distance" and "Time" are the two values compared against in this class. Switching to
        /// "Distance" with wheels loaded keeps the current wheel or falls back to the first one,
        /// running its setter again (trigger mode, ticks, speed), and refreshes the trigger wheel
        /// choices.
        /// </summary>
        public string CurrentOption
        {
            get => _currentOption;
            set
            {
                _currentOption = value;
                if (_currentOption.Equals("Distance") && CalibratedWheels != null)
                {
                    SelectedCalibratedWheel = _selectedCalibratedWheel != null ? _selectedCalibratedWheel : CalibratedWheels.First();

                    UpdateActiveTriggerWheels();
                }
                RaisePropertyChanged(nameof(CurrentOption));
            }
        }

        public ObservableCollection<RdWheel> CalibratedWheels
        {
            get => _calibratedWheels;
            set
            {
                if (_calibratedWheels == value)
                {
                    return;
                }

                _calibratedWheels = value;
                RaisePropertyChanged(nameof(CalibratedWheels));
            }
        }

        public ObservableCollection<EncoderWheelOptions> ActiveTriggerWheels
        {
            get => _activeTriggerWheels;
            set
            {
                _activeTriggerWheels = value;
                RaisePropertyChanged(nameof(ActiveTriggerWheels));
            }
        }

        /// <summary>
        /// Null is ignored, so the selection cannot be cleared here. Otherwise only the new wheel
        /// stays flagged, its encoder mode is requested, TicksToTrigger becomes
        /// floor(DistanceInterval / MinimumDistanceInterval) and MaxAmountTicks becomes
        /// ceil(|Calibration|). Example: 0.02 and 0.002 with Calibration 500.3 give 10 ticks and a
        /// cap of 501. CalibratedWheels must not be null.
        /// </summary>
        public RdWheel SelectedCalibratedWheel
        {
            get => _selectedCalibratedWheel;
            set
            {
                if (value == null)
                {
                    return;
                }
                if (_selectedCalibratedWheel != null)
                {
                    _selectedCalibratedWheel.IsSelected = false;
                }
                _selectedCalibratedWheel = value;
                foreach (var w in CalibratedWheels)
                {
                    w.IsSelected = false;
                }

                // Assigning the trigger wheel starts a request to the unit, so the mode may not be
                // applied yet when this setter returns.
                SelectedTriggerWheel = _selectedCalibratedWheel.encoderMode;
                _selectedCalibratedWheel.IsSelected = true;
                TicksToTrigger = (int)Math.Floor(_selectedCalibratedWheel.DistanceInterval / _selectedCalibratedWheel.MinimumDistanceInterval);
                MaxAmountTicks = (int)Math.Ceiling(Math.Abs(_selectedCalibratedWheel.Calibration));

                RaisePropertyChanged(nameof(DistanceBetweenTraces));
                RaisePropertyChanged(nameof(SelectedWheelName));
                RaisePropertyChanged(nameof(SelectedCalibratedWheel));
                // Runs after TicksToTrigger so the speed uses the new trace spacing.
                CalcMaxSpeed();
            }
        }
        /// <summary>
        /// Empty when no wheel is selected.
        /// </summary>
        public string SelectedWheelName => _selectedCalibratedWheel?.Name ?? "";

        /// <summary>
        /// Null and unchanged values are ignored without a notification.
        /// </summary>
        public string ActivatedTriggerWheel
        {
            get => _activatedTriggerWheel;
            set
            {
                if (value == null || _activatedTriggerWheel == value)
                {
                    return;
                }

                _activatedTriggerWheel = value;
                RaisePropertyChanged(nameof(ActivatedTriggerWheel));
            }
        }

        /// <summary>
        /// Guard used by SelectedTriggerWheel; a notification is raised only when the flag actually
        /// changes.
        /// </summary>
        public bool SelectingTriggerWheelTaskIsRunning
        {
            get => _selectingTriggerWheelTaskIsRunning;
            set
            {
                if (_selectingTriggerWheelTaskIsRunning == value)
                {
                    return;
                }
                _selectingTriggerWheelTaskIsRunning = value;
                RaisePropertyChanged("SelectingTriggerWheelTaskIsRunning");
            }
        }

        public int TransmitterCount { get => _transmitterCount; set { _transmitterCount = value; RaisePropertyChanged("TransmitterCount"); } }
        /// <summary>
        /// A change in receiver count recalculates speed; equal values do nothing.
        /// </summary>
        public int ReceiverCount { get => _receiverCount; set { if (_receiverCount == value) { return; } _receiverCount = value; CalcMaxSpeed(); RaisePropertyChanged("ReceiverCount"); } }

        /// <summary>
        /// Built-in wheels are rejected by IsWheelRemovable; any other wheel is removed only after
        /// the user confirms the dialog. Dialog errors are logged.
        /// </summary>
        public RelayCommand<RdWheel> CheckRemoveWheelCommand
        {
            get
            {
                return new RelayCommand<RdWheel>(
                    async wheel =>
                    {
                        if (!await IsWheelRemovable(wheel)) { return; }
                        var dialogCoordinator = DialogCoordinator.Instance;

                        try
                        {
                            var result = await dialogCoordinator.ShowMessageAsync(this, "Remove wheel",
                                                        "Are you sure that you want to remove calibration '" + wheel.Name + "'.",
                                                        MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
                                                        {
                                                            AnimateHide = false,
                                                            AnimateShow = false
                                                        });
                            if (result == MessageDialogResult.Affirmative)
                            {
                                RemoveWheel(wheel);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Error while showing dialog: " + e.Message);
                        }
                    }, true);
            }
        }

        /// <summary>
        /// A wheel counts as built-in when Settings.Default.RdWheels holds an entry equal to it
        /// under RdWheelComparer; such wheels get an information dialog and false.
        /// </summary>
        private async Task<bool> IsWheelRemovable(RdWheel wheel)
        {
            if (Settings.Default.RdWheels.Contains(wheel, new RdWheelComparer()))
            {
                var dialogCoordinator = DialogCoordinator.Instance;
                try
                {
                    await dialogCoordinator.ShowMessageAsync(this, "Remove wheel",
                                        "'" + wheel.Name + "' can not be removed.",
                                        MessageDialogStyle.Affirmative, new MetroDialogSettings
                                        {
                                            AnimateHide = false,
                                            AnimateShow = false
                                        });
                    return false;
                }
                catch (Exception e)
                {
                    _logger.Error("Error while showing dialog: " + e.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the wheel by reference from the bound list and from the saved user list, saves
        /// the settings, and moves the selection to the first remaining wheel only when the removed
        /// wheel was the selected one.
        /// </summary>
        private void RemoveWheel(RdWheel wheel)
        {
            _ = CalibratedWheels.Remove(wheel);
            _ = Settings.Default.UserDefinedRdWheels.Remove(wheel);
            Settings.Default.Save();
            SelectedCalibratedWheel = _selectedCalibratedWheel == wheel ? CalibratedWheels.FirstOrDefault() : _selectedCalibratedWheel;
        }

        public IRdSettings RdSettings
        {
            get => _rdSettings;
            set { _rdSettings = value; RaisePropertyChanged("RdSettings"); }
        }

        /// <summary>
        /// A change goes to every channel and then updates speed and depth. SelectChannels lowers
        /// the value when it exceeds MaxSamples.
        /// </summary>
        public int NumberOfSamples
        {
            get => _numberOfSamples;
            set
            {
                if (_numberOfSamples == value)
                {
                    return;
                }
                _numberOfSamples = value;
                foreach (VirtualChannel channel in _rdSettings.VirtualChannels)
                {
                    channel.ChannelSettings.Samples = value;
                }
                CalcMaxSpeed();
                CalculateMeasurementDepth();
                RaisePropertyChanged(nameof(NumberOfSamples));
            }
        }

        /// <summary>
        /// Has no equality check, so each set writes every channel. CalcMaxSpeed assigns it on
        /// every call, raising it to MinTimeBetweenTraces when needed.
        /// </summary>
        public int TimeBetweenTraces
        {
            get => _timeBetweenTraces;
            set
            {

                _timeBetweenTraces = value;

                foreach (var channel in _rdSettings.VirtualChannels)
                {
                    channel.ChannelSettings.TimeInterval = value;
                }
                RaisePropertyChanged(nameof(TimeBetweenTraces));
            }
        }

        public int MinAmountTicks
        {
            get => _minAmountTicks;
            set
            {
                _minAmountTicks = value;
                RaisePropertyChanged(nameof(MinAmountTicks));
            }
        }

        public int MaxAmountTicks
        {
            get => _maxAmountTicks;
            set
            {
                _maxAmountTicks = value;
                RaisePropertyChanged(nameof(MaxAmountTicks));
            }
        }

        /// <summary>
        /// Trace spacing is the wheel's MinimumDistanceInterval times the tick count, or 0 without
        /// a wheel. Example: 0.002 m and 10 ticks give 0.02 m, which goes to every channel and to
        /// the selected wheel's DistanceInterval, so the wheel keeps that spacing when selected
        /// again.
        /// </summary>
        public int TicksToTrigger
        {
            get => _ticksToTrigger;
            set
            {
                if (_ticksToTrigger == value)
                {
                    return;
                }

                _ticksToTrigger = value;
                // Goes through the DistanceBetweenTraces setter, which stores the metres value
                // unconverted and notifies.
                DistanceBetweenTraces = (_selectedCalibratedWheel?.MinimumDistanceInterval ?? 0) * value;
                foreach (var channel in _rdSettings.VirtualChannels)
                {
                    channel.ChannelSettings.DistanceInterval = _distanceBetweenTraces;
                }
                if (SelectedCalibratedWheel != null)
                {
                    SelectedCalibratedWheel.DistanceInterval = (float)_distanceBetweenTraces;
                }
                CalcMaxSpeed();
                RaisePropertyChanged(nameof(TicksToTrigger));
            }
        }

        /// <summary>
        /// The getter recomputes spacing from wheel and ticks and converts it to the display unit;
        /// the setter takes metres and stores them unconverted.
        /// </summary>
        public double DistanceBetweenTraces
        {
            get => UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), (_selectedCalibratedWheel?.MinimumDistanceInterval ?? 0) * _ticksToTrigger);
            set
            {
                _distanceBetweenTraces = value;
                RaisePropertyChanged(nameof(DistanceBetweenTraces));
            }
        }

        public double TimeWindow
        {
            get => _timeWindow;
            set
            {
                _timeWindow = value;
                RaisePropertyChanged(nameof(TimeWindow));
            }
        }

        public DisplayOptions.MeasurementUnits DisplayUnit
        {
            get => _displayUnit;
            set
            {
                _displayUnit = value;
                RaisePropertyChanged(nameof(DisplayUnit));
            }
        }

        /// <summary>
        /// Stored in metres-based units and returned in the display unit chosen in user settings.
        /// </summary>
        public double DepthWindow
        {
            get => UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _depthWindow);
            set
            {
                _depthWindow = value;
                RaisePropertyChanged(nameof(DepthWindow));
            }
        }

        /// <summary>
        /// Same conversion as DepthWindow; SetupGroundVelocity sets this limit and the maximum
        /// below.
        /// </summary>
        public double MinGroundVelocity
        {
            get => UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _minGroundVelocity);
            set
            {
                _minGroundVelocity = value;
                RaisePropertyChanged(nameof(MinGroundVelocity));
            }
        }

        public double MaxGroundVelocity
        {
            get => UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _maxGroundVelocity);
            set
            {
                _maxGroundVelocity = value;
                RaisePropertyChanged(nameof(MaxGroundVelocity));
            }
        }

        /// <summary>
        /// The comparison uses display units; changes below 0.01 are ignored but still raise a
        /// notification. Larger changes are converted back, saved to user settings, broadcast as a
        /// display change and used to recompute the depth.
        /// </summary>
        public double GroundVelocity
        {
            get => UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _groundVelocity);
            set
            {
                if (Math.Abs(GroundVelocity - value) >= 0.01)
                {
                    _groundVelocity = UnitsConverter.ConvertBetweenUnits(DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), MeasurementUnits.Meters, value);
                    Settings.Default.GroundVelocity = _groundVelocity;
                    Settings.Default.Save();
                    Messenger.Default.Send(new DisplaySettingsChangedMessage());
                    CalculateMeasurementDepth();
                }

                RaisePropertyChanged(nameof(GroundVelocity));
            }
        }

        public string[] NewWheelName { get => _newWheelName; set { _newWheelName = value; RaisePropertyChanged(nameof(NewWheelName)); } }
        /// <summary>
        /// Stored in metres after conversion, and AddDetectedEncoders divides the ticks by the
        /// stored value.
        /// </summary>
        public float NewDistance { get => (float)UnitsConverter.ConvertBetweenUnits(MeasurementUnits.Meters, DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), _newDistance); set { _newDistance = (float)UnitsConverter.ConvertBetweenUnits(DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits), MeasurementUnits.Meters, value); RaisePropertyChanged(nameof(NewDistance)); } }
        public int[] NewWheelTickValue { get => _newWheelTickValue; set { _newWheelTickValue = value; RaisePropertyChanged(nameof(NewWheelTickValue)); } }
        public float[] NewEncoderTicksPerMeter
        {
            get
            {
                // Converted to ticks per foot only when a project is loaded and the display unit is
                // feet. A rate per length converts as the inverse of a length.
                if (_rdSettings.ProjectSettings != null && DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits) == MeasurementUnits.Feet)
                {
                    return UnitsConverter.ConvertListBetweenUnits(MeasurementUnits.Feet, MeasurementUnits.Meters, _newEncoderTicksPerMeter);
                }

                return _newEncoderTicksPerMeter;
            }

            set
            {
                _newEncoderTicksPerMeter = value;
                RaisePropertyChanged(nameof(NewEncoderTicksPerMeter));
            }
        }

        public bool CalibratedChannelsWarning
        {
            get => _calibratedChannelsWarning;
            set
            {
                _calibratedChannelsWarning = value;
                RaisePropertyChanged(nameof(CalibratedChannelsWarning));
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

        /// <summary>
        /// The stored flag decides in SelectedTriggerWheel whether a request is sent to the unit;
        /// the collection notifications make bindings read the channel lists again.
        /// </summary>
        public bool MiraConnected
        {
            get => _miraConnected;
            set
            {
                _miraConnected = value;
                
                RaisePropertyChanged(nameof(MiraConnected));
                RaisePropertyChanged(nameof(Receivers));
                RaisePropertyChanged(nameof(VirtualChannels));
                RaisePropertyChanged(nameof(Transmitters));
            }
        }

        public Visibility ActiveTriggerWheelVisibility
        {
            get => _activeTriggerWheelVisibility;
            set
            {
                _activeTriggerWheelVisibility = value;
                RaisePropertyChanged(nameof(ActiveTriggerWheelVisibility));
            }
        }

        /// <summary>
        /// Uses _groundVelocity in base units, SamplingFrequency and NumberOfSamples. Any exception
        /// is logged as a warning and leaves the earlier depth and time window unchanged.
        /// </summary>
        protected void CalculateMeasurementDepth()
        {
            try
            {
                if (SelectedVirtualChannels.IsNullOrEmpty())
                {
                    return;
                }

                double minDist = double.MaxValue;
                var closestChannel = SelectedVirtualChannels.First();
                // Time window and depth come from the selected channel with the closest
                // transmitter-receiver pair, and every selected channel gets that same time
                // window. An empty selection leaves the previous values.
                foreach (var channel in SelectedVirtualChannels)
                {
                    var receiver = channel.VirtualChannel.Receiver.ReceiverGeometry;
                    var transmitter = channel.VirtualChannel.Transmitter.TransmitterGeometry;

                    float deltaX = Math.Abs(receiver.XPos - transmitter.XPos);
                    float deltaY = Math.Abs(receiver.YPos - transmitter.YPos);

                    // Straight-line distance in the XY plane; offsets 0.3 and 0.4 give 0.5. The
                    // strict less-than keeps the earlier channel on a tie.
                    double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

                    if (distance < minDist)
                    {
                        minDist = distance;
                        closestChannel = channel;
                    }
                }
                // Only the time window and depth outputs are used; the other two are discarded.
                UtilityMethods.GetDepth(out double timeWindow, out double depth, out _, out _, _groundVelocity, Settings.Default.VacumVelocity, SamplingFrequency, closestChannel.VirtualChannel.Transmitter, closestChannel.VirtualChannel.Receiver, closestChannel.TimeZero, NumberOfSamples);
                foreach (var channel in SelectedVirtualChannels)
                {
                    channel.VirtualChannel.ChannelSettings.TimeWindow = timeWindow;
                }
                DepthWindow = depth;
                TimeWindow = timeWindow;
            }
            catch (Exception e)
            {
                _logger.Warn("Could not calculate measurment depth " + e.Message);
            }
        }

        /// <summary>
        /// Counts the selected channels of the settings per receiver unit, taken as (Receiver.Id -
        /// 1) / 2, so ids 1 and 2 share unit 0 and ids 3 and 4 unit 1. Example: selected channels
        /// on receivers 1, 2 and 3 give counts {0: 2, 1: 1} and a result of 2.
        /// </summary>
        private void UpdateMaxChannelsPerReceiverUnit()
        {
            Dictionary<int, int> receiverUnitChannelDistribution = new Dictionary<int, int>();
            for (int i = 0; i < _rdSettings.VirtualChannels.Count; i++)
            {
                if (_rdSettings.VirtualChannels[i].ChannelSelected)
                {
                    int receiverUnit = (_rdSettings.VirtualChannels[i].Receiver.Id - 1) / 2;
                    if (!receiverUnitChannelDistribution.ContainsKey(receiverUnit))
                    {
                        receiverUnitChannelDistribution.Add(receiverUnit, 1);
                    }
                    else
                    {
                        receiverUnitChannelDistribution[receiverUnit]++;
                    }
                }
            }

            _maxChannels = receiverUnitChannelDistribution.Count > 0 ? receiverUnitChannelDistribution.Values.Max() : 0;
        }

        /// <summary>
        /// Estimates the time per trace from samples, runs, stacks and the channels per receiver
        /// unit, then derives the maximum speed as trace distance times 3,600,000 divided by that
        /// time, truncated to int. Runs here is recomputed from the frequencies, not read from
        /// _runs.
        /// </summary>
        protected void CalcMaxSpeed()
        {
            float maxSpeed = 0;
            try
            {
                double traceDistance = _distanceBetweenTraces;
                int maxChannels = _maxChannels;
                byte runCount = Convert.ToByte(_samplingFrequency / _rdSettings.ProjectSettings.Frequency);
                ushort stacks = (ushort)_stacks;
                ushort samples = (ushort)_numberOfSamples;

                // Example: 512 samples, 2 channels, 8 runs and 4 stacks give 1453.46 + 4.8 + 578 +
                // 102.4 + 58.41 ≈ 2197.07, so with a 0.02 m spacing the speed is 72000 / 2197.07 ≈
                // 32.77, stored as 32.
                double timeInUs = (1.41939 * samples * maxChannels) + (0.3 * runCount * maxChannels) + (289 * maxChannels) + ((runCount * stacks) * 3.2) + 58.4129;
                if (!timeInUs.IsZero())
                {
                    maxSpeed = (float)(traceDistance * 100 * 36000) / (float)timeInUs;
                }
                // The time is rounded up after dividing by 1000 and never set below 7, so the
                // example above gives 7.
                MinTimeBetweenTraces = Math.Max(7, (int)Math.Ceiling(timeInUs / 1000));
            }
            catch (NullReferenceException e)
            {
                // Only a NullReferenceException is caught here, for instance before project
                // settings exist; then nothing below runs.
                _logger.Error(e, "Error while calculating max speed");
                return;
            }

            // Raises TimeBetweenTraces to the new minimum and otherwise reassigns the current
            // value.
            TimeBetweenTraces = MinTimeBetweenTraces > TimeBetweenTraces ? MinTimeBetweenTraces : TimeBetweenTraces;
            // In "Time" mode the stored maximum speed is fixed at 100 instead of the computed
            // value.
            if (CurrentOption != null && CurrentOption.Equals("Time"))
            {
                _rdSettings.ProjectSettings.MaxSpeed = 100;
                MaxSpeed = 100;
            }
            else
            {
                _rdSettings.ProjectSettings.MaxSpeed = (int)maxSpeed;
                MaxSpeed = (int)maxSpeed;
            }
        }

        /// <summary>
        /// Registers handlers for project, connection and production mode messages and subscribes
        /// to both wheel position message types. The constructor does not call Setup, so properties
        /// keep their defaults until Setup runs.
        /// </summary>
        public AntennaViewModel(IRdSettings rdSettings, IMiraConnector miraConnector, IEventAggregator eventAggregator)
        {
            Name = "Settings";
            RdSettings = rdSettings;
            _miraConnector = miraConnector;
            _eventAggregator = eventAggregator;

            Messenger.Default.Register<ProjectChangedNotification>(this, (notification) =>
            {
                IsEnabled = notification.IsProjectSetup;
            });

            Messenger.Default.Register<MiraConnectedNotification>(this, (notification) =>
            {
                MiraConnected = notification.IsConnected;
                UpdateActiveTriggerWheels();
            });

            Messenger.Default.Register<ProductionModeMessage>(this, (notification) =>
            {
                ProductionModeEnabled = notification.ProductionMode;
            });
            _eventAggregator.GetEvent<DualWheelPositionMessage>().Subscribe(UpdateEncoderCountRev2, (e) => { _logger.Error("Dual wheel position message subscription failure!"); }, () =>
            {
                _logger.Info("Dual wheel position message subscription completed");
            });
            _eventAggregator.GetEvent<WheelPositionMessage>().Subscribe(UpdateEncoderCountRev1, (e) => { _logger.Error("Wheel position message subscription failure!"); }, () =>
            {
                _logger.Info("Wheel position message subscription completed");
            });
        }

        /// <summary>
        /// Order matters: properties first so Runs and samples are known, wheels before
        /// SetCurrentOption because "Distance" selects a wheel, and channels last because
        /// SelectChannels needs Runs and NumberOfSamples. Any exception is logged and stops the
        /// remaining steps.
        /// </summary>
        public void Setup()
        {
            try
            {
                InitializeProperties();
                SetupCalibratedWheels();
                SetCurrentOption();
                SetupGroundVelocity();
                InitializeTransmittersAndReceivers();
                SetupVirtualChannels();
                // SelectChannels marks the settings as updated; this resets the mark so loading
                // alone does not count as a change.
                _rdSettings.IsUpdated = false;

                CalcMaxSpeed();
                CalculateMeasurementDepth();
            }
            catch (Exception e)
            {
                _logger.Error("Could not setup config page: " + e.Message);
            }
        }

        /// <summary>
        /// SamplingFrequency is set before Stacks and NumberOfSamples so that Runs is known when
        /// their setters recalculate speed.
        /// </summary>
        private void InitializeProperties()
        {
            AntennaFrequency = _rdSettings.ProjectSettings.Frequency;
            DisplayUnit = DisplayOptions.StringToMeasurementUnit(Settings.Default.MeasurementUnits);
            // Assigned to the field directly, skipping the TicksToTrigger path, so only the
            // notification is raised.
            _distanceBetweenTraces = _rdSettings.ProjectSettings.DistanceInterval;
            RaisePropertyChanged(nameof(DistanceBetweenTraces));
            TimeBetweenTraces = _rdSettings.ProjectSettings.TimeInterval;

            SamplingFrequency = _rdSettings.ProjectSettings.SamplingFrequency;
            Stacks = _rdSettings.ProjectSettings.Stacks;
            NumberOfSamples = _rdSettings.ProjectSettings.Samples;
        }

        /// <summary>
        /// User-defined wheels come first, then the built-in ones. A project without a wheel takes
        /// the first entry, so the combined list must not be empty.
        /// </summary>
        private void SetupCalibratedWheels()
        {
            var configWheels = new ObservableCollection<RdWheel>(Settings.Default.RdWheels);
            var wheels = Settings.Default.UserDefinedRdWheels.Concat(configWheels);
            CalibratedWheels = new ObservableCollection<RdWheel>(wheels);

            //Update calibrated wheels with project wheel if not in calibrated wheels
            if (_rdSettings.ProjectSettings.RdWheel == null)
            {
                _rdSettings.ProjectSettings.RdWheel = CalibratedWheels.First();
            }
            RdWheel selectedWheel = _rdSettings.ProjectSettings.RdWheel;

            UpdateCalibratedWheels(selectedWheel);
            SelectedCalibratedWheel = selectedWheel;
        }

        /// <summary>
        /// Every entry with the project wheel's name is replaced by the project instance, so edits
        /// saved with the project show in the list; other entries are unflagged. With no name match
        /// the project wheel is appended.
        /// </summary>
        private void UpdateCalibratedWheels(RdWheel projectWheel)
        {
            bool wheelFound = false;
            for (int i = 0; i < CalibratedWheels.Count; i++)
            {
                if (CalibratedWheels[i].Name == projectWheel.Name)
                {
                    wheelFound = true;
                    CalibratedWheels[i] = projectWheel; //in case of an updated wheel
                }
                else
                {
                    CalibratedWheels[i].IsSelected = false;
                }
            }

            if (!wheelFound)
            {
                CalibratedWheels.Add(projectWheel);
            }
        }

        /// <summary>
        /// A single-encoder message fills slot 0 only, with the sign flipped; slot 1 keeps its last
        /// value.
        /// </summary>
        private void UpdateEncoderCountRev1(WheelPositionMessage message)
        {
            encoderCounter.encoderTicks[0] = message.AdditionalData.Data[0] * -1;
        }

        /// <summary>
        /// Fills both slots with the sign flipped, matching the single-encoder handler.
        /// </summary>
        private void UpdateEncoderCountRev2(DualWheelPositionMessage message)
        {
            for (int i = 0; i < 2; i++)
            {
                encoderCounter.encoderTicks[i] = message.AdditionalData.Data[i] * -1;
            }
        }

        /// <summary>
        /// Wheel maps to "Distance"; Timer and any other source map to "Time".
        /// </summary>
        private void SetCurrentOption()
        {
            switch (_rdSettings.ProjectSettings.TriggerProperty.Source)
            {
                case TriggerProperty.TSource.Timer:
                    CurrentOption = "Time";
                    break;
                case TriggerProperty.TSource.Wheel:
                    CurrentOption = "Distance";
                    break;
                default:
                    CurrentOption = "Time";
                    break;
            }
        }

        /// <summary>
        /// Duplicates are removed with Contains, so each distinct transmitter and receiver instance
        /// appears once. Assigning new collections raises their notifications, and the receiver
        /// setter also recalculates speed.
        /// </summary>
        private void InitializeTransmittersAndReceivers()
        {
            Transmitters = new ObservableCollection<Transmitter>();
            Receivers = new ObservableCollection<Receiver>();
            foreach (VirtualChannel channel in _rdSettings.VirtualChannels)
            {
                if (!Transmitters.Contains(channel.Transmitter))
                {
                    Transmitters.Add(channel.Transmitter);
                }

                if (!Receivers.Contains(channel.Receiver))
                {
                    Receivers.Add(channel.Receiver);
                }
            }

            // The counts are set one higher than the number of distinct receivers and
            // transmitters.
            ReceiverCount = Receivers.Count + 1;
            TransmitterCount = Transmitters.Count + 1;
        }

        /// <summary>
        /// The handler is attached before the channels are added, so every added wrapper gets its
        /// PropertyChanged watched. The selected list is created empty before SelectChannels fills
        /// it.
        /// </summary>
        private void SetupVirtualChannels()
        {
            VirtualChannels = new ObservableCollection<ChannelConfigurationViewModel>();
            VirtualChannels.CollectionChanged += VirtualChannelsCollectionChanged;
            foreach (var chMod in RdSettings.VirtualChannels)
            {
                var channel = new ChannelConfigurationViewModel(chMod);
                VirtualChannels.Add(channel);
            }

            // Set selected channels
            SelectedVirtualChannels = new ObservableCollection<ChannelConfigurationViewModel>();
            SelectChannels();
        }

        /// <summary>
        /// Clamps the saved velocity to 33 through 300 before use: 20 becomes 33 and 350 becomes
        /// 300. The stored setting itself is not rewritten here.
        /// </summary>
        private void SetupGroundVelocity()
        {
            var speed = Settings.Default.GroundVelocity;

            if (speed < 33)
            {
                speed = 33;
            }

            if (speed > 300)
            {
                speed = 300;
            }
            _groundVelocity = speed;
            RaisePropertyChanged(nameof(GroundVelocity));
            MinGroundVelocity = 33;
            MaxGroundVelocity = 300;
        }
        private int _minAmountTicks = 1;
        private int _maxAmountTicks = 1000;
        private int _ticksToTrigger = 1;

        /// <summary>
        /// Every divisor of MaxSamples times the antenna frequency is a choice, in ascending order,
        /// kept only while below 15000. Example: MaxSamples 12 and frequency 2000 give 2000, 4000,
        /// 6000, 8000, 12000; 24000 is dropped.
        /// </summary>
        private void CalcNrOfRuns()
        {
            var runs = new List<double>();
            var maxSamples = MaxSamples;

            for (int i = 1; i <= maxSamples; i++)
            {
                if (maxSamples % i == 0)
                {
                    runs.Add(i * AntennaFrequency);
                }
            }

            // Runs on the UI dispatcher; with no dispatcher the choices are not updated.
            Application.Current.Dispatcher?.Invoke(new Action(() =>
            {
                SamplingFrequencys = new DoubleCollection(runs.TakeWhile(x => x < 15000));
                MinSamplingFrequency = SamplingFrequencys.FirstOrDefault();
                MaxSamplingFrequency = SamplingFrequencys.LastOrDefault();
            }));
        }

        /// <summary>
        /// Detaches channel handlers, clears the collections, then writes trace, trigger, sampling
        /// and wheel values back to the project settings and saves them. It relies on Setup having
        /// run, because it reads the selected wheel and the current option.
        /// </summary>
        public virtual void TearDown()
        {
            if (VirtualChannels != null)
            {
                VirtualChannels.CollectionChanged -= VirtualChannelsCollectionChanged;
                foreach (var channel in VirtualChannels.ToArray())
                {
                    channel?.TearDown();
                }

                VirtualChannels.Clear();
                SelectedVirtualChannels.Clear();
            }

            if (SelectedVirtualChannels != null)
            {
                foreach (var channel in SelectedVirtualChannels)
                {
                    channel.TearDown();
                }

                SelectedVirtualChannels.Clear();
            }

            Transmitters?.Clear();
            Receivers?.Clear();

            // The selected wheel is stored as the project wheel and given the current trace
            // spacing in metres.
            _rdSettings.ProjectSettings.RdWheel = _selectedCalibratedWheel;
            _rdSettings.ProjectSettings.RdWheel.DistanceInterval = (float)_distanceBetweenTraces;
            _rdSettings.ProjectSettings.DistanceInterval = _distanceBetweenTraces;
            _rdSettings.ProjectSettings.TimeInterval = _timeBetweenTraces;

            // In "Distance" mode the trigger value is the tick count; otherwise it is the time
            // between traces.
            if (_currentOption.Equals("Distance"))
            {
                _rdSettings.ProjectSettings.TriggerProperty.Source = TriggerProperty.TSource.Wheel;
                _rdSettings.ProjectSettings.TriggerProperty.Value = _ticksToTrigger;
            }
            else
            {
                _rdSettings.ProjectSettings.TriggerProperty.Source = TriggerProperty.TSource.Timer;
                _rdSettings.ProjectSettings.TriggerProperty.Value = _timeBetweenTraces;
            }

            _rdSettings.ProjectSettings.Samples = _numberOfSamples;
            _rdSettings.ProjectSettings.Stacks = _stacks;
            _rdSettings.ProjectSettings.Runs = _runs;
            _rdSettings.ProjectSettings.SamplingFrequency = _samplingFrequency;
            _rdSettings.SaveSettings();
        }

        /// <summary>
        /// Only Add and Remove are handled, keeping one PropertyChanged subscription per wrapper in
        /// the list; other actions change no subscriptions.
        /// </summary>
        public void VirtualChannelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Unregister PropertyChanged event on old items
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    ((ChannelConfigurationViewModel)item).PropertyChanged -= OnItemPropertyChanged;
                }
                return;
            }

            // Register PropertyChanged event on the new items
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    ((ChannelConfigurationViewModel)item).PropertyChanged += OnItemPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Only a change of Selected rebuilds the selection; other property changes are ignored.
        /// </summary>
        public void OnItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Selected"))
            {
                SelectChannels();
            }
        }

        /// <summary>
        /// Syncs the selected list with the wrappers' flags, numbers the selected channels, flags
        /// uncalibrated ones, derives MaxSamples from the transmitter count and the channels per
        /// receiver, then stores the selection and recalculates speed and depth.
        /// </summary>
        protected void SelectChannels()
        {
            // If no channels are selected we set the first channel to selected
            if (VirtualChannels.Count(x => x.Selected) == 0)
            {
                // Guarantees at least one selected channel; this needs VirtualChannels to be
                // non-empty.
                VirtualChannels.First().Selected = true;
            }

            foreach (var channel in VirtualChannels)
            {
                if (!channel.Selected)
                {
                    if (SelectedVirtualChannels.Contains(channel))
                    {
                        SelectedVirtualChannels.Remove(channel);
                    }
                }
                else if (!SelectedVirtualChannels.Contains(channel))
                {
                    SelectedVirtualChannels.Add(channel);
                }
            }

            // Calculate rec tra display id
            int i = 1;
            var selectedChannels = new List<string>();

            // Selected channels are numbered from 1 in receiver, then transmitter order; others
            // get 0. Example: selecting R2T1, R1T2 and R1T1 numbers R1T1 1, R1T2 2 and R2T1 3.
            foreach (var channel in VirtualChannels.OrderBy(r => r.VirtualChannel.ReceiverId).ThenBy(t => t.VirtualChannel.TransmitterId))
            {
                if (channel.Selected)
                {
                    selectedChannels.Add(channel.VirtualChannel.Name);
                    channel.DisplayId = i;
                    channel.VirtualChannel.DisplayId = i;
                    i++;
                }
                else
                {
                    channel.DisplayId = 0;
                    channel.VirtualChannel.DisplayId = 0;
                }
            }

            // A new collection sorted by channel id replaces the old one and raises its
            // notification.
            SelectedVirtualChannels = new ObservableCollection<ChannelConfigurationViewModel>(SelectedVirtualChannels.OrderBy(r => r.VirtualChannel.ChannelId));

            var calibratedChannels = Settings.Default.CalibratedChannels;
            // The warning is set when any selected channel name is missing from the saved
            // calibrated list; a null name is checked as an empty string.
            CalibratedChannelsWarning = false;
            foreach (var ch in SelectedVirtualChannels)
            {
                if (!calibratedChannels.Contains(ch.VirtualChannel.Name ?? string.Empty))
                {
                    CalibratedChannelsWarning = true;
                    break;
                }
            }
            // Counts distinct transmitter ids among the selected channels to pick the sample cap
            // below.
            int numberOfTransmitters = SelectedVirtualChannels.DistinctBy(x => x.VirtualChannel.TransmitterId).Count();

            int maxSamplesPerChannel;
            if (numberOfTransmitters < 5)
            {
                maxSamplesPerChannel = MAX_SAMPLES_4_TRANSMITTERS;
            }
            else if (numberOfTransmitters < 9)
            {
                maxSamplesPerChannel = MAX_SAMPLES_8_TRANSMITTERS;
            }
            else
            {
                maxSamplesPerChannel = MAX_SAMPLES_16_TRANSMITTERS;
            }

            // The highest number of selected channels that share a ReceiverId.
            int maxAmountOfChannelsPerReceiverUnit = SelectedVirtualChannels
                .GroupBy(channel => channel.VirtualChannel.ReceiverId, channel => channel.VirtualChannel.TransmitterId,
                (receiverId, transmitterIds) => new { receiverId, Count = transmitterIds.Count() })
                .Max(x => x.Count);

            int nrOfSamples = 0;

            // nrOfSamples steps by Runs while it stays at or below the budget divided by that
            // count. Example: 4 channels per receiver give 1024; with Runs 8 the loop stops at
            // 1032, and subtracting 16 leaves 1016, a multiple of Runs.
            int receiverUnitSampleBudget = 2 * 2048;
            for (; nrOfSamples <= receiverUnitSampleBudget / maxAmountOfChannelsPerReceiverUnit; nrOfSamples += Runs)
            {
            }
            nrOfSamples -= (Runs * (2));
            // The result is capped by the transmitter-based limit, so 1016 stays 1016 under the
            // 1984 cap for four transmitters, and NumberOfSamples is lowered to fit.
            MaxSamples = nrOfSamples > maxSamplesPerChannel ? maxSamplesPerChannel : nrOfSamples;
            if (NumberOfSamples > MaxSamples)
            {
                NumberOfSamples = MaxSamples;
            }

            // The selected names go to the project before the receiver-unit count, speed and depth
            // are recalculated and the settings are marked updated.
            _rdSettings.ProjectSettings.SelectedChannels = selectedChannels;

            UpdateMaxChannelsPerReceiverUnit();
            CalcMaxSpeed();
            CalculateMeasurementDepth();
            _rdSettings.IsUpdated = true;
        }
    }
}
