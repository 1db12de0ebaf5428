// Stand-in for the CefSharp.Wpf package (CefSharp namespace): Cef, the start-up and shut-down of the
// browser engine. What it keeps is the settings, above all the custom schemes that map an address such
// as customfileprotocol://map/index.html onto a file of a local folder.
using System;
using System.IO;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly object Sync = new object();
        private static CefSettings _settings;

        /// <summary>
        /// Starts the engine with these settings. Answers false, and keeps the settings it has, when
        /// it was already started.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            lock (Sync)
            {
                if (_settings != null)
                {
                    return false;
                }
                _settings = settings;
                return true;
            }
        }

        public static void Shutdown()
        {
            lock (Sync)
            {
                _settings = null;
            }
        }

        /// <summary>
        /// The local file an address stands for under a registered custom scheme, or null when no
        /// scheme of the started engine serves the address.
        /// </summary>
        internal static string MapToFile(string address)
        {
            CefSettings settings;
            lock (Sync)
            {
                settings = _settings;
            }
            if (settings == null || !Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                return null;
            }

            foreach (var scheme in settings.Schemes)
            {
                if (!string.Equals(scheme.SchemeName, uri.Scheme, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(scheme.DomainName, uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var root = Path.GetFullPath(scheme.RootFolder);
                var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                var file = Path.GetFullPath(Path.Combine(root, relative));
                // Nothing outside the scheme's folder is served.
                return file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? file
                    : null;
            }
            return null;
        }
    }
}
