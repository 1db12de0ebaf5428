/*
 * Carries a single IsConnected flag and no other data.
 */
namespace MIRAController.Messages
{
	public class MiraConnectedNotification
	{
		public bool IsConnected { get; set; }
	}
}
