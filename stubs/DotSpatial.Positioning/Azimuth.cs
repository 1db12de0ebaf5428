// Stand-in for DotSpatial.Positioning.Azimuth (DotSpatial.Positioning package): a bearing
// clockwise from north, wrapped to 0 <= degrees < 360.
using System;

namespace DotSpatial.Positioning
{
    public struct Azimuth
    {
        public Azimuth(double decimalDegrees)
        {
            var wrapped = decimalDegrees % 360.0;
            DecimalDegrees = wrapped < 0 ? wrapped + 360.0 : wrapped;
        }

        public double DecimalDegrees { get; }

        public Radian ToRadians()
        {
            return new Radian(DecimalDegrees * Math.PI / 180.0);
        }
    }
}
