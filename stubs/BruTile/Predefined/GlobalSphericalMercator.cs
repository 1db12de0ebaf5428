// Stand-in for BruTile.Predefined.GlobalSphericalMercator (BruTile package): the world-wide web
// mercator tile grid (EPSG:3857), 256-pixel tiles, level 0 one tile, rows counted from the north
// edge as in {z}/{x}/{y} tile URLs.
using System;
using System.Collections.Generic;

namespace BruTile.Predefined
{
    public class GlobalSphericalMercator : ITileSchema
    {
        /// <summary>Half the equator's length on the web mercator sphere (radius 6378137 m).</summary>
        private const double HalfWorld = Math.PI * 6378137.0;

        /// <summary>
        /// Tolerance, in tiles, for bounds that fall on a tile edge up to rounding, so that the
        /// extent of one tile gives exactly its four children one level down.
        /// </summary>
        private const double Tolerance = 1e-6;

        public IEnumerable<TileInfo> GetTileInfos(Extent extent, int level)
        {
            if (level < 0 || level > 30)
                throw new ArgumentOutOfRangeException(nameof(level));

            var tilesPerSide = 1 << level;
            var tileSize = 2 * HalfWorld / tilesPerSide;

            var minX = Math.Max(extent.MinX, -HalfWorld);
            var maxX = Math.Min(extent.MaxX, HalfWorld);
            var minY = Math.Max(extent.MinY, -HalfWorld);
            var maxY = Math.Min(extent.MaxY, HalfWorld);

            // An extent outside the world, or one whose minimum lies above its maximum, covers no tile.
            if (minX > maxX || minY > maxY)
                return new TileInfo[0];

            var firstCol = Math.Max(0, (int)Math.Floor((minX + HalfWorld) / tileSize + Tolerance));
            var lastCol = Math.Min(tilesPerSide - 1, (int)Math.Ceiling((maxX + HalfWorld) / tileSize - Tolerance) - 1);
            var firstRow = Math.Max(0, (int)Math.Floor((HalfWorld - maxY) / tileSize + Tolerance));
            var lastRow = Math.Min(tilesPerSide - 1, (int)Math.Ceiling((HalfWorld - minY) / tileSize - Tolerance) - 1);

            return Enumerate(level, tileSize, firstCol, lastCol, firstRow, lastRow);
        }

        private static IEnumerable<TileInfo> Enumerate(int level, double tileSize, int firstCol, int lastCol, int firstRow, int lastRow)
        {
            for (var row = firstRow; row <= lastRow; row++)
            {
                for (var col = firstCol; col <= lastCol; col++)
                {
                    var west = -HalfWorld + col * tileSize;
                    var north = HalfWorld - row * tileSize;
                    yield return new TileInfo(new TileIndex(col, row, level),
                        new Extent(west, north - tileSize, west + tileSize, north));
                }
            }
        }
    }
}
