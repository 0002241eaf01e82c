/*
 * Runs the real NodeServerManager against fixed local ports. It must start on 18631 and serve the
 * page, move to 18632 when a foreign service holds 18631, and shut down a leftover copy of itself
 * on 18631 within 8 seconds. The helpers read the session file from the temp folder and probe
 * /api/health. All tests share these ports and that file, so parallel test runs are disabled for
 * the whole assembly.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BellaRa.Tests
{
    public class NodeServerManagerTests
    {
        internal static string SessionFile(int port)
        {
            return Path.Combine(Path.GetTempPath(), "oblero_global_" + port + ".session");
        }

        private static string Get(string url)
        {
            using (var client = new WebClient()) return client.DownloadString(url);
        }

        /// <summary>
        /// Any WebException counts as silence, so a refused connection and an HTTP error status
        /// both give false.
        /// </summary>
        internal static bool Answers(int port)
        {
            try { Get("http://127.0.0.1:" + port + "/api/health"); return true; }
            catch (WebException) { return false; }
        }

        [Fact]
        public async Task StartsOnTheFirstPortServesThePageAndStops()
        {
            using (var server = new NodeServerManager())
            {
                await server.EnsureReadyAsync();
                Assert.Equal(18631, server.Port);
                Assert.Equal("http://127.0.0.1:18631/", server.AppUrl);
                Assert.Contains("<h1>dorreren</h1>", Get(server.AppUrl));
                Assert.True(File.Exists(SessionFile(18631)));
                server.Stop();
                Assert.False(Answers(18631));
                Assert.False(File.Exists(SessionFile(18631)));
            }
        }

        [Fact]
        public async Task ForeignServiceOnThePortMovesToTheNext()
        {
            using (var foreign = new HttpListener())
            {
                foreign.Prefixes.Add("http://127.0.0.1:18631/");
                foreign.Start();
                // Answers every request with a JSON body whose name differs, so the manager treats
                // 18631 as taken by someone else; GetContext throws once the listener is disposed,
                // and the empty catch then ends the thread.
                var answering = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext ctx = foreign.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes("{\"name\":\"other\"}");
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                });
                answering.IsBackground = true;
                answering.Start();
                using (var server = new NodeServerManager())
                {
                    await server.EnsureReadyAsync();
                    Assert.Equal(18632, server.Port);
                    Assert.Contains("<h1>dorreren</h1>", Get(server.AppUrl));
                }
                // Disposing the manager stopped its service on 18632 as well.
                Assert.False(Answers(18632));
            }
        }

        [Fact]
        public async Task LeftoverOwnServiceIsShutDownWithItsToken()
        {
            // This manager is never disposed; it plays a copy left behind by an earlier run that
            // still owns 18631 and the session file.
            var leftover = new NodeServerManager();
            await leftover.EnsureReadyAsync();
            int oldPid = SessionPid();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using (var server = new NodeServerManager())
            {
                await server.EnsureReadyAsync();
                // Refusing the token would cost 40 polls of 250 ms before the pid is killed.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
                Assert.Equal(18631, server.Port);
                Assert.NotEqual(oldPid, SessionPid());
                // GetProcessById throws ArgumentException when no process has that id, so the old
                // service process is gone.
                Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(oldPid));
            }
        }

        internal static int SessionPid()
        {
            // Takes the digits after the first "pid": in the session file for 18631; if that text
            // is absent, the group is empty and int.Parse throws.
            return int.Parse(Regex.Match(File.ReadAllText(SessionFile(18631)), "\"pid\":(\\d+)").Groups[1].Value);
        }
    }
}
