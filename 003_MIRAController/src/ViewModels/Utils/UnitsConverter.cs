using System.Linq;
using MIRAController.Models;
using static MIRAController.Models.DisplayOptions;

namespace MIRAController.ViewModels.Utils
{
    public static class UnitsConverter
    {
        /// <summary>
        /// Converts a length between metres and feet; the same unit on both sides returns the value
        /// as given. For example, 10 metres give 32.808 feet.
        /// </summary>
        public static double ConvertBetweenUnits(MeasurementUnits from, MeasurementUnits to, double value)
        {
            return Convert(from, to, value, Constants.MeterToFeetConstant);
        }

        /// <summary>
        /// ConvertBetweenUnits applied to every value, into a new array.
        /// </summary>
        public static float[] ConvertListBetweenUnits(MeasurementUnits from, MeasurementUnits to, float[] values)
        {
            return values.Select(x => (float)ConvertBetweenUnits(from, to, x)).ToArray();
        }

        /// <summary>
        /// Converts a speed between km/h, which goes with metres, and mph, which goes with feet.
        /// For example, 100 km/h give 62.137 mph.
        /// </summary>
        public static double ConvertBetweenKmhAndMph(MeasurementUnits from, MeasurementUnits to, double value)
        {
            return Convert(from, to, value, Constants.KilometerToMileConstant);
        }

        private static double Convert(MeasurementUnits from, MeasurementUnits to, double value, double metricToImperial)
        {
            if (from == to)
            {
                return value;
            }

            return from == MeasurementUnits.Meters ? value * metricToImperial : value / metricToImperial;
        }
    }
}
