/*
 * A plain Exception subclass whose constructors all forward to the base.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ComstackConnectException : Exception
    {
        public ComstackConnectException()
        {
        }

        public ComstackConnectException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the wrapped exception as InnerException, so its stack trace survives the
        /// rewrapping.
        /// </summary>
        public ComstackConnectException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
