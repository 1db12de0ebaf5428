/*
 * Common read-only shape of a geographic fix: coordinates, altitude, time and an optional trace
 * number.
 */
using System;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
        double Altitude { get; }
        DateTime TimeStamp { get; }
        uint? TraceNumber { get; }
    }
}
