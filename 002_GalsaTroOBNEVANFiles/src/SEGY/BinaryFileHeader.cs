using System.Runtime.InteropServices;

namespace GalsaTro.OBNEVAN.Files.SEGY
{
    /// <summary>
    /// SEG-Y binary file header (file bytes 3201-3600). Field offsets are from the start of this
    /// header; every byte without a field is zero. Values are stored as they go to the file, so
    /// the caller swaps them to big-endian.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 400)]
    public struct BinaryFileHeader
    {
        /// <summary>Job identification number (bytes 3201-3204).</summary>
        [FieldOffset(0)] public uint JOB_ID;

        /// <summary>Data traces per ensemble (bytes 3213-3214).</summary>
        [FieldOffset(12)] public ushort NUM_OF_TRACES;

        /// <summary>Sample interval (bytes 3217-3218).</summary>
        [FieldOffset(16)] public ushort SAMPLE_INTERVAL;

        /// <summary>Sample interval of the original recording (bytes 3219-3220).</summary>
        [FieldOffset(18)] public ushort ORIGINAL_SAMPLE_INTERVAL;

        /// <summary>Samples per trace (bytes 3221-3222).</summary>
        [FieldOffset(20)] public ushort NUM_OF_SAMPLES;

        /// <summary>Samples per trace of the original recording (bytes 3223-3224).</summary>
        [FieldOffset(22)] public ushort ORIGINAL_NUM_OF_SAMPLES;

        /// <summary>Data sample format code (bytes 3225-3226).</summary>
        [FieldOffset(24)] public ushort SAMPLE_FORMAT;

        /// <summary>Measurement system, 1 = metres (bytes 3255-3256).</summary>
        [FieldOffset(54)] public ushort MEASURE_SYSTEM;

        /// <summary>Integer constant 0x01020304 that shows the byte order (bytes 3297-3300).</summary>
        [FieldOffset(96)] public uint INT_CONSTANT;

        /// <summary>SEG-Y revision, major (byte 3501).</summary>
        [FieldOffset(300)] public byte MAJOR_SEGY_REV_NUM;

        /// <summary>SEG-Y revision, minor (byte 3502).</summary>
        [FieldOffset(301)] public byte MINOR_SEGY_REV_NUM;

        /// <summary>Fixed length trace flag (bytes 3503-3504).</summary>
        [FieldOffset(302)] public ushort FIXED_LEN;

        /// <summary>Number of 3200-byte extended textual headers (bytes 3505-3506).</summary>
        [FieldOffset(304)] public short NUM_EXT_HEAD;

        /// <summary>Maximum number of additional 240-byte trace headers (bytes 3507-3510).</summary>
        [FieldOffset(306)] public uint MAX_ADDITIONAL_TRACE_HEADERS;
    }
}
