/*
 * Pairs an error text with an Exception; with no constructor, both start null.
 */
using System;

namespace MIRAController.Messages
{
	public class MiraControllerErrorMessage
	{
		public string ErrorMessage { get; set; }
		public Exception Exception { get; set; }
	}
}
