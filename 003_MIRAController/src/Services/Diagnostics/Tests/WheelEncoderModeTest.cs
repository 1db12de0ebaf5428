/*
 * Reads the wheel encoder mode from the connector, casts it to EncoderWheelOptions and reports it
 * in a Success message. A value with no matching enum member prints as its number, and only an
 * exception from the connector leads to a Failed result in FullSystemTest.
 */
using System.Threading;
using MIRAController.Models.Enums;
using MIRAController.Services.Diagnostics.Models;
using System.Threading.Tasks;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class WheelEncoderModeTest : ISystemDiagnosticsTest
	{
		private readonly IMiraConnector _miraConnector;

		public string Id => "WHEELENCODER_TEST";
		
		public WheelEncoderModeTest(IMiraConnector miraConnector)
		{
			_miraConnector = miraConnector;
		}

		public async Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{
			var encoderMode = (EncoderWheelOptions)await _miraConnector.GetWheelEncoderModeAsync();
			return new SystemDiagnosticsTestResult()
			{
				Status = TestResultStatus.Success,
				Message = $"Retrieved encoder mode \"{encoderMode}\" "
			};
		}
	}
}
