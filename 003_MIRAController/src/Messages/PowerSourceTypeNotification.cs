/*
 * Carries a single PowerSourceType value and no other data.
 */
using MIRAController.Models.Enums;

namespace MIRAController.Messages
{
	public class PowerSourceTypeNotification
	{
		public PowerSourceType PowerSource { get; set; }
	}
}
