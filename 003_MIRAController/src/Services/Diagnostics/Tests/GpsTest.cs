/*
 * Passes if any MiraPosition event arrives within about five seconds of subscribing. Run resets
 * the flag, subscribes OnPosition and then polls once per second; the using block disposes the
 * subscription on every return.
 */
using System;
using System.Threading;
using MIRAController.Models;
using MIRAController.Models.Positioning;
using MIRAController.Services.Diagnostics.Models;
using System.Threading.Tasks;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class GpsTest : ISystemDiagnosticsTest
	{
		private readonly IEventAggregator _eventAggregator;
		private bool _hasReceivedPosition;

		public string Id => "GPS_TEST";

		public GpsTest(IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
		}
		public async Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{
			_hasReceivedPosition = false;
			using (_eventAggregator.GetEvent<MiraPosition>().Subscribe(OnPosition, e => { throw e; }))
			{
				for (var i = 0; i < 5; i++)
				{
					// The delay ignores the token, so cancellation is noticed up to a second late,
					// and it is checked before the flag.
					await Task.Delay(1000);

					if (cancelationToken.IsCancellationRequested)
						return SystemDiagnosticsTestResult.Canceled;

					if (_hasReceivedPosition)
						return SystemDiagnosticsTestResult.Success;
				}
				return new SystemDiagnosticsTestResult
				{
					Status = TestResultStatus.Failed,
					Message = "Did not receive any position from the GNSS within five seconds."
				};
			}
		}

		public void OnPosition(MiraPosition position)
		{
			_hasReceivedPosition = true;
		}
	}
}
