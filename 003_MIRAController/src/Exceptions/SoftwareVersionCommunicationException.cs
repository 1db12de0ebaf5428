using System;

namespace MIRAController.Exceptions
{
    /// <summary>
    /// Raised when the software version service cannot be reached or gives an answer that cannot
    /// be read; the cause, if any, is the inner exception.
    /// </summary>
    public class SoftwareVersionCommunicationException : Exception
    {
        public SoftwareVersionCommunicationException()
        {
        }

        public SoftwareVersionCommunicationException(string message)
            : base(message)
        {
        }

        public SoftwareVersionCommunicationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
