// Stand-in for DotSpatial.Projections.KnownCoordinateSystems (DotSpatial.Projections package):
// Geographic.World.WGS1984, Projected.World.WebMercator and Projected.UtmWgs1984.GetProjection
// ("WGS1984UTMZone<zone><N|S>"). Every call gives a new ProjectionInfo, so changing one does not
// change the next.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;

namespace DotSpatial.Projections
{
    public static class KnownCoordinateSystems
    {
        public static GeographicSystems Geographic { get; } = new GeographicSystems();

        public static ProjectedSystems Projected { get; } = new ProjectedSystems();
    }

    public class GeographicSystems
    {
        public GeographicWorld World { get; } = new GeographicWorld();
    }

    public class GeographicWorld
    {
        public ProjectionInfo WGS1984 => new ProjectionInfo(GeographicCoordinateSystem.WGS84);
    }

    public class ProjectedSystems
    {
        public ProjectedWorld World { get; } = new ProjectedWorld();

        public UtmWgs1984Systems UtmWgs1984 { get; } = new UtmWgs1984Systems();
    }

    public class ProjectedWorld
    {
        public ProjectionInfo WebMercator => new ProjectionInfo(ProjectedCoordinateSystem.WebMercator);
    }

    public class UtmWgs1984Systems
    {
        private static readonly Regex ZoneName = new Regex(@"^WGS1984UTMZone(\d{1,2})([NS])$");

        /// <summary>
        /// The WGS84 / UTM zone named like "WGS1984UTMZone33N" (zone 1 to 60, N or S).
        /// </summary>
        public ProjectionInfo GetProjection(string name)
        {
            var match = ZoneName.Match(name ?? "");
            var zone = match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            if (zone < 1 || zone > 60) throw new ArgumentException($"'{name}' names no WGS84 UTM zone.", nameof(name));
            return new ProjectionInfo(ProjectedCoordinateSystem.WGS84_UTM(zone, match.Groups[2].Value == "N"));
        }
    }
}
