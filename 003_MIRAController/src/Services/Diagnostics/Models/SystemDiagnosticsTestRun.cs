/*
 * Records one test's result together with the test's Id and its elapsed milliseconds.
 */
namespace MIRAController.Services.Diagnostics.Models
{
	public class SystemDiagnosticsTestRun
	{
		public long ElapsedTimeMilliseconds { get; set; }
		public string SystemDiagnosticsTestId { get; set; }
		public SystemDiagnosticsTestResult Result { get; set; }
	}
}
