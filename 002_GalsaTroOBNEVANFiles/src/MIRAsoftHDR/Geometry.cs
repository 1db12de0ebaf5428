using YamlDotNet.Serialization;

namespace GalsaTro.OBNEVAN.Files.MIRAsoftHDR
{
    /// <summary>
    /// Position of an antenna (or of a channel) on the array in metres: X to the right, Y forward.
    /// </summary>
    public class Geometry
    {
        [YamlMember(Alias = "ID")]
        public int Id { get; set; }

        [YamlMember(Alias = "X-POS")]
        public double XPos { get; set; }

        [YamlMember(Alias = "Y-POS")]
        public double YPos { get; set; }
    }
}
