/*
 * Carries a single GpsTimeLockStatus value and no other data.
 */
using MIRAController.Models.Enums;

namespace MIRAController.Messages
{
	public class MiraTimeLockMessage
	{
		public GpsTimeLockStatus TimeLockStatus { get; set; }
	}
}
