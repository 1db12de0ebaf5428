/*
 * Runs one test project through each project converter and checks the files written, then runs two
 * filters on a swath profile. xUnit makes a new instance for each test, so the constructor builds
 * a fresh project under its own temporary folder and Dispose deletes it. Export runs one converter
 * into a folder named after it inside the project and adds its result text and counts to fields
 * that belong to that test alone. The static constructor puts settings into SimpleIoc once for the
 * whole class, before any converter runs. Expected samples come from Interleaved and are compared
 * with the exported binaries read back as 32-bit or 16-bit integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Swath;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;
using GalsaTro.OBNEVAN.Files.Settings;
using MIRAController.Converters.ProjectConverters;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Services.VisionProcessing;
using MIRAController.Tests.Files;
using MIRAController.Tests.Mira;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// A project "Field_A" holding swath 7 (tests/Files/SwathFolder) and its project settings file,
    /// exported into the folder ProjectService.ExportProject gives each converter:
    /// &lt;project&gt;\&lt;converter&gt;_&lt;project&gt;.
    /// </summary>
    public sealed class ExportTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form makes each instance's folder unique, so tests never share or
        /// overwrite a project; Dispose removes the whole tree, exports included.
        /// </summary>
        private readonly string _parent = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        private readonly SwathFolder _swath;
        /// <summary>
        /// Passed by ref to every ConvertProject call, so they add up across the exports of one
        /// test; a fresh instance per test starts them at "" and 0, so (1, 0) means exactly one
        /// swath converted.
        /// </summary>
        private string _info = "", _parts = "";
        private int _ok, _failed;

        static ExportTests()
        {
            // The channel offsets ask DirectionCalculator, which takes the program's IRdSettings
            // from SimpleIoc when first used (only its settings are read).
            if (!SimpleIoc.Default.IsRegistered<IRdSettings>())
            {
                var settings = new TestProject();
                settings.Dispose();
                SimpleIoc.Default.Register<IRdSettings>(() => settings);
            }
        }

        public ExportTests()
        {
            _project = Path.Combine(_parent, "Field_A");
            _swath = new SwathFolder(_project);
            File.Copy(_swath.SettingsPath, Path.Combine(_project, "Field_A.yml"));
            // The exporters look for "*.RD7" (on Windows the very files the controller writes).
            foreach (var rd7 in Directory.GetFiles(_project, "*.rd7"))
            {
                File.Copy(rd7, Path.ChangeExtension(rd7, ".RD7"));
            }
        }

        public void Dispose()
        {
            Directory.Delete(_parent, true);
        }

        /// <summary>
        /// "RSlicer", for example, gives &lt;project&gt;\RSlicer_Field_A, the folder that is
        /// returned for the assertions to read.
        /// </summary>
        private string Export(IProjectConverter converter, string name, bool usePositioning)
        {
            var to = Path.Combine(_project, name + "_Field_A");
            converter.ConvertProject(_project, to, ref _info, ref _ok, ref _failed, ref _parts, usePositioning);
            return to;
        }

        /// <summary>
        /// BinaryReader reads little-endian Int32 values until the stream ends; the method is lazy,
        /// so the file stays open until the caller has enumerated it, as Assert.Equal does in full.
        /// </summary>
        private static IEnumerable<int> Ints(string file)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length) yield return reader.ReadInt32();
            }
        }

        /// <summary>The samples of every trace, one trace of each channel after the other.</summary>
        private static IEnumerable<int> Interleaved(Func<int, int, int, int> sample)
        {
            // Trace is the outer loop and sample the inner one, giving trace 1 channel 1, trace 1
            // channel 2, trace 2 channel 1 and so on, Traces × 2 × Samples values in all.
            return from trace in Enumerable.Range(1, SwathFolder.Traces)
                   from channel in new[] { 1, 2 }
                   from s in Enumerable.Range(0, SwathFolder.Samples)
                   select sample(channel, trace, s);
        }

        [Fact]
        public void RSlicerExportHasHeaderSixteenBitTracesAndUtmPositions()
        {
            // Samples whose upper 16 bits lie near the top of the 16-bit range.
            foreach (var channel in new[] { 1, 2 })
            {
                // This overwrites the .RD7 copies made in the constructor, which are the files the
                // exporters look for.
                using (var writer = new BinaryWriter(File.Create($"{_swath.Stem}_{channel:000}.RD7")))
                {
                    for (int t = 1; t <= SwathFolder.Traces; t++)
                        for (int s = 0; s < SwathFolder.Samples; s++)
                            writer.Write(SwathFolder.Sample(channel, t, s) + (30000 << 16));
                }
            }

            var to = Export(new RSlicerConverter(), "RSlicer", true);

            // RSlicer pads the swath number to three digits in its result text; the SEG-Y test
            // expects "[7]" instead.
            Assert.Equal((1, 0), (_ok, _failed));
            Assert.Equal("Successfully converted (all) swaths [007]\n", _info);
            var rad = File.ReadAllLines(Path.Combine(to, "Field_A_007.RAD"));
            Assert.Contains("LAST TRACE: 10", rad);
            Assert.Contains("NUMBER_OF_CH: 2", rad);
            // Substring(13) drops "CH_X_OFFSETS:", which is 13 characters. Ordinal sorting makes
            // the check independent of channel order, and "-0.25" comes first because '-' sorts
            // before '0'.
            var xOffsets = rad.Single(l => l.StartsWith("CH_X_OFFSETS:")).Substring(13).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "-0.25", "0.25" }, xOffsets.OrderBy(x => x, StringComparer.Ordinal));
            // The whole line is compared, so the trailing space after the last offset is part of
            // the expected text.
            Assert.Equal("CH_Y_OFFSETS:0.1 0.1 ", rad.Single(l => l.StartsWith("CH_Y_OFFSETS:")));

            var rd3 = new List<short>();
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(to, "Field_A_007.RD3"))))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length) rd3.Add(reader.ReadInt16());
            }
            // Each Int16 read back must equal the upper half of the value written above, in the
            // trace-by-trace channel order that Interleaved yields.
            Assert.Equal(Interleaved((c, t, s) => 30000 + c * 100 + t * 10 + s), rd3.Select(x => (int)x));

            var pos = File.ReadAllLines(Path.Combine(to, "Field_A_007_G01.pos"));
            Assert.Equal("UNITS:m", pos[0]);
            var fields = pos.Skip(1).Select(l => l.Split(' ')).ToList();
            // After the "UNITS:m" line there is one line per trace, numbered 1 to 5 in the first
            // field.
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, fields.Select(f => f[0]));
            // 15°E is the central meridian of UTM zone 33; the track runs 0.5 m north per trace.
            Assert.All(fields, f => Assert.Equal(("500000.00", "30.00"), (f[2], f[3])));
            var northings = fields.Select(f => double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)).ToList();
            Assert.InRange(northings[0], 6540000, 6550000);
            // Zip pairs each northing with the next, so five traces give four steps, and each must
            // be 0.5 m within 0.015.
            Assert.All(northings.Zip(northings.Skip(1), (a, b) => b - a), d => Assert.InRange(d, 0.485, 0.515));
        }

        [Fact]
        public void RSlicerExportWithoutPositioningLaysTheSwathAlongItsTraceSpacing()
        {
            // The swath's .mcor file is removed as well as usePositioning being false.
            File.Delete(_swath.Stem + ".mcor");

            var to = Export(new RSlicerConverter(), "RslicerWithoutPositioning", false);

            Assert.Equal((1, 0), (_ok, _failed));
            Assert.True(File.Exists(Path.Combine(to, "Field_A_007.RD3")));
            // five traces a channel, 0.5 m apart (wheel trigger)
            Assert.Equal(new[] { "UNITS:m", "1 0.00 0.000 0.00", "5 2.50 0.000 0.00" }, File.ReadAllLines(Path.Combine(to, "Field_A_007_G01.pos")));
        }

        [Fact]
        public void GprSliceExportInterleavesTheChannelsTraceByTrace()
        {
            var to = Export(new GPRSliceConverter(), "GPRSlice", true);

            Assert.Equal((1, 0), (_ok, _failed));
            // Unlike the RSlicer export, the samples keep their full 32-bit values and are only
            // reordered.
            Assert.Equal(Interleaved(SwathFolder.Sample), Ints(Path.Combine(to, "Field_A_007.RD7")));
            Assert.Equal(6, File.ReadAllLines(Path.Combine(to, "Field_A_007_G01.pos")).Length);
        }

        [Fact]
        public void SingleProfilesExportKeepsEveryChannelWithItsHeader()
        {
            var to = Export(new SingleProfilesConverter(), "SingleProfiles", true);

            Assert.Equal((1, 0), (_ok, _failed));
            foreach (var name in new[] { "Field_A_007_001.RD7", "Field_A_007_002.RD7", "Field_A_007_001.RAD", "Field_A_007_002.RAD" })
            {
                // Byte-for-byte equality shows that each channel file and its header are copied
                // unchanged.
                Assert.Equal(File.ReadAllBytes(Path.Combine(_project, name)), File.ReadAllBytes(Path.Combine(to, name)));
            }
            Assert.True(File.Exists(Path.Combine(to, "Field_A_007_G01.pos")));
        }

        [Fact]
        public void SegyExportWritesOneFilePerSwath()
        {
            var to = Export(new SEGYConverter(), "SEGY", true);

            Assert.Equal("Successfully converted (all) swaths [7]\n", _info);
            Assert.Equal((1, 0), (_ok, _failed));
            Assert.Equal(new[] { "Field_A_007.sgy" }, Directory.GetFiles(to).Select(Path.GetFileName));
            // SEG-Y has a 3200-byte text header and a 400-byte binary header, then for each trace
            // a 240-byte header and 2 bytes a sample, for both channels.
            Assert.Equal(3200 + 400 + 2 * SwathFolder.Traces * (240 + 2 * SwathFolder.Samples), new FileInfo(Path.Combine(to, "Field_A_007.sgy")).Length);
        }

        [Fact]
        public void BackgroundRemovalThenGainLeaveTheTraceToTraceChangeRamped()
        {
            var hdr = new SettingsAccessor<MIRAsoftHDRSettings>();
            // Reads the swath's settings file and takes profile 1 from it.
            var profile = new MiraHdrSwath<int>(hdr.ReadFile(_swath.SettingsPath, false), hdr, new PositionAccessor(), new MiraHdrTraceTimeAccessor()).GetProfile(1);

            // in the order the SEG-Y export filters: background removal over 500 traces, then gain
            new BackgroundRemoval(500).Filter(profile);
            new LinearGain().Filter(profile, 0.5, 2);

            // The background is the mean trace (that of trace 3); what is left grows 10 << 16 a
            // trace, and is multiplied by 0.5 per sample from sample 2 on.
            var traces = profile.GetCachedTraces();
            Assert.Equal(SwathFolder.Traces, traces.Count);
            for (int t = 1; t <= SwathFolder.Traces; t++)
            {
                // Multiplication binds tighter than <<, so this is ((t - 3) * 10) << 16: for t = 1
                // it is -20 << 16 = -1310720, and for t = 3 it is 0.
                var left = (t - 3) * 10 << 16;
                // Samples 0 and 1 stay at left. From sample 2 the value is (s - 2) * 0.5 * left,
                // truncated toward zero by the cast, so t = 1, s = 4 gives 2 * 0.5 * -1310720 =
                // -1310720, and s = 2 always gives 0.
                Assert.Equal(Enumerable.Range(0, SwathFolder.Samples).Select(s => s < 2 ? left : (int)((s - 2) * 0.5 * left)), traces[t - 1].Samples);
            }
        }
    }
}
