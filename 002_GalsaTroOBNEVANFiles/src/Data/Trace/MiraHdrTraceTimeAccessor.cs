/*
 * Writes and reads trace-time files as comma-separated lines: trace number, timestamp to
 * milliseconds, and a microseconds value with one decimal place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    public class MiraHdrTraceTimeAccessor : ITraceTimeAccessor
    {
        /// <summary>
        /// append defaults to true, so repeated calls extend the file. The timestamp is formatted
        /// with the current culture; the microseconds always use the invariant culture.
        /// </summary>
        public void WriteTraceTimes(string fileName, IList<MiraHdrTraceTime> traceTimes, bool append = true)
        {
            using (StreamWriter streamWriter = new StreamWriter(fileName, append))
            {
                foreach (MiraHdrTraceTime traceTime in traceTimes)
                {
                    streamWriter.WriteLine(traceTime.TraceNumber.ToString() + "," +
                                           traceTime.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," +
                                           traceTime.MicroSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                }
            }
        }

        public IList<ITraceTime> ReadTraceTimes(string fileName)
        {
            List<ITraceTime> traceTimes = new List<ITraceTime>();

            // A missing file yields an empty list.
            if (File.Exists(fileName))
            {
                var timeLines = File.ReadAllLines(fileName);
                foreach (var line in timeLines)
                {
                    var parts = line.Split(',');
                    // Trace number and timestamp parse with the current culture and microseconds
                    // invariantly; a blank or short line throws.
                    uint traceNumber = uint.Parse(parts[0]);
                    DateTime timeStamp = DateTime.Parse(parts[1]);
                    double microSeconds = double.Parse(parts[2], CultureInfo.InvariantCulture);

                    traceTimes.Add(new MiraHdrTraceTime(traceNumber, timeStamp, microSeconds));
                }
            }

            return traceTimes;
        }
    }
}
