// Stand-in for DotSpatial.Positioning.Radian (DotSpatial.Positioning package): an angle in radians.
namespace DotSpatial.Positioning
{
    public struct Radian
    {
        public Radian(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }
}
