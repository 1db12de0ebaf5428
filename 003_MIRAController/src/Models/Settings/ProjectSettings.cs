/*
 * Holds a project's acquisition settings, which are written to and read from a YAML file, with
 * each property mapped to an upper-case key by its YamlMember alias. Every setter stores the value
 * and raises IsUpdated, which RdSettings reads and clears through its own IsUpdated to decide
 * whether the project has changed. Several getters replace an unset or zero value with a default,
 * and most of them also store it. Reading such a property, as the serializer does, can therefore
 * change the object without raising IsUpdated. The static SaveSettings and LoadSettings convert
 * between an instance and a file, and RdSettings implements the IRdSettings contract below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MIRAController.Models.Enums;
using MIRAController.Models.Positioning;
using MIRAController.Models.Triggers;
using Newtonsoft.Json;
using NLog;
using YamlDotNet.Serialization;

namespace MIRAController.Models.Settings
{
    /// <summary>
    /// Deserialization goes through the setters, so a freshly loaded instance already has IsUpdated
    /// true for any key present in the file.
    /// </summary>
    public class ProjectSettings 
    {
        /// <summary>
        /// Each backing field is kept apart from its property so that the setter can also raise
        /// IsUpdated; the same pattern repeats for every property below.
        /// </summary>
        private int _miraProjectHeaderVersion;
        [YamlMember(Alias = "MIRA PROJECT HEADER VERSION")]
        public int MiraProjectHeaderVersion
        {
            get => _miraProjectHeaderVersion;
            set
            {
                _miraProjectHeaderVersion = value;
                IsUpdated = true;
            }
        }

        private int _projectFileVersion;
        [YamlMember(Alias = "PROJECT FILE VERSION")]
        public int ProjectFileVersion
        {
            get => _projectFileVersion;
            set
            {
                _projectFileVersion = value;
                IsUpdated = true;
            }
        }

        private string _miraControllerVersion;
        [YamlMember(Alias = "MIRA CONTROLLER VERSION")]
        public string MIRAControllerVersion
        {
            get => _miraControllerVersion;
            set
            {
                _miraControllerVersion = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// Unlike Transmitters and Receivers further down, a null firmware list is returned as null
        /// and no empty list is created.
        /// </summary>
        private IList<FirmwareVersion> _systemFirmwareVersions;
        [YamlMember(Alias = "SYSTEM FIRMWARE VERSIONS")]
        public IList<FirmwareVersion> SystemFirmwareVersions
        {
            get => _systemFirmwareVersions;
            set
            {
                _systemFirmwareVersions = value;
                IsUpdated = true;
            }
        }

        private MeasurementDirection _measurementDirection;
        [YamlMember(Alias = "MEASUREMENT DIRECTION")]
        public MeasurementDirection MeasurementDirection
        {
            get => _measurementDirection;
            set
            {
                _measurementDirection = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// The field starts as true, so a file without the TX IN FRONT key loads with this flag
        /// set.
        /// </summary>
        private bool _txInFront = true;
        [YamlMember(Alias = "TX IN FRONT")]
        public bool TxInFront
        {
            get => _txInFront;
            set
            {
                _txInFront = value;
                IsUpdated = true;
            }
        }

        private string _carrierSolution;

        [YamlMember(Alias = "CARRIER SOLUTION")]
        public string CarrierSolutionName
        {
            // A null name reads back as "Custom" but is not stored, so the field stays null until
            // something assigns it.
            get => _carrierSolution ?? "Custom";
            set
            {
                _carrierSolution = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// GpsXOffset and GpsYOffset are subtracted from the transmitter and receiver geometry when
        /// RdSettings.AddSwath creates a swath.
        /// </summary>
        private float _gpsYOffset;

        [YamlMember(Alias = "GPS Y OFFSET")]
        public float GpsYOffset
        {
            get => _gpsYOffset;
            set
            {
                _gpsYOffset = value;
                IsUpdated = true;
            }
        }

        private float _gpsXOffset;

        [YamlMember(Alias = "GPS X OFFSET")]
        public float GpsXOffset
        {
            get => _gpsXOffset;
            set
            {
                _gpsXOffset = value;
                IsUpdated = true;
            }
        }

        private int _fixQuality;
        [YamlMember(Alias = "FIX QUALITY")]
        public int FixQuality
        {
            get
            {
                // Zero is replaced by 1 and stored, whether it is the unset value or an explicit 0
                // from the file, so this property never returns 0.
                if (_fixQuality == 0)
                {
                    _fixQuality = 1;
                }

                return _fixQuality;
            }
            set
            {
                _fixQuality = value;
                IsUpdated = true;
            }
        }
        
        private string _totalStationProjection;

        [YamlMember(Alias = "TOTAL STATION PROJECTION")]
        public string TotalStationProjection
        {
            get => _totalStationProjection;
            set
            {
                _totalStationProjection = value;
                IsUpdated = true;
            }
        }

        private string _comments;
        [YamlMember(Alias = "COMMENTS")]
        public string Comments
        {
            // An unset comment becomes a single tab and is stored, so the serializer writes a tab
            // rather than a null value.
            get => _comments ?? (_comments = "\t");
            set
            {
                _comments = value;
                IsUpdated = true;
            }
        }

        private string _originTemplate;
        [YamlMember(Alias = "ORIGIN TEMPLATE")]
        public string OriginTemplate
        {
            // The same lazy default pattern is used here and for BaudRate and ComPort: the default
            // is stored on first read without raising IsUpdated.
            get => _originTemplate ?? (_originTemplate = "MIRA HDR");
            set
            {
                _originTemplate = value;
                IsUpdated = true;
            }
        }


        private string _baudRate;
        [YamlMember(Alias = "BAUDRATE")]
        public string BaudRate
        {
            get => _baudRate ?? (_baudRate = "Auto");
            set
            {
                _baudRate = value;
                IsUpdated = true;
            }
        }

        private string _comPort;
        [YamlMember(Alias = "COMPORT")]
        public string ComPort
        {
            get => _comPort ?? (_comPort = "Auto");
            set
            {
                _comPort = value;
                IsUpdated = true;
            }
        }

        private TriggerProperty _triggerProperty;

        [YamlMember(Alias = "TRIGGER PROPERTYS")]
        public TriggerProperty TriggerProperty
        {
            // The object is created on first read so that callers can set nested trigger values
            // without a null check; creating it does not raise IsUpdated.
            get => _triggerProperty ?? (_triggerProperty = new TriggerProperty());
            set
            {
                _triggerProperty = value;
                IsUpdated = true;
            }
        }

        private CarrierImageSettings _carrierImageSettings;

        [YamlMember(Alias = "CARRIER IMAGE SETTINGS")]
        public CarrierImageSettings CarrierImageSettings
        {
            // Like TriggerProperty, a missing CARRIER IMAGE SETTINGS section yields a new default
            // object that stays attached to this instance.
            get => _carrierImageSettings ?? (_carrierImageSettings = new CarrierImageSettings());
            set
            {
                _carrierImageSettings = value;
                IsUpdated = true;
            }
        }

        private double _samplingFrequency;
        [YamlMember(Alias = "SAMPLING FREQUENCY")]
        public double SamplingFrequency
        {
            // Any magnitude below 0.5 is treated as missing and replaced by 160E6, which is
            // stored; for example, 0 or 0.3 reads as 160000000, while 0.5 is kept.
            get => Math.Abs(_samplingFrequency) < .5 ? _samplingFrequency = 160E6 : _samplingFrequency;
            set
            {
                _samplingFrequency = value;
                IsUpdated = true;
            }
        }

        private int _maxSpeed;
        [YamlMember(Alias = "MAXSPEED")]
        public int MaxSpeed
        {
            get => _maxSpeed;
            set
            {
                _maxSpeed = value;
                IsUpdated = true;
            }
        }

        private int _samples;
        [YamlMember(Alias = "SAMPLES")]
        public int Samples
        {
            get => _samples;
            set
            {
                _samples = value;
                IsUpdated = true;
            }
        }

        private int _runs;
        [YamlMember(Alias = "RUNS")]
        public int Runs
        {
            // Zero means unset: it becomes 32 and is stored, so an explicit 0 in the file also
            // reads back as 32.
            get => _runs != 0 ? _runs : _runs = 32;
            set
            {
                _runs = value;
                IsUpdated = true;
            }
        }

        private int _stacks;
        [YamlMember(Alias = "STACKS")]
        public int Stacks
        {
            // As with Runs, zero becomes 4 and is stored, so this property never returns 0.
            get => _stacks != 0 ? _stacks : _stacks = 4;
            set
            {
                _stacks = value;
                IsUpdated = true;
            }
        }

        private int _timeInterval;

        [YamlMember(Alias = "TIME BETWEEN TRACES")]
        public int TimeInterval
        {
            get => _timeInterval;
            set
            {
                _timeInterval = value;
                IsUpdated = true;
            }
        }

        private double _distanceInterval;

        [YamlMember(Alias = "DISTANCE BETWEEN TRACES")]
        public double DistanceInterval
        {
            //If it has decimals on the meter mark it'll likey be a float imprecision
            get => _distanceInterval;
            set
            {
                // For example, a computed 0.30000000000000004 is stored as 0.3; values read from
                // the file pass through this rounding as well.
                _distanceInterval = Math.Round(value, 6);
                IsUpdated = true;
            }
        }

        private IList<string> _selectedChannels;

        [YamlMember(Alias = "SELECTED CHANNELS")]
        public IList<string> SelectedChannels
        {
            get
            {
                // A null or empty list is replaced by a one-item list holding "T1:R1", so this
                // getter never returns an empty list. Clearing the list and reading it again
                // brings that default back.
                if (_selectedChannels == null || _selectedChannels.Count == 0)
                {
                    _selectedChannels = new List<string>{ "T1:R1" };
                }

                return _selectedChannels;
            }
            set
            {
                _selectedChannels = value;
                IsUpdated = true;
            }
        }

        private IList<TransmitterGeometry> _transmitters;
        [YamlMember(Alias = "TRANSMITTERS")]
        public IList<TransmitterGeometry> Transmitters
        {
            // When unset, a new empty list is stored and returned, so items added to it are kept.
            get => _transmitters ?? (_transmitters = new List<TransmitterGeometry>());
            set
            {
                _transmitters = value;
                IsUpdated = true;
            }
        }

        private IList<ReceiverGeometry> _receivers;
        [YamlMember(Alias = "RECIVERS")]
        public IList<ReceiverGeometry> Receivers
        {
            // Behaves like Transmitters: the created list is stored, so receivers added to it
            // remain part of the settings.
            get => _receivers ?? (_receivers = new List<ReceiverGeometry>());
            set
            {
                _receivers = value;
                IsUpdated = true;
            }
        }


        private RdWheel _rdWheel;

        [YamlMember(Alias = "WHEEL")]
        public RdWheel RdWheel
        {
            // No default is supplied, so RdWheel stays null when the file has no WHEEL key.
            get => _rdWheel;
            set
            {
                _rdWheel = value;
                IsUpdated = true;
            }
        }

        private int _missedTraceMode;

        [YamlMember(Alias = "MISSED TRACE MODE")]
        public int MissedTraceMode
        {
            get => _missedTraceMode;
            set
            {
                _missedTraceMode = value;
                IsUpdated = true;
            }
        }

        private int _bidirectionalMode;

        [YamlMember(Alias = "BI-DIRECTIONAL MODE")]
        public int BidirectionalMode
        {
            get => _bidirectionalMode;
            set
            {
                _bidirectionalMode = value;
                IsUpdated = true;
            }
        }

        private int _groundVelocity;

        [YamlMember(Alias = "GROUND VELOCITY")]
        public int GroundVelocity
        {
            get => _groundVelocity;
            set
            {
                _groundVelocity = value;
                IsUpdated = true;
            }
        }

        private int _frequency;

        [YamlMember(Alias = "FREQUENCY")]
        public int Frequency
        {
            // Unlike Runs and Stacks, the default of 160 is returned but not stored, so the field
            // stays 0 until set.
            get => _frequency != 0 ? _frequency : 160;
            set
            {
                _frequency = value;
                IsUpdated = true;
            }
        }

        /// <summary>
        /// This is an auto-property, so changing it does not raise IsUpdated; null stands for no
        /// method chosen.
        /// </summary>
        [YamlMember(Alias = "POSITIONING METHOD")]
        public PositioningTypes? PositioningMethod { get; set; }

        /// <summary>
        /// YamlIgnore keeps this flag out of the file. Every setter above raises it, and
        /// RdSettings.IsUpdated reads it and writes it.
        /// </summary>
        [YamlIgnore]
        public bool IsUpdated { get; set; }

        /// <summary>
        /// Save current settings to path
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="projectSettings"></param>
        public static void SaveSettings(string filePath, ProjectSettings projectSettings)
        {
            // StreamWriter creates or overwrites the file. I/O and serialization exceptions
            // propagate to the caller, and RdSettings.SaveSettings catches them.
            using (var writer = new StreamWriter(filePath))
            {
                // The serializer reads each property through its getter, so defaults such as Runs
                // 32 or Comments as a tab are written out and then stored.
                var yamlSerializer = new SerializerBuilder()
                    .Build();
                yamlSerializer.Serialize(writer, projectSettings);
            }
        }

        /// <summary>
        /// Load MIRA Controller Project settings from path
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static ProjectSettings LoadSettings(string filePath)
        {
            ProjectSettings projectSettings;
            using (var reader = new StreamReader(filePath))
            {
                // IgnoreUnmatchedProperties lets a file that contains keys this class does not
                // define still load instead of failing.
                var yamlDeserializer = new DeserializerBuilder()
                    .IgnoreUnmatchedProperties()
                    .Build();

                // Each key found is applied through its setter, so the returned object has
                // IsUpdated set. RdSettings.LoadSettings turns a null result into a
                // ProjectLoadException.
                projectSettings = yamlDeserializer.Deserialize<ProjectSettings>(reader);
            }
            return projectSettings;
        }
    }

    /// <summary>
    /// Contract for per-channel acquisition parameters. Apart from the documented members, it
    /// states no units or ranges, so each implementation defines how its flags are encoded.
    /// </summary>
    public interface IChannelSettings
    {
        Int32 Samples { get; set; }

        /// <summary>
        /// Center frequency
        /// </summary>
        Double Frequency { get; set; }

        /// <summary>
        /// Number of frequency steps
        /// </summary>
        Int32 FrequencySteps { get; set; }

        /// <summary>
        /// Distance in samples from signal begin to the position of the positive peak
        /// </summary>
        Int32 SignalPosition { get; set; }

        /// <summary>
        /// Distance in unnormalized samples from signal begin to the position of the positive peak
        /// </summary>
        Int32 RawSignalPosition { get; set; }
        Int32 DistanceFlag { get; set; }
        Int32 TimeFlag { get; set; }
        Int32 ProgramFlag { get; set; }
        Int32 ExternalFlag { get; set; }
        Double TimeInterval { get; set; }
        Double DistanceInterval { get; set; }
        String Operator { get; set; }
        String Customer { get; set; }
        String Site { get; set; }
        String Antennas { get; set; }
        String AntennaOrientation { get; set; }
        Double AntennaSeparation { get; set; }
        String Comment { get; set; }

        /// <summary>
        /// All data collected from available receivers
        /// </summary>
        Int32 Channels { get; set; }

        /// <summary>
        /// Nanoseconds
        /// </summary>
        Double TimeWindow { get; set; }
        Int32 Stacks { get; set; }
        Int32 StackExponent { get; set; }
        Double StackingTime { get; set; }
        Int32 LastTrace { get; set; }
        Double StopPosition { get; set; }
        Double SystemCalibration { get; set; }
        Double StartPosition { get; set; }
        Int32 ShortFlag { get; set; }
        Int32 IntermediateFlag { get; set; }
        Int32 LongFlag { get; set; }
        Int32 PreProcessing { get; set; }
        Int32 High { get; set; }
        Int32 Low { get; set; }
        Double FixedIncrement { get; set; }
        Int32 FixedMovesUp { get; set; }
        Int32 FixedMovesDown { get; set; }
        Double FixedPosition { get; set; }
        Double WheelCalibration { get; set; }
        Int32 PositiveDirection { get; set; }
        String ChannelConfiguration { get; set; }
    }

    /// <summary>
    /// Contract for factory-level settings that carries its own dirty flag. The parameterless
    /// SaveSettings and LoadSettings use a location chosen by the implementation.
    /// </summary>
    public interface IFsSettings
    {
        Int32 MiraVersionParameters { get; set; }
        UInt32 BatteryOffLevel { get; set; }
        byte PowerMode { get; set; }
        UInt32 BatteryPowerLevel { get; set; }
        Int32 SignalPosition { get; set; }
        Int32 ClippedSamples { get; set; }
        UInt32 DelayAdjustmentValue { get; set; }

        String FactorySettingsDirectory { get; set; }
        String FactorySettingsName { get; set; }

        FactorySettings FactorySettings { get; set; }

        bool IsUpdated { get; set; }
        void SaveSettings();
        void SaveSettings(String path);
        void LoadSettings();
        void LoadSettings(String path);
    }

    /// <summary>
    /// Contract for the project session that RdSettings implements: the current ProjectSettings,
    /// the swaths found in the project folder, and the channel and display state derived from them.
    /// </summary>
    public interface IRdSettings
    {
        String Version { get; set; }
        String WorkingProjectDirectory { get; set; }
        String WorkingProjectName { get; set; }
        SortedList<int, MiraData.Swath> Swaths { get; set; }
        MiraData.Swath CurrentSwath { get; set; }
        IList<TriggerType> Triggers { get; set; }
        IList<Triggers.RdWheel> RdWheels { get; set; }
        IList<VirtualChannel> VirtualChannels { get; set; }
        IList<ReceiverUnit> RxModules { get; set; }
        HashSet<int> TopViewChannels { get; set; }
        Int32 DisplayWidth { get; set; }
        Int32 DisplayHeight { get; set; }
        ProjectSettings ProjectSettings { get; set; }

        void SaveSettings();
        void SaveSettings(String path);
        void LoadSettings(String path);

        bool IsUpdated { get; set; }

        bool IsSetup { get; set; }

        /// <summary>
        /// In RdSettings, AddSwath always returns true once it completes, while DeleteSwath returns
        /// false when deletion throws.
        /// </summary>
        bool AddSwath();

        bool DeleteSwath(int swathId);

        /// <summary>
        /// Each tuple holds a label made of the code and a description, the numeric projection
        /// code, and the definition text, as built by RdSettings.SetupProjections.
        /// </summary>
        IList<Tuple<String,int,String>> Projections { get; set; }

        DateTime EndOfLife { get; }
    }
}
