using System;
using System.IO;
using CefSharp;
using MIRAController.Models.Settings;

namespace MIRAController.Services
{
    /// <summary>
    /// Answers the map page's requests for customfileprotocol://project/&lt;path&gt; (its KML and KMZ
    /// layers) with the bytes of the file at that path under the open project's folder.
    /// </summary>
    public class ProjectSchemeHandlerFactory : ISchemeHandlerFactory
    {
        private readonly IRdSettings _rdSettings;
        private readonly KmzService _kmzService = new KmzService();

        public ProjectSchemeHandlerFactory(IRdSettings rdSettings)
        {
            _rdSettings = rdSettings;
        }

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            var path = Uri.UnescapeDataString(new Uri(request.Url).AbsolutePath).TrimStart('/');
            return ResourceHandler.FromByteArray(_kmzService.GetFileContent(Path.Combine(_rdSettings.WorkingProjectDirectory, path)));
        }
    }
}
