// Stand-in for DotSpatial.Positioning.DistanceUnit (DotSpatial.Positioning package): the unit of a
// Distance. Metres are the only unit the callers use.
namespace DotSpatial.Positioning
{
    public enum DistanceUnit
    {
        Meters
    }
}
