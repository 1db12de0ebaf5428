/*
 * Wraps a list of CScan models in one publicly settable property.
 */
using System.Collections.Generic;
using MIRAController.Models;

namespace MIRAController.Messages
{
	public class CScanDataMessage
	{
		public IList<CScan> CScans { get; set; }
	}
}
