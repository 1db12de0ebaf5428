// Stand-in for the CefSharp.Wpf package (CefSharp namespace): JavascriptResponse, the outcome of running
// script in a page: whether it ran (Success) and the value it gave (Result).
namespace CefSharp
{
    public class JavascriptResponse
    {
        internal JavascriptResponse(bool success, object result)
        {
            Success = success;
            Result = result;
        }

        public bool Success { get; }

        public object Result { get; }
    }
}
