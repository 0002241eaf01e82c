/*
 * Starts a local Node server through NodeServerManager and makes sure a WebView2 runtime is
 * present. It then hosts the server's app URL inside a WebView2 control. Until the first
 * navigation succeeds, a wait panel with a title, status text and website link covers the window.
 * The panel returns whenever the server process exits, a navigation fails or a browser or render
 * process exits. Event handlers that can fire off the UI thread re-post their work with
 * BeginInvoke. Closing first unsubscribes from server exits, then stops the server, and disposes
 * it only after the form has closed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace BellaRa {
    internal sealed class MainForm : Form {
        /// <summary>
        /// Owns the local server. Its RootDirectory anchors the icon, fixed runtime and setup
        /// lookups, and its Port and AppUrl decide what the WebView loads.
        /// </summary>
        private readonly NodeServerManager _server = new NodeServerManager();
        private readonly WebView2 _webView = new WebView2();
        private readonly Panel _wait = new Panel();
        private readonly Label _title = new Label();
        private readonly Label _status = new Label();
        private readonly LinkLabel _site = new LinkLabel();
        /// <summary>
        /// Stops a repeated Shown event from starting the server and WebView a second time.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set by every error path and never cleared; once true, SetStatus keeps the wait panel
        /// visible.
        /// </summary>
        private bool _failed;

        public MainForm() {
            Text = "dorreren";
            BackColor = Color.FromArgb(18, 16, 12);
            ForeColor = Color.FromArgb(244, 239, 230);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 10F);
            TryLoadIcon();
            SetAdaptiveBounds();
            BuildWaitSurface();
            _webView.Dock = DockStyle.Fill;
            // The WebView starts hidden, so the wait panel is what the user sees until a
            // successful navigation swaps them.
            _webView.Visible = false;
            _webView.DefaultBackgroundColor = Color.FromArgb(18, 16, 12);
            Controls.Add(_webView);
            Controls.Add(_wait);
            // Async event handler; InitializeDesktopAsync catches its own exceptions, so none
            // escape into the message loop.
            Shown += async delegate {
                BootLog.Write("window-show");
                await InitializeDesktopAsync();
            };
            FormClosing += delegate {
                // Unsubscribing before Stop means a server exit caused by closing cannot switch
                // the window to the "disconnected" message.
                try { _server.ProcessExitedUnexpectedly -= OnServerProcessExitedUnexpectedly; } catch { }
                try { _server.Stop(); } catch { }
            };
            FormClosed += delegate {
                try { _server.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// A missing icon file or a load failure leaves the default icon and is never reported.
        /// </summary>
        private void TryLoadIcon() {
            try {
                string iconPath = Path.Combine(_server.RootDirectory, "assets", "app.ico");
                if (File.Exists(iconPath)) {
                    Icon = new Icon(iconPath);
                }
            } catch {
            }
        }

        /// <summary>Brief empty chrome with website link while the app loads in the background.</summary>
        private void BuildWaitSurface() {
            _wait.Dock = DockStyle.Fill;
            _wait.BackColor = Color.FromArgb(18, 16, 12);

            _title.Dock = DockStyle.Top;
            _title.Height = 160;
            _title.TextAlign = ContentAlignment.BottomCenter;
            _title.ForeColor = Color.FromArgb(244, 239, 230);
            _title.Font = new Font("Microsoft YaHei UI", 22F, FontStyle.Bold);
            _title.Text = "dorreren";
            _title.BackColor = Color.FromArgb(18, 16, 12);

            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleCenter;
            _status.ForeColor = Color.FromArgb(168, 154, 134);
            _status.Font = new Font("Microsoft YaHei UI", 14F);
            _status.Text = "正在打开，请稍候";
            _status.BackColor = Color.FromArgb(18, 16, 12);

            _site.Dock = DockStyle.Bottom;
            _site.Height = 72;
            _site.TextAlign = ContentAlignment.TopCenter;
            _site.Font = new Font("Microsoft YaHei UI", 12F);
            _site.LinkColor = Color.FromArgb(201, 162, 39);
            _site.ActiveLinkColor = Color.FromArgb(232, 212, 139);
            _site.VisitedLinkColor = Color.FromArgb(201, 162, 39);
            _site.BackColor = Color.FromArgb(18, 16, 12);
            _site.Text = "官方网站：app.example";
            // Starts at index 5, after the four characters and the full-width colon, and spans the
            // 11 characters of the domain, so only the domain is clickable.
            _site.LinkArea = new LinkArea(5, 11);
            _site.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) {
                try { Process.Start(new ProcessStartInfo("https://app.example/") { UseShellExecute = true }); } catch { }
            };

            // The Fill label is added first, so WinForms docks it last and it takes only the space
            // left between the top title and the bottom link.
            _wait.Controls.Add(_status);
            _wait.Controls.Add(_site);
            _wait.Controls.Add(_title);
        }

        /// <summary>
        /// Can be called from another thread when a second launch is detected; it re-posts itself
        /// to the UI thread, then restores a minimized window.
        /// </summary>
        public void ActivateFromSecondLaunch() {
            if (IsDisposed) return;
            if (InvokeRequired) {
                BeginInvoke(new Action(ActivateFromSecondLaunch));
                return;
            }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            // Setting TopMost on and then off pulls the window in front of other applications
            // without leaving it pinned above them.
            TopMost = true;
            Activate();
            BringToFront();
            TopMost = false;
        }

        /// <summary>
        /// Order matters: the server must be ready before the exit handler is attached and before
        /// its URL is used, and the runtime check comes before any environment is created. Any
        /// failure lands in ShowStartupError and leaves the wait panel showing.
        /// </summary>
        private async Task InitializeDesktopAsync() {
            if (_initialized) return;
            _initialized = true;

            try {
                SetStatus("正在打开，请稍候", false);
                await _server.EnsureReadyAsync();
                _server.ProcessExitedUnexpectedly += OnServerProcessExitedUnexpectedly;

                await EnsureWebView2RuntimeAsync();
                SetStatus("正在打开工作台", false);

                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "dorreren", "WebView2");
                // The per-user data folder is created first so the WebView2 environment has a
                // writable profile location.
                Directory.CreateDirectory(userData);

                string fixedFolder = GetFixedWebView2Folder();
                // When fixedFolder is null, CreateAsync falls back to the installed WebView2
                // runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(fixedFolder, userData);
                await _webView.EnsureCoreWebView2Async(env);
                AllowFileDrop();
                // Handlers are attached before Navigate so that NavigationCompleted cannot fire
                // before it is observed.
                ConfigureWebView();
                _webView.CoreWebView2.Navigate(_server.AppUrl);
            } catch (Exception ex) {
                ShowStartupError(ex);
            }
        }

        private void AllowFileDrop() {
            // Older SDKs may not expose this property.
            try {
                var prop = _webView.GetType().GetProperty("AllowExternalDrop");
                if (prop != null && prop.CanWrite) {
                    prop.SetValue(_webView, true, null);
                } else {
                    // Without the property, file drops from Explorer keep the control's default
                    // behavior; this is only logged.
                    BootLog.Write("external-drop-unavailable");
                }
            } catch (Exception ex) {
                BootLog.Write("external-drop-fail " + ex.Message);
            }
        }

        /// <summary>
        /// Server exit events may arrive on a worker thread, so the call is replayed on the UI
        /// thread before any control is touched.
        /// </summary>
        private void OnServerProcessExitedUnexpectedly(object sender, EventArgs e) {
            if (IsDisposed) return;
            if (InvokeRequired) {
                BeginInvoke(new Action(() => OnServerProcessExitedUnexpectedly(sender, e)));
                return;
            }
            _failed = true;
            SetStatus("本地服务已断开。\r\n请关闭软件后重新打开。", true);
            try { _webView.Visible = false; } catch { }
            _wait.Visible = true;
            _wait.BringToFront();
        }

        /// <summary>
        /// Tries three sources in turn: a bundled fixed-version runtime, an installed runtime, then
        /// a bundled installer run silently. The worst case waits 120 s for the installer and then
        /// polls for up to 120 more seconds. Throws when all three fail, so the message reaches the
        /// user through ShowStartupError.
        /// </summary>
        private async Task EnsureWebView2RuntimeAsync() {
            string fixedFolder = GetFixedWebView2Folder();
            if (!string.IsNullOrEmpty(fixedFolder)) {
                try {
                    string fixedVer = CoreWebView2Environment.GetAvailableBrowserVersionString(fixedFolder);
                    // Returns only when the fixed folder reports a version; an exception or an
                    // empty result falls through to the installed-runtime check.
                    if (!string.IsNullOrWhiteSpace(fixedVer)) return;
                } catch { }
            }

            if (!string.IsNullOrWhiteSpace(TryGetWebView2Version())) return;
            SetStatus("正在准备界面组件，请保持联网。\r\n官方网站：app.example", false);
            string setup = LocateWebView2Setup();
            if (!string.IsNullOrEmpty(setup) && File.Exists(setup)) {
                try {
                    Process proc = Process.Start(new ProcessStartInfo {
                        FileName = setup,
                        Arguments = "/silent /install",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    if (proc != null) {
                        // WaitForExit runs on the thread pool so the UI stays responsive, and the
                        // using block disposes the process handle.
                        await Task.Run(() => { using (proc) { proc.WaitForExit(120000); } });
                        // Polls once a second because the runtime's registration can appear some
                        // time after the installer exits.
                        for (int i = 0; i < 120; i++) {
                            await Task.Delay(1000);
                            string v = TryGetWebView2Version();
                            if (!string.IsNullOrWhiteSpace(v)) return;
                        }
                    }
                } catch { }
            }
            throw new InvalidOperationException("界面组件还没准备好。\r\n\r\n请保持联网，重新打开「dorreren」。\r\n官方网站：app.example");
        }

        private void ConfigureWebView() {
            CoreWebView2 core = _webView.CoreWebView2;
            // Default off; power users may set OBLERO_PROC_DEVTOOLS=1 before launch.
            bool dev = string.Equals(Environment.GetEnvironmentVariable("OBLERO_PROC_DEVTOOLS"), "1", StringComparison.Ordinal);
            core.Settings.AreDevToolsEnabled = dev;
            core.Settings.AreDefaultContextMenusEnabled = dev;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.AreBrowserAcceleratorKeysEnabled = dev;
            core.Settings.IsWebMessageEnabled = true;

            // Fires for every navigation, not just the first, so a later failed navigation also
            // sets _failed and brings back the error panel.
            core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args) {
                BeginInvoke(new Action(delegate {
                    if (args != null && args.IsSuccess) {
                        BootLog.Write("ui-ok");
                        _wait.Visible = false;
                        _webView.Visible = true;
                        _webView.BringToFront();
                    } else {
                        _failed = true;
                        SetStatus("界面加载失败。\r\n请关闭软件后重新打开。", true);
                        _wait.Visible = true;
                        _wait.BringToFront();
                        try { _webView.Visible = false; } catch { }
                    }
                }));
            };

            core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
                string msg = null;
                // Non-string messages throw from TryGetWebMessageAsString; they fall back to the
                // raw JSON, and if that also throws the message is dropped.
                try { msg = args.TryGetWebMessageAsString(); } catch { msg = null; }
                if (string.IsNullOrEmpty(msg)) {
                    try { msg = args.WebMessageAsJson; } catch { return; }
                }
                if (string.Equals(msg, "quit", StringComparison.OrdinalIgnoreCase)) {
                    BeginInvoke(new Action(Close));
                    return;
                }
                // Only "quit" and recognised dialog requests are acted on; any other message is
                // ignored.
                if (ShellFileDialog.LooksLikeDialogRequest(msg)) {
                    BeginInvoke(new Action(delegate {
                        ShellFileDialog.Handle(_webView, this, msg);
                    }));
                }
            };

            // No popup window is ever created. Links to the local server's host and port load in
            // place, other http and https links open in the default browser, and any other scheme
            // is dropped.
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
                args.Handled = true;
                Uri target;
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target)) return;
                if (target.Host == "127.0.0.1" && target.Port == _server.Port) {
                    core.Navigate(target.AbsoluteUri);
                    return;
                }
                if (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) {
                    try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { }
                }
            };

            core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
                var kind = e.ProcessFailedKind;
                // Only browser or render process exits count as fatal; other failure kinds are
                // logged and otherwise ignored.
                bool fatal = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || kind == CoreWebView2ProcessFailedKind.RenderProcessExited;
                BootLog.Write("webview-failed kind=" + kind + " reason=" + e.Reason + " exit=" + e.ExitCode + " fatal=" + fatal);
                if (!fatal) return;
                BeginInvoke(new Action(delegate {
                    _failed = true;
                    SetStatus("界面进程异常。\r\n请关闭软件后重新打开。", true);
                    _wait.Visible = true;
                    _wait.BringToFront();
                }));
            };
        }

        /// <summary>
        /// The status text is set before the blocking message box, so the panel shows the same
        /// error after the box is dismissed.
        /// </summary>
        private void ShowStartupError(Exception ex) {
            _failed = true;
            string msg = ex == null ? "发生未知错误。" : ex.Message;
            BootLog.Write("boot-fail " + msg);
            SetStatus(msg, true);
            MessageBox.Show(msg, "dorreren", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Callable from any thread; a null text becomes an empty label, and the error flag picks
        /// the reddish color.
        /// </summary>
        private void SetStatus(string text, bool error) {
            if (InvokeRequired) {
                BeginInvoke(new Action(() => SetStatus(text, error)));
                return;
            }
            _status.ForeColor = error ? Color.FromArgb(232, 160, 150) : Color.FromArgb(168, 154, 134);
            _status.Text = text ?? "";
            if (_failed) {
                _wait.Visible = true;
            }
        }

        private static string TryGetWebView2Version() {
            try {
                string ver = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                if (!string.IsNullOrWhiteSpace(ver)) return ver;
            } catch { }

            string[] subkeys = new string[] {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };
            foreach (string subkey in subkeys) {
                try {
                    using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(subkey)) {
                        string pv = hklm == null ? null : hklm.GetValue("pv") as string;
                        if (!string.IsNullOrWhiteSpace(pv) && pv != "0.0.0.0") return pv;
                    }
                } catch { }
                try {
                    using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(subkey)) {
                        string pv = hkcu == null ? null : hkcu.GetValue("pv") as string;
                        if (!string.IsNullOrWhiteSpace(pv) && pv != "0.0.0.0") return pv;
                    }
                } catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null unless msedgewebview2.exe is actually present, which makes environment
        /// creation use the installed runtime.
        /// </summary>
        private string GetFixedWebView2Folder() {
            string folder = Path.Combine(_server.RootDirectory, "runtime", "webview2-fixed");
            if (!File.Exists(Path.Combine(folder, "msedgewebview2.exe"))) {
                return null;
            }
            return folder;
        }

        /// <summary>
        /// Candidates are checked in order and the first existing file wins; the last two look in a
        /// .tools folder one and two levels above RootDirectory.
        /// </summary>
        private string LocateWebView2Setup() {
            string[] candidates = new string[] {
                Path.Combine(_server.RootDirectory, "runtime", "webview2", "MicrosoftEdgeWebview2Setup.exe"),
                Path.Combine(_server.RootDirectory, "runtime", "MicrosoftEdgeWebview2Setup.exe"),
                Path.GetFullPath(Path.Combine(_server.RootDirectory, "..", ".tools", "webview2", "MicrosoftEdgeWebview2Setup.exe")),
                Path.GetFullPath(Path.Combine(_server.RootDirectory, "..", "..", ".tools", "webview2", "MicrosoftEdgeWebview2Setup.exe"))
            };
            foreach (string candidate in candidates) {
                if (File.Exists(candidate)) return candidate;
            }
            return string.Empty;
        }

        private void SetAdaptiveBounds() {
            // A 1366×768 area is assumed when there is no primary screen.
            Rectangle wa = Screen.PrimaryScreen == null ? new Rectangle(0, 0, 1366, 768) : Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920-wide work area gives 0.82×1920 = 1574. That lies between 800 and
            // 1600, so the width is 1574. The outer Min keeps the window within screens narrower
            // than 800.
            int width = Math.Min(wa.Width, Math.Max(800, Math.Min(1600, (int)(wa.Width * 0.82))));
            // Example: a 1040-high work area gives (int)(0.86×1040) = 894. That lies between 580
            // and 1000, so the height is 894.
            int height = Math.Min(wa.Height, Math.Max(580, Math.Min(1000, (int)(wa.Height * 0.86))));
            Size = new Size(width, height);
        }
    }
}
