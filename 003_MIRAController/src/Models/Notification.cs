/*
 * Carries one notification: its type, level, a tag, the message text and an untyped icon object.
 */
using MIRAController.Models.Enums;

namespace MIRAController.Models
{
    public class Notification
    {
        public NotificationType NotificationType { get; set; }
        public NotificationLevel WarningLevel { get; set; }
        public string Tag { get; set; }
        public string InformationMessage { get; set; }
        public object Icon { get; set; }
    }
}
