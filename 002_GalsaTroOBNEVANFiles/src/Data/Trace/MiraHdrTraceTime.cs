/*
 * Immutable record of one trace's time, holding exactly the values passed to its constructor.
 */
using System;

namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    /// <summary>
    /// One line of a .mtts file.
    /// </summary>
    public class MiraHdrTraceTime : ITraceTime
    {
        public uint TraceNumber { get; }
        public DateTime TimeStamp { get; }
        public double MicroSeconds { get; }

        /// <summary>
        /// Stores the arguments without checking them, so any trace number, including zero, is
        /// accepted.
        /// </summary>
        public MiraHdrTraceTime(uint traceNumber, DateTime timeStamp, double microSeconds)
        {
            TraceNumber = traceNumber;
            TimeStamp = timeStamp;
            MicroSeconds = microSeconds;
        }
    }
}
