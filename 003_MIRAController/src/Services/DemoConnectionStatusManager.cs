/*
 * Demo variant that zeroes and stops the caller's stopwatch before the base check, so it reports
 * no reconnect for any non-negative rate.
 */
using System.Diagnostics;

namespace MIRAController.Services {
    internal class DemoConnectionStatusManager : ConnectionStatusManager {
        public override bool ShouldReconnect(bool activeMeasurement, bool miraConnected, Stopwatch sw, int subscriptionRate)
        {
            sw.Reset();
            return !activeMeasurement & miraConnected &&
                                                sw.ElapsedMilliseconds > subscriptionRate * 5;
        }
    }
}
