/*
 * Static helpers for a multi-channel signal acquisition program. They cover four areas: a zero
 * level and a depth from single traces, NMEA checksums and a demo GGA rewrite, building
 * transmitter–receiver channels and picking a selection from them, and reading and writing time
 * stamp and GeoJSON position files. The main data path is Interpolate, which reads fixes through
 * ReadGpsPositions and trace stamps through ReadTimeMessages, places each trace by time lock,
 * wheel distance or timer, extrapolates traces after the last fix, and writes the result with
 * WritePos plus a text copy. GetGeometries reads the ChannelOffset values that SetChannelSelection
 * assigns to every channel it visits. Many methods catch and log exceptions and return defaults or
 * partial results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DotSpatial.Positioning;
using DotSpatial.Projections;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.ViewModels.Utils;
using NLog;
using YamlDotNet.Serialization;
using ChannelSettings = MIRAController.Models.Settings.ChannelSettings;
using ReceiverGeometry = MIRAController.Models.Settings.ReceiverGeometry;
using TransmitterGeometry = MIRAController.Models.Settings.TransmitterGeometry;

namespace MIRAController.Utils
{
    /// <summary>
    /// The class has no fields, so calls share no state; each method works only on its arguments
    /// and the files it names.
    /// </summary>
    public static class UtilityMethods
    {
        /// <summary>
        ///     Calculates the zero level of the signal by looking for the first low intensity value before a high intensity
        ///     component in the ringing
        /// </summary>
        /// <param name="trace">Current trace</param>
        /// <returns></returns>
        public static int CalculateZerolevel(Trace trace)
        {
            // This stays 0 when no qualifying peak is found or an exception occurs, so both cases
            // end as zero level 0.
            int zeroSampleNumber = 0;
            //If no trace is recived, we just return zerolevel 0
            if (trace == null)
            {
                return 0;
            }

            //Normalize sample
            var samples = trace.IntSamples;
            try
            {
                const float minInt = int.MinValue; // -2.147483600E+009f
                const float maxInt = int.MaxValue; // 2.147483600E+009f

                // The offset aligns the first float sample with the first integer sample scaled
                // from the int range onto 0..1. An integer sample of 0 scales to about 0.5, so a
                // first float sample of 0.7 gives an offset of about 0.2, which is then removed
                // from every sample.
                var offset = trace.FloatSamples[0] - ((samples[0] - minInt) / (maxInt - minInt));
                // Every sample is shifted by the same offset, so the 0.4 and 0.6 limits below
                // apply on that normalized scale.
                var float_samples = trace.FloatSamples.Select(x => x - offset).ToArray();

                //Peak detection threshold to avoid detection of small peaks
                const float peakDetectionWindow = 0.1f;
                // PeakDet is called with 0.1 as its detection window. The query below reads each
                // result's Item1 as a sample index and Item2 as its intensity.
                var maxSampleIndex = float_samples.PeakDet(peakDetectionWindow);

                // Ordering by index and taking First picks the earliest peak outside the 0.4..0.6
                // band. If no peak qualifies, First throws, the catch logs it, and the result
                // stays 0.
                if (maxSampleIndex != null && maxSampleIndex.Any())
                {
                    //Find first detected peak with intensity above 0.6 or below 0.4
                    zeroSampleNumber = (from x in maxSampleIndex orderby x.Item1 where x.Item2 > 0.6f || x.Item2 < 0.4f select x.Item1).First();
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error(e, "Exception while calculating zerolevel.");
            }

            // Results below sample 10 count as no zero level. A first qualifying peak at index 7
            // returns 0, and one at 42 returns 42.
            if (zeroSampleNumber < 10)
            {
                return 0;
            }

            return zeroSampleNumber;
        }

        /// <summary>
        ///     Calculate depth from the time between sending and receiving a trace signal
        /// </summary>
        /// <param name="time">Time between sending and receiving of a trace signal</param>
        /// <param name="depth">The depth from traveling time</param>
        /// <param name="zeroLevelTime">Time used by the signal before registered by receiver</param>
        /// <param name="zeroLevelDepth">Depth traveled before registered by receiver</param>
        /// <param name="transmitter">Transmitter</param>
        /// <param name="receiver">Receiver</param>
        public static void GetDepth(out double time, out double depth, out double zeroLevelTime, out double zeroLevelDepth, double groundVelocity, double vacuumVelocity, double samplingFrequency, Transmitter transmitter, Receiver receiver, double timeZero, int samples)
        {
            // These are fallback outputs. If anything below throws, for example on a null
            // transmitter or geometry, the caller receives time and depth 100 and zero-level
            // values 0.
            time = 100;
            depth = 100;
            zeroLevelTime = 0;
            zeroLevelDepth = 0;

            try
            {
                // Both velocities and the sampling frequency are scaled by 1e6, so T is one sample
                // period in the same time unit the scaled velocities use.
                var v_rock = groundVelocity * 1e6;
                var v_air = vacuumVelocity * 1e6;
                var T = 1 / (samplingFrequency * 1e6);

                // x is the horizontal transmitter–receiver separation, taken from the X and Y
                // differences of their positions.
                var xDiff = Math.Abs(transmitter.TransmitterGeometry.XPos - receiver.ReceiverGeometry.XPos);
                var yDiff = Math.Abs(transmitter.TransmitterGeometry.YPos - receiver.ReceiverGeometry.YPos);
                var x = Math.Sqrt(xDiff * xDiff + yDiff * yDiff);

                // Rock time counts the samples after timeZero. The air term is the direct transit
                // over x at vacuum velocity. Their sum is multiplied by the ground velocity to
                // give one path length.
                var travelTimeInRock = (samples - timeZero) * T;
                var travelTimeInAir = x / v_air;

                var pathLength = (travelTimeInAir + travelTimeInRock) * v_rock;
                // pathLength is the total travel path. With the antennas x apart, a reflector at depth d
                // gives a path of sqrt(x² + 4d²), hence d = sqrt(pathLength² - x²) / 2. A path shorter than
                // x yields NaN, which is reported as depth 0.
                depth = Math.Sqrt(pathLength * pathLength - x * x) / 2;
                if (double.IsNaN(depth))
                {
                    depth = 0;
                }

                // Worked example: samplingFrequency 1000, samples 200, timeZero 50 and x 0 give T
                // 1e-9 and a rock time of 1.5e-7. With groundVelocity 100 the path is 15 and the
                // depth 7.5, and time becomes 150 after the 1e9 scale.
                time = (travelTimeInAir + travelTimeInRock) * 1e9;

                // Zero-level values scale depth and time by -timeZero/(samples - timeZero).
                // Continuing the example, -7.5 × 50/150 gives -2.5 and -150 × 50/150 gives -50.
                zeroLevelDepth = -1 * depth * timeZero / (samples - timeZero);
                zeroLevelTime = -1 * time * timeZero / (samples - timeZero);
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while calculating depth: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites a demo file of GGA sentences, located next to the executing assembly, into a
        /// second demo file. Positions are reprojected from WGS84 to Web Mercator and each sentence
        /// gets a new checksum; the output file is overwritten.
        /// </summary>
        public static void ReadGPSData()
        {
            var gpsFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Demo\ggeo.pos");
            var outFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Demo\pseudonmea.pos");
            var counter = 0;
            var rnd = new Random();
            using (var inputStreamReader = new StreamReader(gpsFile))
            using (var outputStreamWriter = new StreamWriter(outFile))
            {
                string line;
                while ((line = inputStreamReader.ReadLine()) != null)
                {
                    counter++;
                    // The raw comma split is kept so single fields can be replaced and rejoined;
                    // the parser only supplies latitude and longitude.
                    var nmeaArray = line.Split(',');

                    var parsedNmea = (NmeaParser.Messages.Gga)NmeaParser.Messages.NmeaMessage.Parse(line);

                    var newLat = parsedNmea.Latitude;
                    var newLon = parsedNmea.Longitude;
                    // Field 9 of a GGA sentence is the altitude, which is passed as the z value
                    // for the reprojection.
                    var height = double.Parse(nmeaArray[9].Trim('\r', '\n', ' '), CultureInfo.InvariantCulture);

                    // Every tenth input line is replaced by nine synthetic sentences and is not
                    // written itself. Every other line produces exactly one output sentence.
                    if (counter % 10 == 0)
                    {
                        var utcTime = double.Parse(nmeaArray[1].Trim('\r', '\n', ' '), CultureInfo.InvariantCulture);
                        for (var index = 1; index < 10; index++)
                        {
                            var f = (double)index / 10;
                            // Times advance by 0.1 to 0.9 from the line's UTC time and are
                            // formatted to two decimals, with any comma turned back into a point.
                            nmeaArray[1] = $"{utcTime + f:0.00}".Replace(',', '.');

                            var lonlat = new[] { newLon, newLat };
                            var z = new[] { height };
                            var wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
                            var webMercator = KnownCoordinateSystems.Projected.World.WebMercator;
                            // ReprojectPoints converts the array in place, so afterwards lonlat[0]
                            // holds the easting and lonlat[1] the northing.
                            Reproject.ReprojectPoints(lonlat, z, wgs84, webMercator, 0, 1);
                            var xs = lonlat[1];
                            var ys = lonlat[0];

                            // Field 2 receives the northing and field 4 the easting, each with
                            // random jitter in [0, 0.1).
                            nmeaArray[2] = (xs + rnd.NextDouble() / 10).ToString(CultureInfo.InvariantCulture);
                            nmeaArray[4] = (ys + rnd.NextDouble() / 10).ToString(CultureInfo.InvariantCulture);
                            // The checksum covers the joined sentence only up to '*', so the stale
                            // value after '*' is excluded. The last field is then rebuilt from its
                            // part before '*' plus the new hex value.
                            var check = GetChecksum(string.Join(",", nmeaArray));
                            var lastString = nmeaArray[nmeaArray.Length - 1].Split('*');
                            var mod = string.Join(",", nmeaArray.SubArray(0, nmeaArray.Length - 1)) + "," + lastString[0] + "*" + check;
                            outputStreamWriter.WriteLine(mod);
                        }
                    }
                    else
                    {
                        // This is the same reprojection and rebuild as above, but without time
                        // changes or jitter.
                        var lonlat = new[] { newLon, newLat };
                        var z = new[] { height };
                        var wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
                        var webMercator = KnownCoordinateSystems.Projected.World.WebMercator;
                        Reproject.ReprojectPoints(lonlat, z, wgs84, webMercator, 0, 1);
                        var xs = lonlat[1];
                        var ys = lonlat[0];

                        nmeaArray[2] = xs.ToString(CultureInfo.InvariantCulture);
                        nmeaArray[4] = ys.ToString(CultureInfo.InvariantCulture);
                        var check = GetChecksum(string.Join(",", nmeaArray));
                        var lastString = nmeaArray[nmeaArray.Length - 1].Split('*');
                        var mod = string.Join(",", nmeaArray.SubArray(0, nmeaArray.Length - 1)) + "," + lastString[0] + "*" + check;
                        outputStreamWriter.WriteLine(mod);
                    }
                }
            }
        }

        /// <summary>
        ///     Get checksum of NMEA sentense
        /// </summary>
        /// <param name="sentence">Complete NMEA sentence</param>
        /// <returns>The checksum as hex string</returns>
        public static string GetChecksum(string sentence)
        {
            // XORs every character after '$' up to, but excluding, '*'. For "$AB*" this is 0x41 ^
            // 0x42 = 0x03, returned as "03". Without a '*' the loop never runs and only the first
            // character after '$' is returned.
            var checksum = Convert.ToByte(sentence[sentence.IndexOf('$') + 1]);
            for (var i = sentence.IndexOf('$') + 2; i < sentence.IndexOf('*'); i++)
            {
                checksum ^= Convert.ToByte(sentence[i]);
            }

            return checksum.ToString("X2");
        }

        /// <summary>
        /// Reads a YAML channel settings file and returns its LastTrace. A null, missing or
        /// unreadable file yields 0.
        /// </summary>
        public static int GetNumTracesFromFile(FileInfo file)
        {
            int lastTrace = 0;
            try
            {
                if (file != null && file.Exists)
                {
                    IChannelSettings channelSettings;
                    using (var read = file.OpenText())
                    {
                        // Unknown YAML keys are skipped, so files with extra properties still
                        // deserialize.
                        var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                        channelSettings = deserializer.Deserialize<ChannelSettings>(read);
                    }

                    lastTrace = channelSettings.LastTrace;
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error reading channel settings from file:" + e.Message);
            }

            return lastTrace;
        }

        /// <summary>
        ///     Goes through all channels and see which of them that are selected. Selection is done in a way so that all channels
        ///     have the same offset, or angle to the drive direction.
        ///     The offset spread in the heading direction is stored to calculate output NMEA messages
        /// </summary>
        /// <param name="selectedChannels"></param>
        /// <param name="virtualChannels"></param>
        public static HashSet<int> SetChannelSelection(IList<string> selectedChannels, IList<VirtualChannel> virtualChannels)
        {
            // Maps each rounded half antenna spacing to the display ids of the selected channels
            // that have it; the largest group is returned.
            Dictionary<double, HashSet<int>> channelOffsets = new Dictionary<double, HashSet<int>>();
            var maxKey = 0.0;
            try
            {
                if (selectedChannels.IsNullOrEmpty() || virtualChannels.IsNullOrEmpty())
                {
                    // Null or empty inputs return an empty set without touching any channel.
                    return new HashSet<int>();
                }

                var id = 1;

                float maxLeft = float.MinValue;
                float minLeft = float.MaxValue;
                float maxRight = float.MinValue;
                float minRight = float.MaxValue;


                foreach (var ch in virtualChannels)
                {

                    // The offset is the absolute midpoint of transmitter and receiver on each
                    // axis, and the half spacing is half their distance on each axis.
                    float xOffset = Math.Abs(ch.Receiver.ReceiverGeometry.XPos + ch.Transmitter.TransmitterGeometry.XPos) / 2;
                    float xHalfSpacing = Math.Abs(ch.Receiver.ReceiverGeometry.XPos - ch.Transmitter.TransmitterGeometry.XPos) / 2;

                    if ((ch.Receiver.ReceiverGeometry.XPos + ch.Transmitter.TransmitterGeometry.XPos)/2 > maxLeft)
                    {
                        maxLeft = (ch.Receiver.ReceiverGeometry.XPos + ch.Transmitter.TransmitterGeometry.XPos) / 2;
                    }

                    if ((ch.Receiver.ReceiverGeometry.XPos + ch.Transmitter.TransmitterGeometry.XPos) / 2 < minLeft)
                    {
                        minLeft = (ch.Receiver.ReceiverGeometry.XPos + ch.Transmitter.TransmitterGeometry.XPos) / 2;
                    }

                    float yOffset = Math.Abs(ch.Receiver.ReceiverGeometry.YPos + ch.Transmitter.TransmitterGeometry.YPos) / 2;
                    float yHalfSpacing = Math.Abs(ch.Receiver.ReceiverGeometry.YPos - ch.Transmitter.TransmitterGeometry.YPos) / 2;

                    if ((ch.Receiver.ReceiverGeometry.YPos + ch.Transmitter.TransmitterGeometry.YPos) / 2 > maxRight)
                    {
                        maxRight = (ch.Receiver.ReceiverGeometry.YPos + ch.Transmitter.TransmitterGeometry.YPos) / 2;
                    }

                    if ((ch.Receiver.ReceiverGeometry.YPos + ch.Transmitter.TransmitterGeometry.YPos) / 2 < minRight)
                    {
                        minRight = (ch.Receiver.ReceiverGeometry.YPos + ch.Transmitter.TransmitterGeometry.YPos) / 2;
                    }

                    // Half spacing is truncated to three decimals so nearly equal spacings share a
                    // key. Transmitter (0,0) and receiver (0.25,0.1) give sqrt(0.125² + 0.05²) ≈
                    // 0.13463, which is stored as 0.134.
                    var halfSpacing = Math.Truncate(Math.Sqrt(xHalfSpacing * xHalfSpacing + yHalfSpacing * yHalfSpacing) * 1000) / 1000;
                    // ChannelOffset is set on every channel, selected or not, and this is the
                    // value GetGeometries reads later.
                    ch.ChannelOffset = new Geometry(xOffset, yOffset);

                    // Names are matched exactly against the selection list. Selected channels get
                    // display ids 1, 2, 3 in list order; channels not listed keep their existing
                    // ChannelSelected value.
                    if (selectedChannels.Contains(ch.Name))
                    {
                        ch.ChannelSelected = true;
                        ch.DisplayId = id++;

                        if (channelOffsets.ContainsKey(halfSpacing))
                        {
                            channelOffsets[halfSpacing].Add(ch.DisplayId);
                        }
                        else
                        {
                            channelOffsets.Add(halfSpacing, new HashSet<int>() { ch.DisplayId });
                        }

                    }
                }

                var maxCount = 0;
                // Only a strictly larger count replaces the current best, so on a tie the group
                // met first in enumeration wins.
                foreach (var channelOffset in channelOffsets)
                {
                    if (channelOffset.Value.Count > maxCount)
                    {
                        maxKey = channelOffset.Key;
                        maxCount = channelOffset.Value.Count;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while updating channel selection: " + e.Message);
            }

            // maxKey stays 0.0 if nothing was grouped or an exception occurred. In that case the
            // set under key 0 is returned if one exists, otherwise an empty set.
            return channelOffsets.TryGetValue(maxKey, out var selection) ? selection : new HashSet<int>();
        }

        /// <summary>
        /// Builds one channel for every receiver–transmitter pair in the project settings.
        /// Transmitters and receivers are numbered from 1, and those ids are written back into
        /// their geometry objects.
        /// </summary>
        public static IList<VirtualChannel> SetupChannels(ProjectSettings projectSettings)
        {
            List<VirtualChannel> virtualChannels = new List<VirtualChannel>();
            try
            {
                IList<TransmitterGeometry> transmitterGeometries = projectSettings.Transmitters;
                IList<ReceiverGeometry> receiverGeometries = projectSettings.Receivers;

                List<Transmitter> transmitters = new List<Transmitter>();
                //Set transmitter antennas
                int ID = 1;
                foreach (TransmitterGeometry transmitterGeometry in transmitterGeometries)
                {
                    transmitters.Add(new Transmitter(ID, transmitterGeometry));
                    transmitterGeometry.Id = ID++;
                }

                //Write forward geometry
                List<Receiver> receivers = new List<Receiver>();

                int rID = 1;
                // The flag flips before each use, so receivers get direction 1, 2, 1, 2 and so on,
                // with 1 for the first receiver.
                bool antennaDirection = false;//left
                foreach (ReceiverGeometry receiverGeometry in receiverGeometries)
                {
                    //alternate every other direction of the receiver
                    antennaDirection = !antennaDirection;

                    receivers.Add(new Receiver(rID, receiverGeometry, antennaDirection ? (byte)1 : (byte)2));
                    receiverGeometry.Id = rID++;
                }

                int i = 1;
                foreach (Receiver receiver in receivers)
                {
                    foreach (Transmitter transmitter in transmitters)
                    {
                        // Ids run transmitter-fastest. With 3 transmitters, receiver 2 and
                        // transmitter 3 give (2 - 1) × 3 + 3 = 6.
                        int id = (i - 1) * transmitters.Count + transmitter.Id;
                        VirtualChannel ch = new VirtualChannel(transmitter, receiver, id, new ChannelSettings());
                        // Selection depends on the "T{transmitter}:R{receiver}" name appearing in
                        // the project's selected list, and is decided before Setup runs.
                        ch.ChannelSelected = projectSettings.SelectedChannels.Contains($"T{ch.TransmitterId}:R{ch.ReceiverId}");
                        ch.Setup(projectSettings);
                        virtualChannels.Add(ch);
                    }

                    i++;
                }
            }
            catch (Exception e)
            {
                // On an exception, the channels built so far are returned.
                LogManager.GetCurrentClassLogger().Error("Error while updating channel configuration: " + e.Message);
            }

            return virtualChannels;
        }

        /// <summary>
        ///     Retrieve the leftmost and rightmost channel based on the x offset to the the leftmost and rightmost receiver-sender
        ///     pair
        /// </summary>
        /// <param name="virtualChannels">Channels</param>
        /// <param name="left">The leftmost sender-receiver pair</param>
        /// <param name="right">The rightmost sender-receiver pair</param>
        public static void GetGeometries(IList<VirtualChannel> virtualChannels, out Geometry left, out Geometry right)
        {
            // Strict comparisons keep the first channel on ties. An empty list leaves both outputs
            // at (0,0), and a single channel makes both equal to it.
            var leftMax = float.MaxValue;
            var rightMax = float.MinValue;

            left = new Geometry(0, 0);
            right = new Geometry(0, 0);

            try
            {
                foreach (var ch in virtualChannels)
                {
                    if (ch.ChannelOffset.XOffset < leftMax)
                    {
                        leftMax = ch.ChannelOffset.XOffset;
                        left = new Geometry(ch.ChannelOffset.XOffset, ch.ChannelOffset.YOffset);
                    }

                    if (ch.ChannelOffset.XOffset > rightMax)
                    {
                        rightMax = ch.ChannelOffset.XOffset;
                        right = new Geometry(ch.ChannelOffset.XOffset, ch.ChannelOffset.YOffset);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while calculating channel geometrys: " + e.Message);
            }
        }

        /// <summary>
        /// Serializes the positions as a GeoJSON FeatureCollection and replaces the file;
        /// ReadGpsPositions reads this format back.
        /// </summary>
        public static void WritePos(string fileName, IList<MiraPosition> positions)
        {
            try
            {
                var geoJsonPositions = new List<GeoJSON.Net.Feature.Feature>();

                foreach (var pos in positions)
                {
                    geoJsonPositions.Add(pos.ToGeoJson());
                }

                var geoJsonCollection = new GeoJSON.Net.Feature.FeatureCollection(geoJsonPositions);

                File.WriteAllText(fileName, Newtonsoft.Json.JsonConvert.SerializeObject(geoJsonCollection));
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while writing positions to file: " + e.Message);
            }
        }

        public static void AppendFile(string fileName, string position)
        {
            try
            {
                // AppendText creates the file if needed, and the file is opened and closed on
                // every call.
                using (StreamWriter sw = File.AppendText(fileName))
                {
                    sw.WriteLine(position);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while writing NMEA to file: " + e.Message);
            }
        }

        /// <summary>
        /// Appends stamps to the file, inventing entries for skipped trace numbers, and returns the
        /// last message so the caller can pass it back as previousTimeStamp. An empty list writes
        /// nothing and returns previousTimeStamp unchanged.
        /// </summary>
        public static TraceTimeMessage WriteTimeStamps(TraceTimeMessage previousTimeStamp, IList<TraceTimeMessage> traceTimeMessages, string filePath)
        {
            if (traceTimeMessages.Count <= 0)
            {
                return previousTimeStamp;
            }

            var lastTimeMessage = traceTimeMessages.Last();
            var prevTraceNumber = previousTimeStamp?.TraceNumber ?? 0;

            // Gap filling runs only when trace numbers advance further than the number of new
            // messages. Previous 10 with messages 11, 12, 13 gives 13 - 10 = 3, which is not more
            // than 3, so they are written as they are.
            if (lastTimeMessage.TraceNumber - prevTraceNumber > traceTimeMessages.Count)
            {
                foreach (var timeMessage in traceTimeMessages)
                {
                    // Traces strictly between the previous number and this message's number are
                    // missing. A message that directly follows gives 0 and adds nothing.
                    var missingNum = timeMessage.TraceNumber - (prevTraceNumber + 1);
                    foreach (var x in Enumerable.Range(prevTraceNumber + 1, missingNum))
                    {
                        TraceTimeMessage addedTimestamp = null;
                        // Without a previous stamp, the filled entries copy this message's time
                        // and microseconds.
                        if (previousTimeStamp == null)
                        {
                            addedTimestamp = new TraceTimeMessage()
                            {
                                TraceTime = timeMessage.TraceTime,
                                TraceNumber = x,
                                MicroSeconds = timeMessage.MicroSeconds
                            };
                        }
                        else
                        {
                            // Otherwise the span between the two stamps, microseconds included, is
                            // split evenly. Previous trace 10 and message trace 14 arriving 40 ms
                            // later give missingNum 3 and 10 ms steps, so traces 11, 12 and 13 get
                            // the previous time plus 10, 20 and 30 ms, with microseconds 0.
                            var totalTime = timeMessage.TraceTime.AddMilliseconds(timeMessage.MicroSeconds / 1000d)
                                .Subtract(previousTimeStamp.TraceTime.AddMilliseconds(previousTimeStamp.MicroSeconds / 1000d));

                            var ms = totalTime.TotalMilliseconds / (missingNum + 1);
                            addedTimestamp = new TraceTimeMessage()
                            {
                                TraceTime = previousTimeStamp.TraceTime.AddMilliseconds(ms * (x - (double)previousTimeStamp.TraceNumber)),
                                TraceNumber = x,
                                MicroSeconds = 0
                            };
                        }

                        // Each filled entry is written before the real message, so the file stays
                        // in trace-number order.
                        WriteTimeStamp(filePath, addedTimestamp);
                    }

                    WriteTimeStamp(filePath, timeMessage);

                    // The message just written becomes the base for the next gap.
                    previousTimeStamp = timeMessage;
                    prevTraceNumber = timeMessage.TraceNumber;
                }
            }
            else
            {
                WriteTimeStamps(filePath, traceTimeMessages);
            }

            return traceTimeMessages.Last();
        }

        /// <summary>
        /// Each line holds the trace number, the time to milliseconds and the microseconds with one
        /// decimal, comma separated; ReadTimeMessages splits on the same commas. With append false,
        /// the file is overwritten.
        /// </summary>
        public static void WriteTimeStamps(string fileName, IList<TraceTimeMessage> traceTimeMessages, bool append = true)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(fileName, append))
                {
                    foreach (var ttm in traceTimeMessages)
                    {
                        sw.WriteLine(ttm.TraceNumber + "," + ttm.TraceTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + ttm.MicroSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while writing trace time messages to file: " + e.Message);
            }
        }

        /// <summary>
        /// Writes one line in the same layout as the list overload, opening the file for each call.
        /// </summary>
        public static void WriteTimeStamp(string fileName, TraceTimeMessage traceTimeMessage, bool append = true)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(fileName, append))
                {
                    sw.WriteLine(traceTimeMessage.TraceNumber + "," + traceTimeMessage.TraceTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "," + traceTimeMessage.MicroSeconds.ToString("0.0", CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while writing trace time messages to file: " + e.Message);
            }
        }

        /// <summary>
        /// Parses the comma-separated stamp file. A missing file gives an empty list, and a
        /// malformed line stops reading and returns the lines parsed before it.
        /// </summary>
        public static IList<TraceTimeMessage> ReadTimeMessages(string fileName)
        {
            List<TraceTimeMessage> traceTimeMessages = new List<TraceTimeMessage>();
            try
            {
                if (File.Exists(fileName))
                {
                    var lines = File.ReadAllLines(fileName);

                    foreach (string line in lines)
                    {
                        var split = line.Split(',');
                        var tn = int.Parse(split[0]);
                        // The trace time is parsed with the current culture, while microseconds
                        // use the invariant culture.
                        var tt = DateTime.Parse(split[1]);
                        var microSeconds = double.Parse(split[2], CultureInfo.InvariantCulture);

                        traceTimeMessages.Add(new TraceTimeMessage() { MicroSeconds = microSeconds, TraceNumber = tn, TraceTime = tt });

                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while reading trace time messages from file: " + e.Message);
            }

            return traceTimeMessages;
        }

        /// <summary>
        /// Reads a GeoJSON FeatureCollection of point features into positions in file order. A
        /// missing file gives an empty list, and a failure returns the positions read so far.
        /// </summary>
        public static IList<MiraPosition> ReadGpsPositions(string fileName)
        {
            List<MiraPosition> gpsPositions = new List<MiraPosition>();
            try
            {

                if (File.Exists(fileName))
                {
                    using (StreamReader r = new StreamReader(fileName))
                    {

                        // Date parsing is switched off so PositionTime arrives as the raw string,
                        // which the offset check below needs.
                        var featureCollection = Newtonsoft.Json.JsonConvert.DeserializeObject<GeoJSON.Net.Feature.FeatureCollection>(r.ReadToEnd(), new Newtonsoft.Json.JsonSerializerSettings()
                        {
                            DateParseHandling = Newtonsoft.Json.DateParseHandling.None
                        });

                        // Each position is built with the previous one's Position; the first one
                        // gets Position.Invalid.
                        DotSpatial.Positioning.Position prevPosition = DotSpatial.Positioning.Position.Invalid;
                        foreach (var feature in featureCollection.Features)
                        {
                            var point = ((GeoJSON.Net.Geometry.Point)feature.Geometry).Coordinates;
                            double lat = point.Latitude;
                            double lon = point.Longitude;
                            DateTime time;
                            try
                            {
                                //If the time carries an offset it is converted to universal time
                                string rt = (string)feature.Properties["PositionTime"];
                                // Only the part after 'T' is checked, so hyphens in the date do
                                // not count as an offset. A time part such as 10:00:00+02:00
                                // becomes 08:00 UTC.
                                if (rt.Split('T')[1].Contains('-') || rt.Split('T')[1].Contains('+'))
                                {
                                    time = DateTimeOffset.Parse(rt).ToUniversalTime().DateTime;
                                }
                                else
                                {
                                    time = DateTime.Parse((string)feature.Properties["PositionTime"]);
                                }
                            }
                            catch (Exception e)
                            {
                                // A missing property, a string without 'T' or an unparsable time
                                // all leave DateTime's default value.
                                time = new DateTime();
                            }

                            int tn = -1;
                            if (feature.Properties.ContainsKey("TraceNumber"))
                            {
                                // Json.NET returns integers as long, hence the double cast. A
                                // missing TraceNumber gives -1, and a missing FixLevel gives 0.
                                tn = (int)((long)feature.Properties["TraceNumber"]);
                            }

                            var fixLevel = 0;
                            if (feature.Properties.ContainsKey("FixLevel"))
                            {
                                fixLevel = (int)((long)feature.Properties["FixLevel"]);
                            }

                            // A missing altitude becomes 0, and the course argument is 0.
                            var gpsPosition = new MiraPosition(lat, lon, point.Altitude.GetValueOrDefault(), prevPosition, 0, time, fixLevel, tn);
                            gpsPositions.Add(gpsPosition);
                            prevPosition = gpsPosition.Position;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Error("Error while reading GPS positions from file: " + e.Message);
            }

            return gpsPositions;
        }

        /// <summary>
        /// Gives a position to every trace stamp of the swath and writes them, ordered by trace
        /// number, to the swath's correction file as GeoJSON and as a text copy. Fewer than two
        /// fixes, or no stamps, return without writing anything.
        /// </summary>
        public static void Interpolate(bool timeLockAvailable, Swath swath, TriggerProperty trigger, PositioningTypes positioning, double distanceInterval)
        {
            LogManager.GetCurrentClassLogger().Info($"Start interpolation of time stamp messages. Time lock available: {timeLockAvailable}");
            var gpsPositions = ReadGpsPositions(swath.PosFile.FullName);

            if (gpsPositions.Count < 2)
            {
                LogManager.GetCurrentClassLogger().Warn("No gps positions available for interpolation. No positions written to .mcor file");
                return;
            }

            // minDeltaMillis becomes the smallest positive gap between consecutive fixes; it
            // scales the time shift and sets the wheel-mode gap test.
            var minDeltaMillis = double.MaxValue;
            for (var i = 0; i < gpsPositions.Count - 1; i++)
            {
                var dtMillis = (gpsPositions[i + 1].PositionTime - gpsPositions[i].PositionTime).TotalMilliseconds;
                if (dtMillis > 0 && minDeltaMillis > dtMillis)
                {
                    minDeltaMillis = dtMillis;
                }
            }

            var timeMessages = ReadTimeMessages(swath.TimeStampFile.FullName);
            // Every branch consumes traces from this queue in file order, and whatever remains
            // afterwards is extrapolated.
            Queue<TraceTimeMessage> tms = new Queue<TraceTimeMessage>(timeMessages);

            List<MiraPosition> positions = new List<MiraPosition>();
            if (timeMessages.Count == 0)
            {
                return;
            }

            var list = new List<TraceTimeMessage>(timeMessages);
            var tt1 = list.ElementAt(0);
            var tt2 = list.ElementAtOrDefault(1);
            var traceTimeShift = 0.0;

            // When the first two stamps are under 10 ms apart, a shift is derived from the first
            // fix later than the second stamp. A fix 50 ms after it, with minDeltaMillis 100,
            // gives -50 / (100 / 100) = -50 ms. Only the time-locked branch applies this shift.
            if (tt2 != null && (tt2.TraceTime - tt1.TraceTime).TotalMilliseconds < 10)
            {
                traceTimeShift = -(gpsPositions.First(pos => pos.PositionTime.Ticks > tt2.TraceTime.Ticks).PositionTime - tt2.TraceTime).TotalMilliseconds / (minDeltaMillis / 100);
            }

            // This branch needs a time lock and RTK positioning; each trace's own time then places
            // it between the fixes that bracket it.
            if (timeLockAvailable && positioning == PositioningTypes.RtkGps)
            {
                LogManager.GetCurrentClassLogger().Info("Starting interpolation of GPS positions based on MIRA System GPS time.");
                // The shift is written into each queued message object itself, once.
                foreach (var tm in tms) tm.TraceTime = tm.TraceTime.AddMilliseconds(traceTimeShift);
                // Each pair of fixes is visited once, and the queue is drained up to the pair's
                // end time.
                for (int i = 0; i < gpsPositions.Count - 1; i++)
                {
                    var p1 = gpsPositions[i];
                    var p2 = gpsPositions[i + 1];

                    var addedSystemTimeBasedMSG = new List<TraceTimeMessage>();
                    while (tms.Count > 0)
                    {
                        var traceTime = tms.Peek();

                        // Traces earlier than the current first fix take that fix's position
                        // unchanged.
                        if ((traceTime.TraceTime).CompareTo(p1.PositionTime) < 0)
                        {
                            positions.Add(CreateNewPosition(p1, traceTime));
                            tms.Dequeue();
                            LogManager.GetCurrentClassLogger().Warn($"Trace  {traceTime.TraceNumber} recived before gps positions");
                        }
                        else if (traceTime.TraceTime.IsBetween(p1.PositionTime, p2.PositionTime))
                        {
                            // Traces in this interval are collected newest first, because each is
                            // inserted at the front.
                            addedSystemTimeBasedMSG.Insert(0, traceTime);
                            tms.Dequeue();
                        }
                        else
                        {
                            // The first trace past p2 stops the loop so it can be tested against
                            // the next pair.
                            break;
                        }

                    }

                    if (addedSystemTimeBasedMSG.Count > 0)
                    {
                        // distanceInc splits the segment into count + 1 equal steps, so 3 traces
                        // over 8 m step 2 m. Distance steps are used only with wheel triggering
                        // when the fixes are more than five times the shortest gap apart; time
                        // interpolation is used otherwise.
                        var distanceInc = p1.DistanceTo(p2) / (addedSystemTimeBasedMSG.Count + 1);
                        var trace_Distance = 0.0;
                        foreach (var msg in addedSystemTimeBasedMSG)
                        {
                            trace_Distance = trace_Distance + distanceInc;
                            if (trigger.Source == TriggerProperty.TSource.Wheel)
                            {
                                var tdiff = (p2.PositionTime - p1.PositionTime).TotalMilliseconds;
                                if (tdiff > minDeltaMillis * 5)
                                {
                                    positions.Add(CreateNewPositionFromWheelTicks(p1, p2, distanceInc, trace_Distance, msg));
                                }
                                else
                                {
                                    positions.Add(CreateNewPosition(p1, p2, msg));
                                }
                            }
                            else
                            {
                                positions.Add(CreateNewPosition(p1, p2, msg));
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a time lock, trace numbers alone place the traces, according to the
                // trigger source.
                switch (trigger.Source)
                {
                    case TriggerProperty.TSource.Wheel:
                        {
                            LogManager.GetCurrentClassLogger().Info("Starting interpolation of GPS positions based on wheel distance.");

                            var totalDistanceTraveled = 0.0;
                            foreach (var pos in gpsPositions)
                            {
                                totalDistanceTraveled += pos.GetTravelDistance();
                            }

                            // The spacing is recomputed as the summed fix travel distance divided
                            // by the trace count minus one. A difference of more than 5% from the
                            // configured interval is only logged; the recomputed value is used
                            // either way.
                            var distInterval = totalDistanceTraveled / (tms.Count - 1);

                            if (Math.Abs(distInterval - distanceInterval) > distanceInterval * 0.05)
                            {
                                LogManager.GetCurrentClassLogger().Info($"Correcting trigg distance interval from {distanceInterval} to {distInterval}.");
                            }

                            var currentDistance = 0.0;
                            for (int i = 0; i < gpsPositions.Count - 1; i++)
                            {
                                var p1 = gpsPositions[i];
                                var p2 = gpsPositions[i + 1];

                                currentDistance += p1.DistanceTo(p2);

                                while (tms.Count > 0)
                                {
                                    var msg = tms.Peek();
                                    // A trace's distance along the track is (TraceNumber - 1) ×
                                    // interval, so at 0.5 m trace 5 sits at 2.0 m. Traces up to
                                    // the distance covered so far are placed on the current
                                    // segment.
                                    var triggerDistance = (msg.TraceNumber - 1) * distInterval;
                                    if (triggerDistance > currentDistance)
                                    {
                                        break;
                                    }

                                    positions.Add(CreateNewPositionFromWheelTicks(p1, p2, triggerDistance, currentDistance, msg));
                                    tms.Dequeue();
                                }
                            }
                        }
                        break;
                    case TriggerProperty.TSource.Timer:
                        {
                            LogManager.GetCurrentClassLogger().Info("Starting interpolation of GPS positions based on time distance.");
                            //Actual positioning when not using rtk time
                            for (int i = 0; i < gpsPositions.Count - 1; i++)
                            {
                                var p1 = gpsPositions[i];
                                var p2 = gpsPositions[i + 1];

                                //Create positions from tracetimes between GPS positions
                                while (tms.Count > 0)
                                {
                                    var msg = tms.Peek();
                                    // Timer traces get the first fix time plus trigger.Value ×
                                    // TraceNumber milliseconds; a value of 100 and trace 25 give
                                    // 2.5 s after the first fix. That time replaces the message's
                                    // TraceTime before interpolation.
                                    var calculatedMsgTime = gpsPositions[0].PositionTime.AddMilliseconds((double)(trigger.Value * msg.TraceNumber));
                                    if (calculatedMsgTime < p1.PositionTime)
                                    {
                                        positions.Add(CreateNewPosition(p1, msg));
                                        tms.Dequeue();
                                        LogManager.GetCurrentClassLogger().Warn($"Trace  {msg.TraceNumber} recived before gps positions");
                                    }
                                    else if (calculatedMsgTime.IsBetween(p1.PositionTime, p2.PositionTime))
                                    {
                                        msg.TraceTime = calculatedMsgTime;
                                        positions.Add(CreateNewPosition(p1, p2, msg));
                                        tms.Dequeue();
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            //Remaining time stamp messages that comes after last recieved GPS position is handled
            if (tms.Count > 0)
            {
                LogManager.GetCurrentClassLogger().Info($"Number of messages after last gps pos {tms.Count}");
                // Traces left after the last fix are extrapolated along the bearing of the last
                // two positions. Interpolated positions are used when there are at least two;
                // otherwise the last two GPS fixes are used. The time-locked branch adds each
                // interval's traces newest first, so the positions are put in trace order first.
                positions = positions.OrderBy(o => o.TraceNumber).ToList();
                var prev = positions.Count > 1 ? positions[positions.Count - 2] : gpsPositions[gpsPositions.Count - 2];
                var last = positions.Count > 1 ? positions[positions.Count - 1] : gpsPositions[gpsPositions.Count - 1];

                var p1Pos = prev.Position;
                var p2Pos = last.Position;

                // The bearing from prev to last sets the direction for every extrapolated trace.
                var azimuth = p1Pos.BearingTo(p2Pos);
                var angle = new Angle(azimuth.DecimalDegrees);

                //Reset, not very robust if p1 and p2 are close to a GPS position
                Distance distanceToP2;
                // The step length is the prev–last distance when at least two positions exist.
                // With fewer positions and wheel triggering, it is the configured distance
                // interval, starting from the single interpolated position if there is one.
                // Otherwise it is the distance between the last two fixes.
                if (positions.Count > 1)
                {
                    distanceToP2 = p1Pos.DistanceTo(p2Pos).ToMeters();
                }
                else if (trigger.Source == TriggerProperty.TSource.Wheel)
                {
                    distanceToP2 = new Distance(distanceInterval, DistanceUnit.Meters);
                    if (positions.Count == 1)
                    {
                        p2Pos = positions[0].Position;
                    }
                }
                else
                {
                    distanceToP2 = p1Pos.DistanceTo(p2Pos).ToMeters();
                }

                foreach (var msg in tms)
                {
                    // Each extrapolated point lies one step beyond the previous one and carries
                    // the last position's altitude, time and fix level.
                    var p = p2Pos.TranslateTo(angle, distanceToP2);
                    MiraPosition posn = new MiraPosition(p.Latitude.DecimalDegrees, p.Longitude.DecimalDegrees, last.Altitude, DotSpatial.Positioning.Position.Invalid, angle.DecimalDegrees, last.PositionTime, last.FixLevel, msg.TraceNumber);

                    positions.Add(posn);
                    p2Pos = p;
                }
            }

            // Sorting by trace number sets the write order, whichever branch produced the
            // positions.
            var sortedPositions = positions.OrderBy(o => o.TraceNumber).ToList();

            WritePos(swath.CorFile.FullName, sortedPositions);
            //Write txt format
            try
            {
                // The text copy uses the same path with a .txt extension. Any failure here is
                // ignored, and the GeoJSON file stays written.
                var fileAccessor = new BelvarexPositionFileAccessor();
                // Trace numbers are cast to uint for the text format; the three trailing arguments
                // are zero.
                List<IPosition> posList = sortedPositions.Select(x => (IPosition)new BelvarexPosition(x.Position.Latitude.DecimalDegrees, x.Position.Longitude.DecimalDegrees, x.Altitude, x.PositionTime, (uint)x.TraceNumber, 0, 0, 0)).ToList();
                fileAccessor.WriteFile(Path.ChangeExtension(swath.CorFile.FullName, "txt"), posList);
            }
            catch (Exception e)
            {
                //no worries, just do not write the file
            }
        }

        /// <summary>
        ///     Create new position based on average wheel travel distance
        /// </summary>
        /// <param name="p1">Position 1</param>
        /// <param name="p2">Position 2</param>
        /// <param name="traceDistance">Distance of trigg</param>
        /// <param name="distanceTraveled">Distance that has been travled before the trigger occured</param>
        /// <param name="traceTimeMessage">The trigger</param>
        /// <returns></returns>
        public static MiraPosition CreateNewPositionFromWheelTicks(MiraPosition p1, MiraPosition p2, double traceDistance, double distanceTraveled, TraceTimeMessage traceTimeMessage)
        {
            // distanceTraveled marks the track distance at p2, so distanceTraveled - distance is
            // the distance at p1 and distanceDiff is how far the trace lies past p1. A 3 m segment
            // ending at 10 m, with the trace at 8.5 m, gives 1.5 m, which is 50%.
            var distance = p1.DistanceTo(p2);
            var distanceDiff = traceDistance - (distanceTraveled - distance);
            var percentage = 0.0;
            // A zero-length segment or a trace before p1 places the trace at p1.
            if (distance > 0 && distanceDiff >= 0)
            {
                percentage = distanceDiff / distance;
            }

            var dLat = (p2.Position.Latitude - p1.Position.Latitude) * percentage;
            var dLon = (p2.Position.Longitude - p1.Position.Longitude) * percentage;
            var dAlt = (p2.Altitude - p1.Altitude) * percentage;

            var lat = (p1.Position.Latitude + dLat).DecimalDegrees;
            var lon = (p1.Position.Longitude + dLon).DecimalDegrees;

            // Course and fix level come from p2; time and trace number come from the message.
            return new MiraPosition(lat, lon, p1.Altitude + dAlt, DotSpatial.Positioning.Position.Invalid, p2.Course, traceTimeMessage.TraceTime, p2.FixLevel, traceTimeMessage.TraceNumber);
        }

        /// <summary>
        ///     Create new position based on interpolation between two positions
        /// </summary>
        /// <param name="p1">Position 1</param>
        /// <param name="p2">Position 2</param>
        /// <param name="traceTime">Time between position 1 and 2</param>
        /// <returns></returns>
        public static MiraPosition CreateNewPosition(MiraPosition p1, MiraPosition p2, TraceTimeMessage traceTime)
        {
            //Calculate positions time string based on average time since 1970
            var p1Microseconds = (long)(p1.PositionTime - new DateTime(1970, 1, 1)).TotalMilliseconds * 1000;
            // Like p1Microseconds, this holds microseconds since 1970: whole milliseconds,
            // truncated, multiplied by 1000.
            var p2Microseconds = (long)(p2.PositionTime - new DateTime(1970, 1, 1)).TotalMilliseconds * 1000;

            //Calculate global trace system time based on average calculated time since 1970
            var t = ((long)(traceTime.TraceTime - new DateTime(1970, 1, 1)).TotalMilliseconds * 1000 + traceTime.MicroSeconds % 1000 - p1Microseconds) / (p2Microseconds - p1Microseconds);

            // t is the trace's fraction of the p1–p2 interval in microseconds, with MicroSeconds
            // modulo 1000 added. With p1 at 0 ms, p2 at 1000 ms and the trace at 250 ms plus 500
            // µs, t = 250500 / 1000000 = 0.2505, and latitude, longitude and altitude move
            // linearly by t.
            var dLat = p2.Position.Latitude - p1.Position.Latitude;
            var dLon = p2.Position.Longitude - p1.Position.Longitude;
            var dAlt = p2.Altitude - p1.Altitude;

            var lat = (p1.Position.Latitude + dLat * t).DecimalDegrees;
            var lon = (p1.Position.Longitude + dLon * t).DecimalDegrees;
            var alt = p1.Altitude + dAlt * t;

            // Course and fix level come from p2.
            return new MiraPosition(lat, lon, alt, DotSpatial.Positioning.Position.Invalid, p2.Course, traceTime.TraceTime, p2.FixLevel, traceTime.TraceNumber);
        }

        /// <summary>
        ///     Create new position by using the current position and trace time
        /// </summary>
        /// <param name="p1">The position</param>
        /// <param name="traceTime">The trace time</param>
        /// <returns></returns>
        public static MiraPosition CreateNewPosition(MiraPosition p1, TraceTimeMessage traceTime)
        {
            // Reuses p1's location, altitude, course and fix level, and takes time and trace
            // number from the message.
            return new MiraPosition(p1.Position.Latitude.DecimalDegrees, p1.Position.Longitude.DecimalDegrees, p1.Altitude, DotSpatial.Positioning.Position.Invalid, p1.Course, traceTime.TraceTime, p1.FixLevel, traceTime.TraceNumber);
        }

        /// <summary>
        ///     Check if positional accuracy is within the required accuracy level (4 is the highest accuracy level)
        /// </summary>
        /// <param name="fixLevel">Current reported positional accuracy</param>
        /// <param name="requiredFixLevel">The required accuracy level</param>
        /// <returns>True if fixlevel is with the limit. Return false if the fixlevel is not withing the limit</returns>
        public static bool ValidFixLevel(int fixLevel, int requiredFixLevel)
        {
            bool valid;
            // Levels 4 and 5 are special cases. Required 4 accepts only 4, required 5 accepts 4 or
            // 5, and any other requirement accepts levels at or above it, so required 3 accepts 5
            // while required 5 rejects 6.
            if (requiredFixLevel is 4)
            {
                valid = fixLevel is 4;
            }
            else if (requiredFixLevel is 5)
            {
                valid = fixLevel == 5 || fixLevel == 4;
            }
            else
            {
                valid = fixLevel >= requiredFixLevel;
            }

            return valid;
        }

        public static string GetEnumDescription(Enum enumObj)
        {
            // Looks up the enum member's field and returns the Description of its first custom
            // attribute, or the member name when it has no attributes.
            var fieldInfo = enumObj.GetType().GetField(enumObj.ToString());
            var attribArray = fieldInfo.GetCustomAttributes(false);
            if (attribArray.Length == 0)
            {
                return enumObj.ToString();
            }

            var attrib = attribArray[0] as DescriptionAttribute;
            return attrib.Description;
        }
    }
}
