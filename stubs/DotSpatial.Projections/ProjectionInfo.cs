// Stand-in for DotSpatial.Projections.ProjectionInfo (DotSpatial.Projections package): one
// coordinate system, held as a ProjNET coordinate system. FromEpsgCode knows the codes ProjNET
// builds without a database: 4326 (WGS84), 3857 (Web Mercator) and 32601-32660 / 32701-32760
// (WGS84 / UTM north / south); any other code is refused.
using System;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public class ProjectionInfo
    {
        internal ProjectionInfo(CoordinateSystem coordinateSystem)
        {
            CoordinateSystem = coordinateSystem;
            AuthorityCode = (int)coordinateSystem.AuthorityCode;
            IsLatLon = coordinateSystem is GeographicCoordinateSystem;
            ScaleFactor = coordinateSystem is ProjectedCoordinateSystem projected
                ? projected.Projection.GetParameter("scale_factor")?.Value ?? 1.0
                : 1.0;
        }

        internal CoordinateSystem CoordinateSystem { get; }

        public int AuthorityCode { get; set; }

        /// <summary>
        /// True for a geographic system: its points are longitude, latitude in degrees.
        /// </summary>
        public bool IsLatLon { get; set; }

        /// <summary>
        /// Scale factor at the projection's origin (1 for a geographic system).
        /// </summary>
        public double ScaleFactor { get; }

        public static ProjectionInfo FromEpsgCode(int epsgCode)
        {
            if (epsgCode == 4326) return new ProjectionInfo(GeographicCoordinateSystem.WGS84);
            if (epsgCode == 3857) return new ProjectionInfo(ProjectedCoordinateSystem.WebMercator);
            if (epsgCode > 32600 && epsgCode <= 32660) return new ProjectionInfo(ProjectedCoordinateSystem.WGS84_UTM(epsgCode - 32600, true));
            if (epsgCode > 32700 && epsgCode <= 32760) return new ProjectionInfo(ProjectedCoordinateSystem.WGS84_UTM(epsgCode - 32700, false));
            throw new NotSupportedException($"EPSG:{epsgCode} is not a coordinate system known here.");
        }
    }
}
