using System.Collections.Generic;
using MIRAController.Models.Triggers;

namespace MIRAController.Utils
{
    /// <summary>
    /// Wheels are matched by name, as the wheel lists match them elsewhere, so a project's copy of
    /// a built-in wheel, whose trace interval or selection may have changed, still counts as that
    /// built-in wheel.
    /// </summary>
    public class RdWheelComparer : IEqualityComparer<RdWheel>
    {
        public bool Equals(RdWheel x, RdWheel y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Name == y.Name;
        }

        public int GetHashCode(RdWheel wheel)
        {
            return wheel.Name?.GetHashCode() ?? 0;
        }
    }
}
