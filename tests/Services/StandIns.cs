using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.DataContracts;
using MIRAController.Services;
using Newtonsoft.Json.Linq;

namespace MIRAController.Tests.Services
{
    /// <summary>
    /// The local service stand-in (stubs/ServiceStandIn, copied beside the tests), started once on a
    /// free loopback port with a version document and a record file in a temporary folder.
    /// </summary>
    public sealed class ServiceStandInFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "service-stand-in-" + Guid.NewGuid().ToString("N"));
        public readonly string VersionsFile;
        public readonly string RecordFile;
        public readonly string BaseUrl;
        private readonly Process server;

        public ServiceStandInFixture()
        {
            Directory.CreateDirectory(Folder);
            VersionsFile = Path.Combine(Folder, "versions.json");
            RecordFile = Path.Combine(Folder, "received.jsonl");
            int port = FreePort();
            BaseUrl = $"http://127.0.0.1:{port}/";

            server = Process.Start(new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStandIn.exe"),
                $"--port {port} --versions \"{VersionsFile}\" --record \"{RecordFile}\" --exit-after 600")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var started = Task.Run(() => server.StandardOutput.ReadLine());
            if (!started.Wait(20000) || started.Result == null || !started.Result.StartsWith("Listening"))
            {
                Dispose();
                throw new InvalidOperationException("The service stand-in did not start");
            }
        }

        /// <summary>A loopback port nothing listens on (when asked).</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public List<JObject> Received(string kind)
        {
            if (!File.Exists(RecordFile))
            {
                return new List<JObject>();
            }
            return File.ReadAllLines(RecordFile).Select(JObject.Parse).Where(entry => (string)entry["Kind"] == kind).ToList();
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
                server.WaitForExit(5000);
            }
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// An application domain whose configuration file is the tests' own with the given app
    /// settings added, so the services read their addresses from configuration as in the program.
    /// </summary>
    public sealed class ConfiguredDomain : IDisposable
    {
        private readonly AppDomain domain;
        private readonly string configFile = Path.Combine(Path.GetTempPath(), "configured-domain-" + Guid.NewGuid().ToString("N") + ".config");

        public ConfiguredDomain(IDictionary<string, string> appSettings)
        {
            var ownConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var config = File.Exists(ownConfig) ? XDocument.Load(ownConfig) : new XDocument(new XElement("configuration"));
            var settings = new XElement("appSettings", appSettings.Select(setting => new XElement("add", new XAttribute("key", setting.Key), new XAttribute("value", setting.Value))));
            config.Root.Elements("appSettings").Remove();
            config.Root.AddFirst(settings);
            config.Save(configFile);

            domain = AppDomain.CreateDomain("configured-" + Guid.NewGuid().ToString("N"), null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configFile
            });
        }

        /// <summary>Creates a T inside the domain and returns a proxy to it.</summary>
        public T Create<T>() where T : MarshalByRefObject
        {
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        /// <summary>Runs a job, giving its result as text, or "threw" and the exception's type name.</summary>
        public static string Run(Func<Task<string>> job)
        {
            try
            {
                return Task.Run(job).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                return "threw " + e.GetType().Name;
            }
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
            File.Delete(configFile);
        }
    }

    /// <summary>
    /// The service jobs, run inside a ConfiguredDomain through the program's classes.
    /// </summary>
    public class ServiceJobs : MarshalByRefObject
    {
        /// <summary>Returns the id of the tracked exception.</summary>
        public string TrackTelemetry(string eventName, string exceptionMessage, string traceMessage)
        {
            return ConfiguredDomain.Run(() =>
            {
                var telemetry = new TelemetryService();
                telemetry.TrackEvent(eventName, new Dictionary<string, string> { { "Mode", "Demo" } });
                var id = telemetry.TrackException(new InvalidOperationException(exceptionMessage), new Dictionary<string, string> { { "Project", "P1" } });
                telemetry.TrackTrace(traceMessage, SeverityLevel.Error);
                telemetry.Flush();
                return Task.FromResult(id);
            });
        }

        /// <summary>"none", or the offered version name and download address.</summary>
        public string GetVersionAvailableForDownload()
        {
            return ConfiguredDomain.Run(async () =>
            {
                var info = await new SoftwareVersionService().GetVersionAvailableForDownloadAsync();
                return info == null ? "none" : info.VersionName + " " + info.DownloadUrl;
            });
        }

        public string GetViewerDownloadUrl()
        {
            return ConfiguredDomain.Run(() => new SoftwareVersionService().GetObnevanVisionDesktopDownloadUrlAsync());
        }

        /// <summary>"no response", or the response's status code.</summary>
        public string SendSupportRequest(string subject, string name, string email, string description)
        {
            return ConfiguredDomain.Run(async () =>
            {
                var response = await new SupportRequest().SendRequest(subject, name, email, description);
                return response == null ? "no response" : ((int)((HttpWebResponse)response).StatusCode).ToString();
            });
        }
    }
}
