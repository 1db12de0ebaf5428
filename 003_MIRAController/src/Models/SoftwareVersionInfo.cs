/*
 * A version name and a download address, both empty by default.
 */
namespace MIRAController.Models
{
    public class SoftwareVersionInfo
    {
        public string VersionName { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }
}
