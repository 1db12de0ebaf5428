// Stand-in for GeoJSON.Net.Geometry.IPosition (GeoJSON.Net package): one coordinate in degrees,
// with an optional altitude.
namespace GeoJSON.Net.Geometry
{
    public interface IPosition
    {
        double Latitude { get; }

        double Longitude { get; }

        double? Altitude { get; }
    }
}
