// Stand-in for GeoJSON.Net.Geometry.LineString (GeoJSON.Net package): a line through positions in
// order, {"type":"LineString","coordinates":[[lon,lat],...]}.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    [JsonConverter(typeof(GeometryConverter))]
    public class LineString : IGeometryObject
    {
        public LineString(IEnumerable<IPosition> coordinates)
        {
            if (coordinates == null) throw new ArgumentNullException(nameof(coordinates));
            // This stub accepts fewer than two positions; GeoJSON.Net throws for them.
            Coordinates = new ReadOnlyCollection<IPosition>(coordinates.ToList());
        }

        public GeoJSONObjectType Type => GeoJSONObjectType.LineString;

        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }
}
