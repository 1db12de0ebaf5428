using System;
using System.Threading;

namespace MIRAController.ViewModels.Utils
{
    public static class PeriodicTask
    {
        /// <summary>
        /// Blocks the calling thread for good: runs the action, then sleeps for the delay's period,
        /// read afresh each time so a later SetPeriod takes effect on the next pause. Callers give
        /// it a thread of its own.
        /// </summary>
        public static void Run(Action action, Delay delay)
        {
            while (true)
            {
                action();
                Thread.Sleep(delay.GetPeriod());
            }
        }
    }
}
