// Stand-in for GeoJSON.Net.Geometry.Position (GeoJSON.Net package): built latitude first; written
// to JSON as [longitude, latitude] or [longitude, latitude, altitude].
namespace GeoJSON.Net.Geometry
{
    public class Position : IPosition
    {
        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public double? Altitude { get; }
    }
}
