// Stand-in for the MahApps.Metro package: ProgressDialogController, the handle on an open progress
// dialog. It updates the bar (0 to 1, or indeterminate) and the message, tells whether the user has
// pressed Cancel, and closes the dialog. It may be used from any thread.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly MetroWindow _window;
        private readonly FrameworkElement _view;
        private readonly TextBlock _message;
        private readonly ProgressBar _bar;
        private readonly MetroDialogSettings _settings;
        private volatile bool _isOpen = true;
        private volatile bool _isCanceled;

        internal ProgressDialogController(MetroWindow window, FrameworkElement view, TextBlock message, ProgressBar bar,
            MetroDialogSettings settings)
        {
            _window = window;
            _view = view;
            _message = message;
            _bar = bar;
            _settings = settings;
        }

        /// <summary>True until CloseAsync is called.</summary>
        public bool IsOpen => _isOpen;

        /// <summary>True once the user has pressed Cancel; the dialog stays open until closed.</summary>
        public bool IsCanceled => _isCanceled;

        public void SetIndeterminate()
        {
            UiThread.Post(_window.Dispatcher, () => _bar.IsIndeterminate = true);
        }

        /// <summary>Shows the share done, from 0 to 1.</summary>
        public void SetProgress(double value)
        {
            UiThread.Post(_window.Dispatcher, () =>
            {
                _bar.IsIndeterminate = false;
                _bar.Value = value;
            });
        }

        public void SetMessage(string message)
        {
            UiThread.Post(_window.Dispatcher, () => _message.Text = message);
        }

        public Task CloseAsync()
        {
            if (!_isOpen)
            {
                throw new InvalidOperationException("The progress dialog is already closed.");
            }
            _isOpen = false;
            return UiThread.Run(_window.Dispatcher, () => _window.RemoveDialogAsync(_view, _settings));
        }

        internal void Cancel()
        {
            _isCanceled = true;
        }
    }
}
