/*
 * Defines a serializable exception whose only constructor passes a message to the base Exception.
 */
using System;

namespace GARNOVIO
{
    [Serializable()]
    public class RUISDKCreationException : Exception
    {
        public RUISDKCreationException(string message) : base(message) { }
    }
}
