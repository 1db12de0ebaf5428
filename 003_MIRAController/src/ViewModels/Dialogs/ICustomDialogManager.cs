using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using MahApps.Metro.Controls.Dialogs;

namespace MIRAController.ViewModels.Dialogs
{
    /// <summary>
    /// Dialog calls are Task-based, so view models can await user input.
    /// </summary>
    public interface ICustomDialogManager
    {
        /// <summary>
        /// Closes the specified dialog.
        /// </summary>
        Task CloseDialogAsync(CustomDialog customDialog, MetroDialogSettings metroDialogSettings);

        /// <summary>
        /// Shows an confirmation dialog asynchronous.
        /// </summary>
        /// <returns>Returns true if the user pressed ok, otherwise false.</returns>
        Task<bool> ShowConfirmDialogAsync(string title, string message);

        /// <summary>
        /// Shows a dialog for a works in progress.
        /// </summary>
        /// <param name="customDialog">Custom dialog 'WorkProgressDialog'.</param>
        /// <param name="metroDialogSettings">Metro dialog settings</param>
        Task ShowDialogAsync(CustomDialog customDialog, MetroDialogSettings metroDialogSettings);

        /// <summary>
        /// Shows the specified dialog.
        /// </summary>
        /// <typeparam name="T">the view class type of the dialogs content</typeparam>
        /// <param name="viewModel">The view model of the dialog's content</param>
        /// <param name="metroDialogSettings">The settings for the dialog</param>
        Task ShowDialogAsync<T>(ViewModelBase viewModel, MetroDialogSettings metroDialogSettings)
            where T : new();

        /// <summary>
        /// Shows an acknoledgement dialog asynchronous.
        /// </summary>
        Task ShowAcknowledgeDialogAsync(string title, string message);
    }
}
