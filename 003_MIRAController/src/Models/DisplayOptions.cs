/*
 * Distance unit and vertical scale enums, with conversion between the unit and its name string.
 */
using System;

namespace MIRAController.Models
{
    public class DisplayOptions
    {
        // Unit of distance
        public enum MeasurementUnits
        {
            Meters = 0,
            Feet
        }

        public static string MeasurementUnitsToString(MeasurementUnits unit)
        {
            return unit.ToString();
        }

        /// <summary>
        /// Parses case-insensitively and falls back to Feet, so "meters" gives Meters while null or
        /// "yards" gives Feet; numeric text such as "0" also parses.
        /// </summary>
        public static MeasurementUnits StringToMeasurementUnit(string s)
        {
            if (Enum.TryParse(s, true, out MeasurementUnits unit)) return unit;
            return MeasurementUnits.Feet;
        }

        public enum VerticalScales
        {
            Distance = 0,
            Time
        }

    }
}
