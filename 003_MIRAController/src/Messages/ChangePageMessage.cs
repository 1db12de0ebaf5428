/*
 * Carries a page name string and a tab index, both publicly settable.
 */
namespace MIRAController.Messages
{
	public class ChangePageMessage
	{
		public string pageName { get; set; }
		public int tabIndex { get; set; }
	}
}
