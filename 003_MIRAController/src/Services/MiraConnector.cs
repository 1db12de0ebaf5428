/*
 * Wraps a native MIRA library handle in async methods. MiraMasterConnectAsync initialises the
 * library, creates the master once and reads its samples per trace. StartConsumingAsync then
 * starts a polling thread that turns trace, additional-data and error records into events on
 * IEventAggregator. CleanupMiraComAsync cancels that thread, destroys the master and calls
 * CleanupMiraCom. Request methods queue on the semaphore, while the consumer calls the Collect
 * functions without it. The two sides share _samples (sizes each trace buffer), _tracesPerTrigger
 * (what GetTracesAsync waits for) and _pollsWithoutTraces (what StopAsync watches to tell when the
 * unit has drained).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using NLog;
using static MIRAController.Services.MiraComLib;

namespace MIRAController.Services
{
    /// <summary>
    /// Talks to the MIRA unit through the native communication library (MiraComLib). Every native
    /// call that takes the master handle runs on the thread pool while holding _semaphoreSlim, so
    /// only one request is on its way to the unit at a time. A non-zero result throws
    /// ComstackException (ComstackConnectException while connecting), except where the interface
    /// documents a returned status (StartAsync, StopAsync, Discover).
    /// </summary>
    public class MiraConnector : IMiraConnector
    {
        /// <summary>Receivers answer on this port (the master's port comes from IAddressService).</summary>
        private const ushort RECEIVER_PORT = 1365;

        /// <summary>The most receiver units a master lists.</summary>
        private const int MAX_RECEIVER_UNITS = 8;

        /// <summary>The most batteries a system holds (ids 1 to 4).</summary>
        private const int MAX_BATTERIES = 4;

        /// <summary>Values an additional-data record may carry.</summary>
        private const int ADDITIONAL_DATA_SIZE = 8;

        /// <summary>
        /// This is the sleep after each empty poll in Consume, and also the step StopAsync waits in
        /// while draining. The 2000 ms drain limit therefore allows at most 200 steps.
        /// </summary>
        private const int POLL_INTERVAL_MILLISECONDS = 10;

        /// <summary>How long GetTracesAsync waits for the traces of one trigger.</summary>
        private const int TRACE_TIMEOUT_MILLISECONDS = 3000;

        /// <summary>How long StopAsync(true) waits for the data the unit still holds.</summary>
        private const int DRAIN_TIMEOUT_MILLISECONDS = 2000;

        /// <summary>
        /// Time-stamp records count seconds from this instant, and the result keeps UTC kind
        /// because this base does.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();
        protected readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Read for the selected virtual channels in GetTracesAsync and for the receiver modules in
        /// ResetMiraReceiversAsync.
        /// </summary>
        protected readonly IRdSettings _rdSettings;

        /// <summary>One permit: held around every call to the master.</summary>
        protected readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>Cancelled by CleanupMiraComAsync, which ends the data consumer; then replaced.</summary>
        protected CancellationTokenSource _closeDown = new CancellationTokenSource();

        /// <summary>The master handle from CreateMiraMaster.</summary>
        protected IntPtr _miraComLib = IntPtr.Zero;

        /// <summary>
        /// Samples per trace as the master's trace property sets them; the consumer reads each trace
        /// into an array of this size.
        /// </summary>
        protected int _samples;

        /// <summary>Non-zero cells of the last shooting table: the traces one trigger gives.</summary>
        private int _tracesPerTrigger;

        /// <summary>
        /// The running Consume task. It is null until StartConsumingAsync, checked for completion
        /// so a second start does not launch another thread, and awaited by CleanupMiraComAsync
        /// before the master is destroyed.
        /// </summary>
        private Task _consumer;

        /// <summary>Counts the consumer's polls that found no trace data waiting.</summary>
        private long _pollsWithoutTraces;

        /// <summary>
        /// Only stores dependencies; nothing talks to the unit until MiraMasterConnectAsync.
        /// </summary>
        public MiraConnector(IRdSettings rdSettings, IEventAggregator eventAggregator)
        {
            _rdSettings = rdSettings;
            _eventAggregator = eventAggregator;
        }

        /// <summary>Set through SetConnected by the connection handling of the main window.</summary>
        protected bool IsConnected { get; set; }

        /// <summary>The library writes its log (miracomlib.log) into this folder.</summary>
        protected virtual string LogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller");

        /// <summary>1 when the library itself serves the master (demo mode), else 0.</summary>
        protected virtual int RunLocalServer => 0;

        public virtual async Task MiraMasterConnectAsync()
        {
            // The address service is resolved from the container on every connect and read before
            // the semaphore is taken, so a changed antenna address applies at the next connect.
            var addressService = SimpleIoc.Default.GetInstance<IAddressService>();
            var ip = addressService.GetAntennaSystemIpAddress();
            var port = addressService.GetPort();

            // The semaphore is held through the whole sequence, so no other request can use the
            // handle while the master is only half set up.
            await _semaphoreSlim.WaitAsync();
            try
            {
                // The folder is created before InitMiraCom because the library writes its log into
                // it; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(LogPath);
                // A second InitMiraCom reports that the library already runs, which is fine when
                // connecting again.
                var res = await Task.Run(() => MiraComLib.InitMiraCom(LogPath, RunLocalServer), _closeDown.Token);
                if (res != NO_ERROR && res != ERROR_INIT_MIRACOM_RUNNING)
                {
                    throw new ComstackConnectException($"Could not initialise the MIRA communication library, error {res}");
                }

                // A master kept from an earlier connect is reused, and only CleanupMiraComAsync
                // zeroes the handle. Connecting again without cleanup therefore skips creation.
                if (_miraComLib == IntPtr.Zero)
                {
                    var master = await Task.Run(() => MiraComLib.CreateMiraMaster(ip, port), _closeDown.Token);
                    if (master == IntPtr.Zero)
                    {
                        throw new ComstackConnectException($"Could not create the MIRA master {ip}:{port}, error {MiraComLib.LastError()}");
                    }

                    _miraComLib = master;
                }

                res = await Task.Run(() => MiraComLib.MiraMasterConnect(_miraComLib), _closeDown.Token);
                // A failed connect leaves the created master in _miraComLib, so the next attempt
                // reuses it instead of creating another.
                if (res != NO_ERROR)
                {
                    throw new ComstackConnectException($"Could not connect to the MIRA master {ip}:{port}, error {res}");
                }

                var traceProperty = new CTraceProperty();
                res = await Task.Run(() => MiraComLib.GetMasterTraceProperty(_miraComLib, ref traceProperty), _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackConnectException($"Could not read the trace property of the MIRA master, error {res}");
                }

                // This must be set before the consumer reads traces, because ReadTraces allocates
                // each sample buffer with this length.
                _samples = traceProperty.nSamples;
                _logger.Info($"Connected to MIRA master {ip}:{port}, {_samples} samples per trace.");
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Fails with ComstackConnectException, like the first connect, rather than
        /// ComstackException. The response the library writes back is not returned.
        /// </summary>
        public virtual async Task MiraMasterReConnectDuringMeasurementAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                uint response = 0;
                var res = await Task.Run(() => MiraComLib.MiraMasterReConnectDuringMeasurement(_miraComLib, ref response),
                    _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackConnectException($"Could not reconnect to the MIRA master, error {res}");
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Completing without an exception means the reset call returned NO_ERROR, since CallAsync
        /// throws on any other code.
        /// </summary>
        public virtual Task ResetMasterAsync()
        {
            return CallAsync(() => MiraComLib.Reset(_miraComLib, 1));
        }

        /// <summary>
        /// Only the response is returned, cast to int; the errorCode value the library also writes
        /// is not passed on.
        /// </summary>
        public virtual async Task<int> GetStatusAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                uint response = 0, errorCode = 0;
                var res = await Task.Run(() => MiraComLib.GetStatus(_miraComLib, ref response, ref errorCode), _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackException { ErrorCode = res };
                }

                return (int)response;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public virtual async Task<IList<ReceiverUnit>> GetReceiversAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // size enters as the capacity, 8. Being passed by ref, it then holds whatever the
                // library left there, and that value bounds the loop below.
                var size = MAX_RECEIVER_UNITS;
                var receivers = new CReceiverAddr[size];
                var res = await Task.Run(() => MiraComLib.ReceiverList(_miraComLib, receivers, ref size), _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackException { ErrorCode = res };
                }

                var receiverUnits = new List<ReceiverUnit>();
                for (var index = 0; index < size; index++)
                {
                    var receiver = receivers[index];
                    var ip = new IPAddress(receiver.addr).ToString();
                    // Receiver handles are created and connected while the master's semaphore is
                    // still held. They use the fixed RECEIVER_PORT, not the master's port.
                    var receiverHandle = await Task.Run(() => MiraComLib.CreateMiraReceiver(ip, RECEIVER_PORT), _closeDown.Token);
                    // A receiver that cannot be created or connected is logged and skipped, so the
                    // list can be shorter than size and its Ids can have gaps. For example, if the
                    // second of three fails, the Ids are 1 and 3.
                    if (receiverHandle == IntPtr.Zero)
                    {
                        _logger.Warn($"Could not create receiver {ip}, error {MiraComLib.LastError()}");
                        continue;
                    }

                    res = await Task.Run(() => MiraComLib.MiraReceiverConnect(receiverHandle), _closeDown.Token);
                    if (res != NO_ERROR)
                    {
                        _logger.Warn($"Could not connect to receiver {ip}, error {res}");
                        // The handle just created is destroyed before skipping, because after the
                        // continue nothing refers to it.
                        MiraComLib.DestroyMiraReceiver(receiverHandle);
                        continue;
                    }

                    // The id is the unit's place in the master's list, 1 for the first.
                    receiverUnits.Add(new ReceiverUnit
                    {
                        Id = index + 1,
                        IpAddress = receiver.addr,
                        NumberOfChannels = receiver.nChannels,
                        ReceiverHandle = receiverHandle
                    });
                }

                // The connected handles travel to the caller inside each ReceiverUnit;
                // CleanupMiraComAsync destroys only the master, not these.
                return receiverUnits;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Unlike most calls here, a failure is logged and its error code returned rather than
        /// thrown, so callers must inspect the value themselves.
        /// </summary>
        public virtual async Task<int> StartAsync()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                uint response = 0;
                var res = await Task.Run(() => MiraComLib.StartMeasurement(_miraComLib, ref response), _closeDown.Token);
                if (res != NO_ERROR)
                {
                    _logger.Error($"Could not start the measurement, error {res}");
                    return res;
                }

                return (int)response;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// With measurementActive, returns once the consumer has handed on the traces and time
        /// stamps the unit still held when it stopped, so the recording gets all of them.
        /// </summary>
        public virtual async Task<int> StopAsync(bool measurementActive)
        {
            int res;
            uint response = 0;
            await _semaphoreSlim.WaitAsync();
            try
            {
                res = await Task.Run(() => MiraComLib.StopMeasurement(_miraComLib, ref response), _closeDown.Token);
            }
            finally
            {
                // The semaphore is released before draining, so other requests can run while this
                // method waits on the consumer.
                _semaphoreSlim.Release();
            }

            // A failed stop returns its code at once, without waiting for the consumer to drain.
            if (res != NO_ERROR)
            {
                _logger.Error($"Could not stop the measurement, error {res}");
                return res;
            }

            // Draining only matters while the consumer thread is alive, because nothing else
            // advances the poll counter.
            if (measurementActive && _consumer != null && !_consumer.IsCompleted)
            {
                // The second poll without trace data after the stop began after it.
                var polls = Interlocked.Read(ref _pollsWithoutTraces) + 2;
                // Example: with the counter at 40 the target is 42. The loop ends when Consume has
                // counted two more traceless polls, or after 200 delays of 10 ms.
                var waited = 0;
                while (Interlocked.Read(ref _pollsWithoutTraces) < polls && waited < DRAIN_TIMEOUT_MILLISECONDS)
                {
                    await Task.Delay(POLL_INTERVAL_MILLISECONDS);
                    waited += POLL_INTERVAL_MILLISECONDS;
                }
            }

            // On success the caller gets the unit's response value, not NO_ERROR.
            return (int)response;
        }

        /// <summary>
        /// Like every Task&lt;int&gt; here that returns CallAsync directly, this resolves to
        /// NO_ERROR on success, because any other code throws.
        /// </summary>
        public virtual Task<int> SwitchOffTxAsync()
        {
            return CallAsync(() => MiraComLib.SwitchOffTx(_miraComLib));
        }

        public virtual Task<int> SetUSBChargingEnabledAsync(bool enable)
        {
            uint response = 0;
            // response is filled through the lambda but not returned; only the call's status
            // reaches the caller.
            return CallAsync(() => MiraComLib.SetUSBChargingEnabled(_miraComLib, enable, ref response));
        }

        /// <summary>Returns 1 when USB charging is enabled, 0 when not.</summary>
        public virtual async Task<int> GetUSBChargingEnabledAsync()
        {
            ushort response = 0;
            await CallAsync(() => MiraComLib.GetUSBChargingEnabled(_miraComLib, ref response));
            // Read only after CallAsync has finished, when the library has written the value
            // through the ref; the ushort widens to int.
            return response;
        }

        public virtual async Task<CBatteryState[]> GetInitialBatteryStatesAsync()
        {
            var batteryStates = new CBatteryState[MAX_BATTERIES];
            uint nrOfBatteries = MAX_BATTERIES;
            await CallAsync(() => MiraComLib.GetInitialBatteryState(_miraComLib, batteryStates, ref nrOfBatteries));
            // nrOfBatteries goes in as capacity 4 and comes back by ref as the count filled. Take
            // trims to that count, so 2 reported batteries give a 2-element array, and the result
            // can never exceed the four slots.
            return batteryStates.Take((int)nrOfBatteries).ToArray();
        }

        /// <summary>
        /// Triggers one trace on every configured channel and returns the traces the data consumer
        /// hands on within a few seconds. ConfiguredChannels counts the project's selected
        /// channels; fewer traces than that give LessReceiversThanConfigured.
        /// </summary>
        public virtual async Task<TraceCollection> GetTracesAsync()
        {
            // A null VirtualChannels counts as zero channels, so the method returns
            // NoChannelsConfigured without triggering anything.
            var configuredChannels = _rdSettings.VirtualChannels?.Count(x => x.ChannelSelected) ?? 0;
            if (configuredChannels == 0)
            {
                return new TraceCollection { Status = TraceCollection.ResultStatus.NoChannelsConfigured };
            }

            var traces = new List<Trace>();
            // Before any shooting table has been sent, _tracesPerTrigger is 0, so a single trace
            // is enough to end the wait early.
            var expected = Math.Max(_tracesPerTrigger, 1);
            // RunContinuationsAsynchronously keeps the awaiting code off the consumer thread,
            // which would otherwise resume it inside the lock when TrySetResult fires.
            var allReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before the trigger, so no trace of it is missed.
            using (_eventAggregator.GetEvent<Trace>().Subscribe(trace =>
            {
                // The handler runs on the consumer thread, because Consume's Publish calls
                // subscribers inside OnNext, while this method reads the same list afterwards;
                // both sides therefore lock it.
                lock (traces)
                {
                    traces.Add(trace);
                    // TrySetResult ignores repeat calls, and traces arriving after the target are
                    // still added until the subscription is disposed.
                    if (traces.Count >= expected)
                    {
                        allReceived.TrySetResult(true);
                    }
                }
            }))
            {
                uint response = 0;
                await CallAsync(() => MiraComLib.GetTrace(_miraComLib, ref response));
                // Waits for the expected count or 3 seconds, whichever comes first. A timeout
                // raises no error; whatever traces arrived are returned.
                await Task.WhenAny(allReceived.Task, Task.Delay(TRACE_TIMEOUT_MILLISECONDS));
            }

            Trace[] received;
            lock (traces)
            {
                // The copy is taken under the lock in case a handler call was still running when
                // the subscription ended.
                received = traces.ToArray();
            }

            // Status compares with the configured channels, not with expected. For example, 3
            // selected channels with 2 traces give LessReceiversThanConfigured, while 4 traces for
            // 3 channels give Success.
            return new TraceCollection
            {
                Traces = received,
                Length = received.Length,
                ConfiguredChannels = configuredChannels,
                Status = received.Length < configuredChannels
                    ? TraceCollection.ResultStatus.LessReceiversThanConfigured
                    : TraceCollection.ResultStatus.Success
            };
        }

        /// <summary>The trace property is the master's, for all receivers alike.</summary>
        public virtual async Task<CTraceProperty> GetReceiverSettingsAsync(uint receiver)
        {
            var traceProperty = new CTraceProperty();
            await CallAsync(() => MiraComLib.GetMasterTraceProperty(_miraComLib, ref traceProperty));
            // Also refreshes _samples, so the consumer's later trace buffers match the master's
            // current setting.
            _samples = traceProperty.nSamples;
            return traceProperty;
        }

        public virtual async Task<int> SetReceiverSettingsAsync(uint receiver, CTraceProperty receiverSettings)
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // From here on, this count sizes every trace buffer the consumer allocates.
                _samples = receiverSettings.nSamples;

                var res = await Task.Run(() => MiraComLib.SetMasterTraceProperty(_miraComLib, ref receiverSettings),
                    _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackException { ErrorCode = res };
                }

                return res;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public virtual async Task<CWheelProperty> GetWheelPropertiesAsync()
        {
            var wheelProperty = new CWheelProperty();
            await CallAsync(() => MiraComLib.GetWheelProperty(_miraComLib, ref wheelProperty));
            return wheelProperty;
        }

        /// <summary>The count of the encoder that the wheel encoder mode picks.</summary>
        public virtual async Task<int> GetEncoderTickCount(uint index)
        {
            var position = 0;
            await CallAsync(() => MiraComLib.GetEncoderPosition(_miraComLib, ref position));
            return position;
        }

        public virtual Task<int> SetWheelPropertiesAsync(CWheelProperty cWheelProperty)
        {
            return CallAsync(() => MiraComLib.SetWheelProperty(_miraComLib, ref cWheelProperty));
        }

        public virtual Task<int> SetTriggerPropertyAsync(CTriggerProperty cTriggerProperty)
        {
            return CallAsync(() => MiraComLib.SetMasterTriggerProperty(_miraComLib, ref cTriggerProperty));
        }

        /// <summary>
        /// Runs outside the semaphore, because the version query takes no master handle.
        /// </summary>
        public virtual Task<uint> GetApiVersionAsync()
        {
            return Task.Run(() => (uint)MiraComLib.GetLibVersion(), _closeDown.Token);
        }

        /// <summary>Firmware from REV2_OLDEST_FIRMWARE on is a rev2 system.</summary>
        public virtual async Task<MiraSystemVariant> GetMiraSystemVariantAsync()
        {
            var firmware = await GetVersionInfoAsync(VersionOrRevisionType.Firmware);
            // Any firmware number at or above REV2_OLDEST_FIRMWARE counts as Rev2. A failed
            // version read throws out of here through CallAsync.
            return firmware >= (uint)Firmware.REV2_OLDEST_FIRMWARE ? MiraSystemVariant.Rev2 : MiraSystemVariant.Rev1;
        }

        /// <summary>
        /// rows holds numberOfReceivers rows of numberOfTransmitters + 2 values: the unit address,
        /// the unit channel, then one cell per transmitter (0, or the channel id of its traces).
        /// </summary>
        public virtual async Task SendShootingTableAsync(uint numberOfTransmitters, uint numberOfReceivers, uint[] rows)
        {
            // The count below is stored only after the table has been accepted, because CallAsync
            // throws first on failure.
            await CallAsync(() => MiraComLib.SendShootingTable(_miraComLib, (int)numberOfReceivers, (int)numberOfTransmitters, rows));
            // Each row has transmitters + 2 values, so with 2 transmitters row r spans indices 4r
            // to 4r+3, and Skip(4r + 2).Take(2) picks its two cells. For example, rows {a, c, 5,
            // 0, a, c, 6, 7} give 1 + 2 = 3 traces per trigger.
            _tracesPerTrigger = Enumerable.Range(0, (int)numberOfReceivers)
                .Sum(row => rows.Skip(row * ((int)numberOfTransmitters + 2) + 2).Take((int)numberOfTransmitters).Count(cell => cell != 0));
        }

        public virtual Task FinalizeSettingsAsync()
        {
            return CallAsync(() => MiraComLib.FinalizeSettings(_miraComLib));
        }

        public virtual Task SetSubscriptionAsync(CSubscriptionProperty subProp)
        {
            return CallAsync(() => MiraComLib.SetSubscription(_miraComLib, ref subProp));
        }

        public virtual async Task<CSubscriptionProperty> GetSubscriptionAsync()
        {
            var subscriptionProperty = new CSubscriptionProperty();
            await CallAsync(() => MiraComLib.GetSubscription(_miraComLib, ref subscriptionProperty));
            return subscriptionProperty;
        }

        /// <summary>Hands over the error codes the unit has gathered (and it forgets them).</summary>
        public virtual async Task<IList<byte>> GetErrorAsync()
        {
            var errors = new List<byte>();
            await _semaphoreSlim.WaitAsync();
            try
            {
                int res;
                // Calls again while the library answers WARING_PENDING_DATA, appending each batch.
                // For example, passes returning len 255 and then 45 give 300 codes.
                do
                {
                    var errorList = new byte[byte.MaxValue];
                    // len is a byte, so a single pass can report at most 255 codes.
                    var len = byte.MaxValue;
                    res = await Task.Run(() => MiraComLib.GetError(_miraComLib, errorList, ref len), _closeDown.Token);
                    // The pending-data warning counts as success for this pass. Any other code
                    // throws, which discards the codes gathered so far.
                    if (res != NO_ERROR && res != WARING_PENDING_DATA)
                    {
                        throw new ComstackException { ErrorCode = res };
                    }

                    errors.AddRange(errorList.Take(len));
                } while (res == WARING_PENDING_DATA);
            }
            finally
            {
                _semaphoreSlim.Release();
            }

            return errors;
        }

        /// <summary>Ends the data consumer and the library; the next connect starts anew.</summary>
        public virtual async Task CleanupMiraComAsync()
        {
            var closeDown = _closeDown;
            // The old source is cancelled first so that Consume's loop ends. WhenAny only waits
            // for the task to finish and does not rethrow its fault.
            closeDown.Cancel();
            if (_consumer != null)
            {
                // Cleanup waits for the consumer before taking the semaphore, since Consume checks
                // the token only between passes.
                await Task.WhenAny(_consumer);
            }

            await _semaphoreSlim.WaitAsync();
            try
            {
                // A fresh source gives later connects, requests and a new consumer an uncancelled
                // token.
                _closeDown = new CancellationTokenSource();
                if (_miraComLib != IntPtr.Zero)
                {
                    var master = _miraComLib;
                    // The handle is zeroed before the destroy call, which makes the next
                    // MiraMasterConnectAsync create a new master.
                    _miraComLib = IntPtr.Zero;
                    await Task.Run(() => MiraComLib.DestroyMiraMaster(master));
                }

                // CleanupMiraCom runs even when there was no master. If it fails, the exception
                // comes after the handle is already gone.
                var res = await Task.Run(() => MiraComLib.CleanupMiraCom());
                if (res != NO_ERROR)
                {
                    throw new ComstackException { ErrorCode = res };
                }
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public virtual async Task ResetMiraReceiversAsync()
        {
            // Resets each stored receiver in turn; a null RxModules resets nothing. The first
            // failure throws and leaves the remaining receivers unreset.
            foreach (var receiverUnit in _rdSettings.RxModules ?? new List<ReceiverUnit>())
            {
                await CallAsync(() => MiraComLib.ResetReceiver(receiverUnit.ReceiverHandle, 1));
            }
        }

        public virtual async Task<int> Discover()
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // The result is returned either way; a non-zero code is only logged as a warning.
                var res = await Task.Run(() => MiraComLib.Discover(_miraComLib), _closeDown.Token);
                if (res != NO_ERROR)
                {
                    _logger.Warn($"Discover failed, error {res}");
                }

                return res;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        public virtual async Task<uint> GetVersionInfoAsync(VersionOrRevisionType type)
        {
            uint version = 0;
            // type is cast to int for the library; GetMiraSystemVariantAsync reads the firmware
            // through here.
            await CallAsync(() => MiraComLib.GetMiraVersion(_miraComLib, (int)type, ref version));
            return version;
        }

        /// <summary>
        /// Takes a receiver handle, such as ReceiverUnit.ReceiverHandle from GetReceiversAsync,
        /// instead of the master, but is still serialised by the semaphore.
        /// </summary>
        public virtual async Task<uint> GetReceiverVersionInfoAsync(IntPtr receiver, int type)
        {
            uint version = 0;
            await CallAsync(() => MiraComLib.GetMiraReceiverVersion(receiver, type, ref version));
            return version;
        }

        public virtual Task<int> SetVersionInfoAsync(int type, uint version)
        {
            return CallAsync(() => MiraComLib.SetMiraVersionInfo(_miraComLib, type, ref version));
        }

        public virtual Task<int> SetReceiverVersionInfoAsync(IntPtr receiver, int type, uint version)
        {
            return CallAsync(() => MiraComLib.SetMiraReceiverVersionInfo(receiver, type, ref version));
        }

        public virtual Task<int> UpgradeMiraMasterAsync(string path, Firmware.UpgradeTarget target)
        {
            // The semaphore stays held until the native upgrade call returns, so every other
            // request waits for the whole upgrade.
            return CallAsync(() => MiraComLib.UpgradeVersion(_miraComLib, path, (int)target));
        }

        public virtual Task<int> UpgradeMiraReceiverAsync(IntPtr receiver, string path, Firmware.UpgradeTarget target)
        {
            return CallAsync(() => MiraComLib.UpgradeReceiverVersion(receiver, path, (int)target));
        }

        /// <summary>Returns the mode the unit reports as set (NONE reads 0xFFFF).</summary>
        public virtual async Task<uint> SetWheelEncoderMode(EncoderWheelOptions encoderWheelOption)
        {
            ushort response = 0;
            await CallAsync(() => MiraComLib.SetWheelEncoderMode(_miraComLib, ref response, (uint)encoderWheelOption));
            return response;
        }

        /// <summary>
        /// Returns the same ushort encoding as SetWheelEncoderMode's reply, so the two values can
        /// be compared directly.
        /// </summary>
        public virtual async Task<uint> GetWheelEncoderModeAsync()
        {
            ushort response = 0;
            await CallAsync(() => MiraComLib.GetWheelEncoderMode(_miraComLib, ref response));
            return response;
        }

        /// <summary>Returns the antenna the unit reports as set (None reads 0xFFFF).</summary>
        public virtual async Task<int> SetGpsAntennaForTimeLock(TimeLockAntenna GpsAntennaForTimeLock)
        {
            ushort response = 0;
            await CallAsync(() => MiraComLib.SetGpsAntennaForTimeLock(_miraComLib, ref response, (uint)GpsAntennaForTimeLock));
            return response;
        }

        public virtual async Task<int> GetGpsAntennaForTimeLock()
        {
            ushort response = 0;
            // Returns the same ushort encoding as SetGpsAntennaForTimeLock's reply.
            await CallAsync(() => MiraComLib.GetGpsAntennaForTimeLock(_miraComLib, ref response));
            return response;
        }

        public virtual async Task<bool> SetMiraControllerIpAddressAsync(uint address)
        {
            uint response = 0;
            try
            {
                await CallAsync(() => MiraComLib.SetMiraControllerIp(_miraComLib, address, ref response));
                return true;
            }
            catch (ComstackException e)
            {
                _logger.Error($"Could not set the MIRA Controller address, error {e.ErrorCode}");
                return false;
            }
        }

        public virtual async Task<CPowerProperty> GetPowerPropertiesAsync()
        {
            var powerProperty = new CPowerProperty();
            await CallAsync(() => MiraComLib.GetPowerProperty(_miraComLib, ref powerProperty));
            return powerProperty;
        }

        public virtual Task<int> SetPowerPropertiesAsync(CPowerProperty cPowerProperty)
        {
            return CallAsync(() => MiraComLib.SetPowerProperty(_miraComLib, ref cPowerProperty));
        }

        /// <summary>
        /// Reads the signal position of the transmitters whose txNo the entries name; the arrays
        /// are filled in and returned in the result.
        /// </summary>
        public virtual async Task<CSignalProperty> GetCalibrationSettingsAsync(IntPtr receiver, uint noOfTuples,
            CDelayPeriod[] delayperiod, ClippedSamples[] clippedSamples)
        {
            await CallAsync(() => MiraComLib.GetReceiverSignalProperty(receiver, noOfTuples, delayperiod, clippedSamples));
            // The result holds the very arrays that were passed in, not copies of them.
            return new CSignalProperty
            {
                noOfTuples = noOfTuples,
                delayperiod = delayperiod,
                ClippedSamples = clippedSamples
            };
        }

        public virtual Task<int> SetCalibrationSettingsAsync(IntPtr receiver, uint noOfTuples, CDelayPeriod[] delayperiod,
            ClippedSamples[] clippedSamples)
        {
            return CallAsync(() => MiraComLib.SetReceiverSignalProperty(receiver, noOfTuples, delayperiod, clippedSamples));
        }

        public virtual async Task<uint> GetDelayAdjustmentAsync()
        {
            uint delayValue = 0;
            await CallAsync(() => MiraComLib.GetDelayAdjustmentValue(_miraComLib, ref delayValue));
            return delayValue;
        }

        public virtual Task<int> SetDelayAdjustmentAsync(uint delayValue)
        {
            return CallAsync(() => MiraComLib.SetDelayAdjustmentValue(_miraComLib, delayValue));
        }

        /// <summary>
        /// Starts the data consumer unless it runs already: a thread that polls the library and
        /// publishes what the unit sends (traces, time stamps, wheel counts, battery, charger and
        /// supply values, errors) on the event aggregator until CleanupMiraComAsync.
        /// </summary>
        public virtual Task StartConsumingAsync()
        {
            // Checked before the consumer is touched, so calling this before
            // MiraMasterConnectAsync throws instead of polling a library that has no master.
            if (_miraComLib == IntPtr.Zero)
            {
                throw new ComstackConnectException("Not connected to the MIRA master");
            }

            // A running consumer is kept, so repeated starts do nothing; a consumer that has
            // ended, for example after cleanup, is replaced.
            if (_consumer == null || _consumer.IsCompleted)
            {
                // The token is read once and Consume watches this one. Cancelling _closeDown in
                // cleanup therefore ends exactly this thread, even after the field has been
                // replaced.
                var token = _closeDown.Token;
                // LongRunning asks for a dedicated thread for a loop that sleeps and blocks for
                // its whole life. Passing the token also prevents the start if it is already
                // cancelled.
                _consumer = Task.Factory.StartNew(() => Consume(token), token, TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }

            return Task.CompletedTask;
        }

        /// <summary>Returns GPS_LOCKED (1) when the unit's GPS has locked its time.</summary>
        public virtual async Task<int> AcquireGpsTimeLock()
        {
            ushort status = 0;
            await CallAsync(() => MiraComLib.GetGpsLockStatus(_miraComLib, ref status));
            return status;
        }

        public virtual CTraceProperty? CreateTraceProperty(ushort nrOfRuns, ushort nrOfStacks, ushort nrOfSamples)
        {
            // Builds the struct locally without calling the unit; the nullable return is never
            // null here.
            return new CTraceProperty { nRuns = nrOfRuns, nStacks = nrOfStacks, nSamples = nrOfSamples };
        }

        public virtual PingReply PingSystem(int timeout, byte[] buffer, PingOptions pingOptions)
        {
            // Runs outside the semaphore and needs no master handle. Send blocks the calling
            // thread for up to timeout milliseconds.
            var addr = SimpleIoc.Default.GetInstance<IAddressService>().GetAntennaSystemIpAddress();
            using (var pingSender = new Ping())
            {
                return pingSender.Send(addr, timeout, buffer, pingOptions);
            }
        }

        public virtual void SetConnected(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public virtual bool IsAntennaConnected()
        {
            // Reports the last value given to SetConnected; the unit itself is not queried.
            return IsConnected;
        }

        /// <summary>Runs a call to the unit alone; a non-zero result throws ComstackException.</summary>
        private async Task<int> CallAsync(Func<int> call)
        {
            await _semaphoreSlim.WaitAsync();
            try
            {
                // Task.Run with the close-down token throws if cleanup cancelled it before the
                // call started. Once started, the native call runs to its end.
                var res = await Task.Run(call, _closeDown.Token);
                if (res != NO_ERROR)
                {
                    throw new ComstackException { ErrorCode = res };
                }

                return res;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        private void Consume(CancellationToken token)
        {
            _logger.Info("Data consumer started.");
            // The token is checked only between passes, so cleanup waits for the current poll and
            // its reads to finish.
            while (!token.IsCancellationRequested)
            {
                var flags = MiraComLib.CollectPoll();
                // A result of zero or less is treated as an empty poll: it counts as traceless and
                // sleeps 10 ms. Busy passes do not sleep, so queued data is read back to back.
                if (flags <= 0)
                {
                    Interlocked.Increment(ref _pollsWithoutTraces);
                    Thread.Sleep(POLL_INTERVAL_MILLISECONDS);
                    continue;
                }

                if ((flags & DATACOLLECT_POLL_TRACEDATA) != 0)
                {
                    ReadTraces();
                }
                else
                {
                    // A pass with other data but no traces also advances the counter that
                    // StopAsync uses as its drain signal.
                    Interlocked.Increment(ref _pollsWithoutTraces);
                }

                // Each kind is drained fully by its reader loop before the next poll, in the order
                // traces, additional data, errors.
                if ((flags & DATACOLLECT_POLL_ADDDATA) != 0)
                {
                    ReadAdditionalData();
                }

                if ((flags & DATACOLLECT_POLL_ERROR) != 0)
                {
                    ReadErrors();
                }
            }

            _logger.Info("Data consumer stopped.");
        }

        private void ReadTraces()
        {
            // Reads records until the library stops returning DATACOLLECT_OK, publishing one Trace
            // per record.
            while (true)
            {
                var header = new CTraceDataRecord();
                // A new buffer for every record, so each Trace is given its own array, sized from
                // _samples as it stands at read time.
                var samples = new int[_samples];
                if (MiraComLib.CollectReadTraceData32(ref header, samples) != DATACOLLECT_OK)
                {
                    return;
                }

                // A shorter record shrinks the array to its reported count, so a 512 buffer with
                // 480 reported gives 480 samples. A record reporting more keeps the buffer's size.
                if (header.nSamples < samples.Length)
                {
                    Array.Resize(ref samples, (int)header.nSamples);
                }

                // Channel comes from the record's channelId and TraceNumber from pos, both as the
                // unit reports them.
                Publish(new Trace
                {
                    Channel = (int)header.channelId,
                    TraceNumber = (int)header.pos,
                    IntSamples = samples
                });
            }
        }

        private void ReadAdditionalData()
        {
            while (true)
            {
                var header = new CAddDataRecord();
                var data = new int[ADDITIONAL_DATA_SIZE];
                if (MiraComLib.CollectReadAddData(ref header, data) != DATACOLLECT_OK)
                {
                    return;
                }

                // Data is cut to nElements but never beyond 8: nElements 3 keeps three values,
                // while 12 keeps eight.
                var additionalData = new AdditionalData
                {
                    CAddDataRecord = header,
                    Data = data.Take((int)Math.Min(header.nElements, ADDITIONAL_DATA_SIZE)).ToArray()
                };

                switch (header.elemId)
                {
                    // The seconds go through uint, so a value with the top bit set still counts
                    // forward from the epoch rather than backwards.
                    case Constants.ELEMENT_TIME_STAMP:
                        // Trace number, UTC seconds since 1970, milliseconds, microseconds.
                        Publish(new TraceTimeMessage
                        {
                            TraceNumber = data[0],
                            TraceTime = UnixEpoch.AddSeconds((uint)data[1]).AddMilliseconds(data[2]),
                            MicroSeconds = data[3]
                        });
                        break;
                    case Constants.ELEMENT_WHEEL:
                        Publish(new WheelPositionMessage { AdditionalData = additionalData });
                        break;
                    case Constants.ELEMENT_DUAL_WHEEL_POS:
                        Publish(new DualWheelPositionMessage { AdditionalData = additionalData });
                        break;
                    case Constants.ELEMENT_CHARGER_STATUS:
                        Publish(new ChargerStatusMessage { AdditionalData = additionalData });
                        break;
                    // The battery-status element is published as ExternalPowerStatusMessage;
                    // smart-battery records use the id range handled below.
                    case Constants.ELEMENT_BATTERY_STATUS:
                        Publish(new ExternalPowerStatusMessage { AdditionalData = additionalData });
                        break;
                    default:
                        // Every id in the inclusive range from REMAINING_CAPACITY_ALARM to
                        // CYCLE_COUNT becomes a SmartBatteryStatusMessage carrying its own id, so
                        // one message type covers them all.
                        if (header.elemId >= Constants.ELEMENT_BATTERY_REMAINING_CAPACITY_ALARM &&
                            header.elemId <= Constants.ELEMENT_BATTERY_CYCLE_COUNT)
                        {
                            Publish(new SmartBatteryStatusMessage { ID = header.elemId, AdditionalData = additionalData });
                        }
                        else
                        {
                            // Any other id is only logged at debug level and otherwise dropped.
                            _logger.Debug($"Additional data element {header.elemId} not handled.");
                        }

                        break;
                }
            }
        }

        private void ReadErrors()
        {
            // Each error is logged as a warning and published; the loop ends when the library
            // reports no further record.
            while (true)
            {
                var errorMessage = new CCollectErrorMsg();
                if (MiraComLib.CollectReadError(ref errorMessage) != DATACOLLECT_OK)
                {
                    return;
                }

                _logger.Warn($"MIRA System error {errorMessage.value1} ({errorMessage.value2})");
                Publish(new MiraErrorMessage { CCollectErrorMsg = errorMessage });
            }
        }

        /// <summary>A failing subscriber must not end the consumer.</summary>
        private void Publish<T>(T message)
        {
            try
            {
                // Subjects call their subscribers synchronously inside OnNext on the consumer
                // thread, so a subscriber's exception surfaces here.
                _eventAggregator.Publish(message);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Failure while handing on {typeof(T).Name}");
            }
        }
    }
}
