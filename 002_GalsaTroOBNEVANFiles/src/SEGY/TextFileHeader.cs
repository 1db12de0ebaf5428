/*
 * Keeps the SEG-Y textual header as raw, undecoded bytes read from the reader's current position.
 */
using System.IO;

namespace GalsaTro.OBNEVAN.Files.SEGY
{
    /// <summary>
    /// SEG-Y textual file header: 3200 bytes (40 lines of 80 characters).
    /// </summary>
    public class TextFileHeader
    {
        public const int Size = 3200;

        public byte[] data = new byte[Size];

        public static TextFileHeader Parse(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(Size);
            // ReadBytes returns a shorter array at end of stream instead of throwing, hence this
            // length check.
            if (bytes.Length != Size) throw new EndOfStreamException("SEG-Y textual header is cut short.");

            return new TextFileHeader { data = bytes };
        }
    }
}
