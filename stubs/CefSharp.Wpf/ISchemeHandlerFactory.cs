// Stand-in for the CefSharp.Wpf package (CefSharp namespace): ISchemeHandlerFactory, what answers the
// requests of a custom scheme with one resource handler each, and the request it is given (IRequest,
// its address in Url). IBrowser and IFrame name the browser and frame a request comes from; nothing
// calls into them.
namespace CefSharp
{
    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
    }

    /// <summary>The request of a page address the stand-in browser loads.</summary>
    internal class PageRequest : IRequest
    {
        public PageRequest(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
