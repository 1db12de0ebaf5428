// Stand-in for DotSpatial.Positioning.Position (DotSpatial.Positioning package): a point on the
// WGS84 ellipsoid. DistanceTo and BearingTo solve the inverse geodesic problem, TranslateTo the
// direct one (Vincenty's formulae).
using System;

namespace DotSpatial.Positioning
{
    public struct Position : IEquatable<Position>
    {
        private const double SemiMajorAxis = 6378137.0;
        private const double Flattening = 1 / 298.257223563;
        private const double SemiMinorAxis = SemiMajorAxis * (1 - Flattening);
        private const double DegreesToRadians = Math.PI / 180.0;
        private const int MaxIterations = 200;
        private const double Tolerance = 1e-12;

        /// <summary>
        /// A position with no valid coordinates (both NaN).
        /// </summary>
        public static readonly Position Invalid = new Position(new Latitude(double.NaN), new Longitude(double.NaN));

        public Position(Latitude latitude, Longitude longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Latitude Latitude { get; }

        public Longitude Longitude { get; }

        public bool IsInvalid => double.IsNaN(Latitude.DecimalDegrees) || double.IsNaN(Longitude.DecimalDegrees);

        /// <summary>
        /// Distance along the ellipsoid to the other position, in metres.
        /// </summary>
        public Distance DistanceTo(Position destination)
        {
            Inverse(destination, out var metres, out _);
            return new Distance(metres, DistanceUnit.Meters);
        }

        /// <summary>
        /// Initial bearing from this position towards the other one.
        /// </summary>
        public Azimuth BearingTo(Position destination)
        {
            Inverse(destination, out _, out var bearing);
            return new Azimuth(bearing / DegreesToRadians);
        }

        public Position TranslateTo(Angle direction, Distance distance)
        {
            return TranslateTo(direction.DecimalDegrees, distance);
        }

        public Position TranslateTo(Azimuth direction, Distance distance)
        {
            return TranslateTo(direction.DecimalDegrees, distance);
        }

        /// <summary>
        /// The position reached by going the distance from here along the bearing (degrees
        /// clockwise from north). A negative distance goes the opposite way.
        /// </summary>
        public Position TranslateTo(double bearing, Distance distance)
        {
            var s = distance.ToMeters().Value;
            if (s < 0)
            {
                s = -s;
                bearing += 180.0;
            }

            var alpha1 = bearing * DegreesToRadians;
            var sinAlpha1 = Math.Sin(alpha1);
            var cosAlpha1 = Math.Cos(alpha1);
            var tanU1 = (1 - Flattening) * Math.Tan(Latitude.DecimalDegrees * DegreesToRadians);
            var cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
            var sinU1 = tanU1 * cosU1;
            var sigma1 = Math.Atan2(tanU1, cosAlpha1);
            var sinAlpha = cosU1 * sinAlpha1;
            var cosSqAlpha = 1 - sinAlpha * sinAlpha;
            var uSq = cosSqAlpha * (SemiMajorAxis * SemiMajorAxis - SemiMinorAxis * SemiMinorAxis) / (SemiMinorAxis * SemiMinorAxis);
            var a = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var b = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

            var sigma = s / (SemiMinorAxis * a);
            double sinSigma, cosSigma, cos2SigmaM, sigmaPrevious;
            var iterations = 0;
            do
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                var deltaSigma = b * sinSigma * (cos2SigmaM + b / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                                 - b / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                sigmaPrevious = sigma;
                sigma = s / (SemiMinorAxis * a) + deltaSigma;
            } while (Math.Abs(sigma - sigmaPrevious) > Tolerance && ++iterations < MaxIterations);

            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            var x = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            var latitude = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
                (1 - Flattening) * Math.Sqrt(sinAlpha * sinAlpha + x * x));
            var lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            var c = Flattening / 16 * cosSqAlpha * (4 + Flattening * (4 - 3 * cosSqAlpha));
            var l = lambda - (1 - c) * Flattening * sinAlpha
                    * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));

            var longitude = Longitude.DecimalDegrees + l / DegreesToRadians;
            longitude = (longitude + 540.0) % 360.0 - 180.0;
            return new Position(new Latitude(latitude / DegreesToRadians), new Longitude(longitude));
        }

        private void Inverse(Position destination, out double metres, out double initialBearing)
        {
            var l = (destination.Longitude.DecimalDegrees - Longitude.DecimalDegrees) * DegreesToRadians;
            var tanU1 = (1 - Flattening) * Math.Tan(Latitude.DecimalDegrees * DegreesToRadians);
            var cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
            var sinU1 = tanU1 * cosU1;
            var tanU2 = (1 - Flattening) * Math.Tan(destination.Latitude.DecimalDegrees * DegreesToRadians);
            var cosU2 = 1 / Math.Sqrt(1 + tanU2 * tanU2);
            var sinU2 = tanU2 * cosU2;

            var lambda = l;
            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, cosSqAlpha, cos2SigmaM, lambdaPrevious;
            var iterations = 0;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                var t1 = cosU2 * sinLambda;
                var t2 = cosU1 * sinU2 - sinU1 * cosU2 * cosLambda;
                sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
                if (sinSigma == 0)
                {
                    // the same point
                    metres = 0;
                    initialBearing = 0;
                    return;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                var sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSqAlpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha : 0;
                var c = Flattening / 16 * cosSqAlpha * (4 + Flattening * (4 - 3 * cosSqAlpha));
                lambdaPrevious = lambda;
                lambda = l + (1 - c) * Flattening * sinAlpha
                         * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            } while (Math.Abs(lambda - lambdaPrevious) > Tolerance && ++iterations < MaxIterations);

            var uSq = cosSqAlpha * (SemiMajorAxis * SemiMajorAxis - SemiMinorAxis * SemiMinorAxis) / (SemiMinorAxis * SemiMinorAxis);
            var a = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var b = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            var deltaSigma = b * sinSigma * (cos2SigmaM + b / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                             - b / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

            metres = SemiMinorAxis * a * (sigma - deltaSigma);
            initialBearing = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
        }

        public bool Equals(Position other)
        {
            return Latitude.DecimalDegrees.Equals(other.Latitude.DecimalDegrees)
                   && Longitude.DecimalDegrees.Equals(other.Longitude.DecimalDegrees);
        }

        public override bool Equals(object obj)
        {
            return obj is Position other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Latitude.DecimalDegrees.GetHashCode() ^ (Longitude.DecimalDegrees.GetHashCode() * 397);
        }
    }
}
