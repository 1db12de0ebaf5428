// Stand-in for DotSpatial.Projections.Reproject (DotSpatial.Projections package): reprojects
// points in place with ProjNET. Points are (x, y) pairs in xy; for a geographic system x is the
// longitude and y the latitude in degrees. All systems here share the WGS84 datum, so heights do
// not change and z is left as it is.
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public static class Reproject
    {
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest,
            int startIndex, int numPoints)
        {
            var transform = new CoordinateTransformationFactory()
                .CreateFromCoordinateSystems(source.CoordinateSystem, dest.CoordinateSystem).MathTransform;
            for (var i = startIndex; i < startIndex + numPoints; i++)
            {
                var x = xy[2 * i];
                var y = xy[2 * i + 1];
                transform.Transform(ref x, ref y);
                xy[2 * i] = x;
                xy[2 * i + 1] = y;
            }
        }
    }
}
