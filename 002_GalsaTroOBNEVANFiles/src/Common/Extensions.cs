using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalsaTro.OBNEVAN.Files.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Reads a header struct from its bytes in the file.
        /// </summary>
        public static TStruct ParseStruct<TStruct>(this BinaryReader reader) where TStruct : struct
        {
            int size = Marshal.SizeOf<TStruct>();
            byte[] bytes = reader.ReadBytes(size);
            if (bytes.Length != size) throw new EndOfStreamException($"{typeof(TStruct).Name} is cut short.");

            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<TStruct>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        // SwapEndian reverses the byte order when swap is true (the host is little-endian, the
        // file big-endian), and otherwise returns the value as it is.

        public static short SwapEndian(this short value, bool swap)
        {
            return swap ? (short)SwapEndian((ushort)value, true) : value;
        }

        public static ushort SwapEndian(this ushort value, bool swap)
        {
            return swap ? (ushort)((value >> 8) | (value << 8)) : value;
        }

        public static int SwapEndian(this int value, bool swap)
        {
            return swap ? (int)SwapEndian((uint)value, true) : value;
        }

        public static uint SwapEndian(this uint value, bool swap)
        {
            return swap
                ? (value >> 24) | ((value >> 8) & 0x0000FF00u) | ((value << 8) & 0x00FF0000u) | (value << 24)
                : value;
        }

        /// <summary>
        /// Runs the action count times (not at all for zero or less).
        /// </summary>
        public static void Times(this short count, Action action)
        {
            for (int i = 0; i < count; i++) action();
        }

        /// <summary>
        /// The results of func for 0 .. count-1.
        /// </summary>
        public static IEnumerable<TResult> Times<TResult>(this int count, Func<int, TResult> func)
        {
            return Enumerable.Range(0, count).Select(func);
        }
    }
}
