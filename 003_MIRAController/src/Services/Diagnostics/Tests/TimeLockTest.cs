/*
 * Asks the time-lock service to refresh its state, then passes only if HasTimeLock reports a lock
 * afterwards. Cancellation is checked once, after the refresh has completed, and returns Canceled
 * even if a lock was obtained.
 */
using System.Threading;
using System.Threading.Tasks;
using MIRAController.Services.Diagnostics.Models;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class TimeLockTest : ISystemDiagnosticsTest
	{
		private readonly IMiraTimeLockService _miraTimeLockService;

		public string Id => "TIME_LOCK_TEST";

		public TimeLockTest(IMiraTimeLockService miraTimeLockService)
		{
			_miraTimeLockService = miraTimeLockService;
		}

		public async Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{
			await _miraTimeLockService.CheckHavingTimeLockAsync();

			if (cancelationToken.IsCancellationRequested)
				return SystemDiagnosticsTestResult.Canceled;

			if (!_miraTimeLockService.HasTimeLock())
			{
				return new SystemDiagnosticsTestResult
				{
					Status = TestResultStatus.Failed,
					Message = "Not able to aquire time lock"
				};
			}

			return SystemDiagnosticsTestResult.Success;
		}
	}
}
