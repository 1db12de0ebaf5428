/*
 * Carries a single flag, Enable, and no other data.
 */
namespace MIRAController.Messages
{
	public class EnableDiagnosticsNotification
	{
		public bool Enable { get; set; }
	}
}
