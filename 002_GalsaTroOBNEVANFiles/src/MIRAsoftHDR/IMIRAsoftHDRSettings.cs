namespace GalsaTro.OBNEVAN.Files.MIRAsoftHDR
{
    /// <summary>
    /// Settings of one MIRA HDR swath.
    /// </summary>
    public interface IMIRAsoftHDRSettings
    {
        string FilePath { get; }

        /// <summary>
        /// Sampling frequency in MHz.
        /// </summary>
        double SamplingFrequency { get; }

        int Samples { get; }
    }
}
