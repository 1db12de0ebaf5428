// Stand-in for the CefSharp.Wpf package (CefSharp namespace): CefCustomScheme, an address scheme served
// from a local folder: SchemeName://DomainName/path is the file path under RootFolder (a relative folder
// is taken from the current directory).
namespace CefSharp
{
    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public string DomainName { get; set; }

        public string RootFolder { get; set; }
    }
}
