/*
 * Shows MahApps custom dialogs over the application's first MetroWindow and waits for their view
 * model to say it is done. It also offers two blocking system message boxes wrapped as tasks. A
 * dialog's DataContext must implement IDialogViewModel. ShowDialogAsync shows the dialog, calls
 * Setup, awaits the view model's Task and then hides the dialog.
 */
using GalaSoft.MvvmLight;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MIRAController.ViewModels.Dialogs
{
    public class CustomDialogManager : ICustomDialogManager
    {
        /// <summary>
        /// T is built with its parameterless constructor and must derive from CustomDialog.
        /// Otherwise this throws before anything is shown.
        /// </summary>
        public async Task ShowDialogAsync<T>(ViewModelBase viewModel, MetroDialogSettings metroDialogSettings)
            where T : new()
        {
            var dialog = new T() as CustomDialog;
            if (dialog == null)
            {
                throw new Exception("T must be a reference of a class extending CustomDialog");
            }

            dialog.DataContext = viewModel;

            await ShowDialogAsync(dialog, metroDialogSettings);
        }

        public async Task ShowDialogAsync(CustomDialog customDialog, MetroDialogSettings metroDialogSettings)
        {
            // First() throws if no MetroWindow is open.
            await DialogManager.ShowMetroDialogAsync(Application.Current.Windows.OfType<MetroWindow>().First(), customDialog, metroDialogSettings);

            var viewModel = customDialog.DataContext as IDialogViewModel;

            // Setup runs only after the dialog is on screen, so any work it starts begins while
            // the dialog is visible.
            viewModel.Setup();

            // The dialog stays open until a command in the view model completes this Task.
            await viewModel.Task;

            await CloseDialogAsync(customDialog, metroDialogSettings);
        }

        public async Task CloseDialogAsync(CustomDialog customDialog, MetroDialogSettings metroDialogSettings)
        {
            await DialogManager.HideMetroDialogAsync(Application.Current.Windows.OfType<MetroWindow>().First(), customDialog, metroDialogSettings);
        }

        public Task<bool> ShowConfirmDialogAsync(string title, string message)
        {
            // MessageBox.Show blocks the calling thread, so the returned task is already complete.
            // Yes is the default button, and only a Yes answer yields true.
            return Task.FromResult(
                MessageBox.Show(
                    message,
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes,
                    MessageBoxOptions.DefaultDesktopOnly
                ) == MessageBoxResult.Yes
            );
        }

        public Task ShowAcknowledgeDialogAsync(string title, string message)
        {
            // The box shows only an OK button, so the task just marks that the user dismissed it.
            return Task.FromResult(
                    MessageBox.Show(
                        message,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation,
                        MessageBoxResult.None,
                        MessageBoxOptions.DefaultDesktopOnly
                    )
                );
        }

    }
}
