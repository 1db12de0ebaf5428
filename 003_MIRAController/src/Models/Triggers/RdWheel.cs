/*
 * Describes one RdWheel entry, with its calibration, direction, distance intervals, selection
 * state and encoder mode, mapped to YAML keys and marked for XML serialization in application
 * settings.
 */
namespace MIRAController.Models.Triggers
{
    using MIRAController.Models.Enums;
    using System.Configuration;
    using YamlDotNet.Serialization;

    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class RdWheel
    {
        /// <summary>
        /// The public parameterless constructor lets the YAML and settings serializers create
        /// instances before filling in the properties.
        /// </summary>
        public RdWheel()
        {
        }

        [YamlMember(Alias = "NAME")]
        public string Name { get; set; }

        [YamlMember(Alias = "CALIBRATED VALUE")]
        public float Calibration { get; set; }

        [YamlMember(Alias = "DIRECTION")]
        public int Direction { get; set; }

        [YamlMember(Alias = "DISTANCE INTERVAL")]
        public float DistanceInterval { get; set; }

        [YamlMember(Alias = "MINIMUM DISTANCE INTERVAL")]
        public float MinimumDistanceInterval { get; set; }
               
        /// <summary>
        /// These two keys use mixed-case aliases, unlike the rest, so files must spell them exactly
        /// this way.
        /// </summary>
        [YamlMember(Alias = "IsSelected")]
        public bool IsSelected { get; set; }
        
        [YamlMember(Alias = "IsUserDefined")]
        public bool IsUserDefined { get; set; }

        [YamlMember(Alias = "ENCODER MODE")]
        public EncoderWheelOptions encoderMode { get; set; }
    }
}
