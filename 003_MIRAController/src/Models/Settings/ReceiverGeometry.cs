/*
 * Receiver id and X/Y position, stored in the RECIVERS list of the project YAML under the ID,
 * X-POS and Y-POS keys.
 */
using YamlDotNet.Serialization;

namespace MIRAController.Models.Settings
{
    public class ReceiverGeometry
    {
        [YamlMember(Alias = "ID")]
        public int Id { get; set; }

        [YamlMember(Alias = "X-POS")]
        public float XPos { get; set; }
        [YamlMember(Alias = "Y-POS")]
        public float YPos { get; set; }

    }
}
