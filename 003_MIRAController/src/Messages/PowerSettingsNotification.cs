/*
 * Lives in namespace Messages.Power rather than Messages, and carries a power mode with two uint
 * levels.
 */
using MIRAController.Models.Enums;

namespace MIRAController.Messages.Power
{
	public class PowerSettingsNotification
	{
		public PowerModesEnum PowerMode { get; set; }
		public uint PowerOffLevel { get; set; }
		public uint MaxPowerLevel { get; set; }
	}
}
