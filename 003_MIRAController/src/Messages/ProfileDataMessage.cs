/*
 * Wraps a list of Trace values in one publicly settable property.
 */
using System.Collections.Generic;
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class ProfileDataMessage
	{
		public IList<Trace> Traces { get; set; }
	}
}
