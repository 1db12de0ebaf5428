using MIRAController.Exceptions;
using MIRAController.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    /// <summary>
    /// Asks the software version service (its address is the app setting
    /// SoftwareVersionServiceUrl, read on each call) which versions are offered for download. The
    /// service answers with a JSON document holding one entry per program, each with a
    /// VersionName and a DownloadUrl:
    /// { "MIRAController": { "VersionName": "1.2.0", "DownloadUrl": "..." },
    ///   "ObnevanVisionDesktop": { "VersionName": "...", "DownloadUrl": "..." } }
    /// </summary>
    public class SoftwareVersionService : ISoftwareVersionService
    {
        private const string ServiceUrlSetting = "SoftwareVersionServiceUrl";
        private const string MiraControllerEntry = "MIRAController";
        private const string ObnevanVisionDesktopEntry = "ObnevanVisionDesktop";

        /// <summary>
        /// Returns the offered version when it is newer than this program's own (assembly)
        /// version, otherwise null.
        /// </summary>
        public async Task<SoftwareVersionInfo> GetVersionAvailableForDownloadAsync()
        {
            var offered = (await GetVersionDocumentAsync())[MiraControllerEntry];
            if (offered == null || offered.Type == JTokenType.Null)
            {
                return null;
            }

            var versionName = (string)offered["VersionName"];
            if (!Version.TryParse(versionName, out var offeredVersion))
            {
                throw new SoftwareVersionCommunicationException($"The offered version \"{versionName}\" is not a version number");
            }

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if (offeredVersion <= currentVersion)
            {
                return null;
            }

            return new SoftwareVersionInfo
            {
                VersionName = versionName,
                DownloadUrl = (string)offered["DownloadUrl"] ?? ""
            };
        }

        public async Task<string> GetObnevanVisionDesktopDownloadUrlAsync()
        {
            var downloadUrl = (string)(await GetVersionDocumentAsync())[ObnevanVisionDesktopEntry]?["DownloadUrl"];
            if (string.IsNullOrEmpty(downloadUrl))
            {
                throw new SoftwareVersionCommunicationException("The software version service offers no download address for the viewer");
            }
            return downloadUrl;
        }

        private async Task<JObject> GetVersionDocumentAsync()
        {
            var serviceUrl = ConfigurationManager.AppSettings[ServiceUrlSetting];
            try
            {
                var request = WebRequest.Create(serviceUrl);
                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JObject.Parse(await reader.ReadToEndAsync());
                }
            }
            catch (Exception e)
            {
                throw new SoftwareVersionCommunicationException($"Unable to get the offered versions from {serviceUrl}: {e.Message}", e);
            }
        }
    }
}
