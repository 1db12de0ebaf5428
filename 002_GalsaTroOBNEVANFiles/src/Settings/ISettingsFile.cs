namespace GalsaTro.OBNEVAN.Files.Settings
{
    /// <summary>
    /// A settings file that keeps the path it was read from.
    /// </summary>
    internal interface ISettingsFile
    {
        string FilePath { set; }
    }
}
