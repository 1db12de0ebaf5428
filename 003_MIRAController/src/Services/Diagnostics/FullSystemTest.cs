/*
 * Runs every diagnostics test concurrently on the thread pool, timing each one and storing its
 * result, with any exception turned into a Failed result that carries the exception type and
 * message. Once all test tasks finish, a further background task invokes WhenFinished. Results
 * lists runs in completion order, and IsRunning is true while any started task is incomplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;
using MIRAController.Services.Diagnostics.Models;

namespace MIRAController.Services.Diagnostics
{
	public class FullSystemTest
	{
		private readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly IEnumerable<ISystemDiagnosticsTest> _systemTests;
		private readonly CancellationToken _cancellationToken;
		private readonly Dictionary<string, Task> _runningTests = new Dictionary<string, Task>();
		private readonly List<SystemDiagnosticsTestRun> _finishedTests = new List<SystemDiagnosticsTestRun>();

		public FullSystemTest(IEnumerable<ISystemDiagnosticsTest> systemTests, CancellationToken cancellationToken)
		{
			_systemTests = systemTests;
			_cancellationToken = cancellationToken;
		}

		public bool IsRunning => _runningTests.Values.Any(t => !t.IsCompleted);
		public Action WhenFinished { get; set; }
		public IReadOnlyCollection<SystemDiagnosticsTestRun> Results => _finishedTests;

		public void Run()
		{
			if (IsRunning) throw new Exception("Trying to run an already started test runner");

			foreach (var test in _systemTests)
			{
				var testTask = Task.Run(async () =>
				{
					var stopWatch = new Stopwatch();
					stopWatch.Start();
					SystemDiagnosticsTestResult result;
					try
					{
						result = await test.Run(_cancellationToken);
					}
					catch (Exception e)
					{
						_logger.Error(e, "Exception thrown while running full system test");
						result = new SystemDiagnosticsTestResult
						{
							Status = TestResultStatus.Failed,
							Message = "Failed executing test, exception " + e.GetType().Name + " was thrown with message: " + e.Message
						};
					}

					stopWatch.Stop();
					// Tests finish on different threads, so adds to the shared list are serialized
					// by this lock.
					lock (_finishedTests)
						_finishedTests.Add(new SystemDiagnosticsTestRun
						{
							Result = result,
							SystemDiagnosticsTestId = test.Id,
							ElapsedTimeMilliseconds = stopWatch.ElapsedMilliseconds
						});
				});
				_runningTests.Add(test.Id, testTask);
			}

			Task.Run(async () =>
			{
				await Task.WhenAll(_runningTests.Values);
				// Invoked on a thread-pool thread, not on the thread that called Run.
				WhenFinished?.Invoke();
			});
		}
	}
}
