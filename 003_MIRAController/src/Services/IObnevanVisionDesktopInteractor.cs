/*
 * Opens a project folder in an external application, closes it asynchronously, and exposes its
 * expected executable path.
 */
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface IObnevanVisionDesktopInteractor
    {
        ObnevanVisionDesktopInteractor.AppState Open(string projectFolderPath);

        Task CloseAsync();

        string ExpectedObnevanVisionExePath { get; }
    }
}
