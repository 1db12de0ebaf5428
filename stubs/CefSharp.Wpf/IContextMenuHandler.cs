// Stand-in for the CefSharp.Wpf package (CefSharp namespace): IContextMenuHandler, what a browser's
// MenuHandler is: asked before a page's context menu is shown (with the menu's model, IMenuModel), when
// an entry is chosen, when the menu is dismissed, and whether it runs the menu itself. The other types
// its members name are not called into. The stand-in browser renders no page, so it has no context menu
// to offer and asks its handler nothing.
namespace CefSharp
{
    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);

        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);

        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IMenuModel
    {
        /// <summary>Removes every entry of the menu.</summary>
        bool Clear();
    }

    public interface IWebBrowser
    {
    }

    public interface IContextMenuParams
    {
    }

    public interface IRunContextMenuCallback
    {
    }

    public enum CefMenuCommand
    {
    }

    public enum CefEventFlags
    {
    }
}
