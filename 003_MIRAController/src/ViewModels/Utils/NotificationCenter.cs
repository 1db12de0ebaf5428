using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using MIRAController.Models;

namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// The notifications shown during a measurement, at most one per NotificationType. Callers run
    /// on any thread; the list is changed on the dispatcher of the thread that created this
    /// instance (the UI thread), or directly when that thread has none.
    /// </summary>
    public class NotificationCenter
    {
        private readonly object _sync = new object();
        private readonly Dispatcher _dispatcher;

        public NotificationCenter()
        {
            _dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
        }

        public ObservableCollection<Notification> Notifications { get; } = new ObservableCollection<Notification>();

        /// <summary>
        /// Adds the notification, in place of the one of the same NotificationType if there is one.
        /// </summary>
        public void AddNotification(Notification notification)
        {
            OnDispatcher(() =>
            {
                var index = IndexOf(notification.NotificationType);
                if (index < 0)
                {
                    Notifications.Add(notification);
                }
                else
                {
                    Notifications[index] = notification;
                }
            });
        }

        /// <summary>
        /// Removes the notification of the same NotificationType, if there is one.
        /// </summary>
        public void DeleteNotification(Notification notification)
        {
            OnDispatcher(() =>
            {
                var index = IndexOf(notification.NotificationType);
                if (index >= 0)
                {
                    Notifications.RemoveAt(index);
                }
            });
        }

        public void ClearAllNotifications()
        {
            OnDispatcher(() => Notifications.Clear());
        }

        private int IndexOf(Models.Enums.NotificationType notificationType)
        {
            var existing = Notifications.FirstOrDefault(n => n.NotificationType == notificationType);
            return existing == null ? -1 : Notifications.IndexOf(existing);
        }

        private void OnDispatcher(Action change)
        {
            if (_dispatcher != null && !_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnDispatcher(change)));
                return;
            }

            lock (_sync)
            {
                change();
            }
        }
    }
}
