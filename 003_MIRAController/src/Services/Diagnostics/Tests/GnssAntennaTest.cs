/*
 * Reads the GNSS antenna chosen for time lock and reports it in a Success message. The test never
 * fails by itself: an exception from the connector propagates, and FullSystemTest records it as
 * Failed. The cancellation token is unused.
 */
using System.Threading;
using MIRAController.Models.Enums;
using MIRAController.Services.Diagnostics.Models;
using System.Threading.Tasks;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class GnssAntennaTest : ISystemDiagnosticsTest
	{
		private readonly IMiraConnector _miraConnector;

		public string Id => "GNSSANTENNA_TEST";

		public GnssAntennaTest(IMiraConnector miraConnector)
		{
			_miraConnector = miraConnector;
		}

		public async Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{
			var antenna = await _miraConnector.GetGpsAntennaForTimeLock();
			return new SystemDiagnosticsTestResult()
			{
				Status = TestResultStatus.Success,
				Message = $"GNSS antenna for time lock is set to \"{antenna}\" "
			};
		}
	}
}
