// Stand-in for the WebView2 core types (Microsoft.Web.WebView2.Core), used where the Edge runtime
// can't be had: only the members the shell calls. Navigation fetches the address by HTTP GET; there
// is no browser process, so ProcessFailed is declared and never raised.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// Both folders are ignored and no browser starts, whereas the real CreateAsync uses them
        /// to find the runtime and to keep the user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder)
        {
            return GetAvailableBrowserVersionString(browserExecutableFolder, null);
        }

        /// <summary>The stand-in's own version, so the runtime counts as installed.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, string userDataFolder)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// All six flags start false here and setting them changes nothing, whereas the real control
    /// starts each of them at true and applies them to the page.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            _view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning disable 67 // no browser process, so nothing raises it
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        /// <summary>Fetches the address off the UI thread, then shows it and completes on the UI thread.</summary>
        public void Navigate(string uri)
        {
            Task.Run(delegate
            {
                bool ok = false;
                string body;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(uri);
                    req.Proxy = null;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        ok = resp.StatusCode == HttpStatusCode.OK;
                        body = Read(resp);
                    }
                }
                catch (WebException ex)
                {
                    body = ex.Response == null ? ex.Message : Read((HttpWebResponse)ex.Response);
                }
                catch (Exception ex)
                {
                    body = ex.Message;
                }
                _view.BeginInvoke(new Action(delegate
                {
                    _view.ShowPage(body);
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
                    if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs(ok));
                }));
            });
        }

        /// <summary>
        /// The message is only appended to the shown text; unlike the real call, no page script
        /// receives it.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString)
        {
            _view.ShowMessage(webMessageAsString);
        }

        /// <summary>A line from the page's side: "open &lt;url&gt;" asks for a new window, anything else is a web message.</summary>
        internal void FromPage(string line)
        {
            if (line.StartsWith("open ", StringComparison.Ordinal))
            {
                EventHandler<CoreWebView2NewWindowRequestedEventArgs> open = NewWindowRequested;
                // Nothing opens a window here whether or not a handler sets Handled, whereas the
                // real control opens a popup when Handled stays false.
                if (open != null) open(this, new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim()));
                return;
            }
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
            if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(line));
        }

        private static string Read(HttpWebResponse resp)
        {
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string WebMessageAsJson { get { return "\"" + BellaRa.JsonLite.Escape(_message) + "\""; } }
        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public enum CoreWebView2ProcessFailedReason { Unexpected }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        public CoreWebView2ProcessFailedReason Reason { get; private set; }
        public int ExitCode { get; private set; }
    }
}
