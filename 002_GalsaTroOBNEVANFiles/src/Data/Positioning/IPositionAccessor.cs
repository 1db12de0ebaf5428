/*
 * Contract for loading and saving a list of positions by file path.
 */
using System.Collections.Generic;

namespace GalsaTro.OBNEVAN.Files.Data.Positioning
{
    public interface IPositionAccessor
    {
        List<IPosition> ReadFile(string filePath);
        
        void WriteFile(string filePath, IList<IPosition> positions);
    }
}
