using System;

namespace GalsaTro.OBNEVAN.Files.Exceptions
{
    /// <summary>
    /// A position file holds something that cannot be read.
    /// </summary>
    public class PositionAccessorException : Exception
    {
        public PositionAccessorException(string message) : base(message)
        {
        }
    }
}
