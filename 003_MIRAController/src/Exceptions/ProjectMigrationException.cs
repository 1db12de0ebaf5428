/*
 * An Exception subclass whose ErrorCode is a nested enum rather than a raw integer, with the
 * standard base-forwarding constructors.
 */
using System;

namespace MIRAController.Exceptions
{
    public class ProjectMigrationException : Exception
    {
        public enum MigrationErrorCode
        {
            UnknownVersion = 1,
            NewerVersion = 2
        }
        /// <summary>
        /// The enum members start at 1, so an ErrorCode left unset holds 0, which matches neither
        /// named value.
        /// </summary>
        public MigrationErrorCode ErrorCode { get; set; }

        public ProjectMigrationException()
        {
        }

        public ProjectMigrationException(string message)
            : base(message)
        {
        }

        public ProjectMigrationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
