using System;

namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    /// <summary>
    /// The time a trace was taken.
    /// </summary>
    public interface ITraceTime
    {
        uint TraceNumber { get; }

        DateTime TimeStamp { get; }

        /// <summary>
        /// Sub-millisecond part of the time, in microseconds.
        /// </summary>
        double MicroSeconds { get; }
    }
}
