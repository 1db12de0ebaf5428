/*
 * Carries a single trace number as an int and nothing else.
 */
namespace MIRAController.Messages
{
	public class NewScrollPosMessage
	{
		public int TraceNumber { get; set; }
	}
}
