// Stand-in for the CefSharp.Wpf package (CefSharp namespace): IResourceHandler, the answer to one
// request of a custom scheme, and ResourceHandler, an answer with the bytes given (in Stream). The
// stand-in browser renders nothing, so the mime type is not kept.
using System.IO;

namespace CefSharp
{
    public interface IResourceHandler
    {
    }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; set; }

        public static ResourceHandler FromByteArray(byte[] data, string mimeType = null)
        {
            return new ResourceHandler { Stream = new MemoryStream(data, false) };
        }
    }
}
