/*
 * Builds a fresh SwathFolder per test and checks how the file layer reads it: settings, channel
 * offsets, per-channel .rad headers and .rd7 or .rd3 traces. It also covers raw and interpolated
 * positions, trace times, a profile's trace cache, and the SEG-Y file exported from the whole
 * swath. OpenSwath reads the swath settings and passes them, with a position accessor and a
 * trace-time accessor, to MiraHdrSwath. WriteSegy feeds that swath to SEGY<int>.ConvertSwath.
 * SEG-Y fields are checked as big-endian integers at fixed byte offsets, and Dispose deletes the
 * folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalsaTro.OBNEVAN.Files;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Swath;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.Exceptions;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.Settings;
using Xunit;

namespace MIRAController.Tests.Files
{
    /// <summary>
    /// A swath folder as the controller leaves it, opened and exported the way the program's
    /// SEG-Y export does (SettingsAccessor, MiraHdrSwath&lt;int&gt;, SEGY&lt;int&gt; with Rd7 and UTM).
    /// </summary>
    public class SwathTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so tests that move, delete or add files each work on
        /// a folder of their own.
        /// </summary>
        private readonly SwathFolder swathFolder = new SwathFolder();
        private readonly SettingsAccessor<MIRAsoftHDRSettings> hdr = new SettingsAccessor<MIRAsoftHDRSettings>();

        public void Dispose()
        {
            swathFolder.Dispose();
        }

        private MiraHdrSwath<int> OpenSwath()
        {
            return new MiraHdrSwath<int>(hdr.ReadFile(swathFolder.SettingsPath, false), hdr, new PositionAccessor(), new MiraHdrTraceTimeAccessor());
        }

        private string WriteSegy()
        {
            // Rd7 makes the exporter read the Int32 .rd7 samples, and UTM gives projected
            // coordinates. The output lands in the swath folder, so Dispose removes it too.
            var options = new SEGYOptions
            {
                OutputFilePath = Path.Combine(swathFolder.Folder, "Field_A_007.sgy"),
                RdType = RdFileType.Rd7,
                UseUTMCoordinates = true
            };
            new SEGY<int>(options, new SettingsAccessor<RADFile>()).ConvertSwath(OpenSwath());
            return options.OutputFilePath;
        }

        private static int Int32At(byte[] file, int offset) => (file[offset] << 24) | (file[offset + 1] << 16) | (file[offset + 2] << 8) | file[offset + 3];

        private static short Int16At(byte[] file, int offset) => (short)((file[offset] << 8) | file[offset + 1]);

        [Fact]
        public void SegyFromSwathHasItsHeadersTracesAndSamples()
        {
            var file = File.ReadAllBytes(WriteSegy());

            const int traceLength = 240 + SwathFolder.Samples * 2;
            // Two profiles of five traces at 256 bytes each follow the 3200-byte text header and
            // the 400-byte binary header: 3600 + 10 × 256 = 6160 bytes.
            Assert.Equal(3200 + 400 + 2 * SwathFolder.Traces * traceLength, file.Length);

            var text = Encoding.ASCII.GetString(file, 0, 3200);
            Assert.StartsWith("C 01 CREATED BY: GalsaTro ", text.Substring(0, 80));
            // EPSG:32633 is WGS 84 / UTM zone 33N, and the 0.01 scale matches the -100 coordinate
            // scalar checked in every trace header.
            Assert.Equal("C 03 CRS: EPSG:32633, scale factor 0.01".PadRight(80), text.Substring(160, 80));
            Assert.Equal("C 40 END TEXTUAL HEADER".PadRight(80), text.Substring(3120, 80));

            // The binary header starts at byte 3200, so an offset like 3216 is byte 16 within it.
            Assert.Equal(1, Int32At(file, 3200));            // job
            // The exact value 156.25 is stored as the integer 156.
            Assert.Equal(156, Int16At(file, 3216));          // 1e6 / 6400 MHz, in ps
            Assert.Equal(SwathFolder.Samples, Int16At(file, 3220));
            Assert.Equal(3, Int16At(file, 3224));            // 2-byte integers
            Assert.Equal(1, Int16At(file, 3254));            // metres
            Assert.Equal(0x01020304, Int32At(file, 3296));
            Assert.Equal(1, file[3500]);                     // revision 1.0
            Assert.Equal(1, Int16At(file, 3502));            // fixed trace length

            // k runs over all ten traces in file order, profile 1 first. So k / 5 + 1 is the
            // profile and k % 5 + 1 the trace; for example, k = 7 is profile 2, trace 3.
            for (int k = 0; k < 2 * SwathFolder.Traces; k++)
            {
                int profile = k / SwathFolder.Traces + 1, trace = k % SwathFolder.Traces + 1;
                int header = 3600 + k * traceLength;
                Assert.Equal(profile, Int32At(file, header));      // sequence in line
                Assert.Equal(k + 1, Int32At(file, header + 4));    // sequence in file
                Assert.Equal(profile, Int32At(file, header + 8));  // field record
                Assert.Equal(trace, Int32At(file, header + 20));   // ensemble
                Assert.Equal(-100, Int16At(file, header + 70));    // coordinates in cm
                Assert.Equal(1, Int16At(file, header + 88));
                Assert.Equal(SwathFolder.Samples, Int16At(file, header + 114));
                Assert.Equal(156, Int16At(file, header + 116));

                // UTM zone 33 has its central meridian at 15°E: the channel midpoints lie 25 cm
                // west and east of it, and the track advances 0.5 m per trace.
                int easting = Int32At(file, header + 72);
                // Bounds are in centimetres: 50000000 minus 25 (profile 1, west) or plus 25
                // (profile 2, east), with 1 cm of slack on each side.
                Assert.InRange(easting, profile == 1 ? 49999974 : 50000024, profile == 1 ? 49999976 : 50000026);
                // For traces after the first, the header one traceLength back belongs to the same
                // profile, and the northing must grow by about 50 cm.
                if (trace > 1) Assert.InRange(Int32At(file, header + 76) - Int32At(file, header + 76 - traceLength), 49, 51);

                for (int sample = 0; sample < SwathFolder.Samples; sample++)
                {
                    // 2-byte samples carry the high 16 bits of the rd7 Int32 samples
                    Assert.Equal(SwathFolder.Sample(profile, trace, sample) >> 16, Int16At(file, header + 240 + 2 * sample));
                }
            }
        }

        [Fact]
        public void WrittenSegyFileIsReadBackToItsEnd()
        {
            var path = WriteSegy();

            // LoadFile parses the whole exported file. Record.Exception catches anything it
            // throws, so Assert.Null reports the exception itself.
            var exception = Record.Exception(() => new SEGY<int>(new SEGYOptions(), new SettingsAccessor<RADFile>()).LoadFile(path));

            Assert.Null(exception);
        }

        [Fact]
        public void SwathOpensEveryChannelWithItsPositionsAndTimes()
        {
            var swath = OpenSwath();

            // The 7 comes from _007 in the settings file name, and profiles 1 and 2 come from the
            // two channel files.
            Assert.Equal(7u, swath.SwathNumber);
            Assert.Equal(new uint[] { 1, 2 }, swath.GetProfiles().Select(p => p.ProfileNumber));
            Assert.Equal(SwathFolder.Samples, swath.GetProfile(2).GetSettings().Samples);
            Assert.Equal(SwathFolder.Traces, swath.GetRawPositions().Count);
            // Raw positions come from the .mpos points, which SwathFolder writes without a
            // TraceNumber property.
            Assert.All(swath.GetRawPositions(), p => Assert.Null(p.TraceNumber));
            var times = swath.GetTraceTimes();
            Assert.Equal(SwathFolder.Traces, times.Count);
            // Index 2 is trace 3, written 3 × 250 ms after StartTime.
            Assert.Equal(SwathFolder.StartTime.AddMilliseconds(750), times[2].TimeStamp);
        }

        [Fact]
        public void InterpolatedPositionsLieAtTheChannelOffset()
        {
            // Profile 2 is channel T1:R2, whose midpoint has X +0.25.
            var positions = OpenSwath().GetInterpolatedPositions(2);

            // On the WGS84 ellipsoid at 59°N: metres per radian of latitude and of longitude.
            const double a = 6378137.0, e2 = 0.00669437999014;
            double sin = Math.Sin(SwathFolder.StartLatitude * Math.PI / 180), cos = Math.Cos(SwathFolder.StartLatitude * Math.PI / 180);
            // M = a(1 − e²)/(1 − e² sin²φ)^1.5 and N = a/√(1 − e² sin²φ). A degree difference
            // times π/180 times M gives metres north; times N cos φ, it gives metres east.
            double meridional = a * (1 - e2) / Math.Pow(1 - e2 * sin * sin, 1.5);
            double normal = a / Math.Sqrt(1 - e2 * sin * sin);

            Assert.Equal(SwathFolder.Traces, positions.Count);
            for (int i = 0; i < positions.Count; i++)
            {
                int trace = i + 1;
                Assert.Equal((uint)trace, positions[i].TraceNumber);
                double east = (positions[i].Longitude - SwathFolder.Longitude) * Math.PI / 180 * normal * cos;
                // North is measured from the trace's own GNSS latitude, so the 0.5 m step per
                // trace cancels and only the channel offset is left.
                double north = (positions[i].Latitude - SwathFolder.TraceLatitude(trace)) * Math.PI / 180 * meridional;
                Assert.Equal(0.25, east, 3);    // right of the northward track
                Assert.Equal(0.1, north, 3);    // ahead of the GNSS antenna
            }
        }

        [Fact]
        public void SwathSettingsGiveChannelOffsetsInProfileOrder()
        {
            var settings = hdr.ReadFile(swathFolder.SettingsPath, false);

            Assert.Equal(swathFolder.SettingsPath, settings.FilePath);
            Assert.Equal(SwathFolder.SamplingFrequency, settings.SamplingFrequency);
            Assert.Equal(SwathFolder.Samples, settings.Samples);
            // profiles follow receivers, then transmitters (T2:R1 before T1:R2), not the list order
            var offsets = settings.GetChannelOffsets(false).ToList();
            Assert.Equal(new[] { 1, 2 }, offsets.Select(o => o.Id));
            // Each offset is the midpoint of its pair. T2 at X 0.5 with R1 at X -1 gives -0.25,
            // and T1 at -0.5 with R2 at 1 gives 0.25. Y is the mean of 0 and 0.4, which is 0.2.
            Assert.Equal(new[] { -0.25, 0.25 }, offsets.Select(o => Math.Round(o.XPos, 6)));
            Assert.Equal(new[] { 0.2, 0.2 }, offsets.Select(o => Math.Round(o.YPos, 6)));
            // Passing true gives 0.1, which equals 0.2 less the GPS Y OFFSET of 0.1 and matches
            // the 0.1 m seen in the interpolated positions.
            Assert.Equal(new[] { 0.1, 0.1 }, settings.GetChannelOffsets(true).Select(o => Math.Round(o.YPos, 6)));
        }

        [Fact]
        public void ChannelHeaderIsReadFromTheUpperCaseRadFile()
        {
            // SwathFolder wrote this file as _002.RAD. With nameIsFullPath false, the lower-case
            // name is still found and kept as FilePath; with true, the same name fails to load.
            var name = swathFolder.Stem + "_002.rad";

            var rad = new SettingsAccessor<RADFile>().ReadFile(name, nameIsFullPath: false);

            Assert.Equal(name, rad.FilePath);
            Assert.Equal(SwathFolder.Samples, rad.Samples);
            Assert.Equal(SwathFolder.SamplingFrequency, rad.Frequency);
            Assert.Throws<SettingsLoadException>(() => new SettingsAccessor<RADFile>().ReadFile(name, nameIsFullPath: true));
        }

        [Fact]
        public void ProfileReadsTheTracesOfItsChannel()
        {
            var rad = new SettingsAccessor<RADFile>().ReadFile(swathFolder.Stem + "_002.rad", false);
            // Profile number 2 comes from _002 in the name, and Profile<int> reads the .rd7 beside
            // it.
            var profile = new Profile<int>(rad);

            Assert.Equal(2u, profile.ProfileNumber);
            Assert.Equal((uint)SwathFolder.Traces, profile.GetTraceCount());
            var traces = profile.GetTraces();
            Assert.Equal(Enumerable.Range(1, SwathFolder.Traces).Select(t => (uint)t), traces.Select(t => t.TraceNumber));
            // traces[3] is trace 4, so its samples are Sample(2, 4, s) for s = 0 to 7.
            Assert.Equal(Enumerable.Range(0, SwathFolder.Samples).Select(s => SwathFolder.Sample(2, 4, s)), traces[3].Samples);

            // an .rd3 profile holds Int16 samples
            using (var writer = new BinaryWriter(File.Create(swathFolder.Stem + "_002.rd3")))
            {
                // Three traces of eight Int16 values, -5 to 18. Profile<short> reads the .rd3
                // beside the same .rad.
                for (int i = 0; i < 3 * SwathFolder.Samples; i++) writer.Write((short)(i - 5));
            }
            var rd3 = new Profile<short>(rad);
            Assert.Equal(3u, rd3.GetTraceCount());
            // Index 2 holds the values at positions 16 to 23, each minus 5: 11 to 18.
            Assert.Equal(new short[] { 11, 12, 13, 14, 15, 16, 17, 18 }, rd3.GetCachedTraces()[2].Samples);
        }

        [Fact]
        public async Task ProfileReadsAgainAfterAFailedRead()
        {
            var rad = new SettingsAccessor<RADFile>().ReadFile(swathFolder.Stem + "_001.rad", false);
            var rd7 = swathFolder.Stem + "_001.rd7";
            var first = new Profile<int>(rad);
            var second = new Profile<int>(rad);
            // While the .rd7 is renamed away, one profile fails through GetTraces and the other
            // through GetCachedTraces.
            File.Move(rd7, rd7 + ".away");
            Assert.ThrowsAny<IOException>(() => first.GetTraces());
            Assert.ThrowsAny<IOException>(() => second.GetCachedTraces());
            File.Move(rd7 + ".away", rd7);

            var reads = Task.WhenAll(Task.Run(() => first.GetCachedTraces()), Task.Run(() => second.GetTraces()));
            // Racing the reads against a 10 s delay turns a hang into a failure: after their
            // earlier failures, both profiles must read again, even at the same time.
            Assert.Same(reads, await Task.WhenAny(reads, Task.Delay(10000)));
            Assert.All(await reads, read => Assert.Equal(SwathFolder.Traces, read.Count));
        }

        [Fact]
        public void AddedTracesReplaceTheCachedOnes()
        {
            var profile = OpenSwath().GetProfile(1);
            // The first two cached traces, each sample halved, are copied into a new list.
            var filtered = profile.GetCachedTraces().Take(2).Select(t => (ITrace<int>)new Trace<int>(t.TraceNumber, t.Samples.Select(s => s / 2).ToArray())).ToList();

            profile.AddTraces(filtered);

            // AddTraces keeps the given list itself as the cache, and the count follows it (2).
            // GetTraces still reads all five traces from the file.
            Assert.Same(filtered, profile.GetCachedTraces());
            Assert.Equal(2u, profile.GetTraceCount());
            Assert.Equal(SwathFolder.Traces, profile.GetTraces().Count);
        }

        [Fact]
        public void SwathWhoseSettingsFileIsGoneIsRefused()
        {
            var settings = hdr.ReadFile(swathFolder.SettingsPath, false);
            File.Delete(swathFolder.SettingsPath);

            // Settings read while the file existed are not enough: once the file is deleted, the
            // constructor throws SettingsLoadException.
            Assert.Throws<SettingsLoadException>(() => new MiraHdrSwath<int>(settings, hdr, new PositionAccessor(), new MiraHdrTraceTimeAccessor()));
        }
    }
}
