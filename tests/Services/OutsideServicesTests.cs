using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MIRAController.Models;
using MIRAController.Services;
using MIRAController.Tests.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MIRAController.Tests.Services
{
    /// <summary>
    /// Telemetry, software version check, support requests and map tiles against the local service
    /// stand-in (stubs/ServiceStandIn), the services each run in an application domain configured
    /// with its address.
    /// </summary>
    public class OutsideServicesTests : IClassFixture<ServiceStandInFixture>
    {
        /// <summary>
        /// The key goes into the connection string, and every telemetry item the test finds must
        /// carry it as iKey.
        /// </summary>
        private const string InstrumentationKey = "11111111-2222-3333-4444-555555555555";
        private readonly ServiceStandInFixture server;

        public OutsideServicesTests(ServiceStandInFixture server)
        {
            this.server = server;
        }

        private ConfiguredDomain Configured(string baseUrl = null)
        {
            baseUrl = baseUrl ?? server.BaseUrl;
            var settings = new Dictionary<string, string>
            {
                { "SoftwareVersionServiceUrl", baseUrl + "software/versions" },
                { "SupportRequestUrl", baseUrl + "support/requests" },
                { "ApplicationInsightsConnectionString", $"InstrumentationKey={InstrumentationKey};IngestionEndpoint={baseUrl}" }
            };
            return new ConfiguredDomain(settings);
        }

        /// <summary>
        /// The tests use a port from FreePort as an address where requests get no answer, expecting
        /// the failure results below.
        /// </summary>
        private static string UnreachableUrl => $"http://127.0.0.1:{ServiceStandInFixture.FreePort()}/";

        /// <summary>
        /// The offered versions are compared with the version of the assembly holding
        /// SoftwareVersionService.
        /// </summary>
        private static Version OwnVersion => typeof(SoftwareVersionService).Assembly.GetName().Version;

        private void OfferVersions(string programVersion)
        {
            File.WriteAllText(server.VersionsFile, new JObject
            {
                ["MIRAController"] = new JObject { ["VersionName"] = programVersion, ["DownloadUrl"] = "http://127.0.0.1/downloads/program-" + programVersion },
                ["ObnevanVisionDesktop"] = new JObject { ["VersionName"] = "3.1.0", ["DownloadUrl"] = "http://127.0.0.1/downloads/viewer-3.1.0" }
            }.ToString());
        }

        [Fact]
        public void TrackedEventExceptionAndTraceReachTheIngestionEndpoint()
        {
            var tag = Guid.NewGuid().ToString("N");
            string exceptionId;
            using (var domain = Configured())
            {
                // TrackTelemetry returns the id of the tracked exception, which must reappear as
                // that item's ExceptionId property.
                exceptionId = domain.Create<ServiceJobs>().TrackTelemetry("Started " + tag, "Unable to load " + tag, "Support ticket failed " + tag);
            }

            Assert.True(Guid.TryParse(exceptionId, out _), exceptionId);
            // Each received entry wraps the telemetry item under "Item"; only items whose baseData
            // mentions the tag are kept.
            var items = server.Received("telemetry").Select(entry => (JObject)entry["Item"])
                .Where(item => item["data"]["baseData"].ToString().Contains(tag)).ToList();
            Assert.All(items, item => Assert.Equal(InstrumentationKey, (string)item["iKey"]));

            // Single requires exactly one event, one exception and one trace with this tag.
            var tracked = items.Single(item => (string)item["data"]["baseType"] == "EventData")["data"]["baseData"];
            Assert.Equal("Started " + tag, (string)tracked["name"]);
            Assert.Equal("Demo", (string)tracked["properties"]["Mode"]);

            var exception = items.Single(item => (string)item["data"]["baseType"] == "ExceptionData")["data"]["baseData"];
            Assert.Equal("Unable to load " + tag, (string)exception["exceptions"][0]["message"]);
            Assert.Equal(exceptionId, (string)exception["properties"]["ExceptionId"]);
            Assert.Equal("P1", (string)exception["properties"]["Project"]);

            var trace = items.Single(item => (string)item["data"]["baseType"] == "MessageData")["data"]["baseData"];
            Assert.Equal("Support ticket failed " + tag, (string)trace["message"]);
            // The trace is expected to arrive with severity Error.
            Assert.Equal("Error", (string)trace["severityLevel"]);
        }

        [Fact]
        public void NewerVersionIsOffered()
        {
            var newer = new Version(OwnVersion.Major + 1, 0, 0).ToString();
            OfferVersions(newer);

            using (var domain = Configured())
            {
                // An offered update comes back as the version, a space, and its download address.
                Assert.Equal(newer + " http://127.0.0.1/downloads/program-" + newer, domain.Create<ServiceJobs>().GetVersionAvailableForDownload());
            }
        }

        [Fact]
        public void SameVersionIsNotOffered()
        {
            // An offer equal to the own version gives "none".
            OfferVersions(OwnVersion.ToString());

            using (var domain = Configured())
            {
                Assert.Equal("none", domain.Create<ServiceJobs>().GetVersionAvailableForDownload());
            }
        }

        [Fact]
        public void UnreachableVersionServiceRaisesCommunicationException()
        {
            using (var domain = Configured(UnreachableUrl))
            {
                // Both the program check and the viewer address lookup go to the same unreachable
                // service and surface the same exception type.
                Assert.Equal("threw SoftwareVersionCommunicationException", domain.Create<ServiceJobs>().GetVersionAvailableForDownload());
                Assert.Equal("threw SoftwareVersionCommunicationException", domain.Create<ServiceJobs>().GetViewerDownloadUrl());
            }
        }

        [Fact]
        public void ViewerDownloadAddressComesFromTheVersionService()
        {
            // The program entry's version does not matter here; the address is taken from the
            // ObnevanVisionDesktop entry.
            OfferVersions("1.0.0");

            using (var domain = Configured())
            {
                Assert.Equal("http://127.0.0.1/downloads/viewer-3.1.0", domain.Create<ServiceJobs>().GetViewerDownloadUrl());
            }
        }

        [Fact]
        public void CompleteSupportRequestIsCreated()
        {
            var tag = Guid.NewGuid().ToString("N");
            using (var domain = Configured())
            {
                // "201" is the HTTP status of a created request.
                Assert.Equal("201", domain.Create<ServiceJobs>().SendSupportRequest("Bug", "Ann Operator", "ann@example.com", "Export fails " + tag));
            }

            // Each support entry holds the received body under Request and the answered status
            // under Status; the null-conditional accesses skip entries lacking either field.
            var request = server.Received("support-request").Single(entry => entry["Request"]?["Description"]?.ToString() == "Export fails " + tag);
            Assert.Equal(201, (int)request["Status"]);
            Assert.Equal("Bug", (string)request["Request"]["Subject"]);
            Assert.Equal("Ann Operator", (string)request["Request"]["Name"]);
            Assert.Equal("ann@example.com", (string)request["Request"]["Email"]);
        }

        [Fact]
        public void SupportRequestWithInvalidEmailIsRejected()
        {
            using (var domain = Configured())
            {
                // An address without an @ is expected to be answered with 400.
                Assert.Equal("400", domain.Create<ServiceJobs>().SendSupportRequest("Bug", "Ann Operator", "ann.example.com", "Export fails"));
            }
        }

        [Fact]
        public void SupportRequestToUnreachableServerGivesNoResponse()
        {
            using (var domain = Configured(UnreachableUrl))
            {
                // With no server answering, the call reports "no response" instead of a status
                // code.
                Assert.Equal("no response", domain.Create<ServiceJobs>().SendSupportRequest("Bug", "Ann Operator", "ann@example.com", "Export fails"));
            }
        }

        [Fact]
        public async Task OfflineAreaTilesAreStoredAsTheMapPagesLocalTiles()
        {
            var workingDirectory = Environment.CurrentDirectory;
            // The user setting is saved here, so finally can put it back.
            var basicUrl = ProjectPlace.UserSettings["MapTilerBasic"];
            ProjectPlace.UserSettings["MapTilerBasic"] = server.BaseUrl + "tiles/basic/{z}/{x}/{y}.png";
            Environment.CurrentDirectory = server.Folder;
            try
            {
                // The area spans a hundredth of a thousandth of a degree each way, which falls in
                // one zoom-18 tile. Downloading to zoom 19 adds its four children at 2x and 2x+1
                // each way: x 149232 gives 298464 and 298465, and y 75878 gives 151756 and 151757.
                var area = new MapExtent { NorthLat = 60.1700, SouthLat = 60.1699, WestLon = 24.9400, EastLon = 24.9401, Zoom = 18 };
                await new OfflineTileService().DownloadArea(area, 19, percent => { });

                // the area's tile at zoom 18 and its four at 19
                var tiles = Directory.GetFiles(Path.Combine("Map", "Tiles"), "*", SearchOption.AllDirectories);
                // Substring(10) removes the ten characters of the "Map/Tiles/" prefix, leaving
                // zoom/x/y paths.
                Assert.Equal(new[] { "18/149232/75878.png", "19/298464/151756.png", "19/298464/151757.png", "19/298465/151756.png", "19/298465/151757.png" },
                    tiles.Select(file => file.Substring(10)).OrderBy(file => file).ToArray());
            }
            finally
            {
                // The working directory and setting are restored even when an assertion fails,
                // since both are process-wide.
                Environment.CurrentDirectory = workingDirectory;
                ProjectPlace.UserSettings["MapTilerBasic"] = basicUrl;
            }
        }
    }
}
