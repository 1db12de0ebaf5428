using System;

namespace GalsaTro.OBNEVAN.Files.Exceptions
{
    /// <summary>
    /// A settings file could not be found or read.
    /// </summary>
    public class SettingsLoadException : Exception
    {
        public SettingsLoadException(string message) : base(message)
        {
        }
    }
}
