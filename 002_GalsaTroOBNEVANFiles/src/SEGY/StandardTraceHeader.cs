using System.Runtime.InteropServices;

namespace GalsaTro.OBNEVAN.Files.SEGY
{
    /// <summary>
    /// SEG-Y standard trace header (240 bytes before each trace). Offsets are from the start of
    /// the header (byte 1 is offset 0); every byte without a field is zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 240)]
    public struct StandardTraceHeader
    {
        /// <summary>Trace sequence number within line (bytes 1-4).</summary>
        [FieldOffset(0)] public uint TRACE_SEQ_LOCAL;

        /// <summary>Trace sequence number within the file (bytes 5-8).</summary>
        [FieldOffset(4)] public uint TRACE_SEQ_GLOBAL;

        /// <summary>Original field record number (bytes 9-12).</summary>
        [FieldOffset(8)] public int ORIGINAL_RECORD_NUM;

        /// <summary>Ensemble number (bytes 21-24).</summary>
        [FieldOffset(20)] public uint ENSEMBLE_NUM;

        /// <summary>Scalar applied to the coordinates (bytes 71-72); negative means divide.</summary>
        [FieldOffset(70)] public short SCALE_COOR;

        /// <summary>Source coordinate X (bytes 73-76).</summary>
        [FieldOffset(72)] public int SRC_COOR_X;

        /// <summary>Source coordinate Y (bytes 77-80).</summary>
        [FieldOffset(76)] public int SRC_COOR_Y;

        /// <summary>Coordinate units, 1 = length (bytes 89-90).</summary>
        [FieldOffset(88)] public ushort COOR_UNIT;

        /// <summary>Samples in this trace (bytes 115-116).</summary>
        [FieldOffset(114)] public ushort NUM_OF_SAMPL;

        /// <summary>Sample interval of this trace (bytes 117-118).</summary>
        [FieldOffset(116)] public ushort SAMPLE_INTRVL;
    }
}
