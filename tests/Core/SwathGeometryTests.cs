using System;
using System.Linq;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Positioning;
using MIRAController.Tests.Files;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// The outline a swath draws on the map from its GNSS track: the antenna edges 1 m left and
    /// right of a track that runs north along 15°E, 0.5 m a fix.
    /// </summary>
    public sealed class SwathGeometryTests : IDisposable
    {
        private readonly SwathFolder _folder = new SwathFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        [Fact]
        public void EachChunkJoinsTheLeftAndRightEdgePointsOfItsOwnSegment()
        {
            var swath = new Swath(7, new Geometry(-1, 0), new Geometry(1, 0), _folder.SettingsPath, null, null, null);
            MiraPosition previous = null;
            for (int i = 0; i < 4; i++)
            {
                previous = new MiraPosition(SwathFolder.StartLatitude + i * 0.5 / 111412.0, SwathFolder.Longitude, 30, previous?.Position ?? DotSpatial.Positioning.Position.Invalid, 0, SwathFolder.StartTime.AddSeconds(i), 4);
                swath.AddPosition(previous);
            }

            // every segment is asked for after the whole track is in: the right corners of each
            // lie level with its left corners
            for (int segment = 0; segment < 3; segment++)
            {
                var ring = ((JArray)JObject.Parse(swath.ToChunkedGeoJsonSwath())["geometry"]["coordinates"][0]).Select(p => (Longitude: (double)p[0], Latitude: (double)p[1])).ToList();
                Assert.Equal(ring[1].Latitude, ring[2].Latitude, 1e-7);
                Assert.Equal(ring[0].Latitude, ring[3].Latitude, 1e-7);
                Assert.True(ring[0].Longitude < SwathFolder.Longitude && ring[2].Longitude > SwathFolder.Longitude);
            }
            Assert.Null(swath.ToChunkedGeoJsonSwath());
        }
    }
}
