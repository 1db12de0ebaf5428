// Stand-in for BruTile.TileIndex (BruTile package): column, row and zoom level of one tile.
namespace BruTile
{
    public struct TileIndex
    {
        public TileIndex(int col, int row, int level)
        {
            Col = col;
            Row = row;
            Level = level;
        }

        /// <summary>Column, counted eastwards from the schema's west edge.</summary>
        public int Col { get; }

        /// <summary>Row, counted southwards from the schema's north edge.</summary>
        public int Row { get; }

        /// <summary>Zoom level; level z has 2^z columns and 2^z rows.</summary>
        public int Level { get; }
    }
}
