/*
 * Carries a single Manual flag and no other data.
 */
namespace MIRAController.Messages
{
	public class SelectSwathMessage
	{
		public bool Manual { get; set; }
	}
}
