/*
 * Carries a single integer, the top view height, and nothing else.
 */
namespace MIRAController.Messages
{
	public class TopViewSettings
	{
		public int TopViewHeight { get; set; }
	}
}
