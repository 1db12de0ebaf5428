using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalsaTro.OBNEVAN.Files.Common
{
    public static class Misc
    {
        /// <summary>
        /// Bytes per sample of each SEG-Y data sample format code.
        /// </summary>
        public static readonly IReadOnlyDictionary<ushort, int> bytesPerSample = new Dictionary<ushort, int>
        {
            { 1, 4 },  // 4-byte IBM floating point
            { 2, 4 },  // 4-byte two's complement integer
            { 3, 2 },  // 2-byte two's complement integer
            { 4, 4 },  // 4-byte fixed point with gain
            { 5, 4 },  // 4-byte IEEE floating point
            { 6, 8 },  // 8-byte IEEE floating point
            { 7, 3 },  // 3-byte two's complement integer
            { 8, 1 },  // 1-byte two's complement integer
            { 9, 8 },  // 8-byte two's complement integer
            { 10, 4 }, // 4-byte unsigned integer
            { 11, 2 }, // 2-byte unsigned integer
            { 12, 8 }, // 8-byte unsigned integer
            { 15, 3 }, // 3-byte unsigned integer
            { 16, 1 }  // 1-byte unsigned integer
        };

        /// <summary>
        /// The bytes of a header struct as laid out in memory (and so in the file).
        /// </summary>
        public static byte[] GetBytes<TStruct>(TStruct value) where TStruct : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf<TStruct>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }
    }
}
