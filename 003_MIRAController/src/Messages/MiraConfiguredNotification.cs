/*
 * Carries a single IsConfigured flag and no other data.
 */
namespace MIRAController.Messages
{
	public class MiraConfiguredNotification
	{
		public bool IsConfigured { get; set; }
	}
}
