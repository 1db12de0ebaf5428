// Stand-in for DotSpatial.Positioning.Latitude (DotSpatial.Positioning package): a latitude in
// decimal degrees. The operators work on the degree values, so a difference of two latitudes is
// itself a Latitude.
namespace DotSpatial.Positioning
{
    public struct Latitude
    {
        public Latitude(double decimalDegrees)
        {
            DecimalDegrees = decimalDegrees;
        }

        public double DecimalDegrees { get; }

        public static Latitude operator +(Latitude left, Latitude right)
        {
            return new Latitude(left.DecimalDegrees + right.DecimalDegrees);
        }

        public static Latitude operator -(Latitude left, Latitude right)
        {
            return new Latitude(left.DecimalDegrees - right.DecimalDegrees);
        }

        public static Latitude operator *(Latitude left, double right)
        {
            return new Latitude(left.DecimalDegrees * right);
        }

        public override string ToString()
        {
            return DecimalDegrees.ToString();
        }
    }
}
