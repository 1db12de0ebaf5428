/*
 * Immutable status text paired with a message type that defaults to Transient; Empty builds a
 * blank Transient message, and IsEmpty is true for both null and empty text.
 */
using MahApps.Metro.IconPacks;

namespace MIRAController.Models
{
    public class ApplicationStatusMessage
    {
        private readonly string _message;
        private readonly ApplicationStatusMessageType _messageType;


        public ApplicationStatusMessage(string message, ApplicationStatusMessageType messageType = ApplicationStatusMessageType.Transient)
        {
            _message = message;
            _messageType = messageType;
        }

        public static ApplicationStatusMessage Empty()
        {
            return new ApplicationStatusMessage("", ApplicationStatusMessageType.Transient);
        }

        public string Text => _message;

        public ApplicationStatusMessageType MessageType => _messageType;

        public bool IsEmpty => string.IsNullOrEmpty(_message);

        /// <summary>
        /// Returns the raw text so the object can be shown wherever a string is expected; a null
        /// message gives null.
        /// </summary>
        public override string ToString()
        {
            return _message;
        }
    }
}
