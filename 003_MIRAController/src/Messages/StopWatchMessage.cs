/*
 * Carries a stop flag together with a sender name string.
 */
namespace MIRAController.Messages
{
	public class StopWatchMessage
	{
		public bool Stop { get; set; }
		public string Sender { get; set; }
	}
}
