/*
 * Bundles positioning settings: the PositioningTypes value, baud rate and COM port kept as
 * strings, a Geometry device offset and a projection string.
 */
using MIRAController.Models;
using MIRAController.Models.Enums;

namespace MIRAController.Messages
{
	public class PositioningSettingsChangedMessage
	{
		public PositioningTypes PositioningType { get; set; }
		public string BaudRate { get; set; }
		public string ComPort { get; set; }
		public Geometry PositioningDeviceOffset { get; set; }
		public string Projection { get; set; }
	}
}
