// Stand-in for GeoJSON.Net.Feature.FeatureCollection (GeoJSON.Net package): a list of features,
// {"type":"FeatureCollection","features":[...]}.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GeoJSON.Net.Feature
{
    public class FeatureCollection
    {
        [JsonConstructor]
        public FeatureCollection(List<Feature> features)
        {
            // A null list gives an empty collection; GeoJSON.Net throws ArgumentNullException.
            Features = features ?? new List<Feature>();
        }

        [JsonProperty("type", Order = 1)]
        [JsonConverter(typeof(StringEnumConverter))]
        public GeoJSONObjectType Type => GeoJSONObjectType.FeatureCollection;

        [JsonProperty("features", Order = 2)]
        public List<Feature> Features { get; }
    }
}
