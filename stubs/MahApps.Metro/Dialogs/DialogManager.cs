// Stand-in for the MahApps.Metro package: DialogManager, which shows dialogs in a MetroWindow's dialog
// layer: a message with one or two buttons (answers the button pressed), an input box (answers the
// text, or null when cancelled), a progress dialog (answers its controller once shown) and the
// program's own CustomDialogs. Calls may come from any thread; the work runs on the window's.
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            settings = settings ?? new MetroDialogSettings();
            return UiThread.Run(window.Dispatcher, async () =>
            {
                var answer = new TaskCompletionSource<MessageDialogResult>();
                var view = DialogViews.Frame(title, message);
                var row = DialogViews.ButtonRow(view);
                var affirmative = DialogViews.AddButton(row, settings.AffirmativeButtonText,
                    () => answer.TrySetResult(MessageDialogResult.Affirmative));
                Button negative = null;
                // Only AffirmativeAndNegative adds a second button here. The package's styles with
                // one or two auxiliary buttons get only the affirmative button here, while the
                // package adds the auxiliary buttons as well.
                if (style == MessageDialogStyle.AffirmativeAndNegative)
                {
                    negative = DialogViews.AddButton(row, settings.NegativeButtonText,
                        () => answer.TrySetResult(MessageDialogResult.Negative));
                }

                var focused = settings.DefaultButtonFocus == MessageDialogResult.Affirmative ? affirmative
                    : settings.DefaultButtonFocus == MessageDialogResult.Negative ? negative
                    : null;
                if (focused != null)
                {
                    DialogViews.FocusWhenLoaded(focused, () => focused.Focus());
                }

                await window.AddDialogAsync(view, settings);
                var result = await answer.Task;
                await window.RemoveDialogAsync(view, settings);
                return result;
            });
        }

        public static Task<string> ShowInputAsync(this MetroWindow window, string title, string message,
            MetroDialogSettings settings = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            settings = settings ?? new MetroDialogSettings();
            return UiThread.Run(window.Dispatcher, async () =>
            {
                var answer = new TaskCompletionSource<string>();
                var view = DialogViews.Frame(title, message);
                // The box always starts empty here, whereas the package's input dialog starts with
                // the settings' DefaultText.
                var input = new TextBox();
                view.Children.Add(input);
                var row = DialogViews.ButtonRow(view);
                DialogViews.AddButton(row, settings.AffirmativeButtonText, () => answer.TrySetResult(input.Text));
                DialogViews.AddButton(row, settings.NegativeButtonText, () => answer.TrySetResult(null));
                // Enter in the box answers as the affirmative button, Escape as the negative one.
                input.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Enter) answer.TrySetResult(input.Text);
                    else if (e.Key == Key.Escape) answer.TrySetResult(null);
                };
                DialogViews.FocusWhenLoaded(input, () => input.Focus());

                await window.AddDialogAsync(view, settings);
                var result = await answer.Task;
                await window.RemoveDialogAsync(view, settings);
                return result;
            });
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            settings = settings ?? new MetroDialogSettings();
            return UiThread.Run(window.Dispatcher, async () =>
            {
                var view = DialogViews.Frame(title, message);
                var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
                view.Children.Add(bar);
                var controller = new ProgressDialogController(window, view, DialogViews.MessageOf(view), bar, settings);
                if (isCancelable)
                {
                    var row = DialogViews.ButtonRow(view);
                    Button cancel = null;
                    cancel = DialogViews.AddButton(row, settings.NegativeButtonText, () =>
                    {
                        cancel.IsEnabled = false;
                        controller.Cancel();
                    });
                }

                await window.AddDialogAsync(view, settings);
                return controller;
            });
        }

        public static Task ShowMetroDialogAsync(this MetroWindow window, CustomDialog dialog, MetroDialogSettings settings = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));
            settings = settings ?? new MetroDialogSettings();
            return UiThread.Run(window.Dispatcher, () =>
            {
                DialogViews.FocusWhenLoaded(dialog,
                    () => dialog.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
                return window.AddDialogAsync(dialog, settings);
            });
        }

        public static Task HideMetroDialogAsync(this MetroWindow window, CustomDialog dialog, MetroDialogSettings settings = null)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            if (dialog == null) throw new ArgumentNullException(nameof(dialog));
            settings = settings ?? new MetroDialogSettings();
            return UiThread.Run(window.Dispatcher, () => window.RemoveDialogAsync(dialog, settings));
        }
    }
}
