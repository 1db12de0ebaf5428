/*
 * Wraps the AdditionalData record that MiraConnector publishes for charger-status elements.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class ChargerStatusMessage
	{
		public AdditionalData AdditionalData { get; set; }
	}
}
