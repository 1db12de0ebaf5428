/*
 * Same shape as ComstackException: base-forwarding constructors plus a settable integer ErrorCode.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ProjectConversionException : Exception
    {
        /// <summary>
        /// No constructor sets this; a thrower must assign it, for example through an object
        /// initializer, or it reads 0.
        /// </summary>
        public int ErrorCode { get; set; }

        public ProjectConversionException()
        {
        }

        public ProjectConversionException(string message)
            : base(message)
        {
        }

        public ProjectConversionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
