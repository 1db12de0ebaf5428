/*
 * Drives the production options page against the program's unit connector to check how it treats
 * changes the unit refuses. One test wraps the connector so it can wait until a USB-C charging
 * request has been answered, then checks that the page no longer shows charging as on. The other
 * lets a GPS antenna choice be refused before connecting, then connects and checks that the same
 * choice is accepted. Property-change waits and a five-second limit keep each await from hanging.
 */
using System.Threading.Tasks;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Tests.Mira;
using MIRAController.ViewModels.Setting;
using Xunit;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// The production options page against the unit stand-in: what it shows and takes after the
    /// unit has refused a change (here because it is not connected yet).
    /// </summary>
    public class SettingsPagesTests
    {
        [Fact]
        public async Task UsbCChargingTheUnitRefusedIsNotShownAsOn()
        {
            using (var project = new TestProject())
            {
                // never connected
                var unit = new WatchedConnector(project);
                var page = new ProductionViewModel(project, unit);

                page.EnableUsbcCharging = true;
                // Waits for the connector's answer rather than the setter, because the page's
                // request completes later.
                await Within(unit.ChargingAnswered.Task);

                Assert.False(page.EnableUsbcCharging);
            }
        }

        [Fact]
        public async Task AfterARefusedGpsAntennaTheNextChoiceIsTaken()
        {
            using (var rig = new MiraRig(false))
            {
                var page = new ProductionViewModel(rig.Project, rig.Connector);
                // Subscribes before the change, so the flag's return to false after the refusal is
                // not missed.
                var ended = Changed(page, nameof(ProductionViewModel.SelectingGpsAntennaForTimeLock), () => !page.SelectingGpsAntennaForTimeLock);
                page.SelectedGPS = TimeLockAntenna.External;
                // A timeout is recorded as false instead of failing here, so the connect below
                // still runs.
                var refusalEnded = await Task.WhenAny(ended, Task.Delay(5000)) == ended;

                // (connected before asserting: the rig's clean-up needs a connection made)
                await rig.ConnectAndConfigureAsync();
                Assert.True(refusalEnded);
                var taken = Changed(page, nameof(ProductionViewModel.SelectedGPS), () => true);
                page.SelectedGPS = TimeLockAntenna.External;
                await Within(taken);
                Assert.Equal(TimeLockAntenna.External, page.SelectedGPS);
            }
        }

        private static Task Changed(ProductionViewModel page, string property, System.Func<bool> when)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from running inside the
            // PropertyChanged handler that completes it.
            var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            page.PropertyChanged += (sender, e) =>
            {
                // TrySetResult is used because the event may fire again after the first match.
                if (e.PropertyName == property && when()) changed.TrySetResult(true);
            };
            return changed.Task;
        }

        private static async Task Within(Task task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
        }

        /// <summary>The program's connector, telling when the unit has answered a USB-C charging request.</summary>
        private sealed class WatchedConnector : MiraConnector
        {
            public WatchedConnector(IRdSettings project) : base(project, new EventAggregator())
            {
            }

            public TaskCompletionSource<bool> ChargingAnswered { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public override async Task<int> SetUSBChargingEnabledAsync(bool enable)
            {
                try
                {
                    return await base.SetUSBChargingEnabledAsync(enable);
                }
                finally
                {
                    // The result is set in finally, so the waiting test is released whether the
                    // unit answered or the call threw.
                    ChargingAnswered.TrySetResult(enable);
                }
            }
        }
    }
}
