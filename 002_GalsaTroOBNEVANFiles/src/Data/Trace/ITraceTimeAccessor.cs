/*
 * Contract for reading the per-trace times stored in a named file.
 */
using System.Collections.Generic;

namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    public interface ITraceTimeAccessor
    {
        IList<ITraceTime> ReadTraceTimes(string fileName);
    }
}
