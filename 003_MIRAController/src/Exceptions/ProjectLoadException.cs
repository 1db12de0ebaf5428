/*
 * An Exception subclass with no added members; its constructors hand the message and inner
 * exception to Exception unchanged.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ProjectLoadException : Exception
    {
        public ProjectLoadException()
        {
        }

        public ProjectLoadException(string message)
            : base(message)
        {
        }

        public ProjectLoadException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
