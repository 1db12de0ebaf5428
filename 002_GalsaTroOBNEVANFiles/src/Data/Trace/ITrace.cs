namespace GalsaTro.OBNEVAN.Files.Data.Trace
{
    /// <summary>
    /// One trace: its number in the profile (from 1) and its samples.
    /// </summary>
    public interface ITrace<T>
    {
        uint TraceNumber { get; }

        T[] Samples { get; }
    }
}
