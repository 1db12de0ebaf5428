using System;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Wpf;

namespace MIRAController.ViewModels
{
    /// <summary>
    /// Calls functions of the map page shown in a browser. Callers run on any thread; the call is
    /// made on the browser's own thread. A browser that is missing, disposed or not yet initialised
    /// is skipped silently, since its page is not there to call.
    /// </summary>
    public static class BrowserHelper
    {
        /// <summary>
        /// Calls the page function with one argument given as JSON (or any script value), e.g.
        /// CallMap(browser, "setupKmz", "[...]") runs setupKmz([...]).
        /// </summary>
        public static void CallMap(ChromiumWebBrowser browser, string function, string json)
        {
            _ = OnBrowser(browser, () => browser.EvaluateScriptAsync($"{function}({json})"));
        }

        /// <summary>
        /// Calls the page function with these arguments.
        /// </summary>
        public static void CallMap(ChromiumWebBrowser browser, string function, object[] args)
        {
            _ = OnBrowser(browser, () => browser.EvaluateScriptAsync(function, args));
        }

        /// <summary>
        /// Calls the page function with these arguments; the task ends when the page has answered.
        /// </summary>
        public static Task EvaluateScriptAsync(ChromiumWebBrowser browser, string function, params object[] args)
        {
            return OnBrowser(browser, () => browser.EvaluateScriptAsync(function, args));
        }

        private static Task OnBrowser(ChromiumWebBrowser browser, Func<Task<JavascriptResponse>> call)
        {
            if (browser == null)
            {
                return Task.CompletedTask;
            }

            if (!browser.Dispatcher.CheckAccess())
            {
                return browser.Dispatcher.InvokeAsync(() => OnBrowser(browser, call)).Task.Unwrap();
            }

            if (browser.IsDisposed || !browser.IsBrowserInitialized)
            {
                return Task.CompletedTask;
            }

            return call();
        }
    }
}
