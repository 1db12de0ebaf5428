using System.Runtime.InteropServices;

namespace GalsaTro.OBNEVAN.Files.SEGY
{
    /// <summary>
    /// An additional 240-byte trace header (SEG-Y revision 2), read after the standard one when
    /// the binary header allows them. This library writes none; only the count of these headers
    /// is read, from bytes 157-158.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 240)]
    public struct ExtendedTraceHeader
    {
        /// <summary>Number of additional trace headers of this trace, this one included.</summary>
        [FieldOffset(156)] public ushort NUM_ADDITIONAL_TRACE_HEADERS;
    }
}
