// Stand-in for the MahApps.Metro package: IDialogCoordinator, dialogs asked for by a view model (the
// context) and shown in the window of the view it is registered with (DialogParticipation).
using System.Threading.Tasks;

namespace MahApps.Metro.Controls.Dialogs
{
    public interface IDialogCoordinator
    {
        Task<MessageDialogResult> ShowMessageAsync(object context, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null);

        Task<string> ShowInputAsync(object context, string title, string message, MetroDialogSettings settings = null);

        Task<ProgressDialogController> ShowProgressAsync(object context, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null);
    }
}
