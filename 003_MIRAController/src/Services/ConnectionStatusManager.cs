/*
 * Reconnect is due when idle, connected, and the stopwatch exceeds five subscription periods.
 */
using System.Diagnostics;

namespace MIRAController.Services {
    internal class ConnectionStatusManager {
        public virtual bool ShouldReconnect(bool activeMeasurement, bool miraConnected, Stopwatch sw, int subscriptionRate)
        {
            // Example: a rate of 200 needs more than 1000 ms elapsed.
            return !activeMeasurement & miraConnected &&
                                                sw.ElapsedMilliseconds > subscriptionRate * 5;
        }
    }
}
