// Stand-in for BruTile.TileInfo (BruTile package): a tile's index together with the extent it covers.
namespace BruTile
{
    public class TileInfo
    {
        internal TileInfo(TileIndex index, Extent extent)
        {
            Index = index;
            Extent = extent;
        }

        public TileIndex Index { get; }

        public Extent Extent { get; }
    }
}
