/*
 * Wraps a list of CScan models, the same shape as CScanDataMessage.
 */
using System.Collections.Generic;
using MIRAController.Models;

namespace MIRAController.Messages
{
	public class SwathCoverageMessage
	{
		public IList<CScan> CScans { get; set; }
	}
}
