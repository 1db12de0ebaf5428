using CefSharp;

namespace MIRAController.Views.helpers
{
    /// <summary>
    /// The context-menu handler of the map browsers: it offers no menu entries of its own, so the
    /// browser shows no context menu.
    /// </summary>
    public class CustomMenuHandler : IContextMenuHandler
    {
    }
}
