/*
 * Converts a project folder of multiplexed swaths into rSlicer export files, one set per swath.
 * ConvertProject finds swath numbers from .mcor or .yml file names and groups swaths into
 * sub-parts by a key built from each swath's sampling frequency, sample count and sorted channel
 * list. It then converts each swath in turn: ConvertRadFile writes the .RAD header and returns the
 * sample count, the subclass's ConvertRdFiles writes trace data and returns a trace count, and a
 * .pos file is made either from .mcor positions projected to UTM and thinned, or as a two-point
 * straight line. A failing swath is counted, its target files are deleted and the loop goes on,
 * while failures outside that per-swath step end the run as a ProjectConversionException. Results
 * go back to the caller through ref strings and counters.
 */
using MIRAController.Exceptions;
using MIRAController.Models;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MIRAController.Converters.ProjectConverters
{
    public abstract class MultiPlexedProjectConverter : IProjectConverter
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Multiplying by this turns degrees into radians and dividing turns radians back into
        /// degrees, which is how WGS84LatLongtoUTM uses it.
        /// </summary>
        private const double deg2rad = 0.017453292519943295;

        /// <summary>
        /// Receives the sample count returned by ConvertRadFile. Its return value is treated as the
        /// total trace count over all selected channels: without positioning it is divided by the
        /// number of selected channels.
        /// </summary>
        protected abstract int ConvertRdFiles(string fromProjectPath, string toProjectPath, string projectName, int swathNumber, int samples);
        
        /// <summary>
        /// Builds the key that decides which sub-part a swath belongs to. For example, project
        /// "Proj" and swath 7 read "Proj_007.yml", and frequency F, samples S and channels 3 and 1
        /// give "F#S#1#3". Because the channels are sorted first, the selection order does not
        /// change the key.
        /// </summary>
        private string GetProjectSettingUniqueString(string fromProjectPath, int swath)
        {
            string seperator = "#";
            string projectName = Path.GetFileName(fromProjectPath);
            var swathDirName = Path.Combine($"{projectName}_{swath.ToString().PadLeft(3, '0')}");
            ProjectSettings projSettings = ProjectSettings.LoadSettings(Path.Combine(fromProjectPath, $"{swathDirName}.yml"));

            string uniqueString = projSettings.SamplingFrequency.ToString() + seperator + projSettings.Samples.ToString();
            foreach (var swathChannel in projSettings.SelectedChannels.OrderBy(t => t))
            {
                uniqueString += seperator + swathChannel;
            }
            return uniqueString;

        }

        /// <summary>
        /// Collects the distinct settings keys over all swaths; the number of keys is the number of
        /// sub-parts.
        /// </summary>
        private HashSet<string> GetSubParts(string fromProjectPath, HashSet<int> swaths)
        {
            var subParts = new HashSet<string>();
            foreach(int swath in swaths)
            {
                string uniqueString = GetProjectSettingUniqueString(fromProjectPath, swath);
                if (!subParts.Contains(uniqueString))
                {
                    subParts.Add(uniqueString);
                }
            }
            return subParts;

        }

        /// <summary>
        /// Resets strSubParts and both counters, but appends to strSwathConversionInfo without
        /// clearing it. errorMsg names the current stage, so a failure before the swath loop is
        /// reported as, for example, "Error while counting swaths in project."
        /// </summary>
        public void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo, ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool usePositioning = true)
        {
            string errorMsg = "Undefined error. ";
            try
            {
                swathsSuccess = 0;
                swathsFailed = 0;

                errorMsg = "Could not get project name. ";
                var projectName = Path.GetFileName(fromProjectPath);
                errorMsg = "Error while counting swaths in project. ";
                HashSet<int> swaths = GetSwathsInProject(fromProjectPath, projectName, usePositioning);

                errorMsg = "Error while counting subparts in project. ";
                // Each swath's settings file is read here once, and read again for every sub-part
                // in the loop below.
                HashSet<string> subProjectsSettings = GetSubParts(fromProjectPath, swaths);
                strSubParts = "";

                int subPartNum = 1;

                // Part numbers follow the HashSet's enumeration order, not swath order.
                foreach (var subPartUnique in subProjectsSettings)
                {
                    string strSuccesInfo = "";
                    string strFailedInfo = "";
                    foreach (var swathNum in swaths)
                    {
                        // This key lookup is outside the per-swath try, so an exception here ends
                        // the whole conversion rather than counting one failed swath.
                        if (GetProjectSettingUniqueString(fromProjectPath, swathNum) == subPartUnique)
                        {
                            try
                            {
                                var swathDirName = Path.Combine($"{projectName}_{swathNum.ToString().PadLeft(3, '0')}");
                                ProjectSettings projSettings = ProjectSettings.LoadSettings(Path.Combine(fromProjectPath, $"{swathDirName}.yml"));

                                // ConvertRadFile must run first: it creates toProjectPath, and
                                // both the .pos writers open files in that folder without creating
                                // it.
                                int samples = ConvertRadFile(fromProjectPath, toProjectPath, projectName, swathNum, projSettings);
                                var traces = ConvertRdFiles(fromProjectPath, toProjectPath, projectName, swathNum, samples);

                                // Copy geometry files
                                if (usePositioning)
                                {
                                    ConvertCorFile(fromProjectPath, toProjectPath, projectName, swathNum);
                                }
                                else
                                {
                                    // Without positioning, the spacing between swaths is
                                    // |rx.XOffset| - |tx.XOffset| of the selected channels. The
                                    // trace spacing is the distance interval under a wheel trigger
                                    // and the time interval otherwise.
                                    var allChannels = UtilityMethods.SetupChannels(projSettings);
                                    UtilityMethods.SetChannelSelection(projSettings.SelectedChannels, allChannels);
                                    var selected = allChannels.Where(x => x.ChannelSelected).ToList();
                                    UtilityMethods.GetGeometries(selected, out Geometry tx, out Geometry rx);
                                    var rxTxDiff = Math.Abs(rx.XOffset) - Math.Abs(tx.XOffset);
                                    var profileInterval = projSettings.TriggerProperty.Source == Models.Triggers.TriggerProperty.TSource.Wheel ? projSettings.DistanceInterval : projSettings.TimeInterval; 
                                    // Integer division gives traces per channel, for example 8000
                                    // traces over 8 selected channels gives 1000.
                                    CreateDummyPositioningFiles(toProjectPath, projectName, swathNum, traces / selected.Count, profileInterval, rxTxDiff);
                                }
                                // Builds a comma-separated list of three-digit swath numbers, such
                                // as "001,003".
                                strSuccesInfo += (strSuccesInfo == "" ? "" : ",") + swathNum.ToString().PadLeft(3, '0');
                                swathsSuccess++;
                            }
                            catch (Exception)
                            {
                                // Try to delete all related files. Some files might have been created before failure.
                                var filePrefix = projectName + "_" + swathNum.ToString().PadLeft(3, '0') + "*.*";
                                // Matches every file starting with "Proj_007" in the target,
                                // including a partly written .pos. A target not created yet holds
                                // none. An exception thrown here leaves this handler and ends the
                                // whole conversion through the outer catch.
                                foreach (var file in Directory.Exists(toProjectPath) ? Directory.GetFiles(toProjectPath, filePrefix) : new string[0])
                                {
                                    File.Delete(file);
                                }
                                // A failed swath does not stop the others, and is reported in the
                                // per-part summary line.
                                swathsFailed++;
                                strFailedInfo += (strFailedInfo == "" ? "" : ",") + swathNum.ToString().PadLeft(3, '0');
                            }
                        }
                    }
                    string subPartString = "";
                    // A prefix such as "Part2: " and the notice are only added when more than one
                    // settings group exists. With a single group, strSubParts stays empty.
                    if (subProjectsSettings.Count > 1)
                    {
                        subPartString = "Part" + subPartNum;
                        strSubParts += (strSubParts == "" ? "NOTICE: rSlicer export split into folders " : ", ") + subPartString;
                        subPartString += ": ";
                    }
                    if (strSuccesInfo == "")
                    {
                        strSwathConversionInfo += $"{subPartString}No swaths succeeded conversion\n";
                    }
                    else if (strFailedInfo == "")
                    {
                        strSwathConversionInfo += $"{subPartString}Successfully converted (all) swaths [{strSuccesInfo}]\n";
                    }
                    else
                    {
                        strSwathConversionInfo += $"{subPartString}Successfully converted swaths [{strSuccesInfo}]. Failed converting swats [{strFailedInfo}]\n";
                    }
                    subPartNum++;
                }
                if (strSubParts != "")
                {
                    strSubParts += " since project contained different settings\n";
                }
                // Cleared once the loop finishes, though the outer catch is only reached through
                // an exception thrown earlier.
                errorMsg = "";
            }
            catch (Exception runTimeException)
            {
                throw new ProjectConversionException(errorMsg, runTimeException);
            }
        }

        /// <summary>
        /// Merges every "Proj_007_*.RAD" file into one "Proj_007.RAD" in the target. Each source
        /// file adds one X and one Y offset, and the last one read supplies the other serialized
        /// fields and the returned Samples.
        /// </summary>
        private int ConvertRadFile(string projectPath, string toProjectPath, string projectName, int swathNumber, ProjectSettings projectSettings)
        {
            var subPath = Path.Combine($"{projectName}_{swathNumber.ToString().PadLeft(3, '0')}");
            string xOffsetsLine = "CH_X_OFFSETS:";
            string yOffsetsLine = "CH_Y_OFFSETS:";
            var radFiles = Directory.EnumerateFiles(projectPath, subPath + $"_*.RAD");
            ChannelSettings rslicerSettings = null;
            // Starts at int.MaxValue so the first file's LastTrace always becomes the minimum.
            int lastTrace = Int32.MaxValue;

            foreach (var radFile in radFiles)
            {
                using (var reader = new StreamReader(radFile))
                {
                    var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                    rslicerSettings = deserializer.Deserialize<ChannelSettings>(reader);
                }

                // Keeps the smallest LastTrace over all channel files, so the export never claims
                // traces that some channel lacks.
                lastTrace = lastTrace < rslicerSettings.LastTrace ? lastTrace : rslicerSettings.LastTrace;

                // Swath offsets
                Tuple<int, int> trTuple = GetTransmitterAndReceiver(rslicerSettings.ChannelConfiguration);
                // First throws when no transmitter or receiver has the id parsed from
                // ChannelConfiguration.
                var trGeometry = projectSettings.Transmitters.First(x => x.Id == trTuple.Item1);
                var recGeometry = projectSettings.Receivers.First(x => x.Id == trTuple.Item2);
                var direction = DirectionCalculator.GetMeasurementDirection(projectSettings);
                // Offset is the transmitter-receiver midpoint relative to the GPS antenna, scaled
                // by the measurement direction. For example, tx X 0.2, rx X 0.4 and GPS X 0.1 give
                // 0.2 when the direction is 1. InvariantCulture keeps "." as the decimal mark.
                xOffsetsLine += ((direction * (((trGeometry.XPos + recGeometry.XPos) / 2) - projectSettings.GpsXOffset))).ToString(CultureInfo.InvariantCulture) + " ";
                yOffsetsLine += ((direction * (((trGeometry.YPos + recGeometry.YPos) / 2) - projectSettings.GpsYOffset))).ToString(CultureInfo.InvariantCulture) + " ";
            }
            // Turns the per-channel minimum into a total over channels, for example 998 traces × 8
            // channels = 7984.
            rslicerSettings.LastTrace = lastTrace * rslicerSettings.Channels;

            if (projectSettings.Receivers.Count < 1 || projectSettings.Transmitters.Count < 1)
            {
                throw new Exception("At least 1 RX and 1 Tx must be present for antenna separation calculation");
            }
            // Separation is the planar distance between the first receiver and the first
            // transmitter, for example (0.3, 0.4) against (0, 0) gives 0.5.
            rslicerSettings.AntennaSeparation = Math.Sqrt(Math.Pow((projectSettings.Receivers[0].XPos - projectSettings.Transmitters[0].XPos),2) + Math.Pow((projectSettings.Receivers[0].YPos - projectSettings.Transmitters[0].YPos), 2));

            // Write RSLICER rad file
            var radToFile = Path.Combine(toProjectPath, $"{projectName}_{swathNumber.ToString().PadLeft(3, '0')}.RAD");
            // Has no effect if the folder exists. FileMode.Create below needs the folder to be
            // present.
            Directory.CreateDirectory(toProjectPath);
            using (StreamWriter writer = new StreamWriter(File.Open(radToFile, FileMode.Create)))
            {
                var serializer = new SerializerBuilder().Build();
                serializer.Serialize(writer, rslicerSettings);
            }

            // These lines are appended after the YAML body, so they follow the serialized fields
            // in the same file.
            using (StreamWriter writer = File.AppendText(radToFile))
            {
                writer.WriteLine("NUMBER_OF_CH: " + rslicerSettings.Channels);
                writer.WriteLine(xOffsetsLine);
                writer.WriteLine(yOffsetsLine);
                writer.WriteLine("UNITS:m");
                writer.WriteLine("DATE:");
                writer.WriteLine("TIME:");
            }
            return rslicerSettings.Samples;
        }

        /// <summary>
        /// Writes a straight-line track with two points: trace 1 at distance 0, and the last trace
        /// at traces × traceDistance. Both lie at a lateral position of (swathNumber - 1) ×
        /// miraWidth.
        /// </summary>
        private void CreateDummyPositioningFiles(string toProjectPath, string projectName, int swathNumber, int traces, double traceDistance, double miraWidth)
        {
            using (StreamWriter writer = new StreamWriter(File.Open(Path.Combine(toProjectPath, projectName + "_" + swathNumber.ToString().PadLeft(3, '0') + "_G01.pos"), FileMode.Create)))
            {
                writer.WriteLine("UNITS:m");
                var firstPos = "1 0.00 " + ((swathNumber - 1) * miraWidth).ToString("0.000", CultureInfo.InvariantCulture) + " 0.00";
                // For example, swath 3, miraWidth 0.5, 1000 traces and interval 0.05 give "1000
                // 50.00 1.000 0.00". The ".00" format drops a leading zero, so 0.5 prints as
                // ".50".
                var secondPos = $"{traces} {(traces * traceDistance).ToString(".00", CultureInfo.InvariantCulture)} {((swathNumber - 1) * miraWidth).ToString("0.000", CultureInfo.InvariantCulture)} 0.00";
                writer.WriteLine(firstPos);
                writer.WriteLine(secondPos);
            }
        }

        private void ConvertCorFile(string fromProjectPath, string toProjectPath, string projectName, int swathNumber)
        {
            var subPath = Path.Combine($"{projectName}_{swathNumber.ToString().PadLeft(3, '0')}");
            // The pattern has no wildcard, so at most "Proj_007.mcor" matches. With no match, no
            // .pos file is written and no exception is thrown.
            var corFiles = Directory.EnumerateFiles(fromProjectPath, subPath + ".mcor");

            var convertedCor = new List<string>();
            var filteredCor = new List<string>();
            // Caps the number of intermediate points kept from long tracks at about this many.
            const int targetPositionsCount = 5000;
            
            foreach (var corFile in corFiles)
            {
                // The .pos file is opened before the positions are read, so a throw below leaves a
                // partial file behind.
                using (StreamWriter writer = new StreamWriter(File.Open(Path.Combine(toProjectPath, projectName + "_" + swathNumber.ToString().PadLeft(3, '0') + "_G01.pos"), FileMode.Create)))
                {

                    // Positions are sorted by trace number, so the first and last lines are the
                    // lowest and highest traces.
                    foreach (var pos in UtilityMethods.ReadGpsPositions(corFile).OrderBy(o => o.TraceNumber).ToList())
                    {
                        var convertedPos = ConvertToRSlicerFormat(pos);
                        if (convertedPos != "")
                        {
                            convertedCor.Add(convertedPos);
                        }
                    }

                    if (convertedCor.Count < 1)
                    {
                        throw new Exception("No positions found in COR file");
                    }

                    writer.WriteLine("UNITS:m");

                    string[] convertedArray = convertedCor.ToArray();
                    if (convertedCor.Count == 1)
                    {
                        writer.WriteLine(convertedArray[0]);
                    }
                    else
                    {
                        // The first and last XY pairs are reserved up front, so interior points at
                        // either end's coordinates are skipped. Any repeated XY pair is written
                        // only once.
                        HashSet<string> addedPositions = new HashSet<string>();
                        addedPositions.Add(GetXYCoords(convertedArray[0]));
                        addedPositions.Add(GetXYCoords(convertedArray[convertedArray.Length - 1]));

                        // Step size through the array. For example, 12000 positions give 2.4,
                        // which picks indices 2, 4, 7, 9 and onward. Below 5000 positions it is
                        // clamped to 1, so every interior point is visited.
                        float increment = (float)convertedArray.Length / (float)targetPositionsCount;
                        if (increment < 1)
                        {
                            increment = 1;
                        }
                        int stepNumber = 1;
                        // Indices run from floor(increment) up to but excluding the last element,
                        // because the last point is written separately.
                        for (int i = (int)(Math.Floor(stepNumber * increment)); i < convertedArray.Length - 1; i = (int)(Math.Floor(stepNumber * increment)))
                        {
                            var position = GetXYCoords(convertedArray[i]);
                            if(!addedPositions.Contains(position))
                            {
                                addedPositions.Add(position);
                                filteredCor.Add(convertedArray[i]);
                            }
                            stepNumber++;
                        }

                        // The first and last points are always written, whatever the thinning
                        // drops.
                        writer.WriteLine(convertedArray[0]);

                        foreach (var element in filteredCor)
                        {
                            writer.WriteLine(element);
                        }

                        writer.WriteLine(convertedArray[convertedArray.Length - 1]);
                    }
                }
            }


        }

        /// <summary>
        /// Returns the second and third space-separated fields, that is northing and easting: "12
        /// 6543210.12 512345.67 10.00" gives "6543210.12 512345.67".
        /// </summary>
        private String GetXYCoords(String convertedLine)
        {
            String[] fields = convertedLine.Split(" ".ToCharArray());
            return fields[1]+" "+fields[2];
        }


        /// <summary>
        /// Transverse Mercator series on WGS84. Longitudes
        /// above 180 wrap, e.g. 190 becomes −170, which falls in zone 2.
        /// </summary>
        private void WGS84LatLongtoUTM(double Lat, double Long, out double UTMNorthing, out double UTMEasting, out string UTMZone)
        {
            double r0 = 6378137; //a
            double eccSquared = 0.00669438; //e²=f(2-f)
            double kO = 0.9996; //k0
            double Latitude = Lat*deg2rad;
            // Wraps longitude into range: 10.5 stays 10.5, and 190 becomes -170.
            double Longitude = (Long + 180) - (int)((Long + 180) / 360) * 360 - 180;
            Longitude *= deg2rad;
            // Six-degree zones counted from -180. For example, longitude 10.5 gives (190.5 / 6) =
            // 31, plus 1, so zone 32.
            int UTMZoneNumber = (int)((Longitude / (deg2rad) + 180) / 6) + 1;
            // Latitudes 56 to 64 with longitudes 3 to 12 are forced into zone 32. For example,
            // latitude 60 and longitude 5 would otherwise be zone 31.
            if (Lat >= 56.0 && Lat < 64.0 && Longitude/deg2rad >= 3.0 && Longitude/deg2rad < 12.0)
                UTMZoneNumber = 32;

            // Special zones for Svalbard
            if (Lat >= 72.0 && Lat < 84.0)
            {
                if (Longitude/deg2rad >= 0.0 && Longitude/deg2rad < 9.0)
                    UTMZoneNumber = 31;
                else if (Longitude/deg2rad >= 9.0 && Longitude/deg2rad < 21.0)
                    UTMZoneNumber = 33;
                else if (Longitude/deg2rad >= 21.0 && Longitude/deg2rad < 33.0)
                    UTMZoneNumber = 35;
                else if (Longitude/deg2rad >= 33.0 && Longitude/deg2rad < 42.0)
                    UTMZoneNumber = 37;
            }

            // Central meridian of the zone, for example zone 32 gives 31 × 6 - 180 + 3 = 9
            // degrees.
            double LongOrigin = (UTMZoneNumber - 1) * 6 - 180 + 3; // + 3 puts origin in middle of zone
            double LongOriginRad = LongOrigin * deg2rad;

            // compute the UTM Zone from the latitude and longitude
            UTMZone = UTMZoneNumber.ToString("00") + UTMLetterDesignator(Lat);

            // N is the prime-vertical radius of curvature, T is tan² of the latitude, C is the
            // second-eccentricity term, A is the longitude offset from the central meridian scaled
            // by cos(latitude), and M is the meridional arc length.
            double eccPrimeSquared = (eccSquared) / (1 - eccSquared);
            double N = r0 / Math.Sqrt(1 - eccSquared * Math.Sin(Latitude) * Math.Sin(Latitude));
            double T = Math.Tan(Latitude) * Math.Tan(Latitude);
            double C = eccPrimeSquared * Math.Cos(Latitude) * Math.Cos(Latitude);
            double A = Math.Cos(Latitude) * (Longitude - LongOriginRad);

            double M = r0 * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) * Latitude
                    - (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * Latitude)
                    + (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * Latitude)
                    - (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * Latitude));

            // The easting gets the standard UTM false easting of 500000 m, so points west of the
            // central meridian stay positive.
            UTMEasting = kO * N * (A + (1 - T + C) * A * A * A / 6
                     + (5 - 18 * T + T * T + 72 * C - 58 * eccPrimeSquared) * A * A * A * A * A / 120) + 500000;

            UTMNorthing = (kO * (M + N * Math.Tan(Latitude) * (A * A / 2 + (5 - T + 9 * C + 4 * C * C) * A * A * A * A / 24
                         + (61 - 58 * T + T * T + 600 * C - 330 * eccPrimeSquared) * A * A * A * A * A * A / 720)));
            // Southern-hemisphere points get the standard 10,000,000 m false northing.
            if (Lat < 0)
                UTMNorthing += 10000000;
        }

        //Letters A and B not used
        private Char UTMLetterDesignator(Double Lat)
        {
            //This routine determines the correct UTM letter designator for the given latitude
            //returns 'Z' if latitude is outside the UTM limits of 84N to 80S
            Char LetterDesignator;

            // Bands are 8 degrees wide, with the top band including 84. For example, 59.3 gives
            // 'V'. Latitudes above 84 or below -80 fall through to 'Z'.
            if ((84 >= Lat) && (Lat >= 72))
                LetterDesignator = 'X';
            else if ((72 > Lat) && (Lat >= 64))
                LetterDesignator = 'W';
            else if ((64 > Lat) && (Lat >= 56))
                LetterDesignator = 'V';
            else if ((56 > Lat) && (Lat >= 48))
                LetterDesignator = 'U';
            else if ((48 > Lat) && (Lat >= 40))
                LetterDesignator = 'T';
            else if ((40 > Lat) && (Lat >= 32))
                LetterDesignator = 'S';
            else if ((32 > Lat) && (Lat >= 24))
                LetterDesignator = 'R';
            else if ((24 > Lat) && (Lat >= 16))
                LetterDesignator = 'Q';
            else if ((16 > Lat) && (Lat >= 8))
                LetterDesignator = 'P';
            else if ((8 > Lat) && (Lat >= 0))
                LetterDesignator = 'N';
            else if ((0 > Lat) && (Lat >= -8))
                LetterDesignator = 'M';
            else if ((-8 > Lat) && (Lat >= -16))
                LetterDesignator = 'L';
            else if ((-16 > Lat) && (Lat >= -24))
                LetterDesignator = 'K';
            else if ((-24 > Lat) && (Lat >= -32))
                LetterDesignator = 'J';
            else if ((-32 > Lat) && (Lat >= -40))
                LetterDesignator = 'H';
            else if ((-40 > Lat) && (Lat >= -48))
                LetterDesignator = 'G';
            else if ((-48 > Lat) && (Lat >= -56))
                LetterDesignator = 'F';
            else if ((-56 > Lat) && (Lat >= -64))
                LetterDesignator = 'E';
            else if ((-64 > Lat) && (Lat >= -72))
                LetterDesignator = 'D';
            else if ((-72 > Lat) && (Lat >= -80))
                LetterDesignator = 'C';
            else
                LetterDesignator = 'Z';

            return LetterDesignator;
        }

        private string ConvertToRSlicerFormat(MiraPosition miraPosition)
        {


            WGS84LatLongtoUTM(miraPosition.Position.Latitude.DecimalDegrees, miraPosition.Position.Longitude.DecimalDegrees, out double northing, out double easting, out string utmZone);
            // The line format is "trace northing easting altitude" with two decimals, the same
            // layout that GetXYCoords and the .pos writer expect.
            return (miraPosition.TraceNumber.ToString() + " " + northing.ToString(".00", CultureInfo.InvariantCulture) + " " + easting.ToString(".00", CultureInfo.InvariantCulture) + " " + miraPosition.Altitude.ToString(".00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Splits on ":", "-" and spaces, then drops the first character of the first two tokens
        /// and parses the rest. For example, "T1-R2" gives (1, 2). Fewer than two tokens, or text
        /// that is not a number, throws.
        /// </summary>
        private Tuple<int, int> GetTransmitterAndReceiver(string channelConfiguration)
        {
            string[] separator = { ":", "-", " " };

            string[] tokens = channelConfiguration.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            int transmitter = int.Parse(tokens[0].Trim().Substring(1));
            int receiver = int.Parse(tokens[1].Trim().Substring(1));

            return new Tuple<int, int>(transmitter, receiver);
        }

        private HashSet<int> GetSwathsInProject(string projectPath, string projectName, bool usePositioning)
        {
            HashSet<int> swaths = new HashSet<int>();

            // Without positioning, swaths are found from their settings files instead of the
            // coordinate files.
            string filterName = projectName + (usePositioning ? "_*.mcor" : "_*.yml");

            var swathFiles = Directory.EnumerateFiles(projectPath, filterName);

            foreach (var swathFile in swathFiles)
            {
                string[] tokens = swathFile.Split("_".ToCharArray());
                try
                {
                    // Takes the text after the last "_" in the full path and removes the
                    // extension. For example, ".../Proj_007.mcor" gives "007", which parses to 7,
                    // and duplicates collapse in the set.
                    var swathNumberText = tokens[tokens.Length - 1].ToUpper().Replace(usePositioning ? ".MCOR" : ".YML", "");
                    Int32 swathNumber = Int32.Parse(swathNumberText);
                    swaths.Add(swathNumber);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    // Rethrown after logging, so ConvertProject reports it as an error while
                    // counting swaths.
                    throw;
                }
            }
            
            return swaths;
        }

        /// <summary>
        /// Overload resolution picks the seven-parameter version, because it needs no defaulted
        /// argument, so this call forwards rather than recursing.
        /// </summary>
        public void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo, ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool usePositioning = true, bool useGainAndBackgroundFilter = true)
        {
            ConvertProject(fromProjectPath, toProjectPath, ref strSwathConversionInfo, ref swathsSuccess, ref swathsFailed, ref strSubParts, usePositioning);
        }
    }
}
