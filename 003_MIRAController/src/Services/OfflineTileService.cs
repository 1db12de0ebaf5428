using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BruTile;
using BruTile.Predefined;
using BruTile.Web;
using DotSpatial.Projections;
using MIRAController.Models;
using NLog;

namespace MIRAController.Services
{
    /// <summary>
    /// Downloads the tiles of an offline map area from the basic map's tile server (setting
    /// MapTilerBasic) into TilePath, where the map page finds its local tiles.
    /// </summary>
    public class OfflineTileService
    {
        /// <summary>
        /// Relative to the process working directory, like the map page's folder Map.
        /// </summary>
        public const string TilePath = "Map/Tiles/";

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Counting, downloading and deleting all use this one schema, so tile indices agree
        /// everywhere. The a, b and c values are the subdomains that fill the URL template.
        /// </summary>
        private readonly HttpTileSource _tileSource = new HttpTileSource(new GlobalSphericalMercator(),
            Properties.Settings.Default.MapTilerBasic,
            new[] { "a", "b", "c" }, null,
            "MapTiler", null, null, null, null);
        private int _maxZoom;
        private Action<int> _progress;
        private int _tilesToDownload;
        private int _downloadedTileCount;

        public ITileSchema Schema => _tileSource.Schema;

        /// <summary>
        /// Stores the tiles of the area from its zoom level down to maxZoom; progress is given the
        /// percentage done after each stored tile.
        /// </summary>
        public async Task DownloadArea(MapExtent mapExtent, int maxZoom, Action<int> progress)
        {
            var originProjection = KnownCoordinateSystems.Geographic.World.WGS1984;
            var destProjection = KnownCoordinateSystems.Projected.World.WebMercator;
            var southWestNorthEast = new[] { mapExtent.WestLon, mapExtent.SouthLat, mapExtent.EastLon, mapExtent.NorthLat };
            var z = new double[2];
            Reproject.ReprojectPoints(southWestNorthEast, z, originProjection, destProjection, 0, 2);

            var ext = new Extent(southWestNorthEast[0], southWestNorthEast[1], southWestNorthEast[2], southWestNorthEast[3]);

            _maxZoom = maxZoom;
            _progress = progress;
            _tilesToDownload = TotalTileCount(ext, mapExtent.Zoom);
            _downloadedTileCount = 0;

            await ReadAndSaveTiles(ext, mapExtent.Zoom);
        }

        private int TotalTileCount(Extent ext, int zoomLevel)
        {
            // Counts every tile of the whole extent at each level from zoomLevel to the maximum zoom.
            // It is only the denominator for the progress, so the percentage is approximate.
            var zoomLevels = Enumerable.Range(zoomLevel, _maxZoom - zoomLevel + 1);
            var total = 0;

            foreach (var zoom in zoomLevels)
            {
                total += _tileSource.Schema.GetTileInfos(ext, zoom).ToList().Count;
            }

            return total;
        }

        private async Task ReadAndSaveTiles(Extent ext, int levelId)
        {
            var tileSchema = _tileSource.Schema;
            var tileInfos = tileSchema.GetTileInfos(ext, levelId).ToList();

            try {
                foreach (var tileInfo in tileInfos)
                {
                    // The folder layout is Level/Col/Row.png, which matches the
                    // "Tiles\{z}\{x}\{y}.png" pattern given to the map page.
                    var tilePathLvlCol = Path.Combine(TilePath,$"{tileInfo.Index.Level}/{tileInfo.Index.Col}");

                    Directory.CreateDirectory(tilePathLvlCol);
                    var filePath = Path.Combine(tilePathLvlCol, $"{tileInfo.Index.Row}.png");
                
                    // Tiles already on disk, for example from an overlapping area, are neither
                    // downloaded again nor counted. Progress can therefore finish below 100.
                    if (!File.Exists(filePath))
                    {
                        byte[] data;
                        try {
                            data = await _tileSource.GetTileAsync(tileInfo);
                        } catch (Exception) {
                            continue;
                        }
                        File.WriteAllBytes(filePath, data);
                    
                        _downloadedTileCount++;
                        // Float division truncated to int. For example, 37 of 150 tiles gives 24.
                        _progress((int) (((float) _downloadedTileCount / _tilesToDownload) * 100f));
                    }

                    // Each deeper level is fetched only inside the extent of a tile from the level
                    // above. Recursion stops at the maximum zoom.
                    if (tileInfo.Index.Level < _maxZoom)
                    {
                        await ReadAndSaveTiles(tileInfo.Extent, levelId + 1);
                    }
                }
            } catch (Exception e) {
                _logger.Error("Error saving tiles:" + e.Message);
            }

        }
    }
}
