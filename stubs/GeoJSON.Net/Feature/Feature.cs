// Stand-in for GeoJSON.Net.Feature.Feature (GeoJSON.Net package): a geometry with properties,
// {"type":"Feature","id":...,"geometry":{...},"properties":{...}}.
using System.Collections.Generic;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GeoJSON.Net.Feature
{
    public class Feature
    {
        [JsonConstructor]
        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null, string id = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object>();
            Id = id;
        }

        [JsonProperty("type", Order = 1)]
        [JsonConverter(typeof(StringEnumConverter))]
        public GeoJSONObjectType Type => GeoJSONObjectType.Feature;

        [JsonProperty("id", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; }

        [JsonProperty("geometry", Order = 3)]
        [JsonConverter(typeof(GeometryConverter))]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties", Order = 4)]
        public IDictionary<string, object> Properties { get; }
    }
}
