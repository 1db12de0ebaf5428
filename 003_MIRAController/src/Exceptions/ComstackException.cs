/*
 * An Exception subclass that carries a numeric ErrorCode alongside the usual message and
 * inner-exception constructors.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ComstackException : Exception
    {
        /// <summary>
        /// No constructor sets this, so it stays 0 unless the thrower assigns it.
        /// </summary>
        public int ErrorCode { get; set; }

        public ComstackException()
        {
        }

        public ComstackException(string message)
            : base(message)
        {
        }

        public ComstackException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
