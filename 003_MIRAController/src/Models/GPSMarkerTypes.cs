/*
 * Geometry path strings for GPS map markers: a default marker in a 15-unit box, a triangle
 * pointing in each named direction within a 10-unit box, and an empty HIDDEN value.
 */
namespace MIRAController.Models
{
    static class GPSMarkerTypes
    {
        public const string DEFAULT_GPS_MARKER = "M 7.5 0 A 7.5 7.5 0 1 1 0 7.5 A 7.5 7.5 0 1 1 7.5 15 A 7.5 7.5 0 1 1 15 7.5 A 7.5 7.5 0 1 1 7.5 0 M 1.875 7.5 H 13.125 M 7.5 1.875 V 13.125";
        public const string UP = "M 5,0 L 10,10 L 0,10 Z";
        public const string DOWN = "M 5,10 L 0,0 L 10,0 Z";
        public const string LEFT = "M 0,5 L 10,0 L 10,10 Z";
        public const string RIGHT = "M 0,0 L 10,5 L 0,10 Z";
        public const string HIDDEN = "";
    }
}
