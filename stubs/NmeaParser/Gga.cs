// Stand-in for NmeaParser.Messages.Gga (NmeaParser package): the GGA sentence, the global
// positioning system fix (time, position, fix quality, altitude).
using System;
using System.Globalization;

namespace NmeaParser.Messages
{
    public class Gga : NmeaMessage
    {
        /// <summary>Field 6 of a GGA sentence.</summary>
        public enum FixQuality
        {
            Invalid = 0,
            GpsFix = 1,
            DgpsFix = 2,
            PpsFix = 3,
            Rtk = 4,
            FloatRtk = 5,
            Estimated = 6,
            ManualInput = 7,
            Simulation = 8
        }

        internal Gga(string sentence, string address, string[] fields) : base(sentence, address, fields)
        {
            FixTime = ParseTime(Field(0));
            Latitude = ParseCoordinate(Field(1), Field(2), 'S');
            Longitude = ParseCoordinate(Field(3), Field(4), 'W');
            Quality = Field(5) == "" ? FixQuality.Invalid : (FixQuality)int.Parse(Field(5), CultureInfo.InvariantCulture);
            Altitude = ParseDouble(Field(8));
        }

        /// <summary>UTC time of day of the fix (hhmmss.ss).</summary>
        public TimeSpan FixTime { get; }

        /// <summary>Decimal degrees, negative south of the equator; NaN when the field is empty.</summary>
        public double Latitude { get; }

        /// <summary>Decimal degrees, negative west of Greenwich; NaN when the field is empty.</summary>
        public double Longitude { get; }

        /// <summary>Antenna altitude above mean sea level, in the sentence's unit (metres).</summary>
        public double Altitude { get; }

        public FixQuality Quality { get; }

        private string Field(int index)
        {
            return index < Fields.Length ? Fields[index].Trim() : "";
        }

        private static double ParseDouble(string value)
        {
            return value == "" ? double.NaN : double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>"123519.45" gives 12:35:19.450.</summary>
        private static TimeSpan ParseTime(string value)
        {
            if (value == "")
                return TimeSpan.Zero;
            var hours = int.Parse(value.Substring(0, 2), CultureInfo.InvariantCulture);
            var minutes = int.Parse(value.Substring(2, 2), CultureInfo.InvariantCulture);
            var seconds = double.Parse(value.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture);
            return new TimeSpan(hours, minutes, 0) + TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        /// <summary>"4807.038","N" gives 48 + 7.038/60 degrees; the negative hemisphere flips the sign.</summary>
        private static double ParseCoordinate(string value, string hemisphere, char negative)
        {
            if (value == "")
                return double.NaN;
            var raw = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            var degrees = Math.Floor(raw / 100);
            var result = degrees + (raw - degrees * 100) / 60;
            return hemisphere.Length > 0 && char.ToUpperInvariant(hemisphere[0]) == negative ? -result : result;
        }
    }
}
