// Stand-in for GeoJSON.Net.GeoJSONObjectType (GeoJSON.Net package): the "type" member of the
// GeoJSON objects this stand-in writes and reads.
namespace GeoJSON.Net
{
    public enum GeoJSONObjectType
    {
        Point,
        LineString,
        Polygon,
        Feature,
        FeatureCollection
    }
}
