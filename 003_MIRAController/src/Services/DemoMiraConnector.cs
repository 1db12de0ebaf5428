/*
 * Simulates the MIRA controller for demo mode by overriding the base connector with canned values,
 * fixed delays and a replay of recorded trace times. The constructor reads the DemoModePowerSource
 * app setting to start one of two endless loops that publish power messages through the event
 * aggregator every 500 ms while connected. It then loads trace times from a file beside the
 * assembly into _traceMessages. StartAsync sets _measurementActive and replays those messages
 * until the list runs out or StopAsync clears the flag. Several overrides take the inherited
 * _semaphoreSlim so they queue behind other guarded calls, and the receiver and trace-property
 * calls still go through MiraComLib.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;

namespace MIRAController.Services
{
    public class DemoMiraConnector : MiraConnector
    {
        /// <summary>
        /// Canned values returned by GetVersionInfoAsync, one per VersionOrRevisionType case.
        /// </summary>
        private const int COLD_FIRE_FIRMWARE_VERSION = 10;
        private const int FPGA_VERSION = 11;
        private const int BOARD_REVISION = 12;
        private const int ANTENNA_SYSTEM_FIRMWARE_VERSION = 13;
        private const int SYSTEM_REVISION = 14;
        /// <summary>
        /// Only the exact value "external" selects external power; a missing or different value
        /// selects the smart battery simulation.
        /// </summary>
        private const string APP_SETTING_POWER_SOURCE = "DemoModePowerSource";
        private const string POWER_SOURCE_EXTERNAL = "external";


        /// <summary>
        /// Holds the last mode given to SetWheelEncoderMode; it reads 0 until the first call.
        /// </summary>
        private uint currentWheelEncoderOption;
        private int _gpsAntennaForTimeLock;
        /// <summary>
        /// Gates the trace replay loop; StartAsync sets it, and StopAsync clears it so the loop
        /// ends at its next check.
        /// </summary>
        private bool _measurementActive;

        /// <summary>
        /// Filled once in the constructor and never cleared, so every StartAsync replays the same
        /// list from its first entry.
        /// </summary>
        private readonly List<TraceTimeMessage> _traceMessages = new List<TraceTimeMessage>();

        public DemoMiraConnector(IRdSettings rdSettings, IEventAggregator eventAggregator) : base(rdSettings, eventAggregator)
        {
            // The same setting is read again in GetInitialBatteryStatesAsync, so the initial
            // battery list and the periodic messages agree on the power source.
            if (ConfigurationManager.AppSettings[APP_SETTING_POWER_SOURCE]?.ToString() == POWER_SOURCE_EXTERNAL)
            {
                DispatchExternalPowerEvents();
            }
            else
            {
                DispatchSmartBatteryEvents();
            }
            // The power loop is already running on the thread pool when the file is read, but it
            // publishes nothing until IsConnected is true.
            CreateTraceTimeMessagesFromDemoProject();
        }

        /// <summary>The library serves the master itself; the trace times come from the replay below.</summary>
        protected override int RunLocalServer => 1;

        /// <summary>
        /// Any exception during loading is logged and stops the read, leaving only the lines parsed
        /// so far in _traceMessages.
        /// </summary>
        private void CreateTraceTimeMessagesFromDemoProject()
        {
            try
            {
                var currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var path = Path.Combine(currentDirectory, @"Demo\ovik5_004.ttt");
                // A missing file is logged here, but execution continues; ReadAllLines then
                // throws, and the catch below logs it too, leaving the list empty.
                if (!File.Exists(path))
                {
                    _logger.Error($"File not found: {path}");
                }
                var demoTraceTimeFile = File.ReadAllLines(path);

                foreach (var line in demoTraceTimeFile)
                {
                    var ttm = new TraceTimeMessage();
                    // Each line needs at least three comma-separated fields, trace number, time
                    // and microseconds; for example "5,<time>,12.5" gives TraceNumber 5 and
                    // MicroSeconds 12.5.
                    var lineSplit = line.Split(',');
                    ttm.TraceNumber = int.Parse(lineSplit[0]);
                    // int.Parse and DateTime.Parse use the current culture, unlike the
                    // microseconds field, and a failure in either ends the whole load through the
                    // catch.
                    ttm.TraceTime = DateTime.Parse(lineSplit[1]);
                    if (double.TryParse(lineSplit[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var microSeconds))
                    {
                        ttm.MicroSeconds = microSeconds;
                    }
                    else                    
                    {
                        _logger.Error("Failed to parse micro seconds from trace time file");
                    }
                    // A message whose microseconds failed to parse is still added, with
                    // MicroSeconds left at its default.
                    _traceMessages.Add(ttm);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to parse trace time file");
            }
        }

        /// <summary>
        /// The replay is awaited, so this returns only after every message has been dispatched or
        /// StopAsync has cleared the flag.
        /// </summary>
        public override async Task<int> StartAsync()
        {
            var res = await base.StartAsync();
            _measurementActive = true;
            await DispatchTraceTimeEvents();
            return res;
        }

        public override async Task<int> StopAsync(bool measurementActive)
        {
            var res = await base.StopAsync(measurementActive);
            _measurementActive = false;
            return res;
        }

        /// <summary>
        /// Sends each message at most once per run with no delay between them; when not connected,
        /// entries are still consumed without being published.
        /// </summary>
        private async Task DispatchTraceTimeEvents()
        {

            var traceNr = 0;
            await Task.Run(() =>
            {
                while (_measurementActive)
                {
                    if (traceNr >= _traceMessages.Count)
                    {
                        // Ends the task once the list is exhausted even if the measurement is
                        // still active, so later messages need a new StartAsync.
                        return;
                    }

                    var ttm = _traceMessages[traceNr++];
                    if (IsConnected)
                    {
                        _eventAggregator.Publish(ttm);
                    }
                }
            });            
        }

        private void DispatchExternalPowerEvents()
        {
          // Not awaited, so the loop runs for the life of the process; stopping or disconnecting
          // only pauses publishing while IsConnected is false.
          Task.Run(async () =>
          {
              while (true)
              {
                  if (IsConnected)
                  {
                      _eventAggregator.Publish(new ExternalPowerStatusMessage{AdditionalData = new AdditionalData{Data = new int[]{10000}}});
                  }
                  await Task.Delay(500);
              }
          });
        }

        private void DispatchSmartBatteryEvents()
        {
            // Publishes the charger state and one message per battery every 500 ms; the batteries
            // are told apart by the first data element, 1 or 2, matching the ids from
            // GetInitialBatteryStatesAsync.
            Task.Run(async () =>
            {
                while (true)
                {
                    if (IsConnected)
                    {
                        var chargerStatusMessage = new ChargerStatusMessage
                        {
                            //           index: 0       1     2        3        4
                            AdditionalData = new AdditionalData {Data = new[] {1, 1, 1, 0, 0}}
                        };
                        var batteryStatusMessage = new SmartBatteryStatusMessage
                        {
                            ID = 0x98, //152
                                       //               index: 0       1     
                            AdditionalData = new AdditionalData {Data = new[] {1, 75}}
                        };
                        var batteryStatusMessage2 = new SmartBatteryStatusMessage
                        {
                            ID = 0x98,
                            AdditionalData = new AdditionalData {Data = new[] {2, 75}}
                        };

                        _eventAggregator.Publish(chargerStatusMessage); //update power button color
                        _eventAggregator.Publish(batteryStatusMessage); //update power bar charge percent battery 1
                        _eventAggregator.Publish(batteryStatusMessage2); //update power bar charge percent battery 2
                    }
                    await Task.Delay(500);
                }
            });
        }

        /// <summary>
        /// Ignores the receiver and the input arrays and builds noOfTuples entries, each with
        /// delayValue 7 and csch1 0; for example noOfTuples 3 gives three such pairs.
        /// </summary>
        public override async Task<MiraComLib.CSignalProperty> GetCalibrationSettingsAsync(
            System.IntPtr receiver,
            uint noOfTuples,
            MiraComLib.CDelayPeriod[] delayperiod,
            MiraComLib.ClippedSamples[] clippedSamples)
        {
            MiraComLib.CSignalProperty signalProperty = new MiraComLib.CSignalProperty();
            signalProperty.delayperiod = new MiraComLib.CDelayPeriod[noOfTuples];
            signalProperty.ClippedSamples = new MiraComLib.ClippedSamples[noOfTuples];
            for (int i = 0; i < noOfTuples; ++i)
            {
                signalProperty.delayperiod[i].delayValue = 7;
                signalProperty.ClippedSamples[i].csch1 = 0;
            }
            return await Task.FromResult(signalProperty);
        }

        /// <summary>
        /// Pings the loopback address instead of a controller, so the reply reflects the local
        /// machine, using the caller's timeout, buffer and options.
        /// </summary>
        public override PingReply PingSystem(int timeout, byte[] buffer, PingOptions pingOptions)
        {
            string addr = "127.0.0.1";
            using (Ping pingSender = new Ping())
            {
                return pingSender.Send(addr, timeout, buffer, pingOptions);
            }
        }

        public override Task<bool> SetMiraControllerIpAddressAsync(uint address)
        {
            return Task.FromResult(true);
        }

        public override async Task<int> AcquireGpsTimeLock()
        {
            // Acquire GPS time, give it some time since it should be for real
            await Task.Delay(8000);
            return 1;
        }

        public override async Task<int> Discover()
        {
            return await Task.FromResult(0);
        }

        public override async Task<int> SetVersionInfoAsync(int type, uint version)
        {
            return await Task.FromResult(0);
        }

        /// <summary>
        /// Takes the shared semaphore only to wait behind other guarded calls; the wheel values
        /// returned are fixed.
        /// </summary>
        public override async Task<MiraComLib.CWheelProperty> GetWheelPropertiesAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                return new MiraComLib.CWheelProperty { wheelIntDir = 1, wheelPosition = 0, wheelTrigPulse = 0 };
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public override async Task<MiraSystemVariant> GetMiraSystemVariantAsync()
        {
            // The comparison is exact and case-sensitive, so only "rev2" gives Rev2, and a missing
            // setting gives Rev1.
            return await Task.FromResult(ConfigurationManager.AppSettings["DemoMiraSystemVariant"]?.ToString() == "rev2" ? MiraSystemVariant.Rev2 : MiraSystemVariant.Rev1);
        }

        public override async Task<MiraComLib.CBatteryState[]> GetInitialBatteryStatesAsync()
        {

            if (ConfigurationManager.AppSettings[APP_SETTING_POWER_SOURCE]?.ToString() == POWER_SOURCE_EXTERNAL)
            {
                // Returns before taking the semaphore, so external power never waits on other
                // guarded calls.
                return new MiraComLib.CBatteryState[0];
            }


            await _semaphoreSlim.WaitAsync();
            try
            {
                const int numberOfMiraControllerBatteries = 2;
                MiraComLib.CBatteryState[] miraControllerBatteryStates =
                    new MiraComLib.CBatteryState[numberOfMiraControllerBatteries];
                // Builds batteries 1 and 2 at 75 percent and not charging, the same charge the
                // periodic battery messages report.
                for (int i = 0; i < numberOfMiraControllerBatteries; i++)
                {
                    miraControllerBatteryStates[i].id = (byte)(i + 1);
                    miraControllerBatteryStates[i].chargePercent = 75;
                    miraControllerBatteryStates[i].isCharging = 0;
                }

                return miraControllerBatteryStates;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public override async Task<int> SetReceiverVersionInfoAsync(IntPtr receiver, int type, uint version)
        {
            return await Task.FromResult(0);
        }

        public override async Task<int> SetReceiverSettingsAsync(uint receiver, MiraComLib.CTraceProperty receiverSettings)
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // Stores the sample count in the inherited _samples field before the library call,
                // so it is kept even when that call fails.
                _samples = receiverSettings.nSamples;

                var res = await Task.Run(() => MiraComLib.SetMasterTraceProperty(_miraComLib, ref receiverSettings),
                    _closeDown.Token);
                if (res != 0)
                {
                    // Any nonzero result becomes an exception, so a normal return always yields 0;
                    // the finally block still releases the semaphore.
                    throw new ComstackException { ErrorCode = res };
                }

                return res;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public override MiraComLib.CTraceProperty? CreateTraceProperty(ushort nrOfRuns, ushort nrOfStacks, ushort nrOfSamples)
        {
            return null;
        }

        public override async Task<MiraComLib.CPowerProperty> GetPowerPropertiesAsync()
        {
            return await Task.FromResult(new MiraComLib.CPowerProperty
            { nPowerState = 3, nBatteryLevel = 1000, nPowerLevel = 12000 });
        }

        public override async Task<int> SetCalibrationSettingsAsync(IntPtr receiver, uint noOfTuples,
            MiraComLib.CDelayPeriod[] delayperiod, MiraComLib.ClippedSamples[] clippedSamples)
        {
            return await Task.FromResult(0);
        }

        public override async Task<uint> GetDelayAdjustmentAsync()
        {
            return await Task.FromResult((uint)0);
        }

        public override async Task<int> SetDelayAdjustmentAsync(uint delayValue)
        {
            return await Task.FromResult(0);
        }

        /// <summary>
        /// Acquiring and releasing at once makes the reset wait until any guarded call in progress
        /// has finished, without doing anything else.
        /// </summary>
        public override async Task ResetMasterAsync()
        {
            await _semaphoreSlim.WaitAsync();
            _semaphoreSlim.Release();
        }

        /// <summary>
        /// Adds a fixed two-second delay before the base class sends the table.
        /// </summary>
        public override async Task SendShootingTableAsync(uint cols, uint numberOfReceivers, uint[] matrix)
        {
            await Task.Delay(2000);
            await base.SendShootingTableAsync(cols, numberOfReceivers, matrix);

        }

        public override async Task<uint> GetVersionInfoAsync(VersionOrRevisionType firmwareType)
        {
            uint version;
            switch (firmwareType)
            {
                case VersionOrRevisionType.Firmware:
                    version = COLD_FIRE_FIRMWARE_VERSION;
                    break;
                case VersionOrRevisionType.FPGA:
                    version = FPGA_VERSION;
                    break;
                case VersionOrRevisionType.Board:
                    version = BOARD_REVISION;
                    break;
                case VersionOrRevisionType.MiraFirmware:
                    version = ANTENNA_SYSTEM_FIRMWARE_VERSION;
                    break;
                case VersionOrRevisionType.AntennaSystem:
                    version = SYSTEM_REVISION;
                    break;
                // Any type without a case above, including casts of unnamed integers, reads as
                // version 0.
                default:
                    version = 0x00;
                    break;
            }

            return await Task.FromResult(version);
        }

        public override async Task<uint> SetWheelEncoderMode(EncoderWheelOptions encoderWheelOption)
        {
            // The option is narrowed to 16 bits before being stored as a uint, and the stored
            // value is returned.
            currentWheelEncoderOption = (ushort)encoderWheelOption;
            return await Task.FromResult(currentWheelEncoderOption);
        }

        public override async Task<uint> GetWheelEncoderModeAsync()
        {
            return await Task.FromResult(currentWheelEncoderOption);
        }

        public override async Task<uint> GetReceiverVersionInfoAsync(IntPtr receiver, int type)
        {
            // The receiver handle is ignored and the integer type is cast to
            // VersionOrRevisionType, so receivers report the same canned versions as the
            // controller.
            return await GetVersionInfoAsync((VersionOrRevisionType)type);
        }



        public override async Task<System.Collections.Generic.IList<ReceiverUnit>> GetReceiversAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // Passed by reference: it offers room for 8 entries, and the library writes back
                // how many it filled, which bounds the loop below.
                var size = 8;
                var receivers = new MiraComLib.CReceiverAddr[size];
                var res = await Task.Run(() => MiraComLib.ReceiverList(_miraComLib, receivers, ref size),
                    _closeDown.Token);
                if (res != 0)
                {
                    throw new ComstackException { ErrorCode = res };
                }

                var receiverUnits = new System.Collections.Generic.List<ReceiverUnit>();

                for (int index = 0; index < size; index++)
                {
                    var receiver = receivers[index];
                    var ip = new IPAddress(receiver.addr).ToString();
                    // Ids follow the list position, so a receiver whose handle could not be
                    // created leaves a gap in the numbering rather than shifting later ids.
                    var id = index + 1;
                    var receiverHandle = await Task.Run(() => MiraComLib.CreateMiraReceiver(ip, 1365),
                        _closeDown.Token);


                    // A receiver is added only when CreateMiraReceiver returns a nonzero handle;
                    // others are skipped without an error.
                    if (receiverHandle != IntPtr.Zero)
                    {
                        receiverUnits.Add(new ReceiverUnit
                        {
                            Id = id,
                            IpAddress = receiver.addr,
                            NumberOfChannels = receiver.nChannels,
                            ReceiverHandle = receiverHandle
                        });
                    }
                }

                return receiverUnits;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public override async Task<int> SetGpsAntennaForTimeLock(TimeLockAntenna GpsAntennaForTimeLock = TimeLockAntenna.Internal)
        {
            // Stores the antenna as a number, Internal when no argument is given, then reads it
            // back through the delayed getter, so setting takes 1.5 seconds as well.
            _gpsAntennaForTimeLock = (ushort)GpsAntennaForTimeLock;
            return await GetGpsAntennaForTimeLock();
        }

        public override async Task<int> GetGpsAntennaForTimeLock()
        {
            // The fixed 1.5-second delay applies to every read, including the one made by
            // SetGpsAntennaForTimeLock.
            await Task.Delay(1500);
            return _gpsAntennaForTimeLock;
        }
    }
}
