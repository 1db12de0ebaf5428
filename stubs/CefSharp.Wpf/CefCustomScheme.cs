// Stand-in for the CefSharp.Wpf package (CefSharp namespace): CefCustomScheme, an address scheme whose
// requests for SchemeName://DomainName/... are answered by its SchemeHandlerFactory.
namespace CefSharp
{
    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public string DomainName { get; set; }

        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }
}
