/*
 * Builds SEG-Y files from sample traces and navigation positions, and can also read a SEG-Y file
 * back header by header. ConvertSingle reads one profile's settings, traces and .cor positions,
 * fills gaps so there is one coordinate per trace, and can project latitude/longitude to UTM. It
 * then builds the textual, binary and per-trace headers. ConvertSwath does the same for each
 * profile of a swath, with a trace counter that runs across all profiles. Both paths end in
 * WriteFile, which writes the text header, the binary header, then each trace header followed by
 * its sample bytes. Header values go through SwapEndian with the shared UseBigEndian option, so
 * the options must be set before any conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Common;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Swath;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.SEGY;
using DotSpatial.Projections;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Settings;
using GalsaTro.OBNEVAN.Files.Utils;

using static System.BitConverter;
namespace GalsaTro.OBNEVAN.Files
{
    /// <summary>
    /// SEGY object. Converts RD7 and RD3 into SEGY files.
    /// </summary>
    public class SEGY<T>
    {
        /// <summary>
        /// Shared by every step; the constructor may overwrite its SampleFormat, which changes the
        /// caller's options object too.
        /// </summary>
        private readonly SEGYOptions _options;
        /// <summary>
        /// Reads the .rad settings file that supplies the sample count and frequency used by
        /// ConvertSingle.
        /// </summary>
        private readonly ISettingsAccessor<RADFile> _radFileAccessor;

        /// <summary>
        /// Creates a new SEGY object.
        /// </summary>
        public SEGY(SEGYOptions options, ISettingsAccessor<RADFile> radFileAccessor)
        {
            _options = options;
            _radFileAccessor = radFileAccessor;
            // RD3 data is always written as two-byte integers, so the format is forced here
            // whatever the caller set; CreateSegyTrace then copies 2 bytes per sample.
            if (_options.RdType == RdFileType.Rd3)
            {
                _options.SampleFormat = SEGYSampleFormat.TwoByteTwoComplementInteger;
            }
        }
        
        /// <summary>
        /// Loads SEGY file into memory.
        /// </summary>
        /// <param name="fileName">Path to SEGY file.</param>
        public void LoadFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Order matters because every parse advances the same reader: text header, binary
                // header, extended text headers, then trace records until the end of the stream.
                using (var fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read))
                using (var binaryReader = new BinaryReader(fileStream))
                {
                    TextFileHeader textFileHeader = TextFileHeader.Parse(binaryReader);

                    var binaryFileHeader = binaryReader.ParseStruct<BinaryFileHeader>();
                    var extTextFileHeaders = new List<TextFileHeader>();
                    var standardTraceHeaders = new List<StandardTraceHeader>();
                    var extTraceHeaders = new List<List<ExtendedTraceHeader>>();
                    var traces = new List<byte[]>();
                    // Parse extended headers
                    binaryFileHeader.NUM_EXT_HEAD.SwapEndian(_options.UseBigEndian).Times(()=>
                    {
                        // Runs once for each count in NUM_EXT_HEAD; each extended text header is
                        // parsed like the main one.
                        var extTextFileHeader = TextFileHeader.Parse(binaryReader);
                        extTextFileHeaders.Add(extTextFileHeader);
                    });

                    // Stored fields are passed through SwapEndian with the same option used when
                    // writing, so UseBigEndian must match the file's byte order.
                    var numSamples = binaryFileHeader.NUM_OF_SAMPLES.SwapEndian(_options.UseBigEndian);
                    var numTraces = binaryFileHeader.NUM_OF_TRACES.SwapEndian(_options.UseBigEndian);
                    var sampleFormat = binaryFileHeader.SAMPLE_FORMAT.SwapEndian(_options.UseBigEndian);
                    var maxNumExtendedHeaders =
                        binaryFileHeader.MAX_ADDITIONAL_TRACE_HEADERS.SwapEndian(_options.UseBigEndian);
                    // Trace data length is fixed for the whole file: bytes per sample for the
                    // format code times the sample count, e.g. 2 bytes × 512 samples = 1024 bytes.
                    var bytesPerTrace = (uint) (Misc.bytesPerSample[sampleFormat] * numSamples);

                    // Each pass reads one trace record: a standard header, optional extended
                    // headers, then the sample bytes.
                    while (binaryReader.BaseStream.Position != binaryReader.BaseStream.Length)
                    {
                        // Parse standard trace header
                        var standardTraceHeader = binaryReader.ParseStruct<StandardTraceHeader>();
                        standardTraceHeaders.Add(standardTraceHeader);
                        // Parse extended trace headers
                        if (maxNumExtendedHeaders != 0)
                        {
                            // The first extended header's NUM_ADDITIONAL_TRACE_HEADERS gives the
                            // total count, so a value of 3 reads two more after it, while 0 or 1
                            // reads none.
                            var extTraceHeader = new List<ExtendedTraceHeader>();
                            var extTraceHeaderFirst = binaryReader.ParseStruct<ExtendedTraceHeader>();
                            extTraceHeader.Add(extTraceHeaderFirst);

                            for (var numExtTrace = extTraceHeaderFirst.NUM_ADDITIONAL_TRACE_HEADERS;
                                numExtTrace > 1;
                                --numExtTrace)
                            {
                                var tr = binaryReader.ParseStruct<ExtendedTraceHeader>();

                                extTraceHeader.Add(tr);
                            }

                            extTraceHeaders.Add(extTraceHeader);
                        }

                        // Parse trace data
                        var trace = binaryReader.ReadBytes((int) bytesPerTrace);
                        traces.Add(trace);
                    }
                }
            }
            else
            {
                throw new FileNotFoundException(fileName);
            }
        }
        
        /// <summary>
        /// Derives all three input paths from one base name; e.g. "line1" with RD3 gives line1.rd3,
        /// line1.rad and line1.cor, and the name also goes into the text header.
        /// </summary>
        public void ConvertSingle(string baseName)
        {
            var rdExtension = _options.RdType == RdFileType.Rd3 ? ".rd3" : ".rd7";
            ConvertSingle(baseName, baseName + rdExtension, baseName + ".rad", baseName + ".cor");
        }

        /// <summary>
        /// Converts single profile with .cor, .rad and .rd3/.rd7 files into SEGY file.
        /// </summary>
        /// <param name="fileNameWithoutExtension">Basename in output SEGY file.</param>
        /// <param name="rdFullName">Rd3/Rd7 filename.</param>
        /// /// <param name="radFullName">Rad filename.</param>
        /// /// <param name="corFullName">Cor filename.</param>
        public void ConvertSingle(string fileNameWithoutExtension, string rdFullName, string radFullName, string corFullName)
        {
            // parse info from rad file
            var radFile = _radFileAccessor.ReadFile(radFullName, true);
            var traceAccessor = new SimpleRdAccessor<T>(radFile, rdFullName);
            var traces = traceAccessor.ReadTraces();
            // Positions come back as three parallel lists sharing one index per position; if the
            // .cor file can't be read they stay empty and the method returns below.
            List<uint> coordTraceNumber = new List<uint>();
            // parse information from cor cile
            List<double> coordNorth = new List<double>();
            List<double> coordEast = new List<double>();
            _parseCorFile(corFullName, ref coordTraceNumber, ref coordNorth, ref coordEast, true, "cor");
            // With no traces or no positions nothing is written, so an existing output file is
            // left as it was.
            if (traces?.Count == 0 || coordTraceNumber.Count == 0)
                return;
            // interpolate missing coordinates
            _interpolateCoords(traces.Count, ref coordTraceNumber, ref coordNorth, ref coordEast);
            // project from WGS84 to UTM
            string utmZone = string.Empty, epsgString = string.Empty;
            // After interpolation the lists hold exactly one coordinate per trace, so index i in
            // the loop below matches traces[i].
            if (_options.UseUTMCoordinates)
            {
                // Replaces latitude/longitude in place with UTM easting/northing for the zone of
                // the first position.
                _WGS84LatLongToUTM(coordTraceNumber, ref coordNorth, ref coordEast, out utmZone, out epsgString);
            }
            // create SEGY headers
            var textHeader = CreateTextFileHeader(fileNameWithoutExtension, _options.ShowUtmAsEPSG ? epsgString : utmZone);
            // The sample interval is derived from the frequency, and the sample count is narrowed
            // to ushort for the header.
            var binaryHeader = CreateBinaryFileHeader(radFile.Frequency, (ushort)radFile.Samples);
            var traceHeaders = new List<StandardTraceHeader>();
            var segyTraces = new List<byte[]>();
            // Fields shared by every trace are set once in the template; the loop only overwrites
            // numbering and coordinates.
            StandardTraceHeader headerTemplate = CreateStandardTraceHeader((ushort) radFile.Samples, binaryHeader);
            //write trace headers with data
            for (int i = 0; i < traces.Count; ++i)
            {
                // fill SEGY trace header
                headerTemplate.TRACE_SEQ_GLOBAL = (uint) (i + 1).SwapEndian(_options.UseBigEndian);
                // For a single profile, both the file-wide sequence and the ensemble number count
                // from 1, so trace index 0 gets 1.
                headerTemplate.ENSEMBLE_NUM = (uint) (i + 1).SwapEndian(_options.UseBigEndian);
                // Coordinates are stored as integers, and CreateStandardTraceHeader sets a scalar
                // of -100 (UTM) or -10000 (degrees) that readers divide by. For example, easting
                // 512345.678 × 100 rounds to 51234568, which reads back as 512345.68.
                double coordMult = _options.UseUTMCoordinates ? 100.0 : 10000.0;
                headerTemplate.SRC_COOR_X = ((int)Math.Round(coordEast[i] * coordMult)).SwapEndian(_options.UseBigEndian);
                headerTemplate.SRC_COOR_Y = ((int)Math.Round(coordNorth[i] * coordMult)).SwapEndian(_options.UseBigEndian);
                // Each trace must hold at least radFile.Samples samples, because that count drives
                // the byte conversion.
                var traceBin = CreateSegyTrace(radFile.Samples, traces[i]);
                segyTraces.Add(traceBin);
                traceHeaders.Add(headerTemplate);
            }

            // WriteFile takes groups of header and trace lists; a single profile forms one group.
            var headersAndTraces = new Dictionary<List<StandardTraceHeader>, List<byte[]>>();
            headersAndTraces.Add(traceHeaders, segyTraces);
            // write file
            WriteFile(textHeader, binaryHeader, headersAndTraces);
        }

        /// <summary>
        /// Writes every profile of a swath into one SEG-Y file, adding each profile as its own
        /// header/trace group.
        /// </summary>
        public void ConvertSwath(ISwath<T> swath)
        {
            // These keep the zone of the last profile projected. The text header is built after
            // the loop from those values, and they stay empty when UTM is off.
            string utmZone = string.Empty, epsgString = string.Empty;
            var binaryHeader =
                CreateBinaryFileHeader(swath.Settings.SamplingFrequency, (ushort) swath.Settings.Samples);
            var headerTemplate = CreateStandardTraceHeader((ushort) swath.Settings.Samples, binaryHeader);

            // File-wide trace counter that keeps running across profiles, unlike ENSEMBLE_NUM,
            // which restarts at 1 for each profile.
            uint globalTraceNumber = 1;
            
            Dictionary<List<StandardTraceHeader>, List<byte[]>> headersAndTraces = new Dictionary<List<StandardTraceHeader>, List<byte[]>>();
            foreach (Profile<T> profile in swath.GetProfiles())
            {
                var segyTraces = new List<byte[]>();
                var traceHeaders = new List<StandardTraceHeader>();
                // parse information from cor cile
                IList<IPosition> positions = swath.GetInterpolatedPositions((int)profile.ProfileNumber);
                IList<ITrace<T>> traces = profile.GetCachedTraces();
                // Positions are sorted by trace number and then read by loop index i, so there
                // must be one entry per cached trace, in trace order.
                var orderedPositions = positions.OrderBy((ppos) => ppos.TraceNumber);
                List<uint> coordTraceNumber = orderedPositions.Select((ppos) => ppos.TraceNumber.GetValueOrDefault()).ToList();
                List<double> coordNorth = orderedPositions.Select((ppos) => ppos.Latitude).ToList();
                List<double> coordEast = orderedPositions.Select((ppos) => ppos.Longitude).ToList();
                if (_options.UseUTMCoordinates)
                {
                    _WGS84LatLongToUTM(coordTraceNumber, ref coordNorth, ref coordEast, out utmZone, out epsgString);
                }

                //write trace headers with data
                for (int i = 0; i < traces.Count; ++i)
                {
                    // fill SEGY trace header
                    headerTemplate.TRACE_SEQ_GLOBAL = globalTraceNumber.SwapEndian(_options.UseBigEndian);
                    // Both the local sequence and the original record number carry the profile
                    // number, so each trace records which profile it came from.
                    headerTemplate.TRACE_SEQ_LOCAL = profile.ProfileNumber.SwapEndian(_options.UseBigEndian);
                    headerTemplate.ORIGINAL_RECORD_NUM = (int)profile.ProfileNumber.SwapEndian(_options.UseBigEndian);
                    headerTemplate.ENSEMBLE_NUM = ((uint)i + 1).SwapEndian(_options.UseBigEndian);
                    double coordMult = _options.UseUTMCoordinates ? 100.0 : 10000.0;
                    headerTemplate.SRC_COOR_X = ((int)Math.Round(coordEast[i] * coordMult)).SwapEndian(_options.UseBigEndian);
                    headerTemplate.SRC_COOR_Y = ((int)Math.Round(coordNorth[i] * coordMult)).SwapEndian(_options.UseBigEndian);
                    var traceBin = CreateSegyTrace(swath.Settings.Samples, traces[i]);
                    traceHeaders.Add(headerTemplate);
                    segyTraces.Add(traceBin);
                    ++globalTraceNumber;
                }

                // Each profile's header list is a new instance, so it is always a distinct
                // dictionary key.
                headersAndTraces.Add(traceHeaders, segyTraces);
            }
            var textHeader = CreateTextFileHeader(swath.Settings.FilePath,  _options.ShowUtmAsEPSG ? epsgString : utmZone);
            // write file
            WriteFile(textHeader, binaryHeader, headersAndTraces);
        }

        /// <summary>
        /// Converts one trace's samples to bytes by calling the BitConverter.GetBytes overload for
        /// T through reflection, so T must be a type GetBytes accepts. For a short, 0x0102 becomes
        /// [02 01] on a little-endian host and is reversed to [01 02] for big-endian output.
        /// </summary>
        private byte[] CreateSegyTrace(int samples, ITrace<T>sourceTrace)
        {
            // SEGY trace bytes
            int sampleSize = _options.SampleFormat == SEGYSampleFormat.TwoByteTwoComplementInteger ? 2 : 4;
            byte[] buf = new byte[sampleSize * samples];
            // The method lookup happens once per trace and is reused for every sample.
            var getBytesMethodInfo = typeof(BitConverter).GetMethod("GetBytes", new[] { typeof(T)});
            for (var j = 0; j < samples; ++j)
            {
                var sample = sourceTrace.Samples[j];
                var sampleBytes = getBytesMethodInfo.Invoke(null, new object[] {sample}) as byte[];
                if (_options.UseBigEndian && IsLittleEndian)
                {
                    System.Array.Reverse(sampleBytes);
                }

                System.Array.Copy(sampleBytes, 0, buf, j * sampleSize, sampleSize);
            }

            return buf;
        }
        
        /// <summary>
        /// Builds the textual header from 40 lines of 80 ASCII characters, each starting "C 01 " to
        /// "C 40 ". Only the first five template characters are kept before the text is appended.
        /// </summary>
        private TextFileHeader CreateTextFileHeader(string fileName, string coordinateSystem)
        {
            var rdExtension = _options.RdType == RdFileType.Rd3 ? ".rd3" : ".rd7";
            // create SEGY text header
            var headerLineTemplateList = 40.Times((index) => $"C {index+1:00}".PadRight(80)).ToList();
            headerLineTemplateList[0] = (headerLineTemplateList[0].Substring(0, 5) + "CREATED BY: GalsaTro").PadRight(80);
            // This line is cut back to 80 characters because the file name can be of any length;
            // the RD extension comes from the options.
            headerLineTemplateList[1] = (headerLineTemplateList[1].Substring(0, 5) + "Converted from file;  " + fileName + rdExtension).PadRight(80).Substring(0,80);
            if (_options.ShowUtmAsEPSG)
            {
                // coordinateSystem holds text such as "EPSG:32633, scale factor 0.01" or "33N",
                // depending on ShowUtmAsEPSG, and is empty when no UTM projection ran.
                headerLineTemplateList[2] = (headerLineTemplateList[2].Substring(0, 5) + $"CRS: {coordinateSystem}").PadRight(80);
            }
            else
            {
                headerLineTemplateList[2] = (headerLineTemplateList[2].Substring(0, 5) + "CRS: UTM, zone " + coordinateSystem).PadRight(80);
            }
            headerLineTemplateList[10] = (headerLineTemplateList[10].Substring(0, 5) + "Sample intervals are given in picoseconds").PadRight(80);
            // SEG-Y revision 1 expects C39 to read SEG Y REV1 and C40 to end the textual header,
            // which are list indexes 38 and 39.
            headerLineTemplateList[38] = (headerLineTemplateList[38].Substring(0, 5) + "SEG Y REV1").PadRight(80);
            headerLineTemplateList[39] = (headerLineTemplateList[39].Substring(0, 5) + "END TEXTUAL HEADER").PadRight(80);

            // 40 × 80 characters concatenate to exactly 3200 bytes.
            var headerLineCharList = headerLineTemplateList.SelectMany((string s) => System.Text.Encoding.ASCII.GetBytes(s)).ToArray();
            
            // get SEGY text header bytes
            var textHeader = new TextFileHeader();
            
            textHeader.data = headerLineCharList;
            return textHeader;
        }

        /// <summary>
        /// The frequency is treated as MHz and converted to picoseconds; e.g. 500 gives 1 / 5e8 s ×
        /// 1e12 = 2000 ps. The text header states this unit because SEG-Y normally uses
        /// microseconds.
        /// </summary>
        private BinaryFileHeader CreateBinaryFileHeader(double samplingFrequency, ushort samples)
        {
            // convert sample interval from sample rate
            var sampleInterval = (ushort)Math.Round(1.0 / (samplingFrequency*1000000.0) * 1000000000000); // in picoseconds
            // Swapped once here; the trace header template copies this already-swapped value
            // instead of swapping it again.
            sampleInterval = sampleInterval.SwapEndian(_options.UseBigEndian);
            var sampleFormat = (ushort) _options.SampleFormat;
            // fill SEGY header 
            var binaryHeader = new BinaryFileHeader();
            binaryHeader.JOB_ID = 1u.SwapEndian(_options.UseBigEndian);
            binaryHeader.SAMPLE_INTERVAL = sampleInterval;
            binaryHeader.ORIGINAL_SAMPLE_INTERVAL = sampleInterval;
            binaryHeader.NUM_OF_SAMPLES = samples.SwapEndian(_options.UseBigEndian);
            binaryHeader.ORIGINAL_NUM_OF_SAMPLES = samples.SwapEndian(_options.UseBigEndian);
            // The fixed pattern 0x01020304 lets a reader tell the byte order from how it appears
            // in the file.
            binaryHeader.INT_CONSTANT = 0x01020304u.SwapEndian(_options.UseBigEndian);
            binaryHeader.MEASURE_SYSTEM = ((ushort) 1).SwapEndian(_options.UseBigEndian);
            // Declares a fixed trace length, which matches the single sample count used for every
            // trace.
            binaryHeader.FIXED_LEN = ((ushort) 1).SwapEndian(_options.UseBigEndian);
            binaryHeader.MAJOR_SEGY_REV_NUM = 1;
            binaryHeader.MINOR_SEGY_REV_NUM = 0;
            binaryHeader.SAMPLE_FORMAT = sampleFormat.SwapEndian(_options.UseBigEndian);
            return binaryHeader;
        }

        /// <summary>
        /// The negative scalar tells readers to divide stored coordinates: -100 for UTM, -10000 for
        /// degrees. These match the multipliers used in both convert methods.
        /// </summary>
        private StandardTraceHeader CreateStandardTraceHeader(ushort samples, BinaryFileHeader binaryFileHeader)
        {
            // create SEGY trace header template
            var scaleMul = _options.UseUTMCoordinates ? (short) -100 : (short) -10000;
            var headerTemplate = new StandardTraceHeader
            {
                TRACE_SEQ_LOCAL = 1u.SwapEndian(_options.UseBigEndian),
                ORIGINAL_RECORD_NUM = 1.SwapEndian(_options.UseBigEndian),
                NUM_OF_SAMPL = samples.SwapEndian(_options.UseBigEndian),
                SAMPLE_INTRVL = binaryFileHeader.SAMPLE_INTERVAL,
                COOR_UNIT = ((ushort) 1).SwapEndian(_options.UseBigEndian),
                SCALE_COOR = scaleMul.SwapEndian(_options.UseBigEndian)
            };
            return headerTemplate;
        }

        /// <summary>
        /// Creates or overwrites OutputFilePath, then writes each group as trace header j followed
        /// directly by trace j. Each group's header list must be at least as long as its trace
        /// list.
        /// </summary>
        private void WriteFile(TextFileHeader textFileHeader, BinaryFileHeader binaryFileHeader,
            Dictionary<List<StandardTraceHeader>, List<byte[]>> headersAndTraces)
        {
            // create SEGY file
            using (var fs = new FileStream(_options.OutputFilePath, FileMode.Create))
            {
                // write SEGY text file header with 3200 bytes
                fs.Write(textFileHeader.data, 0, textFileHeader.data.Length);
                // write SEGY binary file header with 400 SEGY bytes
                byte[] segyBinaryHeaderData = Misc.GetBytes(binaryFileHeader);
                // The binary header goes straight after the 3200 text bytes, before any trace
                // record.
                fs.Write(segyBinaryHeaderData, 0, segyBinaryHeaderData.Length);


                //write traces

                foreach (var headerTracePair in headersAndTraces)
                {
                    var traceHeaders = headerTracePair.Key;
                    var traces = headerTracePair.Value;

                    for (var j = 0; j < traces.Count; ++j)
                    {
                        byte[] segyTraceHeaderData = Misc.GetBytes(traceHeaders[j]);
                        fs.Write(segyTraceHeaderData, 0, segyTraceHeaderData.Length);
                        fs.Write(traces[j], 0, traces[j].Length);
                    }
                }
            }
        }

        /// <summary>
        /// Appends each .cor position to the three lists at one shared index. A position without a
        /// trace number is recorded as 0, and a failed read leaves the lists untouched.
        /// </summary>
        private void _parseCorFile(string fileName, ref List<uint> coordTraceNumber, ref List<double> coordNorth,
            ref List<double> coordEast, bool isFullName = false, string ext = "")
        {
            var positionAccessor = new PositionAccessor();
            IList<IPosition> positions;
            if (positionAccessor.TryReadFile(fileName, out positions, isFullName, ext))
            {
                foreach (Position position in positions)
                {
                    coordTraceNumber.Add(position.TraceNumber.GetValueOrDefault());
                    coordNorth.Add(position.Latitude);
                    coordEast.Add(position.Longitude);
                }
            }
        }

        /// <summary>
        /// Rebuilds the lists with exactly traceCount entries numbered 1 to traceCount. Exact
        /// matches are copied and a single known position is repeated. Any other trace is placed on
        /// the line through its nearest known position and a neighbour, which extrapolates past
        /// either end.
        /// </summary>
        private void _interpolateCoords(int traceCount, ref List<uint> coordTraceNumber, ref List<double> coordNorth,
            ref List<double> coordEast)
        {
            // fill holes in navigation
            var traceNumberFiltered = new List<uint>();
            var northFiltered = new List<double>();
            var eastFiltered = new List<double>();

            for (uint i = 0; i < traceCount; ++i)
            {
                var traceNumber = i + 1;
                // FirstOrDefault yields 0 when nothing matches; since trace numbers start at 1, 0
                // means not found.
                var matchingTrace = coordTraceNumber.FirstOrDefault((trace) => trace == traceNumber);
                if (matchingTrace != 0)
                {
                    int matchingTraceIndex = coordTraceNumber.IndexOf(matchingTrace);
                    traceNumberFiltered.Add(traceNumber);
                    northFiltered.Add(coordNorth[matchingTraceIndex]);
                    eastFiltered.Add(coordEast[matchingTraceIndex]);
                    continue;
                }

                // a single nav coordinate holds for every trace
                if (coordTraceNumber.Count == 1)
                {
                    traceNumberFiltered.Add(traceNumber);
                    northFiltered.Add(coordNorth[0]);
                    eastFiltered.Add(coordEast[0]);
                    continue;
                }

                // find nearest nav coordinate
                int nearestTraceIndex = 0;
                ulong nearestTraceDistance = ulong.MaxValue;
                for (int j = 0; j < coordTraceNumber.Count; ++j)
                {
                    // Unsigned subtraction wraps below zero, but the square still comes out right
                    // modulo 2^32: trace 5 against 7 gives 2^32-2, which squares to 4. Ties keep
                    // the earlier index because the comparison is strict.
                    var traceDistance = (uint) ((traceNumber - coordTraceNumber[j])*(traceNumber - coordTraceNumber[j]));
                    if (traceDistance < nearestTraceDistance)
                    {
                        nearestTraceIndex = j;
                        nearestTraceDistance = traceDistance;
                    }
                }

                // calculate line formula between two nearest nav coordinates
                double startNorth = 0, endNorth = 0, startEast = 0, endEast = 0, startTrace = 0, endTrace = 0;
                // Pairs the nearest point with the next one when the trace lies after it or the
                // nearest is first; otherwise with the previous one. E.g. with known traces 10
                // (north 100) and 20 (north 200), trace 14 gets slope 10 and intercept 0, so 140.
                // Trace 3 also uses 10–20 and extrapolates to 30.
                if ((traceNumber > coordTraceNumber[nearestTraceIndex] || nearestTraceIndex == 0)
                    && nearestTraceIndex + 1 < coordTraceNumber.Count)
                {
                    startTrace = coordTraceNumber[nearestTraceIndex];
                    endTrace = coordTraceNumber[nearestTraceIndex + 1];
                    startNorth = coordNorth[nearestTraceIndex];
                    endNorth = coordNorth[nearestTraceIndex + 1];
                    startEast = coordEast[nearestTraceIndex];
                    endEast = coordEast[nearestTraceIndex + 1];
                }
                else
                {
                    startTrace = coordTraceNumber[nearestTraceIndex - 1];
                    endTrace = coordTraceNumber[nearestTraceIndex];
                    startNorth = coordNorth[nearestTraceIndex - 1];
                    endNorth = coordNorth[nearestTraceIndex];
                    startEast = coordEast[nearestTraceIndex - 1];
                    endEast = coordEast[nearestTraceIndex];
                }

                // find slope
                var mn = (endNorth - startNorth)/(endTrace - startTrace);
                var me = (endEast - startEast)/(endTrace - startTrace);

                // find y-intercept
                var bn = endNorth - mn*endTrace;
                var be = endEast - me*endTrace;

                // interpolate coordinate
                traceNumberFiltered.Add(traceNumber);
                northFiltered.Add(mn*traceNumber + bn);
                eastFiltered.Add(me*traceNumber + be);
            }

            // copy filtered data to initial data
            coordTraceNumber = traceNumberFiltered;
            // Reassigning through ref hands the rebuilt lists back to the caller in place of the
            // originals.
            coordNorth = northFiltered;
            coordEast = eastFiltered;
        }

        /// <summary>
        /// Interleaves longitude and latitude into one x,y buffer, reprojects it in place with
        /// DotSpatial, then splits it back into X (easting) and Y (northing). It also returns the
        /// target projection's scale factor.
        /// </summary>
        private void WGS84LatLongToUTM(double[] longitude, double[] latitude, string utmZone, out double[] X,
            out double[] Y, out double scaleFactor)
        {
            // Setup for WGS1984 Datum - WGS84 -> EPSG:4326
            var tmp = new double[longitude.Length * 2];
            X = new double[longitude.Length];
            Y = new double[latitude.Length];
            int index = 0;
            for (int i = 0; i < longitude.Length; ++i)
            {
                tmp[index] = longitude[i];
                tmp[index + 1] = latitude[i];
                index += 2;
            }

            double[] z = new[] {0.0};

            ProjectionInfo pStart = KnownCoordinateSystems.Geographic.World.WGS1984;
            // Marks the source as EPSG:4326 latitude/longitude, so the input values are read as
            // degrees.
            pStart.AuthorityCode = 4326;
            pStart.IsLatLon = true;

            // Zone text such as 33N selects the predefined projection named WGS1984UTMZone33N.
            ProjectionInfo pEnd = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone" + utmZone);
            scaleFactor = pEnd.ScaleFactor;
            Reproject.ReprojectPoints(tmp, z, pStart, pEnd, 0, tmp.Length / 2);

            index = 0;
            for (int i = 0; i < longitude.Length; ++i)
            {
                X[i] = tmp[index];
                Y[i] = tmp[index + 1];
                index += 2;
            }
        }

        /// <summary>
        /// Zones are six degrees wide counted from −180, so longitude 15 gives 195 / 6 → 32, plus 1
        /// = 33.
        /// </summary>
        private Func<double, double, int> zoneNumber = (_long, _lat) =>
        {
            // Wraps longitudes past 180 back around, e.g. 190 becomes −170.
            Func<double, double> longFix = (longitude) => longitude + 180 - 360 * (int) ((longitude + 180) / 360) - 180;

            var zn = (int) ((longFix(_long) + 180) / 6) + 1;
            var lon = longFix(_long);
            // Between 72° and 84° latitude, UTM uses widened zones 31, 33, 35 and 37 for these
            // longitude bands; e.g. longitude 10.5 at latitude 78 becomes 33 instead of 32.
            if ((_lat >= 72 && _lat < 84))
            {
                if ((lon >= 0 && lon < 9))
                    zn = 31;
                else if ((lon >= 9 && lon < 21))
                    zn = 33;
                else if ((lon >= 21 && lon < 33))
                    zn = 35;
                else if ((lon >= 33 && lon < 42))
                    zn = 37;
            }

            return zn;
        };

        /// <summary>
        /// Projects every position into the zone of the first one, replacing latitude/longitude
        /// with northing/easting. It returns the zone both as text such as 33N and as an EPSG
        /// string.
        /// </summary>
        private void _WGS84LatLongToUTM(List<uint> coordTraceNumber, ref List<double> coordNorth,
            ref List<double> coordEast, out string utmZone, out string epsgString)
        {
            double[] east, north;
            // determine UTM zone & create UTM code

            var zone = zoneNumber(coordEast[0], coordNorth[0]);
            // The hemisphere comes from the sign of the first latitude; 0 counts as north.
            char zoneLetter = coordNorth[0] >= 0 ? 'N' : 'S';
            utmZone = $"{zone}{zoneLetter}";
            double scale;
            WGS84LatLongToUTM(coordEast.ToArray(), coordNorth.ToArray(), utmZone, out east, out north, out scale);
            coordNorth = north.ToList();
            coordEast = east.ToList();
            // WGS 84 UTM codes are 326 plus the zone for north and 327 plus the zone for south,
            // with the zone padded to two digits: zone 5 south gives EPSG:32705. The scale factor
            // text matches the ×100 coordinate storage.
            var epsgCode = zoneLetter == 'N' ? 326 : 327;
            epsgString = $"EPSG:{epsgCode}{zone:00}, scale factor 0.01";
        }
    }
}
