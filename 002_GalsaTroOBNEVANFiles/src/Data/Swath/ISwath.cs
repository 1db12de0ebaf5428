using System.Collections.Generic;
using GalsaTro.OBNEVAN.Files.Data.Positioning;
using GalsaTro.OBNEVAN.Files.Data.Profile;
using GalsaTro.OBNEVAN.Files.MIRAsoftHDR;

namespace GalsaTro.OBNEVAN.Files.Data.Swath
{
    /// <summary>
    /// A swath: the profiles of all channels recorded together, with their positions.
    /// </summary>
    public interface ISwath<T>
    {
        IMIRAsoftHDRSettings Settings { get; }

        IList<Profile<T>> GetProfiles();

        /// <summary>
        /// Trace positions of one profile (by profile number), moved to its channel's place.
        /// </summary>
        IList<IPosition> GetInterpolatedPositions(int profile);
    }
}
