// Stand-in for the CefSharp.Wpf package (CefSharp.SchemeHandler namespace): FolderSchemeHandlerFactory,
// which answers a request with the file of a local folder at the request's path (defaultPage for an
// empty path). A relative folder is taken from the current directory. A scheme or host name given must
// match the request's; a file that is missing or outside the folder gets no handler.
using System;
using System.IO;

namespace CefSharp.SchemeHandler
{
    public class FolderSchemeHandlerFactory : ISchemeHandlerFactory
    {
        private readonly string _rootFolder;
        private readonly string _schemeName;
        private readonly string _hostName;
        private readonly string _defaultPage;

        public FolderSchemeHandlerFactory(string rootFolder, string schemeName = null, string hostName = null, string defaultPage = "index.html")
        {
            _rootFolder = rootFolder;
            _schemeName = schemeName;
            _hostName = hostName;
            _defaultPage = defaultPage;
        }

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            var uri = new Uri(request.Url);
            if ((_schemeName != null && !string.Equals(_schemeName, uri.Scheme, StringComparison.OrdinalIgnoreCase))
                || (_hostName != null && !string.Equals(_hostName, uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            var root = Path.GetFullPath(_rootFolder);
            var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            var file = Path.GetFullPath(Path.Combine(root, relative.Length == 0 ? _defaultPage : relative.Replace('/', Path.DirectorySeparatorChar)));
            var inside = file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            return inside && File.Exists(file) ? ResourceHandler.FromByteArray(File.ReadAllBytes(file)) : null;
        }
    }
}
