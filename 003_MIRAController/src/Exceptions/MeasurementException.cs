/*
 * An Exception subclass with only the three standard base-forwarding constructors and no extra
 * state.
 */
using System;

namespace MIRAController.Exceptions
{
    public class MeasurementException : Exception
    {
        /// <summary>
        /// The parameterless form leaves Message as the runtime's default text.
        /// </summary>
        public MeasurementException()
        {
        }

        public MeasurementException(string message)
            : base(message)
        {
        }

        public MeasurementException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
