/*
 * Exports a single profile without a swath. ConvertSingle takes a base name and reads the .rd7
 * samples, .rad settings and .cor positions beside it, then writes a SEG-Y file whose trace
 * headers are checked byte by byte. The first test has a trace without a position between two that
 * have one, exported in UTM and then in degrees. The second gives one position to three traces.
 * Temporary folders are made per test and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalsaTro.OBNEVAN.Files;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.Settings;
using Xunit;

namespace MIRAController.Tests.Files
{
    public class SegySingleProfileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "single-" + Guid.NewGuid().ToString("N"));

        public SegySingleProfileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Reads a big-endian Int32 at a byte offset, as the SEG-Y file stores it; the Int16 fields
        /// below are read inline the same way.
        /// </summary>
        private static int Int32At(byte[] file, int offset) => (file[offset] << 24) | (file[offset + 1] << 16) | (file[offset + 2] << 8) | file[offset + 3];

        [Fact]
        public void SegyFromOneProfileFillsTheTraceWithoutPosition()
        {
            var baseName = Path.Combine(folder, "line_004");
            // One channel with three traces, each of SwathFolder.Samples Int32 samples.
            SwathFolder.WriteRd7(baseName + ".rd7", 1, 3);
            SwathFolder.WriteYaml(baseName + ".rad", new Dictionary<string, object> { { "SAMPLES", SwathFolder.Samples }, { "FREQUENCY", 6400.0 } });
            var time = new DateTime(2024, 5, 6, 15, 0, 0);
            // positions of traces 1 and 3 only, 2 m apart along 15°E
            new PositionAccessor().WriteFile(baseName + ".cor", new List<IPosition>
            {
                new Position(59.0, 15.0, 30, time, 1),
                new Position(59.0 + 2 / 111412.0, 15.0, 30, time.AddSeconds(2), 3)
            });
            var output = Path.Combine(folder, "line_004.sgy");

            new SEGY<int>(new SEGYOptions { OutputFilePath = output, RdType = RdFileType.Rd7, UseUTMCoordinates = true },
                new SettingsAccessor<RADFile>()).ConvertSingle(baseName);

            var file = File.ReadAllBytes(output);
            // Each trace is a 240-byte header plus 2 bytes per sample, so 256 bytes for 8 samples;
            // three traces after the 3600 header bytes make 4368 bytes.
            const int traceLength = 240 + SwathFolder.Samples * 2;
            Assert.Equal(3600 + 3 * traceLength, file.Length);
            // The second 80-character card of the text header starts at byte 80 and holds the
            // source .rd7 path, padded or cut to 80 characters.
            Assert.Equal(("C 02 Converted from file;  " + baseName + ".rd7").PadRight(80).Substring(0, 80), Encoding.ASCII.GetString(file, 80, 80));
            // Northing sits at byte 76 of a trace header and easting at byte 72; traces are
            // numbered from 1.
            int Northing(int trace) => Int32At(file, 3600 + (trace - 1) * traceLength + 76);
            // Traces 1 and 3 are 2 m apart, which is about 200 in centimetre units. Trace 2 has no
            // position of its own and lands about 100 past trace 1, halfway between its
            // neighbours.
            Assert.InRange(Northing(3) - Northing(1), 199, 201);
            Assert.InRange(Northing(2) - Northing(1), 99, 101);
            // 15°E is the central meridian of UTM zone 33, so the easting is the 500000 m false
            // easting in centimetres.
            Assert.Equal(50000000, Int32At(file, 3600 + traceLength + 72));
            // Bytes 4 to 7 hold the sequence number in the file; the second trace carries 2.
            Assert.Equal(2, Int32At(file, 3600 + traceLength + 4));

            // latitude and longitude in degrees, scaled as the header's scalar (-10000) says
            new SEGY<int>(new SEGYOptions { OutputFilePath = output, RdType = RdFileType.Rd7, UseUTMCoordinates = false },
                new SettingsAccessor<RADFile>()).ConvertSingle(baseName);
            file = File.ReadAllBytes(output);
            // The -10000 scalar at bytes 70 and 71 means stored values are divided by 10000, so
            // trace 1 at 15.0°E and 59.0°N is stored as 150000 and 590000.
            Assert.Equal(-10000, (short)((file[3600 + 70] << 8) | file[3600 + 71]));
            Assert.Equal((150000, 590000), (Int32At(file, 3600 + 72), Int32At(file, 3600 + 76)));
        }

        [Fact]
        public void SegyFromOneProfileWithOnePositionGivesItToEveryTrace()
        {
            var baseName = Path.Combine(folder, "line_005");
            SwathFolder.WriteRd7(baseName + ".rd7", 1, 3);
            SwathFolder.WriteYaml(baseName + ".rad", new Dictionary<string, object> { { "SAMPLES", SwathFolder.Samples }, { "FREQUENCY", 6400.0 } });
            // Only trace 2 has a position, so traces 1 and 3 fall outside any interval between two
            // positions.
            new PositionAccessor().WriteFile(baseName + ".cor", new List<IPosition> { new Position(59.0, 15.0, 30, new DateTime(2024, 5, 6, 15, 0, 0), 2) });
            var output = Path.Combine(folder, "line_005.sgy");

            new SEGY<int>(new SEGYOptions { OutputFilePath = output, RdType = RdFileType.Rd7, UseUTMCoordinates = false },
                new SettingsAccessor<RADFile>()).ConvertSingle(baseName);

            var file = File.ReadAllBytes(output);
            const int traceLength = 240 + SwathFolder.Samples * 2;
            // Every trace, before and after the sole position, carries 15°E and 59°N at the -10000
            // scalar.
            for (int trace = 0; trace < 3; trace++)
                Assert.Equal((150000, 590000), (Int32At(file, 3600 + trace * traceLength + 72), Int32At(file, 3600 + trace * traceLength + 76)));
        }
    }
}
