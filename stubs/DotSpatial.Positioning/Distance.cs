// Stand-in for DotSpatial.Positioning.Distance (DotSpatial.Positioning package): a length with its
// unit.
namespace DotSpatial.Positioning
{
    public struct Distance
    {
        public Distance(double value, DistanceUnit units)
        {
            Value = value;
            Units = units;
        }

        public double Value { get; }

        public DistanceUnit Units { get; }

        /// <summary>
        /// The same length in metres (the only unit there is, so the value stays as it is).
        /// </summary>
        public Distance ToMeters()
        {
            return new Distance(Value, DistanceUnit.Meters);
        }

        public static Distance operator +(Distance left, Distance right)
        {
            return new Distance(left.ToMeters().Value + right.ToMeters().Value, DistanceUnit.Meters);
        }
    }
}
