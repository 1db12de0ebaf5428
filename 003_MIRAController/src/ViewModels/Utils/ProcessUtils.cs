/*
 * Restarts the application by launching a hidden command shell that waits about one second and
 * then starts the entry assembly's executable. It then kills the current process.
 */
using System.Diagnostics;
using System.Management;
using System.Reflection;

namespace MIRAController.ViewModels.Utils
{
    public static class ProcessUtils
    {
        public static void RestartApplication()
        {
            // The choice command waits one second and answers Y by default, which gives this
            // process time to end before the new instance starts.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C choice /C Y /N /D Y /T 1 & START \"\" \"" + Assembly.GetEntryAssembly().Location + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
            // Kill ends the process at once, so no normal shutdown code runs after this call.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }
}
