using System.Collections.Generic;
using GalsaTro.OBNEVAN.Files.Data.Trace;

namespace GalsaTro.OBNEVAN.Files.Data.Profile
{
    /// <summary>
    /// Reads the traces of a raw data file (.rd3/.rd7).
    /// </summary>
    public interface IRdAccessor<T>
    {
        IList<ITrace<T>> ReadTraces();
    }
}
