/*
 * One channel's profile: its number, its settings file, and its traces, read fresh or from a
 * cache.
 */
using System.Collections.Generic;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.RAD;

namespace GalsaTro.OBNEVAN.Files.Data.Profile
{
    /// <summary>
    /// Profile contains several traces
    /// </summary>
    public interface IProfile<T>
    {
        uint ProfileNumber { get; }

        uint GetTraceCount();

        IRADFile GetSettings();

        IList<ITrace<T>> GetTraces();
        IList<ITrace<T>> GetCachedTraces();
    }
}
