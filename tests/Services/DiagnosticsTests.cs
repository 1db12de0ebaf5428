/*
 * Runs a full system test over 5000 tests that each return success at once. It then checks that
 * every id appears among the results after the finished callback fires. The 30-second delay only
 * bounds the wait, so a callback that never comes fails the assertion instead of hanging the run.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MIRAController.Services.Diagnostics;
using MIRAController.Services.Diagnostics.Models;
using Xunit;

namespace MIRAController.Tests.Services
{
    /// <summary>
    /// The diagnostics panel's full system test, run over tests that answer at once.
    /// </summary>
    public class DiagnosticsTests
    {
        private class AnsweringTest : ISystemDiagnosticsTest
        {
            public AnsweringTest(string id)
            {
                Id = id;
            }

            public string Id { get; }

            public Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken) => Task.FromResult(SystemDiagnosticsTestResult.Success);
        }

        [Fact]
        public async Task TestsFinishingTogetherEachKeepTheirResult()
        {
            var ids = Enumerable.Range(1, 5000).Select(i => "TEST_" + i).ToList();
            var fullTest = new FullSystemTest(ids.Select(id => new AnsweringTest(id)).ToList(), CancellationToken.None);
            var finished = new TaskCompletionSource<bool>();
            fullTest.WhenFinished = () => finished.SetResult(true);

            fullTest.Run();
            await Task.WhenAny(finished.Task, Task.Delay(30000));

            Assert.True(finished.Task.IsCompleted);
            // Both sides are sorted, so the order in which results arrive does not matter, but a
            // lost or repeated result does.
            Assert.Equal(ids.OrderBy(id => id), fullTest.Results.Select(r => r.SystemDiagnosticsTestId).OrderBy(id => id));
        }
    }
}
