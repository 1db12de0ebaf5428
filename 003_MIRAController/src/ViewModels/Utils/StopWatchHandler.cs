/*
 * Stops or restarts the main view's clock by sending a StopWatchMessage on the MvvmLight default
 * messenger. The sender string travels in the message, so recipients can tell who asked.
 */
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;

namespace MIRAController.ViewModels.Utils
{
    public static class StopWatchHandler
    {
        public static void StopClockInMainViewToPreventRestart(string sender)
        {
            ToggleClockInMainViewConnectStatus(true, sender);
        }

        public static void RestartClockInMainView(string sender)
        {
            ToggleClockInMainViewConnectStatus(false, sender);
        }

        private static void ToggleClockInMainViewConnectStatus(bool stop, string sender)
        {
            // Stop is true for the stop request and false for the restart request.
            Messenger.Default.Send(new StopWatchMessage() { Stop = stop, Sender = sender });
        }
    }
}
