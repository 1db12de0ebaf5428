/*
 * Holds a test outcome status and a message that defaults to empty; Canceled and Success build a
 * new instance on every read, so changing one never affects another.
 */
namespace MIRAController.Services.Diagnostics.Models
{
	public class SystemDiagnosticsTestResult
	{
		public static SystemDiagnosticsTestResult Canceled => new SystemDiagnosticsTestResult
		{
			Status = TestResultStatus.Canceled
		};

		public static SystemDiagnosticsTestResult Success => new SystemDiagnosticsTestResult
		{
			Status = TestResultStatus.Success
		};

		public TestResultStatus Status { get; set; }
		public string Message { get; set; } = "";
	}
}
