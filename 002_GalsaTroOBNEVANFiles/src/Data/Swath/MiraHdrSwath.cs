/*
 * Loads one swath described by a .yml settings file, all inside the constructor. From that path it
 * derives the swath number and reads trace positions (.txt, else .mcor), raw positions (.mpos) and
 * trace times (.mtts); missing companion files leave empty lists. It also builds one profile per
 * selected channel from numbered .rad files. GetInterpolatedPositions shifts the trace positions
 * by a channel's offsets to give per-channel coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotSpatial.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.Exceptions;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;
using GalsaTro.OBNEVAN.Files.Settings;

namespace GalsaTro.OBNEVAN.Files.Data.Swath
{
    public class MiraHdrSwath<T> : ISwath<T>
    {
        private readonly MIRAsoftHDRSettings _settings;
        private readonly ISettingsAccessor<MIRAsoftHDRSettings> _settingsAccessor;
        private readonly IPositionAccessor _positionAccessor;
        private readonly ITraceTimeAccessor _traceTimeAccessor;

        /// <summary>
        /// Keyed by the profile number each Profile parses from its .rad path, not by the loop
        /// counter.
        /// </summary>
        private IDictionary<uint,Profile<T>> _profiles;
        private string _posFilePath;
        private string _corFilePath;
        private string _timeStampsPath;
        private string _settingsPath;
        private IList<IPosition> _positions;
        private IList<IPosition> _tracePositions;
        private IList<ITraceTime> _traceTimes;

        public uint SwathNumber { get; protected set; }

        public IMIRAsoftHDRSettings Settings => _settings;

        public MiraHdrSwath(MIRAsoftHDRSettings settings, ISettingsAccessor<MIRAsoftHDRSettings> settingsAccessor, IPositionAccessor positionAccessor, ITraceTimeAccessor traceTimeAccessor)
        {
            _settings = settings;
            _settingsAccessor = settingsAccessor;
            _positionAccessor = positionAccessor;
            _traceTimeAccessor = traceTimeAccessor;

            _profiles = new Dictionary<uint, Profile<T>>();
            _positions = new List<IPosition>();
            _tracePositions = new List<IPosition>();
            _traceTimes = new List<ITraceTime>();

            InitSwath();
        }

        private void InitSwath()
        {
            // Both checks throw SettingsLoadException before any other file is touched.
            if (_settings == null) throw new SettingsLoadException("Settings is null.");

            string settingsPath = _settings.FilePath;
            if (!File.Exists(settingsPath)) throw new SettingsLoadException($"File do not exist: {settingsPath}.");

            // The three characters after the last underscore are the swath number: 'site_007.yml'
            // gives 7. A shorter or non-numeric tail throws from Substring or Parse.
            int index = settingsPath.LastIndexOf("_", StringComparison.Ordinal);
            SwathNumber = uint.Parse(settingsPath.Substring(index+1, 3));

            _corFilePath = settingsPath.Replace(".yml", ".txt");
            // .txt takes priority; .mcor is tried only when no .txt exists.
            if (File.Exists(_corFilePath))
            {
                _tracePositions = _positionAccessor.ReadFile(_corFilePath);
            }
            else
            {
               _corFilePath = settingsPath.Replace(".yml", ".mcor");
               if (File.Exists(_corFilePath))
               {
                   _tracePositions = _positionAccessor.ReadFile(_corFilePath);
               }
            }

            _posFilePath = settingsPath.Replace(".yml", ".mpos");
            if (File.Exists(_posFilePath))
            {
                _positions = _positionAccessor.ReadFile(_posFilePath);
            }
            
            _timeStampsPath = settingsPath.Replace(".yml", ".mtts");
            if (File.Exists(_timeStampsPath))
            {
                _traceTimes = _traceTimeAccessor.ReadTraceTimes(_timeStampsPath);
            }
            
            {
                _settingsPath = settingsPath;
                string commonPath = settingsPath.Replace(".yml", "");
                var radAccessor = new SettingsAccessor<RAD.RADFile>();

                int profileNumber = 1;
                // Only the number of selected channels matters here. The n-th channel maps to
                // '<base>_00n.rad', so 'site_007.yml' with two channels gives 'site_007_001.rad'
                // and 'site_007_002.rad'. A missing .rad or data file fails the whole swath.
                foreach (var item in _settings.SelectedChannels)
                {
                    string radFile = commonPath + "_" + profileNumber.ToString().PadLeft(3, '0') + ".rad";
                    profileNumber++;

                    var profile = new Profile<T>(radAccessor.ReadFile(radFile, nameIsFullPath : false));
                    // Add throws ArgumentException if two .rad paths yield the same profile
                    // number.
                    _profiles.Add(profile.ProfileNumber, profile);
                }
            }
        }
        
        public void SetProfiles(IDictionary<uint, Profile<T>> newProfiles)
        {
            // Replaces the whole map with the caller's dictionary reference.
            _profiles = newProfiles;
        }
        

        public Profile<T> GetProfile(uint profile)
        {
            // Returns null rather than throwing for an unknown profile number.
            return _profiles.ContainsKey(profile) ? _profiles[profile] : null;
        }

        public IList<Profile<T>> GetProfiles()
        {
            return _profiles.Values.ToList();
        }

        public IList<IPosition> GetRawPositions()
        {
            // Returns the internal list itself, which is empty when no .mpos file was found.
            return _positions;
        }

        /// <summary>
        /// Returns an empty list when there are fewer than two trace positions or no channel offset
        /// has this Id. Otherwise n trace positions give n points. For each consecutive pair, the
        /// later fix is moved XPos metres at the bearing plus 90 degrees, then YPos metres along
        /// the bearing.
        /// </summary>
        public IList<IPosition> GetInterpolatedPositions(int profile)
        {
            if (_tracePositions.Count < 2 ) return new List<IPosition>();
            Geometry channelGeometry =
                _settings.GetChannelOffsets(true).FirstOrDefault(x => x.Id == profile);

            if (channelGeometry == null) return new List<IPosition>();

            List<IPosition> computedPositions = new List<IPosition>();
            for (int i = 1; i < _tracePositions.Count; i++)
            {
                IPosition p1 = _tracePositions[i - 1];
                IPosition p2 = _tracePositions[i];

                double xOffset = channelGeometry.XPos;
                double yOffset = channelGeometry.YPos;

                DotSpatial.Positioning.Position coordinate1 = new DotSpatial.Positioning.Position(new Latitude(p1.Latitude), new Longitude(p1.Longitude));
                DotSpatial.Positioning.Position coordinate2 = new DotSpatial.Positioning.Position(new Latitude(p2.Latitude), new Longitude(p2.Longitude));
                Azimuth traceAzimuth = coordinate1.BearingTo(coordinate2); //direction
                // Bearing plus 90 points to the right of travel, so a negative XPos moves the
                // point left.
                Angle angle = new Angle(traceAzimuth.DecimalDegrees + 90);
                DotSpatial.Positioning.Position offsetCoordinate =
                    coordinate2.TranslateTo(angle, new Distance(xOffset, DistanceUnit.Meters)).TranslateTo(traceAzimuth, new Distance(yOffset, DistanceUnit.Meters));

                // The first fix has no predecessor, so it is offset with the first pair's bearing;
                // this keeps the output count equal to the input count.
                if (i == 1)
                {
                    // Add the first position also
                    DotSpatial.Positioning.Position offsetCoordinate1 =
                        coordinate1.TranslateTo(angle, new Distance(xOffset, DistanceUnit.Meters)).TranslateTo(traceAzimuth, new Distance(yOffset, DistanceUnit.Meters));
                    // Only latitude and longitude change; altitude, time and trace number are
                    // copied from the source fix.
                    computedPositions.Add(new Positioning.Position(offsetCoordinate1.Latitude.DecimalDegrees, offsetCoordinate1.Longitude.DecimalDegrees, p1.Altitude, p1.TimeStamp, p1.TraceNumber));
                }

                computedPositions.Add(new Positioning.Position(offsetCoordinate.Latitude.DecimalDegrees, offsetCoordinate.Longitude.DecimalDegrees, p2.Altitude, p2.TimeStamp, p2.TraceNumber));
            }
            return computedPositions;
        }

        public IList<ITraceTime> GetTraceTimes()
        {
            // Empty when no .mtts file was found at construction.
            return _traceTimes;
        }
    }
}
