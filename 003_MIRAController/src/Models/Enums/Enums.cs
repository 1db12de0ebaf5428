/*
 * Enumerations for notifications, hardware and firmware identity, power, positioning, views,
 * directions and export formats. Several carry explicit numeric values, or Description texts that
 * give display names.
 */
using System;
using System.ComponentModel;

namespace MIRAController.Models.Enums
{
    public enum NotificationLevel
    {
        Info,
        Warning,
        Error
    }

    public enum NotificationType
    {
        LostPositioning,
        MiraDisconnected,
        Overspeeding,
        NoData,
        NoIncommingData,
    }

    [Serializable]
    public enum Antenna
    {
        MIRA500HDR,
        DemoAntenna,
        GPRSystem
    }

    public enum VersionOrRevisionType
    {
        Firmware,
        FPGA,
        Board,
        MiraFirmware,
        AntennaSystem
    }

    public enum MiraSystemVariant
    {
        Rev1 = 1,
        Rev2 = 2,
        /// <summary>
        /// The negative value lies outside the Rev1 and Rev2 values of 1 and 2.
        /// </summary>
        Invalid = -1
    }

    public enum ChannelStatus
    {
        Uninitialized, 
        Initialized, 
        Faulty 
    }

    public enum ReceiverStatus
    {
        Uninitialized,
        Initialized,
        Faulty
    }

    [Serializable]
    public enum PowerModesEnum
    {
        [Description("Power off system")]
        PowerOff,

        [Description("Power off at voltage level")]
        PowerOffAtLevel,

        /// <summary>
        /// The explicit 3 leaves the values non-contiguous: PowerOff is 0, PowerOffAtLevel is 1 and
        /// AlwaysOn is 3, so numbers cast to this enum must use exactly these values.
        /// </summary>
        [Description("Always on")]
        AlwaysOn = 3
    }

    public enum PowerSourceType
    {
        SmartBatteries,
        ExternalPower
    }

    public enum TimeLockAntenna
    {
        /// <summary>
        /// Using -1 for None keeps Internal and External at 0 and 1.
        /// </summary>
        None = -1,
        Internal = 0,
        External = 1,
    }

    public enum PositioningTypes
    {
        NoPositioning, 
        RtkGps, 
        TotalStation
    }

    public enum ProjectType
    {
        rSlicer,
    }

    public enum Visualizations
    {
        MapView,
        TopView,
        ProfileView,
        GridView,
        /// <summary>
        /// The toggle entries are negative, so they never equal the four views numbered 0 to 3.
        /// </summary>
        ToggleLeft = -1,
        ToggleRight = -2
    }

    public enum Direction
    {
        Up,
        Down,
        Left,
        Right
    }

    public enum ProjectConverters
    {
        /// <summary>
        /// Each Description holds the display name of an export target.
        /// </summary>
        [Description("rSlicer")]
        RSlicer,

        [Description("rSlicer (without positioning)")]
        RslicerWithoutPositioning,

        [Description("GPR-SLICE")]
        GPRSlice,

        [Description("Single profile")]
        SingleProfiles,

        [Description("SEG-Y (jp)")]
        SEGY,

        [Description("MALÅ Vision Desktop")]
        OBNEVANVisionDesktop
    }

    public enum GpsTimeLockStatus
    {
        NoLock = 0,
        Locked,
    }

    public enum MeasurementDirection
    {
        Forward = 0,
        Reversed,
    }

    public enum EncoderWheelOptions
    {
        /// <summary>
        /// NONE is -1 and BOTH is 0, leaving LEFT and RIGHT at 1 and 2.
        /// </summary>
        NONE = -1,
        BOTH = 0,
        LEFT = 1,
        RIGHT = 2
    }

}
