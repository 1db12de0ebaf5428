// Stand-in for DotSpatial.Positioning.Longitude (DotSpatial.Positioning package): a longitude in
// decimal degrees. The operators work on the degree values, so a difference of two longitudes is
// itself a Longitude.
namespace DotSpatial.Positioning
{
    public struct Longitude
    {
        public Longitude(double decimalDegrees)
        {
            DecimalDegrees = decimalDegrees;
        }

        public double DecimalDegrees { get; }

        public static Longitude operator +(Longitude left, Longitude right)
        {
            return new Longitude(left.DecimalDegrees + right.DecimalDegrees);
        }

        public static Longitude operator -(Longitude left, Longitude right)
        {
            return new Longitude(left.DecimalDegrees - right.DecimalDegrees);
        }

        public static Longitude operator *(Longitude left, double right)
        {
            return new Longitude(left.DecimalDegrees * right);
        }

        public override string ToString()
        {
            return DecimalDegrees.ToString();
        }
    }
}
