/*
 * Checks that the notification center keeps one entry per NotificationType. A second add of a type
 * replaces the first entry in its slot, deletion matches by type alone, and clearing empties the
 * list.
 */
using System.Linq;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.ViewModels.Utils;
using Xunit;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// The measurement notifications: one entry per NotificationType, as the status handlers add and
    /// delete them with fresh instances on every message.
    /// </summary>
    public class NotificationCenterTests
    {
        private static Notification Make(NotificationType type, NotificationLevel level = NotificationLevel.Error)
        {
            // Tag takes the type's name, and the level is Error unless one is given.
            return new Notification { NotificationType = type, WarningLevel = level, Tag = type.ToString() };
        }

        [Fact]
        public void AddingTheSameTypeAgainReplacesTheEntryAndDeleteMatchesByType()
        {
            var center = new NotificationCenter();

            center.AddNotification(Make(NotificationType.Overspeeding, NotificationLevel.Warning));
            center.AddNotification(Make(NotificationType.NoData));
            var faster = Make(NotificationType.Overspeeding, NotificationLevel.Error);
            // This is a new instance of the first entry's type, so the center must swap it in
            // rather than append a third entry.
            center.AddNotification(faster);

            Assert.Equal(new[] { NotificationType.Overspeeding, NotificationType.NoData },
                center.Notifications.Select(n => n.NotificationType).ToArray());
            Assert.Same(faster, center.Notifications[0]);

            // This is a bare instance with only the type set, so the match cannot rest on
            // reference identity or other fields.
            center.DeleteNotification(new Notification { NotificationType = NotificationType.Overspeeding });
            // LostPositioning was never added, so this delete must leave the list unchanged.
            center.DeleteNotification(new Notification { NotificationType = NotificationType.LostPositioning });

            Assert.Equal(NotificationType.NoData, Assert.Single(center.Notifications).NotificationType);

            center.ClearAllNotifications();
            Assert.Empty(center.Notifications);
        }
    }
}
