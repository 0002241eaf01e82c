/*
 * Keeps a single running copy of the desktop shell by means of a named pipe. The first instance
 * runs a background thread that serves the pipe and calls an activation callback whenever it
 * receives the text activate. A later instance calls NotifyExistingInstance to send that text and
 * learn whether a running copy accepted it. An activation that arrives before SetActivate is
 * remembered and runs as soon as a callback is set. Dispose cancels the loop and connects once to
 * release the waiting listener.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BellaRa
{
    /// <summary>桌面外壳单实例：保证同一台电脑上只运行一个“dorreren”。</summary>
    internal sealed class SingleInstance : IDisposable
    {
        /// <summary>
        /// The client and the server must use exactly this name. Changing it on only one side
        /// breaks the handshake.
        /// </summary>
        private const string PipeName = "ObleroGlobalMofang.DesktopShell.v1";
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private Action _activate;
        /// <summary>
        /// Records an activation that arrived while no callback was set, so that request is not
        /// lost.
        /// </summary>
        private bool _pendingActivate;
        private Thread _thread;

        public void Start()
        {
            _thread = new Thread(ListenLoop);
            _thread.IsBackground = true;
            _thread.Name = "BellaRa.ActivationPipe";
            _thread.Start();
        }

        /// <summary>
        /// Installs or replaces the callback. If an activation is pending, it runs once right away
        /// on the calling thread, outside the lock.
        /// </summary>
        public void SetActivate(Action activate)
        {
            bool run = false;
            lock (_gate)
            {
                _activate = activate;
                if (_pendingActivate && _activate != null)
                {
                    _pendingActivate = false;
                    run = true;
                }
            }
            if (run) InvokeActivate();
        }

        /// <summary>
        /// Returns true once a server accepts the message, or false after about eight seconds
        /// without one. Each attempt waits up to 1200 ms, or less near the deadline but never under
        /// 200 ms. With 500 ms left it waits 500, and with 100 ms left it waits 200. A failed
        /// attempt sleeps 250 ms before retrying.
        /// </summary>
        public static bool NotifyExistingInstance()
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None))
                    {
                        int remaining = (int)Math.Max(200, (deadline - DateTime.UtcNow).TotalMilliseconds);
                        client.Connect(Math.Min(1200, remaining));
                        byte[] bytes = Encoding.UTF8.GetBytes("activate");
                        client.Write(bytes, 0, bytes.Length);
                        client.Flush();
                        return true;
                    }
                }
                catch
                {
                    Thread.Sleep(250);
                }
            }
            return false;
        }

        private void ListenLoop()
        {
            while (!_cancel.IsCancellationRequested)
            {
                try
                {
                    // Allows one server instance at a time and recreates it after each connection,
                    // so each pass of the loop serves exactly one client.
                    using (var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        // Blocks until a client connects. Dispose makes its own dummy connection
                        // to wake this call, so the cancel check below can end the loop.
                        server.WaitForConnection();
                        if (_cancel.IsCancellationRequested) break;
                        using (var reader = new StreamReader(server, Encoding.UTF8, false, 128, true))
                        {
                            // Reads until the client closes its end, so the message is the whole
                            // payload. The leaveOpen flag leaves closing the pipe to the outer
                            // using.
                            string message = reader.ReadToEnd();
                            if (string.Equals(message, "activate", StringComparison.OrdinalIgnoreCase))
                                RequestActivate();
                        }
                    }
                }
                catch
                {
                    // A pipe error restarts the loop with a new server unless shutdown was
                    // requested.
                    if (_cancel.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// Runs on the listener thread, and the callback is invoked there too. Any UI work inside
        /// the callback must be marshalled by the callback itself.
        /// </summary>
        private void RequestActivate()
        {
            bool run = false;
            lock (_gate)
            {
                // With no callback yet, the request is parked for SetActivate to replay, and
                // repeated requests collapse into one.
                if (_activate != null) run = true; else _pendingActivate = true;
            }
            if (run) InvokeActivate();
        }

        private void InvokeActivate()
        {
            Action action;
            lock (_gate) action = _activate;
            if (action == null) return;
            // Callback exceptions are swallowed so they reach neither the listener loop nor the
            // caller of SetActivate.
            try { action(); } catch { }
        }

        public void Dispose()
        {
            _cancel.Cancel();
            try
            {
                // A throwaway connection unblocks WaitForConnection. Its errors are ignored
                // because the listener may already have stopped.
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    client.Connect(100);
            }
            catch { }
            // Waits at most half a second. The listener is a background thread, so it will not
            // keep the process alive if it has not finished.
            if (_thread != null && _thread.IsAlive) _thread.Join(500);
            _cancel.Dispose();
        }
    }
}
