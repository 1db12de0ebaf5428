// Stand-in for the CefSharp.Wpf package (CefSharp namespace): IContextMenuHandler, what a browser's
// MenuHandler is. The stand-in browser renders no page, so it has no context menu to offer and asks its
// handler nothing; a handler meant to suppress the menu thus has nothing to do.
namespace CefSharp
{
    public interface IContextMenuHandler
    {
    }
}
