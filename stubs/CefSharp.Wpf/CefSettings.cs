// Stand-in for the CefSharp.Wpf package (CefSharp namespace): CefSettings, the settings Cef.Initialize
// starts with: the custom schemes, each answered by its scheme handler factory.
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
