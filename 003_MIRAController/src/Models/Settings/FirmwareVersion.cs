/*
 * Maps one unit's name and firmware version string to the YAML keys UnitName and FirmwareVersion.
 */
namespace MIRAController.Models.Settings
{
    using YamlDotNet.Serialization;

    public class FirmwareVersion
    {
        [YamlMember(Alias = "UnitName")]
        public string UnitName { get; set; }

        [YamlMember(Alias = "FirmwareVersion")]
        public string Version { get; set; }
    }
}
