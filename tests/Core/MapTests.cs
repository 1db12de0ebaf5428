/*
 * Uses a throwaway TestProject folder to check three things. KmzService must find KML and KMZ
 * overlays in a project folder and its subfolders and return their bytes.
 * ProjectSchemeHandlerFactory must answer a custom-scheme URL with the bytes of a file in the open
 * project. CarrierService must pick carriers by display name and recognise a custom GPS setup that
 * equals a preset. The carrier test changes static state, SelectedCarrier and the shared Custom
 * solution, and puts both back in a finally block so that later tests see the values they started
 * with.
 */
using System.IO;
using System.Linq;
using CefSharp;
using MIRAController.Models.Enums;
using MIRAController.Services;
using MIRAController.Tests.Mira;
using Xunit;
using static MIRAController.Services.CarrierService;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// What the map and plan pages take from a project: its KML/KMZ overlays and the carrier
    /// solution the GPS antenna sits on.
    /// </summary>
    public class MapTests
    {
        [Fact]
        public void OverlaysAreFoundInTheProjectAndItsSubfoldersAndRead()
        {
            using (var project = new TestProject())
            {
                var folder = project.WorkingProjectDirectory;
                // There is one overlay of each kind, with the .kmz one folder down, plus a project
                // .yml that must not appear in either list. Single() below fails if a file is
                // missed or an extra one is picked up.
                Directory.CreateDirectory(Path.Combine(folder, "maps"));
                File.WriteAllText(Path.Combine(folder, "site.kml"), "<kml/>");
                File.WriteAllBytes(Path.Combine(folder, "maps", "plan.kmz"), new byte[] { 0x50, 0x4b, 3, 4 });
                File.WriteAllText(Path.Combine(folder, "Field.yml"), "SAMPLES: 512");
                var kmz = new KmzService();

                var kml = kmz.GetKmlFilesForProject(folder);
                var kmzs = kmz.GetKmzFilesForProject(folder);

                // (on Windows the names come relative to the project folder)
                Assert.Equal("site.kml", Path.GetFileName(kml.Single()));
                Assert.Equal("plan.kmz", Path.GetFileName(kmzs.Single()));
                // The returned names are joined to the folder again before reading. This works
                // whether they come back relative or rooted, because Path.Combine returns the
                // second part unchanged when it is rooted.
                Assert.Equal("<kml/>", System.Text.Encoding.UTF8.GetString(kmz.GetFileContent(Path.Combine(folder, kml[0]))));
                Assert.Equal(new byte[] { 0x50, 0x4b, 3, 4 }, kmz.GetFileContent(Path.Combine(folder, kmzs[0])));
                // A file that does not exist gives an empty array rather than an exception.
                Assert.Empty(kmz.GetFileContent(Path.Combine(folder, "gone.kmz")));
            }
        }

        [Fact]
        public void ProjectHostAnswersALayerOfTheOpenProjectWithItsBytes()
        {
            using (var project = new TestProject())
            {
                Directory.CreateDirectory(Path.Combine(project.WorkingProjectDirectory, "site maps"));
                File.WriteAllText(Path.Combine(project.WorkingProjectDirectory, "site maps", "a.kml"), "<kml/>");

                // The folder name in the URL is percent-encoded (%20 for the space), so the
                // handler has to decode it before looking under the project's working folder. The
                // browser and frame arguments are null because only the request is used.
                var handler = new ProjectSchemeHandlerFactory(project).Create(null, null, "customfileprotocol",
                    new PageRequest { Url = "customfileprotocol://project/site%20maps/a.kml" });

                // The handler comes back as a CefSharp ResourceHandler whose Stream holds the
                // file's bytes, so reading it as text gives back exactly what was written.
                Assert.Equal("<kml/>", new StreamReader(((ResourceHandler)handler).Stream).ReadToEnd());
            }
        }

        /// <summary>
        /// Request given to the factory; only its Url is set.
        /// </summary>
        private class PageRequest : IRequest
        {
            public string Url { get; set; }
        }

        [Fact]
        public void CarrierIsSelectedByNameAndACustomSetupMatchingAPresetIsThatPreset()
        {
            // SelectedCarrier and the Custom solution are static and shared across tests. Their
            // values are captured here and restored in finally, so a failing assertion cannot
            // leave a changed carrier behind.
            var selected = SelectedCarrier;
            var custom = CarrierService.GetSolution(CarrierType.Custom);
            var (direction, x, y) = (custom.measurementDirection, custom.GpsXOffset, custom.GpsYOffset);
            try
            {
                // SelectCarrier is an extension on the display name. It returns the matching
                // solution object and makes that object SelectedCarrier, which Assert.Same checks
                // by reference.
                var road = "MIRA HDR Road Trailer".SelectCarrier();
                Assert.Same(road, SelectedCarrier);
                Assert.Equal((CarrierType.RoadTrailer, MeasurementDirection.Reversed, 0.777f, -0.235f), (road.type, road.measurementDirection, road.GpsXOffset, road.GpsYOffset));
                // An unknown name falls back to the Custom solution.
                Assert.Equal(CarrierType.Custom, "No such carrier".SelectCarrier().type);

                // offsets typed into the custom solution, as the GPS settings page does
                custom.measurementDirection = MeasurementDirection.Forward;
                custom.GpsXOffset = 0.777f;
                custom.GpsYOffset = 0.253f;
                // Forward with X 0.777 and Y 0.253 matches the front carrier preset. Changing only
                // the direction to Reversed makes the result Custom again, which shows the
                // direction is part of the comparison and not just the offsets.
                Assert.Equal(CarrierType.FrontCarrier, GetCarrierTypeIfMatchingSolution(custom));
                custom.measurementDirection = MeasurementDirection.Reversed;
                Assert.Equal(CarrierType.Custom, GetCarrierTypeIfMatchingSolution(custom));
            }
            finally
            {
                (custom.measurementDirection, custom.GpsXOffset, custom.GpsYOffset) = (direction, x, y);
                SelectedCarrier = selected;
            }
        }
    }
}
