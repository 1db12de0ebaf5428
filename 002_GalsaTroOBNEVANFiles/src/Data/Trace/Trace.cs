/*
 * One trace, pairing a settable trace number with its sample array, stored as passed in.
 */
namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    public class Trace<T> : ITrace<T>
    {
        public uint TraceNumber { get; set; }
        public T[] Samples { get; }

        public Trace(uint traceNumber, T[] samples)
        {
            this.TraceNumber = traceNumber;
            this.Samples = samples;
        }

    }
}
