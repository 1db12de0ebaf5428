/*
 * Wraps one CCollectErrorMsg that MiraConnector's data consumer reads and then publishes.
 */
using static MIRAController.Services.MiraComLib;

namespace MIRAController.Messages
{
	public class MiraErrorMessage
	{
		public CCollectErrorMsg CCollectErrorMsg { get; set; }
	}
}
