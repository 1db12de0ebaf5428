// Stand-in for GeoJSON.Net.Geometry.Polygon (GeoJSON.Net package): rings given as line strings,
// {"type":"Polygon","coordinates":[[[lon,lat],...],...]}. No ring is also allowed (an empty polygon).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    [JsonConverter(typeof(GeometryConverter))]
    public class Polygon : IGeometryObject
    {
        public Polygon(IEnumerable<LineString> coordinates)
        {
            if (coordinates == null) throw new ArgumentNullException(nameof(coordinates));
            Coordinates = new ReadOnlyCollection<LineString>(coordinates.ToList());
        }

        public GeoJSONObjectType Type => GeoJSONObjectType.Polygon;

        public ReadOnlyCollection<LineString> Coordinates { get; }
    }
}
