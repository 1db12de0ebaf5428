using System;
using System.Collections.Generic;
using System.IO;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace MIRAController.Tests.Files
{
    /// <summary>
    /// A small swath written in a temporary folder in the layout the controller leaves: the swath
    /// settings Field_A_007.yml (YAML of the project settings), per channel Field_A_007_00N.RAD
    /// (YAML of the channel settings) and .rd7 (Int32 samples), raw GNSS .mpos and trace positions
    /// .mcor (GeoJSON as the controller writes them) and trace times .mtts.
    /// Two transmitters and two receivers; the channels T2:R1 and T1:R2 are selected, so profile 1
    /// is T2:R1 (midpoint X -0.25) and profile 2 is T1:R2 (X +0.25), both 0.1 m ahead of the GNSS
    /// antenna. The track runs north along 15°E from 59°N, 0.5 m per trace. Given a folder named
    /// after the project ("Field_A"), the swath is swath 7 of that project.
    /// </summary>
    internal sealed class SwathFolder : IDisposable
    {
        public const int Samples = 8;
        public const int Traces = 5;
        public const double SamplingFrequency = 6400;
        public const double StartLatitude = 59.0;
        public const double Longitude = 15.0;
        public static readonly DateTime StartTime = new DateTime(2024, 5, 6, 14, 30, 15, 0, DateTimeKind.Utc);

        public SwathFolder(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "swath-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Stem = Path.Combine(Folder, "Field_A_007");

            WriteYaml(SettingsPath, new Dictionary<string, object>
            {
                { "MIRA PROJECT HEADER VERSION", 1 },
                { "SYSTEM FIRMWARE VERSIONS", new[] { new Dictionary<string, object> { { "NAME", "Master" }, { "VERSION", "1.2.3" } } } },
                { "MEASUREMENT DIRECTION", "Forward" },
                { "TX IN FRONT", true },
                { "GPS Y OFFSET", 0.1f },
                { "GPS X OFFSET", 0f },
                { "COMMENTS", "\t" },
                { "TRIGGER PROPERTYS", new Dictionary<string, object> { { "SOURCE", "Wheel" }, { "VALUE", 5 } } },
                { "DISTANCE BETWEEN TRACES", 0.5 },
                { "SAMPLING FREQUENCY", SamplingFrequency },
                { "SAMPLES", Samples },
                { "RUNS", 32 },
                { "SELECTED CHANNELS", new[] { "T1:R2", "T2:R1" } },
                { "TRANSMITTERS", new[] { Antenna(1, -0.5f, 0f), Antenna(2, 0.5f, 0f) } },
                { "RECIVERS", new[] { Antenna(1, -1f, 0.4f), Antenna(2, 1f, 0.4f) } },
                { "FREQUENCY", 400 }
            });

            for (int channel = 1; channel <= 2; channel++)
            {
                string channelStem = $"{Stem}_{channel:000}";
                WriteYaml(channelStem + ".RAD", new Dictionary<string, object>
                {
                    { "SAMPLES", Samples }, { "FREQUENCY", SamplingFrequency }, { "FREQUENCY STEPS", 1 },
                    { "OPERATOR", "\t" }, { "ANTENNAS", "500 Mhz shielded" }, { "TIMEWINDOW", Samples / SamplingFrequency * 1000 },
                    { "LAST TRACE", Traces }, { "CHANNELS", 2 }, { "CHANNEL CONFIGURATION", channel == 1 ? "T2:R1" : "T1:R2" }
                });
                WriteRd7(channelStem + ".rd7", channel);
            }

            var rawFixes = new List<Feature>();
            var tracePositions = new List<Feature>();
            var times = new List<string>();
            for (int trace = 1; trace <= Traces; trace++)
            {
                var time = StartTime.AddMilliseconds(250 * trace);
                rawFixes.Add(PositionFeature(TraceLatitude(trace), time, null));
                tracePositions.Add(PositionFeature(TraceLatitude(trace), time, trace));
                times.Add($"{trace},{time:yyyy-MM-dd HH:mm:ss.fff},0.0");
            }
            File.WriteAllText(Stem + ".mpos", JsonConvert.SerializeObject(new FeatureCollection(rawFixes)));
            File.WriteAllText(Stem + ".mcor", JsonConvert.SerializeObject(new FeatureCollection(tracePositions)));
            File.WriteAllLines(Stem + ".mtts", times);
        }

        public string Folder { get; }

        public string Stem { get; }

        public string SettingsPath => Stem + ".yml";

        /// <summary>
        /// Latitude of a trace on the track: 0.5 m north per trace (metres per degree of latitude at 59°N).
        /// </summary>
        public static double TraceLatitude(int trace) => StartLatitude + trace * 0.5 / 111412.0;

        /// <summary>
        /// The Int32 sample written; its high 16 bits are channel*100 + trace*10 + sample.
        /// </summary>
        public static int Sample(int channel, int trace, int sample) => ((channel * 100 + trace * 10 + sample) << 16) | 0x1234;

        public static void WriteRd7(string path, int channel, int traces = Traces)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                for (int trace = 1; trace <= traces; trace++)
                    for (int sample = 0; sample < Samples; sample++)
                        writer.Write(Sample(channel, trace, sample));
            }
        }

        public static void WriteYaml(string path, object content)
        {
            using (var writer = new StreamWriter(path))
            {
                new SerializerBuilder().Build().Serialize(writer, content);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private static Dictionary<string, object> Antenna(int id, float x, float y)
        {
            return new Dictionary<string, object> { { "ID", id }, { "X-POS", x }, { "Y-POS", y } };
        }

        /// <summary>
        /// A fix as the controller writes it: Point [lon, lat, alt], PositionTime, FixLevel and,
        /// when linked to a trace, TraceNumber.
        /// </summary>
        private static Feature PositionFeature(double latitude, DateTime time, int? trace)
        {
            var properties = new Dictionary<string, object> { { "PositionTime", time }, { "FixLevel", 4 } };
            if (trace.HasValue) properties.Add("TraceNumber", trace.Value);
            return new Feature(new Point(new Position(latitude, Longitude, 30.0)), properties);
        }
    }
}
