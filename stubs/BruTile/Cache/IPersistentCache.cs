// Stand-in for BruTile.Cache.IPersistentCache<T> (BruTile package): a store a tile source looks in
// before it downloads a tile, and fills after.
namespace BruTile.Cache
{
    public interface IPersistentCache<T>
    {
        /// <summary>The stored tile, or null when there is none.</summary>
        T Find(TileIndex index);

        void Add(TileIndex index, T tile);
    }
}
