// Part of the stand-in for the GeoJSON.Net package: writes and reads the geometry objects
// (Point, LineString, Polygon) as GeoJSON with Newtonsoft.Json. Positions are [lon, lat] or
// [lon, lat, alt].
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry
{
    internal class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IGeometryObject).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var geometry = (IGeometryObject)value;
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(geometry.Type.ToString());
            writer.WritePropertyName("coordinates");
            // This stub writes only these three geometries; GeoJSON.Net also writes MultiPoint,
            // MultiLineString, MultiPolygon and GeometryCollection.
            switch (geometry)
            {
                case Point point:
                    WritePosition(writer, point.Coordinates);
                    break;
                case LineString lineString:
                    WriteLine(writer, lineString);
                    break;
                case Polygon polygon:
                    writer.WriteStartArray();
                    foreach (var ring in polygon.Coordinates) WriteLine(writer, ring);
                    writer.WriteEndArray();
                    break;
                default:
                    throw new JsonSerializationException($"Unsupported geometry {value.GetType()}.");
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null) return null;

            var type = (string)token["type"];
            var coordinates = token["coordinates"] as JArray
                              ?? throw new JsonSerializationException("A geometry needs a coordinates array.");
            // This stub reads only Point, LineString and Polygon, and throws for any other type;
            // GeoJSON.Net also reads MultiPoint, MultiLineString, MultiPolygon and
            // GeometryCollection.
            switch (type)
            {
                case nameof(GeoJSONObjectType.Point):
                    return new Point(ReadPosition(coordinates));
                case nameof(GeoJSONObjectType.LineString):
                    return ReadLine(coordinates);
                case nameof(GeoJSONObjectType.Polygon):
                    return new Polygon(coordinates.Select(ring => ReadLine((JArray)ring)));
                default:
                    throw new JsonSerializationException($"Unsupported geometry type '{type}'.");
            }
        }

        private static void WriteLine(JsonWriter writer, LineString lineString)
        {
            writer.WriteStartArray();
            foreach (var position in lineString.Coordinates) WritePosition(writer, position);
            writer.WriteEndArray();
        }

        private static void WritePosition(JsonWriter writer, IPosition position)
        {
            writer.WriteStartArray();
            writer.WriteValue(position.Longitude);
            writer.WriteValue(position.Latitude);
            if (position.Altitude.HasValue) writer.WriteValue(position.Altitude.Value);
            writer.WriteEndArray();
        }

        private static LineString ReadLine(JArray positions)
        {
            return new LineString(positions.Select(p => ReadPosition((JArray)p)).ToList<IPosition>());
        }

        private static Position ReadPosition(JArray position)
        {
            if (position.Count < 2) throw new JsonSerializationException("A position needs longitude and latitude.");
            double? altitude = position.Count > 2 ? (double?)position[2] : null;
            return new Position((double)position[1], (double)position[0], altitude);
        }
    }
}
