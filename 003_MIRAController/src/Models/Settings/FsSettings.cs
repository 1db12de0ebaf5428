/*
 * Defines the YAML-backed models for hardware revisions, per-channel acquisition fields, factory
 * calibration and upgrade descriptions, plus a plain project record. Most setters raise an
 * IsUpdated flag so code can tell whether an object changed after creation; because YamlDotNet
 * assigns through those setters, any key present in a loaded file also raises it. FsSettings wraps
 * one FactorySettings object, builds its file path from a directory and a name, and routes save
 * and load through the static methods of FactorySettings. The directory and name are also saved to
 * application settings whenever they are assigned.
 */
using MIRAController.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace MIRAController.Models.Settings
{
    /// <summary>
    /// One hardware system revision with its block master and receiver unit lists, as nested in the
    /// upgrade YAML.
    /// </summary>
    public class SystemRevisions
    {
        public SystemRevisions() { }

        /// <summary>
        /// Private backing store; the aliased public property is what maps to YAML.
        /// </summary>
        private string _systemRevision { get; set; }

        [YamlMember(Alias = "SYSTEM REVISION")]
        public string SystemRevision {
            get { return this._systemRevision; }
            set { this._systemRevision = value;
                this.IsUpdated = true;
            }
        }

        private IList<BlockMasterUnits> _blockMasterUnits;
        [YamlMember(Alias = "BLOCK MASTER")]
        public IList<BlockMasterUnits> BlockMaster {
            get
            {
                // When nothing was assigned, each read returns a new empty list that is not
                // stored, so items added to it are lost; assign a list through the setter to keep
                // entries.
                return this._blockMasterUnits ?? new List<BlockMasterUnits>();
            }
            set
            {
                this._blockMasterUnits = value;
                this.IsUpdated = true;
            }
        }

        private IList<ReceiverUnits> _receiverUnits;
        [YamlMember(Alias = "RECEIVER")]
        public IList<ReceiverUnits> Receiver {
            get
            {
                // Same null handling as BlockMaster: reads never return null, but an unassigned
                // list is not kept between reads.
                return _receiverUnits ?? new List<ReceiverUnits>();
            }
            set
            {
                this._receiverUnits = value;
                this.IsUpdated = true;
            }
        }
        
        /// <summary>
        /// Excluded from YAML; every public setter above sets it to true, deserialization included,
        /// and this class never resets it.
        /// </summary>
        [YamlIgnore]
        public bool IsUpdated { get; set; }
    }

    /// <summary>
    /// Flat record of one channel's acquisition and header fields, written to YAML under these
    /// upper-case keys; VirtualChannel.Setup fills every field and VirtualChannel.SaveConfiguration
    /// writes it out.
    /// </summary>
    public class ChannelSettings : IChannelSettings
    {
        [YamlMember(Alias = "SAMPLES")]
        public int Samples { get; set; }

        [YamlMember(Alias = "FREQUENCY")]
        public double Frequency { get; set; }

        [YamlMember(Alias = "FREQUENCY STEPS")]
        public int FrequencySteps { get; set; }

        [YamlMember(Alias = "SIGNAL POSITION")]
        public int SignalPosition { get; set; }

        [YamlMember(Alias = "RAW SIGNAL POSITION")]
        public int RawSignalPosition { get; set; }
               
        [YamlMember(Alias = "DISTANCE FLAG")]
        public int DistanceFlag { get; set; }

        [YamlMember(Alias = "TIME FLAG")]
        public int TimeFlag { get; set; }

        [YamlMember(Alias = "PROGRAM FLAG")]
        public int ProgramFlag { get; set; }

        [YamlMember(Alias = "EXTERNAL FLAG")]
        public int ExternalFlag { get; set; }

        [YamlMember(Alias = "TIME INTERVAL")]
        public double TimeInterval { get; set; }

        [YamlMember(Alias = "DISTANCE INTERVAL")]
        public double DistanceInterval { get; set; }

        [YamlMember(Alias = "OPERATOR")]
        public string Operator { get; set; }

        [YamlMember(Alias = "CUSTOMER")]
        public string Customer { get; set; }

        [YamlMember(Alias = "SITE")]
        public string Site { get; set; }

        [YamlMember(Alias = "ANTENNAS")]
        public string Antennas { get; set; }

        [YamlMember(Alias = "ANTENNA ORIENTATION")]
        public string AntennaOrientation { get; set; }

        [YamlMember(Alias = "ANTENNA SEPARATION")]
        public double AntennaSeparation { get; set; }

        [YamlMember(Alias = "COMMENT")]
        public string Comment { get; set; }

        [YamlMember(Alias = "TIMEWINDOW")]
        public double TimeWindow { get; set; }

        [YamlMember(Alias = "STACKS")]
        public int Stacks { get; set; }

        [YamlMember(Alias = "STACK EXPONENT")]
        public int StackExponent { get; set; }

        [YamlMember(Alias = "STACKING TIME")]
        public double StackingTime { get; set; }

        [YamlMember(Alias = "LAST TRACE")]
        public int LastTrace { get; set; }

        [YamlMember(Alias = "STOP POSITION")]
        public double StopPosition { get; set; }

        [YamlMember(Alias = "SYSTEM CALIBRATION")]
        public double SystemCalibration { get; set; }

        [YamlMember(Alias = "START POSITION")]
        public double StartPosition { get; set; }

        [YamlMember(Alias = "SHORT FLAG")]
        public int ShortFlag { get; set; }

        [YamlMember(Alias = "INTERMEDIATE FLAG")]
        public int IntermediateFlag { get; set; }

        [YamlMember(Alias = "LONG FLAG")]
        public int LongFlag { get; set; }

        [YamlMember(Alias = "PREPROCESSING")]
        public int PreProcessing { get; set; }

        [YamlMember(Alias = "HIGH")]
        public int High { get; set; }

        [YamlMember(Alias = "LOW")]
        public int Low { get; set; }

        [YamlMember(Alias = "FIXED INCREMENT")]
        public double FixedIncrement { get; set; }

        [YamlMember(Alias = "FIXED MOVES UP")]
        public int FixedMovesUp { get; set; }

        [YamlMember(Alias = "FIXED MOVES DOWN")]
        public int FixedMovesDown { get; set; }

        [YamlMember(Alias = "FIXED POSITION")]
        public double FixedPosition { get; set; }

        [YamlMember(Alias = "WHEEL CALIBRATION")]
        public double WheelCalibration { get; set; }

        [YamlMember(Alias = "POSITIVE DIRECTION")]
        public int PositiveDirection { get; set; }

        [YamlMember(Alias = "CHANNELS")]
        public int Channels { get; set; }

        [YamlMember(Alias = "CHANNEL CONFIGURATION")]
        public string ChannelConfiguration { get; set; }
    }

    /// <summary>
    /// Factory calibration and power values persisted to their own YAML file; each setter marks the
    /// object as changed.
    /// </summary>
    public class FactorySettings
    {
        /// <summary>
        /// Private auto-properties serve as backing stores; only the aliased public properties are
        /// written to YAML.
        /// </summary>
        private int _VersionParams { get; set; }
        [YamlMember(Alias = "MIRA VERSION PARAMETERS")]
        public int MiraVersionParameters
        {
            get { return this._VersionParams; }
            set { this._VersionParams = value; IsUpdated = true; }
        }

        private uint _batteryOffLevel { get; set; }
        [YamlMember(Alias = "BATTERY OFF LEVEL")]
        public uint BatteryOffLevel
        {
            get { return this._batteryOffLevel; }
            set { this._batteryOffLevel = value; IsUpdated = true; }
        }

        private byte _powerMode { get; set; }
        [YamlMember(Alias = "POWER MODE")]
        public byte PowerMode
        {
            get { return this._powerMode; }
            set { this._powerMode = value; IsUpdated = true; }
        }

        private uint _batterypowerlevel { get; set; }
        [YamlMember(Alias = "BATTERY POWER LEVEL")]
        public uint BatteryPowerLevel
        {
            get { return this._batterypowerlevel; }
            set { this._batterypowerlevel = value; IsUpdated = true; }
        }

        private int _signalPosition { get; set; }
        [YamlMember(Alias = "SIGNAL POSITION")]
        public int SignalPosition
        {
            get { return this._signalPosition; }
            set { this._signalPosition = value; IsUpdated = true; }
        }

        private int _clippedSamples { get; set; }
        [YamlMember(Alias = "CLIPPED SAMPLES")]
        public int ClippedSamples
        {
            get { return this._clippedSamples; }
            set { this._clippedSamples = value; IsUpdated = true; }
        }

        private uint _delayAdjustmentValue { get; set; }
        [YamlMember(Alias = "DELAY ADJUSTMENT VALUE")]
        public uint DelayAdjustmentValue
        {
            get { return this._delayAdjustmentValue; }
            set { this._delayAdjustmentValue = value; IsUpdated = true; }
        }

        /// <summary>
        /// Not written to or read from YAML; FsSettings.IsUpdated reads and sets it together with
        /// its own flag.
        /// </summary>
        [YamlIgnore]
        public bool IsUpdated { get; set; }

        /// <summary>
        /// Saves the Factory settings to a Yml file. 
        /// </summary>
        public static int SaveSettings(string filePath, FactorySettings factorySettings)
        {
            // save settings to yml
            using (var writer = new System.IO.StreamWriter(filePath))
            {
                // The default serializer writes the public properties under their YamlMember
                // aliases and leaves out IsUpdated; the StreamWriter replaces any existing file at
                // filePath.
                var serializer = new YamlDotNet.Serialization.Serializer();
                serializer.Serialize(writer, factorySettings);
            }

            // Always 0; failures surface as exceptions from the writer or serializer, not through
            // the return value.
            return 0;
        }


        /// <summary>
        /// Loads the settings from a Yml file and returns the Factory Settings object.  
        /// </summary>
        public static FactorySettings LoadSettings(string filePath)
        {
            FactorySettings factorySettings;
            using (var reader = new System.IO.StreamReader(filePath))
            {
                // Keys are matched against the aliases SaveSettings writes, so a file it produced
                // reads back into the same properties; each assignment sets IsUpdated to true.
                var deserializer = new YamlDotNet.Serialization.Deserializer();
                factorySettings = deserializer.Deserialize<FactorySettings>(reader);

            }

            return factorySettings;
        }
    }

    /// <summary>
    /// Runtime holder for factory settings: mirrors the factory fields without YAML aliases, owns
    /// the loaded FactorySettings object and records where it is stored. Only the FactorySettings
    /// object is saved or loaded; the mirrored properties here are not written by SaveSettings.
    /// </summary>
    public class FsSettings: IFsSettings
    {
        private int _VersionParams { get; set; }
        public int MiraVersionParameters
        {
            get { return this._VersionParams; }
            set { this._VersionParams = value; IsUpdated = true; }
        }

        private uint _batteryOffLevel { get; set; }
        public uint BatteryOffLevel
        {
            get { return this._batteryOffLevel; }
            set { this._batteryOffLevel = value; IsUpdated = true; }
        }

        private byte _powerMode { get; set; }
        public byte PowerMode
        {
            get { return this._powerMode; }
            set { this._powerMode = value; IsUpdated = true; }
        }

        private uint _batterypowerlevel { get; set; }
        public uint BatteryPowerLevel
        {
            get { return this._batterypowerlevel; }
            set { this._batterypowerlevel = value; IsUpdated = true; }
        }

        private int _signalPosition { get; set; }
        public int SignalPosition
        {
            get { return this._signalPosition; }
            set { this._signalPosition = value; IsUpdated = true; }
        }

        private int _clippedSamples { get; set; }
        public int ClippedSamples
        {
            get { return this._clippedSamples; }
            set { this._clippedSamples = value; IsUpdated = true; }
        }

        private uint _delayAdjustmentValue { get; set; }
        public uint DelayAdjustmentValue
        {
            get { return this._delayAdjustmentValue; }
            set { this._delayAdjustmentValue = value; IsUpdated = true; }
        }

        /// <summary>
        /// Assigning a new object marks this instance as changed and, through IsUpdated, also marks
        /// the object just assigned.
        /// </summary>
        private FactorySettings _factorySettings { get; set; }

        public FactorySettings FactorySettings
        {
            get { return this._factorySettings; }
            set { this._factorySettings = value; IsUpdated = true; }
        }

        private string _factorySettingsDirectory { get; set; }
        public string FactorySettingsDirectory
        {
            get { return this._factorySettingsDirectory; }
            set
            {
                // Stores the directory in application settings and saves them immediately, but,
                // unlike FactorySettingsName, does not raise IsUpdated.
                this._factorySettingsDirectory = value;
                Properties.Settings.Default.LastFactorySettingsPath = _factorySettingsDirectory;
                Properties.Settings.Default.Save();
            }
        }

        private string _factorySettingsName { get; set; }
        public string FactorySettingsName
        {
            get { return this._factorySettingsName; }
            set
            {
                // Raises IsUpdated and saves the name to application settings on every assignment.
                this._factorySettingsName = value;
                this.IsUpdated = true;
                Properties.Settings.Default.LastfactorySettingsName = _factorySettingsName;
                Properties.Settings.Default.Save();
            }
        }

        bool _isUpdated { get; set; }
        public bool IsUpdated
        {
            // True when either this object or its FactorySettings has changed; a null
            // FactorySettings counts as unchanged.
            get { return this._isUpdated || (this.FactorySettings?.IsUpdated ?? false); }
            // Setting or clearing the flag applies to this object and to the attached
            // FactorySettings, if there is one.
            set { this._isUpdated = value; if (_factorySettings != null) { _factorySettings.IsUpdated = value; } }
        }

        

        public void Setup()
        {

        }

        public void SaveSettings()
        {    
            // The file is the settings name plus .yml inside the directory, e.g. directory factory
            // and name unitA give factory/unitA.yml with the platform separator; a null name gives
            // .yml, and a null directory makes Path.Combine throw.
            string filePath = Path.Combine(FactorySettingsDirectory, FactorySettingsName + ".yml");
            SaveSettings(filePath);
        }

        public void SaveSettings(string path)
        {
            // Delegates to the static writer and does not clear IsUpdated afterwards, so the flag
            // stays set after saving.
            FactorySettings.SaveSettings(path, this.FactorySettings);
        }

        public void LoadSettings()
        {
            // Uses the same path rule as SaveSettings(), so a file written there is found here.
            string filePath = Path.Combine(FactorySettingsDirectory, FactorySettingsName + ".yml");
            LoadSettings(filePath);
        }

        public void LoadSettings(string filePath)
        {
            // Replaces the attached object with a freshly deserialized one; the setter and the
            // next line both leave this object and the new FactorySettings marked as changed.
            this.FactorySettings = FactorySettings.LoadSettings(filePath);
            IsUpdated = true;
        }
    }

    /// <summary>
    /// Plain record describing a stored project, with no YAML aliases or change tracking.
    /// </summary>
    public class Project
    {
        public string Path { get; set; }

        public string ProjectName { get; set; }

        public string ImagePath {get; set; }

        public int SwathCount {get; set; }

        public long Size {get; set; }

        /// <summary>
        /// Nullable, so an unknown modification or creation time is null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? LastModified {get; set; }

        public DateTime? CreatedDateTime { get; set; }
        
    }

    /// <summary>
    /// BlockMasterUnits and ReceiverUnits share the same three keys; each entry names one unit, its
    /// version and a version name.
    /// </summary>
    public class BlockMasterUnits
    {
        [YamlMember(Alias = "UNIT")]
        public string Unit { get; set; }

        [YamlMember(Alias = "VERSION")]
        public string Version { get; set; }

        [YamlMember(Alias = "NAME")]
        public string VersionName { get; set; }
    }

    public class ReceiverUnits
    {
        [YamlMember(Alias = "UNIT")]
        public string Unit { get; set; }

        [YamlMember(Alias = "VERSION")]
        public string Version { get; set; }

        [YamlMember(Alias = "NAME")]
        public string VersionName { get; set; }
    }

    /// <summary>
    /// Upgrade description read from YAML: file format version, revision, firmware version,
    /// hardware revisions and text. It offers loading only, and every setter raises IsUpdated.
    /// </summary>
    public class UpgradeSettings
    {
        int _ymlFileVersion { get; set; }
        [YamlMember(Alias = "YML FILE VERSION")]
        public int YmlFileVersion
        {
            get { return this._ymlFileVersion; }
            set { this._ymlFileVersion = value; this.IsUpdated = true; }
        }

        int _revVersion { get; set; }
        [YamlMember(Alias = "REV VERSION")]
        public int RevVersion
        {
            get { return this._revVersion; }
            set { this._revVersion = value; IsUpdated = true; }
        }

        private uint _miraFirmwareVersion { get; set; }
        [YamlMember(Alias = "MIRA FIRMWARE VERSION")]
        public uint MiraFirmwareVersion
        {
            get { return this._miraFirmwareVersion; }
            set { this._miraFirmwareVersion = value; IsUpdated = true; }
        }

        private IList<SystemRevisions> _systemRevisionsList;
        [YamlMember(Alias = "HARDWARE SYSTEM REVISIONS")]
        public IList<SystemRevisions> SystemRevisionsList {
            get
            {
                // Same null handling as the lists in SystemRevisions: never null on read, but an
                // unassigned empty list is not retained.
                return this._systemRevisionsList ?? new List<SystemRevisions>();
            }
            set
            {
                this._systemRevisionsList = value;
                this.IsUpdated = true;
            }
        }

        private string _description;
        [YamlMember(Alias = "DESCRIPTION")]
        public string DESCRIPTION
        {
            get { return this._description; }
            set
            {
                this._description = value;
                this.IsUpdated = true;
            }
        }

        [YamlIgnore]
        public bool IsUpdated { get; set; }

        public static UpgradeSettings LoadSettings(string filePath)
        {
            UpgradeSettings upgradeSettings;
            // The StreamReader throws if filePath does not exist; nothing is caught here, so
            // callers must handle missing or malformed files.
            using (var reader = new StreamReader(filePath))
            {
                var deserializer = new YamlDotNet.Serialization.Deserializer();
                // Each key present calls its setter, so a loaded object has IsUpdated true
                // whenever the file sets at least one property.
                upgradeSettings = deserializer.Deserialize<UpgradeSettings>(reader);
            }
            return upgradeSettings;
        }
    }
}
