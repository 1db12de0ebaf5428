/*
 * Turns every swath settings file in a folder into one SEG-Y file. Each settings file is read into
 * a MiraHdrSwath together with the position and trace-time accessors. A new SEGY converter,
 * sharing one RAD settings accessor, then writes that swath from its .rd7 data with UTM
 * coordinates. When no folder is given, WriteDemoSwath first writes a two-channel swath, which is
 * read back the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Swath;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.Settings;

namespace SegyExample
{
    /// <summary>
    /// Opens a swath folder (the files a MIRA swath leaves: &lt;project&gt;_NNN.yml, one .rad and
    /// .rd7 per channel, .txt or .mcor positions, .mtts trace times) and writes one SEG-Y file per
    /// swath, as the program's SEG-Y export does.
    /// Usage: SegyExample.exe [swath folder] [output folder]. Without a folder it first writes a
    /// small demo swath (two channels) into a new temporary folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Without a second argument the .sgy files are written beside the .yml files they come
            // from.
            string swathFolder = args.Length > 0 ? args[0] : WriteDemoSwath();
            string outputFolder = args.Length > 1 ? args[1] : swathFolder;
            Directory.CreateDirectory(outputFolder);

            var rad = new SettingsAccessor<RADFile>();
            var hdr = new SettingsAccessor<MIRAsoftHDRSettings>();
            // Matches names such as demo_001.yml.
            var files = Directory.EnumerateFiles(swathFolder, "*_???.yml").ToList();
            if (files.Count == 0)
            {
                Console.Error.WriteLine($"No swath settings (<project>_NNN.yml) in {swathFolder}");
                return 1;
            }

            foreach (var file in files)
            {
                var swath = new MiraHdrSwath<int>(hdr.ReadFile(file, false), hdr, new PositionAccessor(), new MiraHdrTraceTimeAccessor());
                var options = new SEGYOptions
                {
                    OutputFilePath = Path.Combine(outputFolder, Path.GetFileName(file).Replace(".yml", ".sgy")),
                    RdType = RdFileType.Rd7,
                    UseUTMCoordinates = true
                };
                new SEGY<int>(options, rad).ConvertSwath(swath);

                // The total sums the trace counts of every profile in the swath.
                var traces = swath.GetProfiles().Sum(p => p.GetTraceCount());
                Console.WriteLine($"Swath {swath.SwathNumber}: {swath.GetProfiles().Count} profiles, {traces} traces -> " +
                                  $"{options.OutputFilePath} ({new FileInfo(options.OutputFilePath).Length} bytes)");
            }

            return 0;
        }

        /// <summary>
        /// Writes demo_001.*: 2 channels of 20 traces with 64 samples, walking north at 0.5 m per trace.
        /// </summary>
        private static string WriteDemoSwath()
        {
            const int samples = 64, traces = 20;
            // The folder gets the first 8 hex digits of a new Guid, so repeated runs write to
            // separate folders.
            string folder = Path.Combine(Path.GetTempPath(), "segy-example-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            string stem = Path.Combine(folder, "demo_001");

            // The header gives 64 samples and two channels, T1:R1 and T1:R2. It places one
            // transmitter at the origin and two receivers at X -1 and X 1, each at Y 0.3.
            File.WriteAllText(stem + ".yml", string.Join("\n",
                "SAMPLING FREQUENCY: 6400", $"SAMPLES: {samples}", "GPS X OFFSET: 0", "GPS Y OFFSET: 0",
                "SELECTED CHANNELS:", "- T1:R1", "- T1:R2",
                "TRANSMITTERS:", "- ID: 1", "  X-POS: 0", "  Y-POS: 0",
                "RECIVERS:", "- ID: 1", "  X-POS: -1", "  Y-POS: 0.3", "- ID: 2", "  X-POS: 1", "  Y-POS: 0.3", ""));

            var start = new Position(59.0, 15.0, 30.0, DateTime.UtcNow);
            var positions = new List<IPosition>();
            var times = new List<MiraHdrTraceTime>();
            for (int t = 1; t <= traces; t++)
            {
                var time = start.TimeStamp.AddMilliseconds(250 * t);
                // Trace t lies 250·t ms and t·0.5/111000 degrees of latitude after the start, so
                // trace 20 is 5 s and about 10 m north. The same number t keys both the position
                // and the trace time.
                positions.Add(new Position(start.Latitude + t * 0.5 / 111000.0, start.Longitude, start.Altitude, time, (uint)t));
                times.Add(new MiraHdrTraceTime((uint)t, time, 0));
            }
            new PositionAccessor().WriteFile(stem + ".mcor", positions);
            new MiraHdrTraceTimeAccessor().WriteTraceTimes(stem + ".mtts", times, false);

            for (int channel = 1; channel <= 2; channel++)
            {
                // Channel files add the channel number to the stem, as in demo_001_001.rad and
                // demo_001_002.rd7.
                string channelStem = $"{stem}_{channel:000}";
                File.WriteAllText(channelStem + ".rad", $"SAMPLES: {samples}\nFREQUENCY: 6400\nLAST TRACE: {traces}\n");
                using (var writer = new BinaryWriter(File.Create(channelStem + ".rd7")))
                {
                    for (int t = 0; t < traces * samples; t++)
                    {
                        // Every trace repeats one sine over its 64 samples, scaled by 2^28 and
                        // divided by the channel number, so channel 2 has half the amplitude. Each
                        // file holds 1280 values as 32-bit integers, 5120 bytes.
                        writer.Write((int)(Math.Sin(t % samples / 4.0) * (1 << 28) / channel));
                    }
                }
            }

            return folder;
        }
    }
}
