namespace GalsaTro.OBNEVAN.Files.RAD
{
    /// <summary>
    /// Header of one profile (channel): the .rad file beside its .rd3/.rd7 data.
    /// </summary>
    public interface IRADFile
    {
        string FilePath { get; }

        int Samples { get; }
    }
}
