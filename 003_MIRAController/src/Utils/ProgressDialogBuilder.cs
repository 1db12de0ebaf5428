using System;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.Utils
{
    /// <summary>
    /// Builds a progress dialog that stays open while a condition holds. A dialog is cancellable
    /// only when WhenCancelled has given it something to do on cancel.
    /// </summary>
    public class ProgressDialogBuilder
    {
        private string _title = "";
        private string _message = "";
        private string _cancelButtonText;
        private Func<bool> _showWhile = () => false;
        private Action _whenCancelled;

        public ProgressDialogBuilder WithTitle(string title)
        {
            _title = title;
            return this;
        }

        public ProgressDialogBuilder WithMessage(string message)
        {
            _message = message;
            return this;
        }

        public ProgressDialogBuilder WithCancelButtonText(string cancelButtonText)
        {
            _cancelButtonText = cancelButtonText;
            return this;
        }

        public ProgressDialogBuilder ShowingWhile(Func<bool> condition)
        {
            _showWhile = condition;
            return this;
        }

        public ProgressDialogBuilder WhenCancelled(Action whenCancelled)
        {
            _whenCancelled = whenCancelled;
            return this;
        }

        public IProgressDialog Build()
        {
            return new ProgressDialog(_title, _message, _cancelButtonText, _showWhile, _whenCancelled);
        }

        private class ProgressDialog : IProgressDialog
        {
            /// <summary>
            /// How often the condition and the cancel button are checked.
            /// </summary>
            private const int PollIntervalMs = 100;

            private readonly string _title;
            private readonly string _message;
            private readonly string _cancelButtonText;
            private readonly Func<bool> _showWhile;
            private readonly Action _whenCancelled;

            public ProgressDialog(string title, string message, string cancelButtonText,
                Func<bool> showWhile, Action whenCancelled)
            {
                _title = title;
                _message = message;
                _cancelButtonText = cancelButtonText;
                _showWhile = showWhile;
                _whenCancelled = whenCancelled;
            }

            /// <summary>
            /// Runs on the UI dispatcher, whatever thread calls it. Nothing is shown when the
            /// condition is already false. Otherwise the dialog closes once the condition turns
            /// false, or on cancel, which calls the cancel action first. The task completes when
            /// the dialog has closed.
            /// </summary>
            public Task Show()
            {
                return Application.Current.Dispatcher.InvokeAsync(ShowOnDispatcherAsync).Task.Unwrap();
            }

            private async Task ShowOnDispatcherAsync()
            {
                if (!_showWhile())
                {
                    return;
                }

                var window = Application.Current.MainWindow as MetroWindow;
                var settings = new MetroDialogSettings();
                if (_cancelButtonText != null)
                {
                    settings.NegativeButtonText = _cancelButtonText;
                }

                var controller = await DialogManager.ShowProgressAsync(window, _title, _message,
                    _whenCancelled != null, settings);
                controller.SetIndeterminate();

                while (_showWhile())
                {
                    if (controller.IsCanceled)
                    {
                        _whenCancelled();
                        break;
                    }

                    await Task.Delay(PollIntervalMs);
                }

                if (controller.IsOpen)
                {
                    await controller.CloseAsync();
                }
            }
        }
    }
}
