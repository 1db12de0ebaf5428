/*
 * Reads and writes a tab-separated position text format. The file has a header block of lines
 * starting with '#', one of which names the culture used for numbers, then one eight-column line
 * per position. ReadFile turns each data line into a BelvarexPosition. WriteFile writes a fixed
 * header and culture, then serializes any IPosition, writing zero for the motion columns when an
 * item is not a BelvarexPosition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public class BelvarexPositionFileAccessor : IPositionAccessor
    {
        public List<IPosition> ReadFile(string filePath)
        {
            List<IPosition> positions = new List<IPosition>();
            // A missing file yields an empty list rather than an exception.
            if (File.Exists(filePath))
            {
                var positionLines = File.ReadAllLines(filePath);
                // The culture name is the text after '=' on the first '#Culture' line. If no such
                // line exists, First throws InvalidOperationException, so a file without that
                // header cannot be read.
                CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture(positionLines.First(x => x.StartsWith("#Culture")).Split('=')[1]);
                foreach (var line in positionLines)
                {
                    // Every '#' line is skipped, including the column header and the format
                    // version.
                    if (!line.StartsWith("#"))
                    {
                        // Columns are index, time, latitude, longitude, elevation, velocity,
                        // heading and heading rate. A line with fewer than eight columns throws
                        // IndexOutOfRangeException, and an empty line throws FormatException from
                        // the index parse.
                        var parts = line.Split('\t');
                        var index = UInt32.Parse(parts[0],cultureInfo);
                        var lat = Double.Parse(parts[2],cultureInfo);
                        var lon = Double.Parse(parts[3],cultureInfo);
                        var ele = Double.Parse(parts[4],cultureInfo);
                        var vel = Double.Parse(parts[5],cultureInfo);
                        var head = Double.Parse(parts[6],cultureInfo);
                        var headRate = Double.Parse(parts[7],cultureInfo);

                        DateTime dateTime;
                        try
                        {
                            // The timestamp is parsed invariantly, whatever the #Culture header
                            // says. AssumeUniversal plus AdjustToUniversal keeps it in UTC,
                            // matching the 'Z' suffix WriteFile adds.
                            dateTime = DateTime.Parse(parts[1], CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                        }
                        catch (Exception)
                        {
                            // An unparseable timestamp becomes DateTime.MinValue instead of
                            // failing the whole file.
                            dateTime = default;
                        }
                        
                        var position = new BelvarexPosition(lat, lon, ele, dateTime, index, vel, head, headRate);
                        positions.Add(position);
                    }
                }

            }

            return positions;
        }

        public void WriteFile(string filePath, IList<IPosition> positions)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("#Index\tDateTime\tLatitude\tLongitude\tElevation\tVelocity\tHeading\tHeadingRate");
            sb.AppendLine("#FormatVersion=1.0");
            // This header must name the same culture as ci, because ReadFile parses the numbers
            // with whatever culture this line names.
            sb.AppendLine("#Culture=ja-JP");
            CultureInfo ci = CultureInfo.CreateSpecificCulture("ja-JP");

            foreach (var position in positions)
            {
                double vel = 0;
                double head = 0;
                double headRate = 0;

                // Only BelvarexPosition carries motion data; any other IPosition gets 0 in those
                // three columns.
                if (position is BelvarexPosition belvarexPosition)
                {
                    vel = belvarexPosition.Velocity;
                    head = belvarexPosition.Heading;
                    headRate = belvarexPosition.HeadingRate;
                }

                // A null TraceNumber is written as 0. The time is written with four fractional
                // digits and a literal 'Z', formatted from the value as stored, e.g.
                // 'T03:04:05.1234Z' for the time part.
                sb.AppendLine(
                    $"{position.TraceNumber.GetValueOrDefault()}\t" +
                    $"{position.TimeStamp.ToString("yyyy-MM-ddTHH:mm:ss.ffff", ci)}Z" + "\t" +
                    $"{position.Latitude.ToString(ci)}" + "\t" +
                    $"{position.Longitude.ToString(ci)}" + "\t" +
                    $"{position.Altitude.ToString(ci)}" + "\t" +
                    $"{vel.ToString(ci)}\t" +
                    $"{head.ToString(ci)}\t" +
                    $"{headRate.ToString(ci)}"
                    
                );
                
            }
            
            // The whole file is built in memory and written in one call, replacing any existing
            // file.
            File.WriteAllText(filePath,sb.ToString());
        }
    }
}
