/*
 * Plain immutable IPosition, built when reading GeoJSON or .cor input and when computing
 * channel-offset positions.
 */
using System;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public class Position : IPosition
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public double Altitude { get; }
        public DateTime TimeStamp { get; }
        public uint? TraceNumber { get; }
        
        /// <summary>
        /// TraceNumber defaults to null for sources that carry no trace number.
        /// </summary>
        public Position(double latitude, double longitude, double altitude, DateTime timeStamp, uint? traceNumber = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            TimeStamp = timeStamp;
            TraceNumber = traceNumber;
        }
    }
}
