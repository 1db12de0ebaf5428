/*
 * MiraConnector fills these from time-stamp records: trace number, UTC time, and a separate
 * microsecond part.
 */
using System;

namespace MIRAController.Messages
{
	public class TraceTimeMessage
	{
		public int TraceNumber { get; set; }
		public DateTime TraceTime { get; set; }
		public double MicroSeconds { get; set; }
	}
}
