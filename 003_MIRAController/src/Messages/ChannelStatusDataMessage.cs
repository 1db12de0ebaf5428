/*
 * Wraps an array of Trace values under the property named Channels.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class ChannelStatusDataMessage
	{
		public Trace[] Channels { get; set; }
	}
}
