/*
 * Drives the MIRA connector from end to end. Each unit test builds a MiraRig, with the demo
 * connector or the real one, connects and configures it, then calls the connector and checks what
 * the unit reports and what is published on the rig's event aggregator. Tasks from rig.Next and
 * MiraRig.First are taken before the action that should publish and are awaited after it, so a
 * message sent during that action is not missed. Recording tests subscribe the trace writer and
 * time stamp writer to the Trace and TraceTimeMessage events by hand, then check the files written
 * for each channel. Positioning tests feed NMEA sentences through PseudoSerialPort into
 * SerialPortPositioningDevice, or replay the demo device's track, and read the first MiraPosition
 * published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DotSpatial.Projections;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Services;
using MIRAController.Services.Diagnostics;
using MIRAController.Services.Diagnostics.Models;
using MIRAController.Utils;
using Xunit;
using static MIRAController.Services.MiraComLib;

namespace MIRAController.Tests.Mira
{
    /// <summary>
    /// The MIRA unit jobs through MiraConnector (and DemoMiraConnector) against the unit stand-in
    /// (stubs/miracomlib), the serial positioning device fed from a pseudo-terminal, and the demo
    /// positioning replay. The stand-in's master lists 8 receiver units of 2 channels at the
    /// addresses after its own; its wheels roll at 500 (left) and 510 (right) ticks a second.
    /// </summary>
    public class MiraTests
    {
        /// <summary>
        /// Runs once over the demo connector and once over the real one, so both must configure the
        /// unit in the same way.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ConnectingConfiguresTheUnitAndTakesATraceOnEveryChannel(bool demo)
        {
            using (var rig = new MiraRig(demo))
            {
                await rig.ConnectAndConfigureAsync();

                // The master lists 8 receiver units, and the project keeps their ids in order, 1
                // to 8.
                Assert.Equal(Enumerable.Range(1, 8), rig.Project.RxModules.Select(x => x.Id));
                Assert.All(rig.Project.RxModules, x => Assert.Equal(2, x.NumberOfChannels));
                // IpAddress holds the address bytes in the layout IPAddress(long) reads, the same
                // layout that BitConverter.ToUInt32 makes from GetAddressBytes in the absent-unit
                // test.
                Assert.Equal("127.0.0.2", new System.Net.IPAddress(rig.Project.RxModules[0].IpAddress).ToString());
                var settings = await rig.Connector.GetReceiverSettingsAsync(rig.Project.RxModules[0].IpAddress);
                // Configuring pushes the rig's sample and stack counts to each receiver, so
                // reading them back from the first unit returns the same pair.
                Assert.Equal(new[] { MiraRig.Samples, MiraRig.Stacks }, new[] { settings.nSamples, settings.nStacks });
                var subscription = await rig.Connector.GetSubscriptionAsync();
                Assert.Equal(MiraRig.SubscriptionBits, subscription.bitVector);
                Assert.Equal(MiraRig.SubscriptionRate, subscription.rate);

                var traces = await rig.Connector.GetTracesAsync();

                Assert.Equal(TraceCollection.ResultStatus.Success, traces.Status);
                // Four configured channels means two units of two channels each, out of the
                // sixteen channels the master lists; the absent-unit test drops this to two
                // traces.
                Assert.Equal(4, traces.ConfiguredChannels);
                Assert.Equal(new[] { 1, 2, 3, 4 }, traces.Select(t => t.Channel).OrderBy(c => c));
                Assert.All(traces, t => Assert.Equal(MiraRig.Samples, t.IntSamples.Length));

                // Signal calibration changes the sample count; traces follow it.
                await rig.Connector.SetReceiverSettingsAsync(0, new CTraceProperty { nRuns = 32, nStacks = 1, nSamples = 512 });
                // Once the receiver holds 512 samples, every trace from the next GetTracesAsync
                // has 512 samples, not MiraRig.Samples.
                Assert.All(await rig.Connector.GetTracesAsync(), t => Assert.Equal(512, t.IntSamples.Length));
            }
        }

        /// <summary>
        /// Checks trace counts, the size of each .rd file and the time stamp file after a recording
        /// that survives a reconnect.
        /// </summary>
        [Fact]
        public async Task ARecordingGetsOneTracePerTriggerOnEveryChannelAndItsTimeStamps()
        {
            using (var rig = new MiraRig(false))
            {
                // A 50 ms trigger timer sets the spacing checked at the end: N traces span (N - 1)
                // × 50 ms.
                await rig.ConnectAndConfigureAsync(timerMilliseconds: 50);
                rig.Project.AddSwath();
                var swath = rig.Project.CurrentSwath;
                var handler = new ChannelTraceHandler();
                handler.Open(swath, true);

                // ProcessingPipeline needs WPF (screen size, App) and so cannot run here; these are
                // its trace write stage and time stamp writer, as it subscribes them.
                TraceTimeMessage previous = null;
                // Channels are numbered 1 to 4, so the array has 5 slots and is indexed by channel
                // directly; slot 0 stays unused and is skipped when counts are compared.
                var tracesPerChannel = new int[5];
                using (rig.Events.GetEvent<Trace>().Subscribe(trace =>
                {
                    tracesPerChannel[trace.Channel]++;
                    // The handler writes Samples, not IntSamples, so the byte form is filled in
                    // first, with 4 bytes for each Int32 sample.
                    trace.Samples = RdArrayConverter.GetByteArrayFromInt32Array(trace.IntSamples);
                    handler.Write(trace);
                }))
                using (rig.Events.GetEvent<TraceTimeMessage>().Buffer(TimeSpan.FromMilliseconds(100))
                           .Subscribe(batch => previous = UtilityMethods.WriteTimeStamps(previous, batch, swath.TimeStampFile.FullName)))
                {
                    Assert.Equal(0, await rig.Connector.StartAsync());
                    // About 800 ms of recording in all at 50 ms per trigger gives roughly 16
                    // traces, well inside the 10 to 60 allowed below.
                    await Task.Delay(400);
                    // The connection comes back during the measurement, which goes on.
                    await rig.Connector.MiraMasterReConnectDuringMeasurementAsync();
                    await Task.Delay(400);
                    Assert.Equal(0, await rig.Connector.StopAsync(true));
                    // Drops every subscriber of both events before the handler stops writing, so
                    // no trace arrives at a handler that has finished.
                    rig.Events.UnsubscribeAll<Trace>();
                    rig.Events.UnsubscribeAll<TraceTimeMessage>();
                }

                // StopWriting returns the number of traces written, and the files are closed only
                // after that, before their lengths are read.
                var traceCount = handler.StopWriting(rig.Project);
                handler.CloseFiles();

                Assert.InRange(traceCount, 10, 60);
                // Each channel saw exactly traceCount traces; a channel that missed or doubled one
                // fails here.
                Assert.Equal(new[] { traceCount, traceCount, traceCount, traceCount }, tracesPerChannel.Skip(1));
                foreach (var channel in Enumerable.Range(1, 4))
                {
                    // File length is traces × samples × 4 bytes; for example, 16 traces of 1000
                    // samples give 64000 bytes.
                    Assert.Equal(traceCount * MiraRig.Samples * 4L, new FileInfo(swath.rdFiles[channel].Item2.FullName).Length);
                }

                var timeStamps = UtilityMethods.ReadTimeMessages(swath.TimeStampFile.FullName);
                // Trace numbers run 1 to traceCount without gaps or repeats, although time stamps
                // arrive in 100 ms batches.
                Assert.Equal(Enumerable.Range(1, traceCount), timeStamps.Select(t => t.TraceNumber));
                var span = timeStamps.Last().TraceTime - timeStamps.First().TraceTime;
                // With 16 traces the span must be 750 ms give or take 2 ms, which holds only if
                // stamps follow the trigger timer and not the batch times.
                Assert.InRange(span.TotalMilliseconds, (traceCount - 1) * 50 - 2, (traceCount - 1) * 50 + 2);
                // Stamps are UTC times from the current run, not more than 10 seconds before the
                // check.
                Assert.InRange((DateTime.UtcNow - timeStamps.Last().TraceTime).TotalSeconds, 0, 10);
            }
        }

        /// <summary>
        /// In demo mode the time stamps come from a recorded .ttt file instead of the trigger
        /// timer.
        /// </summary>
        [Fact]
        public async Task ADemoRecordingGetsTheReplayedTraceTimesEachOnce()
        {
            using (var rig = new MiraRig(true))
            {
                await rig.ConnectAndConfigureAsync();
                rig.Project.AddSwath();
                var swath = rig.Project.CurrentSwath;
                var traces = 0;
                TraceTimeMessage previous = null;
                // The pipeline's time stamp writer, as it subscribes it.
                using (rig.Events.GetEvent<Trace>().Subscribe(_ => traces++))
                using (rig.Events.GetEvent<TraceTimeMessage>().Buffer(TimeSpan.FromMilliseconds(100))
                           .Subscribe(batch => previous = UtilityMethods.WriteTimeStamps(previous, batch, swath.TimeStampFile.FullName)))
                {
                    Assert.Equal(0, await rig.Connector.StartAsync());
                    await Task.Delay(600);
                    Assert.Equal(0, await rig.Connector.StopAsync(true));
                    // The Buffer emits every 100 ms; waiting 200 ms after stopping lets the last
                    // batch reach the file before the subscriptions are disposed.
                    await Task.Delay(200);
                }

                // The replay source is the Demo folder beside the test binaries.
                var replayed = UtilityMethods.ReadTimeMessages(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Demo", "ovik5_004.ttt"));
                Assert.True(traces > 0);
                // Comparing round-trip ("O") strings checks each time to the tick and the sequence
                // as a whole, so a missing, repeated or reordered entry fails.
                Assert.Equal(replayed.Select(t => $"{t.TraceNumber} {t.TraceTime:O}"),
                    UtilityMethods.ReadTimeMessages(swath.TimeStampFile.FullName).Select(t => $"{t.TraceNumber} {t.TraceTime:O}"));
            }
        }

        [Fact]
        public async Task BatteriesChargerAndSupplyAreReportedAndALowSupplyRaisesAnError()
        {
            using (var rig = new MiraRig(false))
            {
                // SmartBatteryStatusMessage also carries IDs other than the level message, hence
                // the ID filter; Data[0] is the battery id.
                var charge = rig.Next<SmartBatteryStatusMessage>(m => m.ID == (uint)MiraMessageID.CBATTERY_LEVEL_MESSAGE && m.AdditionalData.Data[0] == 1);
                // A charger message with Data[0] == 1 reports batteries 1 and 2; the drain test
                // maps any other value to 3 and 4.
                var charger = rig.Next<ChargerStatusMessage>(m => m.AdditionalData.Data[0] == 1);
                var supply = rig.Next<ExternalPowerStatusMessage>();
                await rig.ConnectAndConfigureAsync();

                // Battery 1 is at 75 percent.
                Assert.Equal(new[] { 1, 75 }, (await charge).AdditionalData.Data);
                // The charger data is group 1, both batteries present and neither charging, in the
                // order the drain test reads it: group, present, present, charging, charging.
                Assert.Equal(new[] { 1, 1, 1, 0, 0 }, (await charger).AdditionalData.Data);
                // The supply reading follows battery 1's charge: 12000 + 75 × 48 = 15600.
                Assert.Equal(12000 + 75 * 48, (await supply).AdditionalData.Data[0]);
                var batteries = await rig.Connector.GetInitialBatteryStatesAsync();
                Assert.Equal(new[] { "1:75", "2:70" }, batteries.Select(b => $"{b.id}:{b.chargePercent}"));

                // A cut-off level above the supply, in the mode that switches off at the cut-off.
                var lowBattery = rig.Next<MiraErrorMessage>(m => m.CCollectErrorMsg.value1 == (uint)ErrorMessage.BATTERY_LOW);
                // A cut-off of 16000 lies above the 15600 supply, so in power state 1 the unit
                // raises BATTERY_LOW.
                await rig.Connector.SetPowerPropertiesAsync(new CPowerProperty { nBatteryLevel = 16000, nPowerState = 1, nPowerLevel = 16800 });

                // The error's value2 carries the supply reading that fell under the cut-off,
                // 15600.
                Assert.Equal(12000u + 75 * 48, (await lowBattery).CCollectErrorMsg.value2);
                Assert.Equal(16000u, (await rig.Connector.GetPowerPropertiesAsync()).nBatteryLevel);
            }
        }

        [Fact]
        public async Task BatteriesDrainDuringAMeasurementUntilLowAndRiseWhileUsbChargingIsOn()
        {
            using (var rig = new MiraRig(false))
            {
                // BatteryService fed as MainWindowViewModel feeds it: presence and charging from the
                // charger, levels from the smart batteries, the start from the initial battery state.
                var batteries = new BatteryService();
                rig.Events.GetEvent<ChargerStatusMessage>().Subscribe(m =>
                {
                    var d = m.AdditionalData.Data;
                    // Data[0] == 1 selects batteries 1 and 2; any other value selects 3 and 4, and
                    // the following fields set presence, then charging, for that pair.
                    var id = (byte)(d[0] == 1 ? 1 : 3);
                    batteries.UpdateBatteryPresence(id, d[1] == 1);
                    batteries.UpdateBatteryPresence((byte)(id + 1), d[2] == 1);
                    batteries.UpdateBatteryCharging(id, d[3] == 1);
                    batteries.UpdateBatteryCharging((byte)(id + 1), d[4] == 1);
                    // Charging states are applied only after every battery has reported in the
                    // current cycle, then a new cycle begins.
                    if (batteries.IsAllBatteriesUpdated())
                    {
                        batteries.SetChargingStatusForAllPresentBatteries();
                        batteries.StartNewUpdateCycle();
                    }
                });
                // Data[1] is the level of the battery named in Data[0].
                rig.Events.GetEvent<SmartBatteryStatusMessage>().Where(m => m.ID == (uint)MiraMessageID.CBATTERY_LEVEL_MESSAGE)
                    .Subscribe(m => batteries.UpdateBatteryLevel((byte)m.AdditionalData.Data[0], (ushort)m.AdditionalData.Data[1]));
                // A 100 ms trigger timer keeps the measurement running while the batteries drain.
                await rig.ConnectAndConfigureAsync(timerMilliseconds: 100);
                foreach (var b in await rig.Connector.GetInitialBatteryStatesAsync())
                {
                    batteries.AddOrUpdateBattery(b.id, b.chargePercent, true, b.isCharging == 1);
                }

                // GetBatteries()[0] is battery 1, seeded at 75 percent from the initial states.
                var first = batteries.GetBatteries()[0];
                Assert.Equal(75, first.ChargeLevel);
                Assert.False(batteries.IsBatteryLow());

                // About a minute of measurement takes both batteries under the warning level.
                Assert.Equal(0, await rig.Connector.StartAsync());
                // Waits until a level message leaves the service reporting a low battery; the
                // 70000 allows for the drain of about a minute.
                await rig.Next<SmartBatteryStatusMessage>(_ => batteries.IsBatteryLow(), 70000);
                await rig.Connector.StopAsync(false);
                // The level at stop is the baseline that charging must raise.
                var low = first.ChargeLevel;
                Assert.False(batteries.IsAnyBatteryCharging());

                await rig.Connector.SetUSBChargingEnabledAsync(true);
                // Waits for any level message after which battery 1 is above the baseline.
                await rig.Next<SmartBatteryStatusMessage>(_ => first.ChargeLevel > low);

                Assert.True(batteries.IsAnyBatteryCharging());
                // The unit's own battery state also shows battery 1 charging, not only the service
                // fed from messages.
                Assert.Equal(1, (await rig.Connector.GetInitialBatteryStatesAsync())[0].isCharging);
            }
        }

        /// <summary>
        /// The encoder mode chooses which wheel's count is reported as the single wheel count, and
        /// the time lock state is read from the wheel reports.
        /// </summary>
        [Fact]
        public async Task TheEncoderModePicksTheWheelAndTheTimeLockFollowsTheGpsAntenna()
        {
            using (var rig = new MiraRig(false))
            {
                var timeLock = new MiraTimeLockService(rig.Connector, rig.Events);
                await rig.ConnectAndConfigureAsync();
                // A status set sends the wheel count right before both wheels' counts.
                var pairs = rig.Events.GetEvent<WheelPositionMessage>().SelectMany(wheel =>
                    rig.Events.GetEvent<DualWheelPositionMessage>().Take(1).Select(dual => new { wheel, dual }));

                Assert.Equal((uint)EncoderWheelOptions.RIGHT, await rig.Connector.SetWheelEncoderMode(EncoderWheelOptions.RIGHT));
                Assert.Equal((uint)EncoderWheelOptions.RIGHT, await rig.Connector.GetWheelEncoderModeAsync());
                // The first pair seen may have started before the mode took effect, so the pair
                // after it is compared.
                var right = await MiraRig.First(pairs.Skip(1));
                // In RIGHT mode the single count equals the dual message's Data[1], the right
                // wheel.
                Assert.Equal(right.dual.AdditionalData.Data[1], right.wheel.AdditionalData.Data[0]);
                // The count read separately may drift from the message by up to 60 ticks; at 510
                // ticks a second that is about 0.12 s between the two.
                Assert.Equal(right.dual.AdditionalData.Data[1], await rig.Connector.GetEncoderTickCount(0), 60.0);

                // Choosing no antenna returns 0xFFFF instead of the antenna's value.
                Assert.Equal(0xFFFF, await rig.Connector.SetGpsAntennaForTimeLock(TimeLockAntenna.None));
                // Data[2] of the dual wheel report carries the lock, 0 meaning none.
                await rig.Next<DualWheelPositionMessage>(m => m.AdditionalData.Data[2] == 0);
                await timeLock.CheckHavingTimeLockAsync();
                Assert.False(timeLock.HasTimeLock());

                Assert.Equal((int)TimeLockAntenna.External, await rig.Connector.SetGpsAntennaForTimeLock(TimeLockAntenna.External));
                Assert.Equal(GPS_LOCKED, await rig.Connector.AcquireGpsTimeLock());
                // No check call follows here: HasTimeLock turns true from the wheel report with
                // Data[2] == 1 alone.
                await rig.Next<DualWheelPositionMessage>(m => m.AdditionalData.Data[2] == 1);
                Assert.True(timeLock.HasTimeLock());
            }
        }

        [Fact]
        public async Task SignalPositionsAndTheDelayAdjustmentAreKeptAndAnOutOfRangeDelayIsRefused()
        {
            using (var rig = new MiraRig(false))
            {
                await rig.ConnectAndConfigureAsync();
                // RxModules[1] is the second configured unit, so settings go to a receiver other
                // than the first.
                var receiver = rig.Project.RxModules[1].ReceiverHandle;

                await rig.Connector.SetCalibrationSettingsAsync(receiver, 2,
                    new[] { new CDelayPeriod { txNo = 1, delayValue = 8 }, new CDelayPeriod { txNo = 2, delayValue = 9 } },
                    new[] { new ClippedSamples { txNo = 1, csch1 = 3, csch2 = 4 }, new ClippedSamples { txNo = 2, csch1 = 5, csch2 = 6 } });
                // The read asks for transmitter 2 before 1, and the results come back in the order
                // asked, not the order written.
                var read = await rig.Connector.GetCalibrationSettingsAsync(receiver, 2,
                    new[] { new CDelayPeriod { txNo = 2 }, new CDelayPeriod { txNo = 1 } },
                    new[] { new ClippedSamples { txNo = 2 }, new ClippedSamples { txNo = 1 } });

                Assert.Equal(new[] { "2:9:5:6", "1:8:3:4" },
                    read.delayperiod.Zip(read.ClippedSamples, (d, c) => $"{d.txNo}:{d.delayValue}:{c.csch1}:{c.csch2}"));

                await rig.Connector.SetDelayAdjustmentAsync(250);
                // A delay of 1001 is refused with ERROR_INVALID_ARG, and the refused call leaves
                // the stored 250 unchanged.
                var refused = await Assert.ThrowsAsync<ComstackException>(() => rig.Connector.SetDelayAdjustmentAsync(1001));
                Assert.Equal(ERROR_INVALID_ARG, refused.ErrorCode);
                Assert.Equal(250u, await rig.Connector.GetDelayAdjustmentAsync());
            }
        }

        [Fact]
        public async Task VersionsAreReadAndFirmwareBeforeTheOldestRev2FirmwareIsARev1System()
        {
            using (var rig = new MiraRig(false))
            {
                await rig.ConnectAndConfigureAsync();

                // The master's MIRA firmware and the receiver's version of type 3 read the same
                // value.
                Assert.Equal(0x60000070u, await rig.Connector.GetVersionInfoAsync(VersionOrRevisionType.MiraFirmware));
                Assert.Equal(0x60000070u, await rig.Connector.GetReceiverVersionInfoAsync(rig.Project.RxModules[0].ReceiverHandle, 3));
                // One firmware package, as the About page checks it: every receiver's MCU version is the Block Master's.
                var mcu = await rig.Connector.GetVersionInfoAsync(VersionOrRevisionType.Firmware);
                // Every receiver's version of type 0 must equal the master's Firmware version.
                foreach (var rx in rig.Project.RxModules)
                {
                    Assert.Equal(mcu, await rig.Connector.GetReceiverVersionInfoAsync(rx.ReceiverHandle, 0));
                }

                Assert.Equal(MiraSystemVariant.Rev2, await rig.Connector.GetMiraSystemVariantAsync());

                // Lowering the firmware version by one below REV2_OLDEST_FIRMWARE is enough to
                // turn the variant into Rev1.
                await rig.Connector.SetVersionInfoAsync((int)VersionOrRevisionType.Firmware, Firmware.REV2_OLDEST_FIRMWARE - 1);

                Assert.Equal(MiraSystemVariant.Rev1, await rig.Connector.GetMiraSystemVariantAsync());
            }
        }

        [Fact]
        public async Task FirmwareUpgradesReachTheMasterAndAReceiverAndAMissingImageIsRefused()
        {
            // A four-byte temporary file serves as the image; the finally block deletes it even
            // when an assertion fails.
            var image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[] { 1, 2, 3, 4 });
            try
            {
                using (var rig = new MiraRig(false))
                {
                    await rig.ConnectAndConfigureAsync();
                    var receiver = rig.Project.RxModules[0].ReceiverHandle;
                    var mcu = await rig.Connector.GetVersionInfoAsync(VersionOrRevisionType.Firmware);
                    var fpga = await rig.Connector.GetReceiverVersionInfoAsync(receiver, (int)VersionOrRevisionType.FPGA);

                    await rig.Connector.UpgradeMiraMasterAsync(image, Firmware.UpgradeTarget.Mcu);
                    await rig.Connector.UpgradeMiraReceiverAsync(receiver, image, Firmware.UpgradeTarget.Fpga);

                    // Each upgrade raises the matching version by one, which shows that the
                    // master's MCU image and the receiver's FPGA image each reached their own
                    // target.
                    Assert.Equal(mcu + 1, await rig.Connector.GetVersionInfoAsync(VersionOrRevisionType.Firmware));
                    Assert.Equal(fpga + 1, await rig.Connector.GetReceiverVersionInfoAsync(receiver, (int)VersionOrRevisionType.FPGA));
                    var refused = await Assert.ThrowsAsync<ComstackException>(() => rig.Connector.UpgradeMiraMasterAsync(image + ".missing", Firmware.UpgradeTarget.Mcu));
                    // The code the Upgrade page reports.
                    Assert.Equal(ERROR_INVALID_ARG, refused.ErrorCode);
                }
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public async Task AfterSwitchingOffTheTransmittersTracesHoldOnlyNoise()
        {
            using (var rig = new MiraRig(false))
            {
                await rig.ConnectAndConfigureAsync();
                var before = await rig.Connector.GetTracesAsync();

                Assert.Equal(0, await rig.Connector.SwitchOffTxAsync());

                // After the switch-off the status word has its bit of value 4 set.
                Assert.Equal(4, await rig.Connector.GetStatusAsync() & 4);
                var after = await rig.Connector.GetTracesAsync();
                // Peaks above 1e9 before and below 1e8 after require the signal to drop at least
                // tenfold.
                Assert.All(before, t => Assert.True(t.IntSamples.Max(Math.Abs) > 1e9));
                Assert.All(after, t => Assert.True(t.IntSamples.Max(Math.Abs) < 1e8));
            }
        }

        [Fact]
        public async Task AShootingTableNamingAnAbsentUnitGivesAnErrorAndFewerTraces()
        {
            using (var rig = new MiraRig(false))
            {
                // Connects the master alone to read its receiver list before any project is
                // configured.
                await rig.Connector.MiraMasterConnectAsync();
                var receivers = await rig.Connector.GetReceiversAsync();
                // The second unit the project uses is at an address the master does not list.
                receivers[1].IpAddress = BitConverter.ToUInt32(System.Net.IPAddress.Parse("127.0.0.200").GetAddressBytes(), 0);
                // Taken before configuring, because the error is published while the configuration
                // runs.
                var unitError = rig.Next<MiraErrorMessage>();

                await rig.ConnectAndConfigureAsync(receivers: receivers);
                var traces = await rig.Connector.GetTracesAsync();

                Assert.Equal((uint)ErrorMessage.ERROR_RX_UNIT_1, (await unitError).CCollectErrorMsg.value1);
                Assert.Equal(TraceCollection.ResultStatus.LessReceiversThanConfigured, traces.Status);
                // Two traces arrive from the one unit present, while four channels stay
                // configured.
                Assert.Equal(new[] { 2, 4 }, new[] { traces.Length, traces.ConfiguredChannels });
            }
        }

        [Fact]
        public async Task ConnectingToAnAddressThatIsNoUnitFails()
        {
            using (var rig = new MiraRig(false, new UnitAddress("no-unit")))
            {
                await Assert.ThrowsAsync<ComstackConnectException>(() => rig.Connector.MiraMasterConnectAsync());
            }
        }

        /// <summary>
        /// Runs the full system test over the demo connector and the demo GPS, with a 30 s limit.
        /// </summary>
        [Fact]
        public async Task TheFullSystemTestPassesOverTheDemoConnector()
        {
            using (var rig = new MiraRig(true))
            using (var polling = new CancellationTokenSource())
            {
                await rig.ConnectAndConfigureAsync();
                var gps = MiraRig.DemoInstance<IPositioningDevice>("DemoReadAndSendPositioning", rig.Events);
                // "Auto" is passed for both port and baud rate.
                await gps.ConnectAsync("Auto", "Auto", PositioningTypes.RtkGps, null);
                // The GPS settings page polls the device, which makes the demo device publish.
                var poll = Task.Run(async () =>
                {
                    // The demo device publishes one position for each IsConnected call, so polling
                    // every 200 ms feeds the GPS test.
                    while (!polling.IsCancellationRequested)
                    {
                        gps.IsConnected();
                        await Task.Delay(200);
                    }
                });
                // The time lock service runs from the start; the unit's wheel reports carry the lock.
                var timeLock = new MiraTimeLockService(rig.Connector, rig.Events);
                // Waits for a first wheel report, the reports that carry the time lock, before the
                // tests are built.
                await rig.Next<DualWheelPositionMessage>();
                var factory = new FullSystemTestFactory(rig.Events, rig.Connector, timeLock);
                var finished = new TaskCompletionSource<bool>();
                var fullTest = factory.CreateFullSystemTest(CancellationToken.None);
                // WhenFinished completes the task, so the wait below ends when the tests finish,
                // not at the 30 s limit.
                fullTest.WhenFinished = () => finished.SetResult(true);

                fullTest.Run();
                await Task.WhenAny(finished.Task, Task.Delay(30000));
                // Polling stops, and its task is awaited, before the results are read.
                polling.Cancel();
                await poll;

                Assert.True(finished.Task.IsCompleted);
                // Results are keyed by test id; two results with the same id would make
                // ToDictionary throw.
                var results = fullTest.Results.ToDictionary(r => r.SystemDiagnosticsTestId, r => r.Result);
                // The firewall check asks the Windows firewall, which this machine has not.
                Assert.Contains("FIREWALL_CONFIGURED", results.Keys);
                // Only these tests must pass; the firewall check only has to be present among the
                // results.
                Assert.All(new[] { "GPS_TEST", "TIME_LOCK_TEST", "WHEELENCODER_TEST", "GNSSANTENNA_TEST", "TAKE_TRACE" },
                    id => Assert.True(results[id].Status == TestResultStatus.Success, id + ": " + results[id].Message));
            }
        }

        [Fact]
        public async Task TheSerialDevicePublishesGnssPositionsFromNmea()
        {
            var events = new EventAggregator();
            var device = new SerialPortPositioningDevice(events);
            using (var line = new PseudoSerialPort())
            {
                // The two sentences alternate on the line every 100 ms until the port is disposed.
                line.Send(new[]
                {
                    Sentence("GNGSA,A,3,01,02,03,04,,,,,,,,,1.5,0.8,1.2"),
                    Sentence("GNGGA,120000.00,5900.0000000,N,01500.0000000,E,4,12,0.8,45.000,M,24.1,M,1.0,0000")
                });
                // Taken before connecting, so the first position decoded is the one awaited.
                var position = MiraRig.First(events.GetEvent<MiraPosition>());

                Assert.True(await device.ConnectAsync(line.PortName, "Auto", PositioningTypes.RtkGps, null));

                var fix = await position;
                // The GGA fields are ddmm.mmmmmmm: 5900.0000000 is 59° 00' and 01500.0000000 is
                // 15° 00', giving 59.0 and 15.0 degrees.
                Assert.Equal(new[] { 59.0, 15.0, 45.0 }, new[] { fix.Position.Latitude.DecimalDegrees, fix.Position.Longitude.DecimalDegrees, fix.Altitude });
                // FixLevel is taken from the GGA quality field, 4 here.
                Assert.Equal(4, fix.FixLevel);
                // 120000.00 is read as 12:00:00 of the day.
                Assert.Equal(new TimeSpan(12, 0, 0), fix.PositionTime.TimeOfDay);
                Assert.StartsWith("$GNGGA,120000.00", fix.Nmea);
                Assert.True(device.IsConnected());
                Assert.Equal(line.PortName, device.GetConnectedComPort());
                // With "Auto" given as the baud rate, the device reports the first rate in
                // Constants.BaudRates.
                Assert.Equal(Constants.BaudRates[0], device.GetComPortBaudRate());

                await device.DisconnectAsync();
                Assert.False(device.IsConnected());
            }
        }

        [Fact]
        public async Task TotalStationPositionsAreReprojectedFromTheGivenProjection()
        {
            var events = new EventAggregator();
            var device = new SerialPortPositioningDevice(events);
            using (var line = new PseudoSerialPort())
            {
                // Northing and easting of 59°N 15°E in WGS84 / UTM zone 33N.
                line.Send(new[] { Sentence("GNGGA,120000.00,6540052.018,N,500000.000,E,4,10,1.0,45.0,M,0.0,M,,") });
                var position = MiraRig.First(events.GetEvent<MiraPosition>());

                // EPSG 32633 is WGS 84 / UTM zone 33N, whose central meridian is 15°E and whose
                // false easting is 500000 m, hence easting 500000.000 for 15°E.
                Assert.True(await device.ConnectAsync(line.PortName, "9600", PositioningTypes.TotalStation, ProjectionInfo.FromEpsgCode(32633)));

                var fix = await position;
                // The reprojection must match 59°N 15°E to six decimal places.
                Assert.Equal(59.0, fix.Position.Latitude.DecimalDegrees, 6);
                Assert.Equal(15.0, fix.Position.Longitude.DecimalDegrees, 6);
                // A total station's FixLevel comes from the label map, not from the GGA quality
                // field.
                Assert.Equal(Constants.LabelToFixNumber["TOTAL STATION"], fix.FixLevel);
                await device.DisconnectAsync();
            }
        }

        [Fact]
        public async Task TheDemoDeviceReplaysTheRecordedTrackInALoop()
        {
            var events = new EventAggregator();
            var positions = new List<MiraPosition>();
            events.GetEvent<MiraPosition>().Subscribe(positions.Add);
            var device = MiraRig.DemoInstance<IPositioningDevice>("DemoReadAndSendPositioning", events);

            // The demo device is not connected until ConnectAsync runs.
            Assert.False(device.IsConnected());
            await device.ConnectAsync("Auto", "Auto", PositioningTypes.RtkGps, null);
            // 151 IsConnected calls produce 151 positions, one more than the track holds.
            for (var i = 0; i <= 150; i++)
            {
                Assert.True(device.IsConnected());
            }

            Assert.Equal(151, positions.Count);
            Assert.Equal(63.2905, positions[0].Position.Latitude.DecimalDegrees, 6);
            Assert.Equal(18.715, positions[0].Position.Longitude.DecimalDegrees, 6);
            // Entry 149 is the last of the 150 recorded positions.
            Assert.Equal(new DateTime(2020, 2, 12, 10, 2, 29), positions[149].PositionTime);
            Assert.All(positions, p => Assert.Equal(4, p.FixLevel));
            // The 151st position equals the first, so the replay starts over after 150 entries.
            Assert.Equal(positions[0], positions[150]);
        }

        /// <summary>An NMEA sentence with its checksum.</summary>
        private static string Sentence(string body)
        {
            // The checksum is the XOR of every character of the body, as two uppercase hex digits;
            // for example, the body "A" gives "$A*41".
            return "$" + body + "*" + body.Aggregate(0, (sum, c) => sum ^ c).ToString("X2");
        }
    }
}
