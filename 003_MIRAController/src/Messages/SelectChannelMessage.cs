/*
 * Has no parameterless constructor, so every instance must be created with a channel number.
 */
namespace MIRAController.Messages
{
	public class SelectChannelMessage
	{
		public int Channel { get; set; }

		public SelectChannelMessage(int channel)
		{
			Channel = channel;
		}
	}
}
