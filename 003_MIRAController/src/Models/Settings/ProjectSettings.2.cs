using MIRAController.Models.Enums;
using MIRAController.Models.Positioning;
using NLog;
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace MIRAController.Models.Settings
{
    /// <summary>
    /// Per-channel header fields. Comments give units where known, such as nanoseconds for
    /// TimeWindow.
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
        /// <summary>
        /// These flags are declared as Int32, not bool.
        /// </summary>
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
        /// <summary>
        /// The slicing export sets a property of this name from the first Rx/Tx pair.
        /// </summary>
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
        /// <summary>
        /// The slicing export reads a property of this name per channel and keeps the minimum.
        /// </summary>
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
        /// <summary>
        /// The slicing export parses a property of this name into transmitter and receiver ids.
        /// </summary>
        String ChannelConfiguration { get; set; }
    }

    /// <summary>
    /// Factory-level settings. IsUpdated and the paired Save/Load overloads let callers persist to
    /// the default location or to an explicit path.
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
    /// Project-level settings. Swaths is a SortedList, so it enumerates in ascending swath id.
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
        /// Both swath operations report success as a bool rather than throwing.
        /// </summary>
        bool AddSwath();

        bool DeleteSwath(int swathId);

        IList<Tuple<String,int,String>> Projections { get; set; }

        /// <summary>
        /// Read-only on this interface.
        /// </summary>
        DateTime EndOfLife { get; }
    }

}
