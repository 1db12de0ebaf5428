/*
 * Reads and writes positions in several formats, chosen by file extension. .mpos and .mcor are
 * GeoJSON feature collections, .cor is tab-separated with separate date and time columns, and .txt
 * is handed to BelvarexPositionFileAccessor. TryReadFile can also find a file given without an
 * extension by probing candidate extensions. ReadFile and WriteFile take the extension straight
 * from the path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GeoJSON.Net.Feature;
using GalsaTro.OBNEVAN.Files.Exceptions;
using Newtonsoft.Json;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public partial class PositionAccessor : IPositionAccessor
    {
        /// <summary>
        /// Returns false only for an unknown extension, leaving positions null; exceptions from the
        /// readers are not caught. With isFullName false and no ext, an existing path uses its own
        /// extension and a missing one is probed. With isFullName true and no ext, the path's own
        /// extension is used. A non-empty ext is taken as given, without a leading dot, and the
        /// path is left unchanged.
        /// </summary>
        public bool TryReadFile(string filePath, out IList<IPosition> positions, 
                                bool isFullName = false, string ext = "")
        {
            // Assigned first so the out parameter is set even on the false return.
            positions = null;

            string extension = ext;
            string path = filePath;
            
            if (!isFullName && String.IsNullOrEmpty(ext))
            {
                if (File.Exists(filePath))
                {
                    extension = Path.GetExtension(filePath).ToLower().TrimStart('.');
                }
                else
                {
                    // Probe order decides ties: for 'survey', if both 'survey.cor' and
                    // 'survey.txt' exist, the .cor file is read. If none exists, extension stays
                    // empty and the switch below returns false.
                    if (File.Exists(filePath + ".cor")) { extension = "cor"; }
                    else if (File.Exists(filePath + ".txt")) { extension = "txt"; }
                    else if (File.Exists(filePath + ".mcor")) { extension = "mcor"; }
                    else if (File.Exists(filePath + ".mpos")) { extension = "mpos"; }

                    // The found extension is appended so the reader opens the real file.
                    path = filePath + "." + extension;
                }
            }
            else if (String.IsNullOrEmpty(ext))
            {
                extension = Path.GetExtension(filePath).ToLower().TrimStart('.');
            }

            // Extensions here have no leading dot, unlike the switches in ReadFile and WriteFile.
            switch (extension)
            {
                case "mpos":
                case "mcor":
                    positions = ReadGeoJson(path);
                    break;
                case "cor":
                    positions = ReadObnevanPositionFormat(path);
                    break;
                case "txt":
                    positions = ReadBelvarexPositionFormat(path);
                    break;
                default:
                    return false;
            }

            return true;
        }

        public List<IPosition> ReadFile(string filePath)
        {
            List<IPosition> positions = null;
            
            // GetExtension keeps the dot, so the cases include it; an unknown extension returns
            // null, not an empty list.
            string extension = Path.GetExtension(filePath).ToLower();

            switch (extension)
            {
                case ".mpos" :
                case ".mcor":
                    positions = ReadGeoJson(filePath);
                    break;
                case ".cor":
                    positions = ReadObnevanPositionFormat(filePath);
                    break;
                case ".txt":
                    positions = ReadBelvarexPositionFormat(filePath);
                    break;
            }

            return positions;
        }

        public void WriteFile(string filePath, IList<IPosition> positions)
        {
            // An unrecognized extension writes nothing and raises no error.
            string extension = Path.GetExtension(filePath).ToLower();

            switch (extension)
            {
                case ".mpos" : case ".mcor" :
                    WriteGeoJson(filePath, positions);
                    break;
                case ".cor" :
                    WriteCorFile(filePath, positions);
                    break;
                case ".txt" :
                    WriteBelvarexPositionFormat(filePath, positions);
                    break;
            }
        }

        // --------------------------- .txt files (Belvarex) ---------------------------
        
        public List<IPosition> ReadBelvarexPositionFormat(string filePath)
        {
            BelvarexPositionFileAccessor belvarexPositionFileAccessor = new BelvarexPositionFileAccessor();
            return belvarexPositionFileAccessor.ReadFile(filePath);
        }
        
        public void WriteBelvarexPositionFormat(string filePath, IList<IPosition> positions)
        {
            BelvarexPositionFileAccessor belvarexPositionFileAccessor = new BelvarexPositionFileAccessor();
            belvarexPositionFileAccessor.WriteFile(filePath, positions);
        }
        
        // --------------------------- .mpos and .mcor (GeoJson) ---------------------------
        
        private List<IPosition> ReadGeoJson(string filePath)
        {
            // A missing file yields an empty list.
            var positions = new List<IPosition>();
            
            if (File.Exists(filePath))
            {
                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    FeatureCollection coordinates =
                        JsonConvert.DeserializeObject<FeatureCollection>(sr.ReadToEnd());

                    // Each feature's geometry is cast to Point, so any other geometry type throws
                    // InvalidCastException. A missing altitude becomes 0.
                    foreach (Feature coordinate in coordinates.Features)
                    {
                        var lat = ((GeoJSON.Net.Geometry.Point)coordinate.Geometry).Coordinates.Latitude;
                        var lon = ((GeoJSON.Net.Geometry.Point)coordinate.Geometry).Coordinates.Longitude;
                        var ele = ((GeoJSON.Net.Geometry.Point)coordinate.Geometry).Coordinates.Altitude ?? 0;

                        DateTime time;
                        try
                        {
                            // The value is used directly when the JSON reader already produced a
                            // DateTime; otherwise its text is converted with invariant formatting.
                            // A missing key, a null value or bad text all land in the catch,
                            // giving DateTime.MinValue.
                            time = coordinate.Properties["PositionTime"] as DateTime? ??
                                   Convert.ToDateTime(coordinate.Properties["PositionTime"].ToString(),
                                       DateTimeFormatInfo.InvariantInfo);
                        }
                        catch
                        {
                            time = default;
                        }
                        
                        Position position;

                        if (coordinate.Properties.ContainsKey("TraceNumber"))
                        {
                            // Json.NET stores integer values as boxed long, so the value is
                            // unboxed as long before narrowing to uint. A value of another type
                            // throws InvalidCastException, which is not caught here.
                            var traceNumber = (uint)(long)coordinate.Properties["TraceNumber"];
                            position = new Position(lat, lon, ele, time, traceNumber); 
                        }
                        else
                        {
                            position = new Position(lat, lon, ele, time); 
                        }

                        positions.Add(position);
                    }
                }
            }

            return positions;
        }
        
        
        // --------------------------- .cor files (OBNEVAN Position Format) ---------------------------

        private List<IPosition> ReadObnevanPositionFormat(string filePath)
        {
            // There is no existence check, so a missing file throws FileNotFoundException. Columns
            // read are 0 trace number, 1 date, 2 time, 3 latitude, 5 longitude and 7 elevation;
            // columns 4 and 6 are ignored.
            string[] coordinateList = File.ReadAllLines(filePath);
            char[] fileDelimiter = new char[] {'\t'};

            List<IPosition> points = new List<IPosition>();
            
            foreach (var line in coordinateList)
            {
                string[] columns = line.Split(fileDelimiter);

                // The trace number uses the current culture, while the coordinates use the
                // invariant culture, so '.' is their decimal separator.
                uint traceNumber = Convert.ToUInt32(columns[0]);
                // Date and time are joined with a space to fit the patterns Parsinator tries.
                DateTime time = Parsinator(columns[1] + " " + columns[2]);
                double lat = Convert.ToDouble(columns[3], CultureInfo.InvariantCulture);
                double lon = Convert.ToDouble(columns[5], CultureInfo.InvariantCulture);
                double elev = Convert.ToDouble(columns[7], CultureInfo.InvariantCulture);

                points.Add(new Position(lat, lon, elev, time, traceNumber));
            }

            return points;
        }

        private DateTime Parsinator(string possibleDateTime)
        {
                

            // Tries 'yyyy-MM-dd HH:mm:ss:ff', then 'yyyy/M/d HH:mm:ss:ff', then a free parse in
            // the current culture. In both exact patterns a colon precedes two fraction digits, so
            // ':89' means 0.89 seconds.
            if (!DateTime.TryParseExact(possibleDateTime, "yyyy-MM-dd HH:mm:ss:ff", 
                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out DateTime date) 
                
                && !DateTime.TryParseExact(possibleDateTime, "yyyy/M/d HH:mm:ss:ff", 
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date) 
                
                && !DateTime.TryParse(possibleDateTime, out date))
            {
                // Thrown only when all three attempts fail; it aborts the whole .cor read.
                throw new PositionAccessorException("Cannot parse COR file date");
            }

            return date;
        }
    }
}
