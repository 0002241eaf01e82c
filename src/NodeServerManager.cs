/*
 * Hosts a local Node server script as a hidden child process and settles it on a loopback port.
 * The constructor finds the program root and a node.exe. EnsureReadyAsync then tries three fixed
 * ports, probing /api/health on each to tell a free port, a server of ours (its body contains
 * HealthName) and any other server apart. A lingering server of ours is first asked over HTTP to
 * shut down, then killed by the pid in its temp session file, before a fresh child is started and
 * polled until healthy. An exit not caused by Stop or Dispose raises ProcessExitedUnexpectedly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BellaRa
{
    /// <summary>
    /// 把本地 Node 业务层作为子进程托管，而不是在壳内嵌入 Node 引擎。
    /// </summary>
    internal sealed class NodeServerManager : IDisposable
    {
        /// <summary>
        /// Serves both as the marker searched for in the health body and as the folder name of the
        /// child's log directory under local application data.
        /// </summary>
        private const string HealthName = "无极魔方全球版";
        /// <summary>
        /// Tried in this order; the first port that ends with a healthy child of ours is kept in
        /// Port.
        /// </summary>
        private static readonly int[] PortCandidates = { 18631, 18632, 18633 };

        /// <summary>
        /// The child owned by this instance, or null; DetachProcess clears it together with
        /// _exitedHandler.
        /// </summary>
        private Process _nodeProcess;
        private EventHandler _exitedHandler;
        /// <summary>
        /// True only while Stop runs, so the Exited callback caused by a deliberate kill is not
        /// reported as unexpected.
        /// </summary>
        private bool _stopping;
        private bool _disposed;

        public int Port { get; private set; }
        /// <summary>
        /// Port changes while EnsureReadyAsync tries candidates, so this URL is only meaningful
        /// after that call succeeds.
        /// </summary>
        public string AppUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string RootDirectory { get; private set; }
        public string NodePath { get; private set; }
        public event EventHandler ProcessExitedUnexpectedly;

        public NodeServerManager()
        {
            Port = PortCandidates[0];
            // Throws DirectoryNotFoundException when no root is found, so construction itself can
            // fail.
            RootDirectory = LocateRoot(AppDomain.CurrentDomain.BaseDirectory);
            // May be empty; EnsureReadyAsync rejects that case.
            NodePath = LocateNode(RootDirectory);
        }

        public async Task EnsureReadyAsync()
        {
            if (_disposed) throw new ObjectDisposedException("NodeServerManager");
            string serverJs = Path.Combine(RootDirectory, "server", "index.js");
            if (!File.Exists(serverJs)) throw new FileNotFoundException("缺少程序文件，请使用完整的程序目录。", serverJs);
            if (string.IsNullOrEmpty(NodePath) || !File.Exists(NodePath)) throw new FileNotFoundException("缺少运行组件，请使用完整的程序目录。");

            // Holds only the last exception; a port that is merely refused (false) leaves it
            // untouched.
            Exception ownStartError = null;
            foreach (int candidate in PortCandidates)
            {
                try
                {
                    if (await TryPreparePortAsync(candidate, serverJs).ConfigureAwait(false))
                    {
                        Port = candidate;
                        BootLog.Write("engine-ok port=" + candidate);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ownStartError = ex;
                    // Kills any half-started child before the next candidate, so two children are
                    // never left running.
                    DetachProcess(true);
                }
            }
            // The port list in these messages is literal text and does not follow PortCandidates.
            if (ownStartError != null) throw new InvalidOperationException("本地服务未能启动（已尝试端口 18631/18632/18633）：" + ownStartError.Message, ownStartError);
            throw new InvalidOperationException("本地服务未能启动（已尝试端口 18631/18632/18633）。");
        }

        /// <summary>
        /// True means a child of ours is started and healthy on this port; false means move on to
        /// the next port. Port keeps the candidate under trial.
        /// </summary>
        private async Task<bool> TryPreparePortAsync(int port, string serverJs)
        {
            Port = port;
            HealthKind health = await ProbeHealthAsync(port).ConfigureAwait(false);
            if (health == HealthKind.Ours)
            {
                TryRequestShutdown(port);
                // Waits up to 40 × 250 ms, about 10 s, for the old server to stop answering.
                for (int i = 0; i < 40; i++)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    health = await ProbeHealthAsync(port).ConfigureAwait(false);
                    if (health == HealthKind.None) break;
                }
                // The final probe decides: None starts a child, Foreign gives the port up, and a
                // server still of ours is killed by pid.
                health = await ProbeHealthAsync(port).ConfigureAwait(false);
                if (health == HealthKind.None) return await StartOwnProcessAsync(port, serverJs).ConfigureAwait(false);
                if (health != HealthKind.Ours) return false;
                // Without a session pid that names a node process, the port is abandoned.
                if (!TryKillStaleSessionProcess(port)) return false;
                // A second wait of up to 20 × 250 ms, about 5 s, after the kill.
                for (int i = 0; i < 20; i++)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                    health = await ProbeHealthAsync(port).ConfigureAwait(false);
                    if (health == HealthKind.None) break;
                }
                health = await ProbeHealthAsync(port).ConfigureAwait(false);
                if (health != HealthKind.None) return false;
                return await StartOwnProcessAsync(port, serverJs).ConfigureAwait(false);
            }
            // Foreign, a 200 answer without the marker, is left alone; None means nothing usable
            // answered, so the port is treated as free.
            if (health == HealthKind.Foreign) return false;
            return await StartOwnProcessAsync(port, serverJs).ConfigureAwait(false);
        }

        private async Task<bool> StartOwnProcessAsync(int port, string serverJs)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = NodePath;
            // Caps the V8 heap at 4096 MB; the script path is quoted so spaces in it survive.
            psi.Arguments = "--max-old-space-size=4096 " + Quote(serverJs);
            psi.WorkingDirectory = RootDirectory;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The child receives the chosen port and two flags set to 1; the log directory is
            // added only when local application data resolves.
            psi.EnvironmentVariables["OBLERO_PROC_NO_OPEN"] = "1";
            psi.EnvironmentVariables["OBLERO_PROC_DESKTOP_SHELL"] = "1";
            psi.EnvironmentVariables["OBLERO_PROC_PORT"] = port.ToString();
            if (!string.IsNullOrEmpty(localApp)) psi.EnvironmentVariables["OBLERO_PROC_LOG_DIR"] = Path.Combine(localApp, HealthName, "logs");
            try
            {
                _nodeProcess = Process.Start(psi);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法启动本地服务：" + ex.Message, ex);
            }
            // Process.Start can return null without throwing.
            if (_nodeProcess == null) throw new InvalidOperationException("无法启动本地服务：进程创建失败。");
            AttachExitedWatch(_nodeProcess);
            // 720 polls spaced 250 ms apart; each probe can itself wait up to 1.5 s on its
            // timeouts.
            for (int i = 0; i < 720; i++) // 最长 3 分钟：首次安装或杀毒首遇较慢时不误判失败。
            {
                // Checking for exit before each probe makes a crashed child fail at once instead
                // of after the full wait.
                if (_nodeProcess.HasExited)
                {
                    // No kill is needed, since the process has already exited.
                    DetachProcess(false);
                    throw new InvalidOperationException("本地服务进程意外退出，请关闭软件后重新打开。");
                }
                if (await IsReadyAsync(port).ConfigureAwait(false)) return true;
                await Task.Delay(250).ConfigureAwait(false);
            }
            // Kills the unresponsive child so the next port starts from a clean state.
            DetachProcess(true);
            throw new TimeoutException("本地服务未能在 3 分钟内就绪，请关闭软件后重新打开。");
        }

        private void AttachExitedWatch(Process proc)
        {
            try
            {
                // Exited only fires with EnableRaisingEvents set; a failure here is swallowed and
                // leaves the child unwatched.
                proc.EnableRaisingEvents = true;
                // Stored so DetachProcess can remove the same delegate.
                _exitedHandler = OnOwnedProcessExited;
                proc.Exited += _exitedHandler;
            }
            catch { }
        }

        private void OnOwnedProcessExited(object sender, EventArgs e)
        {
            if (_stopping || _disposed) return;
            BootLog.Write("engine-exit");
            // Copying to a local keeps a handler removed on another thread from becoming null
            // between the check and the call.
            EventHandler h = ProcessExitedUnexpectedly;
            if (h != null) h.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// First asks the server on Port to shut down over HTTP, then force-kills the owned child.
        /// This also works when no child was started, because DetachProcess returns early on null.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            try { TryRequestShutdown(Port); }
            catch { }
            DetachProcess(true);
            _stopping = false;
        }

        private void DetachProcess(bool kill)
        {
            // Swapping the field to null first means repeated or re-entrant calls find nothing to
            // detach.
            Process proc = _nodeProcess;
            _nodeProcess = null;
            if (proc == null) return;
            try
            {
                if (_exitedHandler != null)
                {
                    try { proc.Exited -= _exitedHandler; } catch { }
                    _exitedHandler = null;
                }
            }
            catch { }
            if (kill)
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                        // Waits at most 4 s; the handle is disposed either way.
                        proc.WaitForExit(4000);
                    }
                }
                catch { }
            }
            try { proc.Dispose(); }
            catch { }
        }

        public void Dispose()
        {
            // Makes Dispose idempotent; a second call does nothing.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }

        private void TryRequestShutdown(int port)
        {
            try
            {
                // The session token is appended only when the session file yields one; the request
                // is posted whatever the outcome.
                string token = ReadSessionToken(port);
                string url = "http://127.0.0.1:" + port + "/api/shutdown?force=1&immediate=1";
                if (!string.IsNullOrEmpty(token)) url += "&token=" + Uri.EscapeDataString(token);
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = 1500;
                req.ReadWriteTimeout = 1500;
                req.Proxy = null;
                req.KeepAlive = false;
                req.ContentLength = 0;
                // The response is disposed unread, because only the delivery of the request
                // matters.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) { }
            }
            catch { /* 旧引擎不支持 API、已退出或服务尚未监听时都继续常规结束流程 */ }
        }

        private static string ReadSessionToken(int port)
        {
            try
            {
                // The session file is named by port in the temp directory, e.g. port 18632 gives
                // oblero_global_18632.session.
                string p = Path.Combine(Path.GetTempPath(), "oblero_global_" + port + ".session");
                if (!File.Exists(p)) return string.Empty;
                string t = File.ReadAllText(p, Encoding.UTF8);
                // A regex is used instead of a JSON parser: {"token": "abc"} yields abc, while an
                // empty token value fails to match and gives an empty string.
                Match m = Regex.Match(t, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : string.Empty;
            }
            catch { return string.Empty; }
        }

        // 兜底：读会话凭据文件里引擎自己登记的 pid，并校验它确是 node
        // 进程后再结束。失败一律吞掉，不影响原有“换端口 + 重启服务”的兜底流程。
        private static int ReadSessionPid(int port)
        {
            try
            {
                string p = Path.Combine(Path.GetTempPath(), "oblero_global_" + port + ".session");
                if (!File.Exists(p)) return 0;
                string t = File.ReadAllText(p, Encoding.UTF8);
                // Captures only digits, so a pid written as a string does not match and 0 is
                // returned.
                Match m = Regex.Match(t, "\"pid\"\\s*:\\s*(\\d+)");
                int pid;
                return m.Success && int.TryParse(m.Groups[1].Value, out pid) ? pid : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns true only after killing a process named node; the name check skips a pid that
        /// now belongs to another program.
        /// </summary>
        private static bool TryKillStaleSessionProcess(int port)
        {
            int pid = ReadSessionPid(port);
            if (pid <= 0) return false;
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    // ProcessName carries no .exe suffix, so this compares against plain node.
                    if (!string.Equals(p.ProcessName, "node", StringComparison.OrdinalIgnoreCase))
                    {
                        BootLog.Write("stale-pid-skip port=" + port + " pid=" + pid + " name=" + p.ProcessName);
                        return false;
                    }
                    BootLog.Write("stale-pid-kill port=" + port + " pid=" + pid);
                    p.Kill();
                    p.WaitForExit(4000);
                    return true;
                }
            }
            catch (Exception ex)
            {
                BootLog.Write("stale-pid-fail port=" + port + " pid=" + pid + " " + ex.Message);
                return false;
            }
        }

        private static async Task<HealthKind> ProbeHealthAsync(int port)
        {
            string body = await RequestBodyAsync("http://127.0.0.1:" + port + "/api/health", "GET").ConfigureAwait(false);
            // Null stands for no listener, a timeout, a non-200 status or any other error.
            if (body == null) return HealthKind.None;
            // An ordinal substring test; a 200 reply with no stream gives an empty body and is
            // classed Foreign.
            return body.IndexOf(HealthName, StringComparison.Ordinal) >= 0 ? HealthKind.Ours : HealthKind.Foreign;
        }

        private static async Task<bool> IsReadyAsync(int port)
        {
            return await ProbeHealthAsync(port).ConfigureAwait(false) == HealthKind.Ours;
        }

        private static Task<string> RequestBodyAsync(string url, string method)
        {
            // Runs the blocking HttpWebRequest on the thread pool so awaiting callers are not
            // blocked; each call can hold a pool thread for up to about 3 s.
            return Task.Run(delegate()
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = method;
                    req.Timeout = 1500;
                    req.ReadWriteTimeout = 1500;
                    // No proxy keeps loopback calls off any system proxy; no keep-alive makes each
                    // probe open a fresh connection.
                    req.Proxy = null;
                    req.KeepAlive = false;
                    if (method == "POST") req.ContentLength = 0;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // GetResponse throws on error statuses, so this check handles other
                        // success codes such as 204.
                        if (resp.StatusCode != HttpStatusCode.OK) return null;
                        using (Stream s = resp.GetResponseStream())
                        {
                            if (s == null) return string.Empty;
                            using (var sr = new StreamReader(s, Encoding.UTF8)) { return sr.ReadToEnd(); }
                        }
                    }
                }
                catch { return null; }
            });
        }

        private enum HealthKind { None, Ours, Foreign }

        private static string LocateRoot(string startDirectory)
        {
            var d = new DirectoryInfo(Path.GetFullPath(startDirectory));
            // Climbs up to 8 levels, starting with the base directory itself; e.g.
            // root/bin/Release matches at i = 2.
            for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
            {
                // Both server/index.js and public/index.html must be present for a directory to
                // count as the root.
                if (File.Exists(Path.Combine(d.FullName, "server", "index.js")) && File.Exists(Path.Combine(d.FullName, "public", "index.html")))
                    return d.FullName;
            }
            throw new DirectoryNotFoundException("找不到完整程序目录。请使用安装包或免安装压缩包里的程序。");
        }

        private static string LocateNode(string root)
        {
            // A node runtime bundled under the root comes first, then .tools one or two levels
            // above the root.
            string[] candidates = {
                Path.Combine(root, "runtime", "node", "node.exe"),
                Path.GetFullPath(Path.Combine(root, "..", ".tools", "node", "node.exe")),
                Path.GetFullPath(Path.Combine(root, "..", "..", ".tools", "node", "node.exe"))
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return string.Empty;
        }

        private static string Quote(string value)
        {
            // Null becomes an empty quoted string, and inner double quotes are escaped with a
            // backslash.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
