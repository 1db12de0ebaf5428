// Stand-in for the CefSharp.Wpf package (CefSharp namespace): Cef, the start-up and shut-down of the
// browser engine. What it keeps is the settings, above all the custom schemes whose factories answer an
// address such as customfileprotocol://map/index.html.
using System;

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
        /// The answer of the started engine's custom scheme that serves the address (its scheme and
        /// domain name), or null when no scheme serves it.
        /// </summary>
        internal static IResourceHandler CreateHandler(string address)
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
                if (string.Equals(scheme.SchemeName, uri.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(scheme.DomainName, uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return scheme.SchemeHandlerFactory?.Create(null, null, scheme.SchemeName, new PageRequest(address));
                }
            }
            return null;
        }
    }
}
