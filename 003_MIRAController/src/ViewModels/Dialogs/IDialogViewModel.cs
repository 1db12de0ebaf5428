/*
 * Dialog view model that exposes a Task for callers to await, plus a Setup step.
 */
using System.Threading.Tasks;

namespace MIRAController.ViewModels.Dialogs
{
    public interface IDialogViewModel {

        Task Task { get; }
        void Setup();
    }
}
