// Stand-in for the MahApps.Metro package: runs dialog work on the thread of the window, whatever thread
// the caller is on.
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MahApps.Metro.Controls.Dialogs
{
    internal static class UiThread
    {
        public static Task<T> Run<T>(Dispatcher dispatcher, Func<Task<T>> work)
        {
            return dispatcher.CheckAccess() ? work() : dispatcher.InvokeAsync(work).Task.Unwrap();
        }

        public static Task Run(Dispatcher dispatcher, Func<Task> work)
        {
            return dispatcher.CheckAccess() ? work() : dispatcher.InvokeAsync(work).Task.Unwrap();
        }

        public static void Post(Dispatcher dispatcher, Action work)
        {
            if (dispatcher.CheckAccess())
            {
                work();
            }
            else
            {
                dispatcher.BeginInvoke(work);
            }
        }
    }
}
