// Stand-in for the CefSharp.Wpf package (CefSharp namespace): CefSettings, the settings Cef.Initialize
// starts with: the custom schemes that serve pages from local folders.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class CefSettings
    {
        private readonly List<CefCustomScheme> _schemes = new List<CefCustomScheme>();

        internal IEnumerable<CefCustomScheme> Schemes => _schemes;

        public void RegisterScheme(CefCustomScheme scheme)
        {
            if (scheme == null) throw new ArgumentNullException(nameof(scheme));
            _schemes.Add(scheme);
        }
    }
}
