/*
 * Wraps the AdditionalData record that MiraConnector publishes for wheel elements.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class WheelPositionMessage
	{
		public AdditionalData AdditionalData { get; set; }
	}
}
