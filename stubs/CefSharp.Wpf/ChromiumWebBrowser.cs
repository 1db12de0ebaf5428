// Stand-in for the CefSharp.Wpf package: ChromiumWebBrowser, a plain control in place of the web
// renderer. It becomes initialised once it is loaded into a view (IsBrowserInitializedChanged), Load
// keeps the page address and asks its custom scheme's factory for the page (FrameLoadEnd once found), it
// keeps objects registered for script, and it runs no script: EvaluateScriptAsync answers that no script
// ran. The control shows the address and whether the page was found.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IDisposable
    {
        private static readonly DependencyPropertyKey IsBrowserInitializedPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsBrowserInitialized), typeof(bool), typeof(ChromiumWebBrowser),
                new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        public static readonly DependencyProperty IsBrowserInitializedProperty = IsBrowserInitializedPropertyKey.DependencyProperty;

        private readonly TextBlock _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        public ChromiumWebBrowser()
        {
            JavascriptObjectRepository = new JavascriptObjectRepository();
            Content = _status;
            Loaded += OnLoaded;
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        /// <summary>Raised once a page has been found and loaded.</summary>
        public event EventHandler FrameLoadEnd;

        public IContextMenuHandler MenuHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; }

        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Goes to the address, which the control then shows: a page of a custom scheme registered
        /// with Cef.Initialize is asked of the scheme's factory, and FrameLoadEnd follows when it
        /// answers; any other address (nothing leaves this machine) or a page not found leaves the
        /// control showing that the page was not found.
        /// </summary>
        public void Load(string address)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(ChromiumWebBrowser));
            if (Cef.CreateHandler(address) != null)
            {
                _status.Text = address;
                Dispatcher.BeginInvoke(new Action(() => FrameLoadEnd?.Invoke(this, EventArgs.Empty)));
            }
            else
            {
                _status.Text = address + " was not found.";
            }
        }

        /// <summary>Runs script in the page; the stand-in has no script engine, so nothing runs.</summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse(false, null));
        }

        /// <summary>Calls the page's script function with the arguments; nothing runs here either.</summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string methodName, params object[] args)
        {
            return Task.FromResult(new JavascriptResponse(false, null));
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            Loaded -= OnLoaded;
            SetValue(IsBrowserInitializedPropertyKey, false);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SetValue(IsBrowserInitializedPropertyKey, true);
        }
    }
}
