/*
 * Reports Success when the device info service says the application is configured in the firewall,
 * and Failed with a fixed message otherwise. The check runs synchronously with its result wrapped
 * in a completed task, and the cancellation token is not consulted.
 */
using System.Threading;
using MIRAController.Services.Diagnostics.Models;
using System.Threading.Tasks;

namespace MIRAController.Services.Diagnostics.Tests
{
	public class FirewallTest : ISystemDiagnosticsTest
	{
		public string Id => "FIREWALL_CONFIGURED";
		public Task<SystemDiagnosticsTestResult> Run(CancellationToken cancelationToken)
		{

			var deviceInfo = new DeviceInfoService();
			if (deviceInfo.AppIsConfiguerdInFirewall())
			{
				return Task.FromResult(SystemDiagnosticsTestResult.Success);
			}

			return Task.FromResult(new SystemDiagnosticsTestResult
			{
				Status = TestResultStatus.Failed,
				Message = "Application is not configured to access through computer firewall"
			});
		}
	}
}
