/*
 * Grid length and width, read and written in YAML under the keys "GRID LENGTH" and "GRID WIDTH".
 */
using YamlDotNet.Serialization;

namespace MIRAController.Models
{
    public class ManualPositioning
    {
        [YamlMember(Alias = "GRID LENGTH")]
        public int GridLength { get; set; }

        [YamlMember(Alias = "GRID WIDTH")]
        public int GridWidth { get; set; }
    }
}
