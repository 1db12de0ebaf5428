using MIRAController.Exceptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    /// <summary>
    /// Starts the external viewer with a project folder to import, and closes it. The viewer is
    /// expected at its default install path, unless the app setting ObnevanVisionDesktopExePath
    /// names another one. A viewer counts as running when a process carries the name of its
    /// executable, or when the viewer this instance started has not exited yet.
    /// </summary>
    public class ObnevanVisionDesktopInteractor : IObnevanVisionDesktopInteractor
    {
        public enum AppState
        {
            NotInstalled,
            AlreadyRunning,
            Started
        }

        private const string ExePathSetting = "ObnevanVisionDesktopExePath";
        private const int CloseTimeoutMilliseconds = 10000;

        private Process _startedViewer;

        public string ExpectedObnevanVisionExePath =>
            ConfigurationManager.AppSettings[ExePathSetting]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "GARTAREL", "GARTAREL Vision Desktop", "GARTAREL Vision Desktop.exe");

        /// <summary>
        /// Starts the viewer with the folder as its argument, unless it is not installed or
        /// already running: a running viewer is left as it is, so it does not import the folder.
        /// </summary>
        public AppState Open(string projectFolderPath)
        {
            var exePath = ExpectedObnevanVisionExePath;
            if (!File.Exists(exePath))
            {
                return AppState.NotInstalled;
            }

            if (GetRunningViewers().Any())
            {
                return AppState.AlreadyRunning;
            }

            _startedViewer = Process.Start(new ProcessStartInfo(exePath, $"\"{projectFolderPath}\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath)
            });
            return AppState.Started;
        }

        /// <summary>
        /// Asks every running viewer to close its main window and waits for it to exit; throws
        /// ApplicationClosureException for a viewer that does not close in time or cannot be
        /// asked to.
        /// </summary>
        public async Task CloseAsync()
        {
            foreach (var viewer in GetRunningViewers())
            {
                try
                {
                    if (!viewer.HasExited && !(viewer.CloseMainWindow() && await Task.Run(() => viewer.WaitForExit(CloseTimeoutMilliseconds))))
                    {
                        throw new ApplicationClosureException($"The viewer (process {viewer.Id}) did not close");
                    }
                }
                catch (Win32Exception e)
                {
                    throw new ApplicationClosureException($"Unable to close the viewer (process {viewer.Id}): {e.Message}", e);
                }
            }
        }

        private List<Process> GetRunningViewers()
        {
            var viewers = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExpectedObnevanVisionExePath)).ToList();
            if (_startedViewer != null && !_startedViewer.HasExited && viewers.All(viewer => viewer.Id != _startedViewer.Id))
            {
                viewers.Add(_startedViewer);
            }
            return viewers;
        }
    }
}
