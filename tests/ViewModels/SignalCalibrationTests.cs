using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MIRAController.Messages;
using MIRAController.Models.MiraData;
using MIRAController.Tests.Mira;
using MIRAController.ViewModels;
using Xunit;
using static MIRAController.Services.MiraComLib;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// The signal calibration page on the unit stand-in. Its commands open WPF dialogs, so the
    /// steps they take (connection, reading the positions, the alignment search) are called as
    /// the automatic calibration calls them.
    /// </summary>
    public class SignalCalibrationTests
    {
        [Fact]
        public async Task WithoutAnExactAlignmentTheBestZeroLevelsPositionsAreWritten()
        {
            using (var rig = new MiraRig(false))
            {
                // Both channels of the first receiver unit on transmitter 1.
                rig.Project.ProjectSettings.SelectedChannels = new List<string> { "T1:R1", "T1:R2" };
                rig.Project.ProjectSettings = rig.Project.ProjectSettings;
                await rig.ConnectAndConfigureAsync();
                var page = new SignalCalibrationViewModel(rig.Project, rig.Connector, rig.Events);
                Call(page, "HandleConnectionNotification", new MiraConnectedNotification { IsConnected = true });
                Assert.True(await (Task<bool>)Call(page, "ReadCurrentSignalPositionAsync"));

                // First peaks 32 samples apart never share a delay step, so every zero level
                // scores one clip error and the search keeps the first, 30, where the peaks sit
                // at 7 * 32 + 80 - 30 = 274 and 306: delay 9, clipped samples 0 and 18.
                var traces = new Trace[4, 2];
                traces[0, 0] = FirstPeakAt(80);
                traces[1, 0] = FirstPeakAt(112);
                typeof(SignalCalibrationViewModel).GetField("_newPreCalTraces", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, traces);
                page.ZeroLevelSampleOffset = 30;
                Assert.True(await (Task<bool>)Call(page, "FindBestTraceAlignmentAsync"));

                Assert.Equal(30, page.ZeroLevelSampleOffset);
                var read = await rig.Connector.GetCalibrationSettingsAsync(rig.Project.RxModules[0].ReceiverHandle, 1,
                    new[] { new CDelayPeriod { txNo = 1 } }, new[] { new ClippedSamples { txNo = 1 } });
                Assert.Equal("9:0:18", $"{read.delayperiod[0].delayValue}:{read.ClippedSamples[0].csch1}:{read.ClippedSamples[0].csch2}");
            }
        }

        private static object Call(SignalCalibrationViewModel page, string method, params object[] args)
        {
            return typeof(SignalCalibrationViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, args);
        }

        /// <summary>A trace at rest (0) but for one high sample.</summary>
        private static Trace FirstPeakAt(int sample)
        {
            return new Trace
            {
                IntSamples = new int[512],
                FloatSamples = Enumerable.Range(0, 512).Select(i => i == sample ? 1f : 0.5f).ToArray()
            };
        }
    }
}
