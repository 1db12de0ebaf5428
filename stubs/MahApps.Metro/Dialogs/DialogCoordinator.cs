// Stand-in for the MahApps.Metro package: DialogCoordinator, which finds the MetroWindow for a view
// model and shows the dialog there through DialogManager. The window is the one holding the view
// registered for the view model with DialogParticipation.Register; a view model with no registered view
// gets the application's main window (or else the first MetroWindow open).
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MahApps.Metro.Controls.Dialogs
{
    public class DialogCoordinator : IDialogCoordinator
    {
        public static readonly IDialogCoordinator Instance = new DialogCoordinator();

        public Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            return UiThread.Run(AppDispatcher(), () => WindowFor(context).ShowMessageAsync(title, message, style, settings));
        }

        public Task<string> ShowInputAsync(object context, string title, string message, MetroDialogSettings settings = null)
        {
            return UiThread.Run(AppDispatcher(), () => WindowFor(context).ShowInputAsync(title, message, settings));
        }

        public Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            return UiThread.Run(AppDispatcher(), () => WindowFor(context).ShowProgressAsync(title, message, isCancelable, settings));
        }

        private static Dispatcher AppDispatcher()
        {
            var application = Application.Current;
            if (application == null)
            {
                throw new InvalidOperationException("There is no application to show the dialog in.");
            }
            return application.Dispatcher;
        }

        private static MetroWindow WindowFor(object context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var view = DialogParticipation.GetAssociation(context);
            var window = (view != null ? Window.GetWindow(view) : null) as MetroWindow
                         ?? Application.Current.MainWindow as MetroWindow
                         ?? Application.Current.Windows.OfType<MetroWindow>().FirstOrDefault();
            if (window == null)
            {
                throw new InvalidOperationException("No MetroWindow is open to show the dialog in.");
            }
            return window;
        }
    }
}
