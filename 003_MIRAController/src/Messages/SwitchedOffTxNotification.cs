/*
 * Carries a single TxSwitchedOff flag and no other data.
 */
namespace MIRAController.Messages
{
	public class SwitchedOffTxNotification
	{
		public bool TxSwitchedOff { get; set; }
	}
}
