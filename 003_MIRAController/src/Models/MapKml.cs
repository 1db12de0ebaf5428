/*
 * A map layer that refers to a KML file by its path.
 */
namespace MIRAController.Models
{
    public class MapKml : IMapLayer
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }
        public string Path { get; set; }
    }
}
