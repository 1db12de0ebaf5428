/*
 * Immutable position that adds velocity, heading and heading rate to the common position fields.
 * BelvarexPositionFileAccessor reads and writes it in the tab-separated .txt format.
 */
using System;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public class BelvarexPosition : IPosition
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public double Altitude { get; }
        public DateTime TimeStamp { get; }
        public uint? TraceNumber { get; }
        public double Velocity { get; }
        public double Heading { get; }
        public double HeadingRate { get; }

        /// <summary>
        /// The trace number is a non-nullable uint here, so every instance built through this
        /// constructor has TraceNumber set.
        /// </summary>
        public BelvarexPosition(double latitude, double longitude, double altitude, DateTime timeStamp, 
            uint traceNumber, double velocity, double heading, double headingRate)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            TimeStamp = timeStamp;
            TraceNumber = traceNumber;
            Velocity = velocity;
            Heading = heading;
            HeadingRate = headingRate;
        }
    }
}
