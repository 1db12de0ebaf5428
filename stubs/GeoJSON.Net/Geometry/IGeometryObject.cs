// Stand-in for GeoJSON.Net.Geometry.IGeometryObject (GeoJSON.Net package): the geometry of a
// feature.
namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
        GeoJSONObjectType Type { get; }
    }
}
