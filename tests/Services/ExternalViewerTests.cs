using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MIRAController.Services;
using Xunit;

namespace MIRAController.Tests.Services
{
    /// <summary>
    /// Opening a project folder in the external viewer, here its stand-in (stubs/ViewerStandIn)
    /// installed in a temporary folder that the setting ObnevanVisionDesktopExePath points at.
    /// </summary>
    public class ExternalViewerTests : IDisposable
    {
        /// <summary>
        /// "N" formats the GUID as 32 hex digits without hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "external-viewer-" + Guid.NewGuid().ToString("N"));

        public ExternalViewerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static ConfiguredDomain Configured(string viewerExePath)
        {
            return new ConfiguredDomain(new Dictionary<string, string> { { "ObnevanVisionDesktopExePath", viewerExePath } });
        }

        [Fact]
        public void ViewerThatIsNotInstalledIsNotStarted()
        {
            using (var domain = Configured(Path.Combine(folder, "not-installed", "ViewerStandIn.exe")))
            {
                // No executable exists at the configured path, so Open reports NotInstalled.
                Assert.Equal("NotInstalled", domain.Create<ViewerJobs>().Open(folder));
            }
        }

        [Fact]
        public void ViewerImportsTheFolderAndIsRestartedWhenAlreadyRunning()
        {
            var exe = Path.Combine(folder, "viewer", "ViewerStandIn.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ViewerStandIn.exe"), exe);
            var opened = Path.Combine(Path.GetDirectoryName(exe), "opened-folders.txt");
            var first = Path.Combine(folder, "Project A");
            var second = Path.Combine(folder, "Project B");

            using (var domain = Configured(exe))
            {
                var viewer = domain.Create<ViewerJobs>();
                try
                {
                    Assert.Equal("Started", viewer.Open(first));
                    Assert.Equal(new[] { first }, WaitForLines(opened, 1));

                    // A second Open while the viewer runs only reports AlreadyRunning; the second
                    // folder is expected in the file after Close and a new Open.
                    Assert.Equal("AlreadyRunning", viewer.Open(second));
                    Assert.Equal("closed", viewer.Close());
                    Assert.Equal("Started", viewer.Open(second));
                    Assert.Equal(new[] { first, second }, WaitForLines(opened, 2));
                }
                finally
                {
                    viewer.Close();
                }
            }
        }

        private static string[] WaitForLines(string file, int count)
        {
            var lines = new string[0];
            // Polls up to 100 times at 100 ms, about ten seconds. It returns whatever lines it has
            // by then, so too few lines fail the caller's comparison rather than throwing here.
            for (int i = 0; i < 100 && lines.Length < count; i++)
            {
                Thread.Sleep(100);
                // While the file does not exist yet, the previous lines are kept.
                lines = File.Exists(file) ? File.ReadAllLines(file) : lines;
            }
            return lines;
        }
    }

    /// <summary>
    /// One viewer interactor inside a ConfiguredDomain, kept across calls as the program keeps it.
    /// </summary>
    public class ViewerJobs : MarshalByRefObject
    {
        /// <summary>
        /// ViewerJobs derives from MarshalByRefObject, so this interactor lives in the configured
        /// domain and stays the same one between the test's Open and Close calls.
        /// </summary>
        private readonly ObnevanVisionDesktopInteractor viewer = new ObnevanVisionDesktopInteractor();

        public string Open(string projectFolder)
        {
            return ConfiguredDomain.Run(() => Task.FromResult(viewer.Open(projectFolder).ToString()));
        }

        public string Close()
        {
            return ConfiguredDomain.Run(async () =>
            {
                await viewer.CloseAsync();
                // Close yields the fixed text "closed" once CloseAsync has completed.
                return "closed";
            });
        }
    }
}
