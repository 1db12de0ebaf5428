/*
 * Wraps the AdditionalData record that MiraConnector publishes for dual-wheel-position elements.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class DualWheelPositionMessage
	{
		public AdditionalData AdditionalData { get; set; }
	}
}
