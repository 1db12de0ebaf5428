using GalsaTro.OBNEVAN.Files.Settings;
using YamlDotNet.Serialization;

namespace GalsaTro.OBNEVAN.Files.RAD
{
    /// <summary>
    /// A .rad channel header as YAML ("KEY: value" lines); keys not read here are ignored.
    /// </summary>
    public class RADFile : IRADFile, ISettingsFile
    {
        /// <summary>
        /// The path the file was read by, as the caller gave it.
        /// </summary>
        [YamlIgnore]
        public string FilePath { get; set; }

        /// <summary>
        /// Samples per trace.
        /// </summary>
        [YamlMember(Alias = "SAMPLES")]
        public int Samples { get; set; }

        /// <summary>
        /// Sampling frequency in MHz.
        /// </summary>
        [YamlMember(Alias = "FREQUENCY")]
        public double Frequency { get; set; }
    }
}
