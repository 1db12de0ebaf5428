// Stand-in for BruTile.Extent (BruTile package): a rectangle in the tile schema's map units
// (metres for web mercator), compared by value.
using System;

namespace BruTile
{
    public struct Extent : IEquatable<Extent>
    {
        internal readonly double MinX;
        internal readonly double MinY;
        internal readonly double MaxX;
        internal readonly double MaxY;

        /// <summary>The bounds are kept as given; an extent whose minimum lies above its maximum covers nothing.</summary>
        public Extent(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public bool Equals(Extent other)
        {
            return MinX.Equals(other.MinX) && MinY.Equals(other.MinY) && MaxX.Equals(other.MaxX) && MaxY.Equals(other.MaxY);
        }

        public override bool Equals(object obj)
        {
            return obj is Extent other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = MinX.GetHashCode();
                hash = hash * 397 ^ MinY.GetHashCode();
                hash = hash * 397 ^ MaxX.GetHashCode();
                return hash * 397 ^ MaxY.GetHashCode();
            }
        }
    }
}
