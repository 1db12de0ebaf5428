// Stand-in for DotSpatial.Positioning.Angle (DotSpatial.Positioning package): an angle in decimal
// degrees, kept as given (not wrapped to 0..360).
namespace DotSpatial.Positioning
{
    public struct Angle
    {
        public Angle(double decimalDegrees)
        {
            DecimalDegrees = decimalDegrees;
        }

        public double DecimalDegrees { get; }
    }
}
