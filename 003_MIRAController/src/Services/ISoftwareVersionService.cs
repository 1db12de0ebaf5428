/*
 * Asynchronously fetches version information for the release available to download, and the
 * desktop application's download URL.
 */
using MIRAController.Models;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface ISoftwareVersionService
    {
        Task<SoftwareVersionInfo> GetVersionAvailableForDownloadAsync();
        Task<string> GetObnevanVisionDesktopDownloadUrlAsync();
    }
}
