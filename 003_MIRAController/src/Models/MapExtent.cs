/*
 * A map layer covering a rectangle bounded by north and south latitudes and west and east
 * longitudes, with a zoom level and an id.
 */
namespace MIRAController.Models
{
    public class MapExtent : IMapLayer
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Active { get; set; }

        public double NorthLat { get; set; }
        public double WestLon { get; set; }
        public double SouthLat { get; set; }
        public double EastLon { get; set; }
        public int Zoom { get; set; }
        public string Id { get; set; }
    }
}
