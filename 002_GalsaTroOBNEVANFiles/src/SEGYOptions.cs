namespace GalsaTro.OBNEVAN.Files
{
    /// <summary>
    /// SEGY files options.
    /// </summary>
    public class SEGYOptions
    {
        /// <summary>
        /// Ascii or hex.
        /// </summary>
        public bool UseAscii;

        /// <summary>
        /// Big endian or little endian byte order.
        /// </summary>
        public bool UseBigEndian;

        /// <summary>
        /// Show easting and northing in UTM format.
        /// </summary>
        public bool UseUTMCoordinates;

        /// <summary>
        /// Sets the underlying type. Set it to same as rd3 file if you use 16 bit ints.
        /// </summary>
        public RdFileType RdType;

        /// <summary>
        /// Defines the data sample format.
        /// </summary>
        public SEGYSampleFormat SampleFormat;

        /// <summary>
        /// Path to output file.
        /// </summary>
        public string OutputFilePath;

        /// <summary>
        /// Show UTM zone as EPSG7777 instead of N NN.
        /// </summary>
        public bool ShowUtmAsEPSG;

        /// <summary>
        /// Defaults.
        /// </summary>
        public SEGYOptions()
        {
            UseAscii = true;
            UseUTMCoordinates = true;
            UseBigEndian = true;
            RdType = RdFileType.Rd7;
            SampleFormat = SEGYSampleFormat.TwoByteTwoComplementInteger;
            OutputFilePath = string.Empty;
            ShowUtmAsEPSG = true;
        }
    }
}
