/*
 * Declares an exception type that adds nothing to Exception; its three constructors pass any
 * message and inner exception straight to the base class.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ApplicationClosureException : Exception
    {
        public ApplicationClosureException()
        {
        }

        public ApplicationClosureException(string message)
            : base(message)
        {
        }

        public ApplicationClosureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
