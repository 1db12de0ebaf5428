using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public partial class PositionAccessor
    {
        // --------------------------- .mpos and .mcor (GeoJson) ---------------------------

        /// <summary>
        /// Writes a FeatureCollection of points [lon, lat, alt] with the properties PositionTime
        /// and, where the position has one, TraceNumber.
        /// </summary>
        private void WriteGeoJson(string filePath, IList<IPosition> positions)
        {
            var features = positions.Select(position =>
            {
                var properties = new Dictionary<string, object> { { "PositionTime", position.TimeStamp } };
                if (position.TraceNumber.HasValue) properties.Add("TraceNumber", position.TraceNumber.Value);

                return new Feature(new Point(new GeoJSON.Net.Geometry.Position(position.Latitude, position.Longitude, position.Altitude)), properties);
            }).ToList();

            File.WriteAllText(filePath, JsonConvert.SerializeObject(new FeatureCollection(features)));
        }

        // --------------------------- .cor files (OBNEVAN Position Format) ---------------------------

        /// <summary>
        /// One tab-separated line per position: trace, yyyy-MM-dd, HH:mm:ss:ff, latitude, N/S,
        /// longitude, E/W, elevation. Numbers use '.'; latitude and longitude keep their sign.
        /// </summary>
        private void WriteCorFile(string filePath, IList<IPosition> positions)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var position in positions)
            {
                sb.Append(position.TraceNumber.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(position.TimeStamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(position.TimeStamp.ToString("HH:mm:ss:ff", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(position.Latitude.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(position.Latitude < 0 ? 'S' : 'N').Append('\t')
                  .Append(position.Longitude.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                  .Append(position.Longitude < 0 ? 'W' : 'E').Append('\t')
                  .Append(position.Altitude.ToString("R", CultureInfo.InvariantCulture))
                  .AppendLine();
            }

            File.WriteAllText(filePath, sb.ToString());
        }
    }
}
