/*
 * Carries a single ProductionMode flag and no other data.
 */
namespace MIRAController.Messages
{
	public class ProductionModeMessage
	{
		public bool ProductionMode { get; set; }
	}
}
