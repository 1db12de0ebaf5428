/*
 * Wraps one Trace in a single publicly settable property.
 */
using MIRAController.Models.MiraData;

namespace MIRAController.Messages
{
	public class TraceMessage
	{
		public Trace Trace { get; set; }
	}
}
