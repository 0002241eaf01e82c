// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms), used where the Edge
// runtime can't be had: it renders nothing. A read-only box shows the page that the last navigation
// fetched and each message the shell posts; the line below is the page's side: Enter sends the
// typed line as the page's web message, and "open <url>" asks for a new window as window.open would.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _page = new TextBox();
        private readonly TextBox _input = new TextBox();

        public WebView2()
        {
            _page.Multiline = true;
            _page.ReadOnly = true;
            _page.ScrollBars = ScrollBars.Vertical;
            _page.Dock = DockStyle.Fill;
            _input.Dock = DockStyle.Bottom;
            _input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                string line = _input.Text;
                _input.Clear();
                CoreWebView2.FromPage(line);
            };
            Controls.Add(_page);
            Controls.Add(_input);
        }

        public Color DefaultBackgroundColor { get; set; }

        /// <summary>Null until EnsureCoreWebView2Async creates it.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }

        internal void ShowPage(string body)
        {
            _page.Text = body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        internal void ShowMessage(string message)
        {
            _page.AppendText(Environment.NewLine + message);
        }
    }
}
