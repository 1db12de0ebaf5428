using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class SmartBatteryStatusMessage
	{
		/// <summary>Element id of the record (MiraMessageID).</summary>
		public uint ID { get; set; }
		public AdditionalData AdditionalData { get; set; }
	}
}
