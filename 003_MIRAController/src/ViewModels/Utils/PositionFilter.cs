using MIRAController.Models.Positioning;

namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// Lets a position through only when it lies at least the minimum distance, in metres, from the
    /// last one let through, so a unit standing still does not repeat the same spot. The first
    /// position always passes.
    /// </summary>
    public class PositionFilter
    {
        private readonly double _minDistance;
        private MiraPosition _lastAccepted;

        public PositionFilter(double minDistance)
        {
            _minDistance = minDistance;
        }

        /// <summary>
        /// Returns true when the position is kept. With force, it is kept whatever its distance.
        /// A kept position becomes the one the next is measured from.
        /// </summary>
        public bool Filter(MiraPosition position, bool force)
        {
            if (!force && _lastAccepted != null && _lastAccepted.DistanceTo(position) < _minDistance)
            {
                return false;
            }

            _lastAccepted = position;
            return true;
        }
    }
}
