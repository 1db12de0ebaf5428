/*
 * Wraps the AdditionalData record that MiraConnector publishes for the battery-status element.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class ExternalPowerStatusMessage
	{
		public AdditionalData AdditionalData { get; set; }
	}
}
