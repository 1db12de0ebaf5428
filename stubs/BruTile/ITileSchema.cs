// Stand-in for BruTile.ITileSchema (BruTile package): the tile grid a tile source uses.
using System.Collections.Generic;

namespace BruTile
{
    public interface ITileSchema
    {
        /// <summary>Every tile at <paramref name="level"/> that overlaps <paramref name="extent"/>.</summary>
        IEnumerable<TileInfo> GetTileInfos(Extent extent, int level);
    }
}
