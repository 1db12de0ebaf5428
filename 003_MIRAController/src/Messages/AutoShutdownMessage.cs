/*
 * Has no members, so only the message's type itself can carry any meaning.
 */
namespace MIRAController.Messages
{
	public class AutoShutdownMessage
	{
	}
}
