using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BellaRa.Tests
{
    /// <summary>
    /// Opens MainForm as Program.Main does, on one UI thread that all tests share: Mono posts every
    /// await continuation to the first thread that ran a message loop.
    /// </summary>
    internal sealed class RunningShell : IDisposable
    {
        /// <summary>
        /// Created once for the whole run; the hidden control exists only so that Invoke has a
        /// handle on that thread.
        /// </summary>
        private static readonly Control Ui = StartUiThread();
        /// <summary>
        /// Set on the UI thread by FormClosed but read from the test thread without Invoke.
        /// </summary>
        private volatile bool _closed;
        public MainForm Form;

        private static Control StartUiThread()
        {
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                // The handle must exist before ready is set, or the first Invoke from the test
                // thread would throw.
                ui.CreateControl();
                ready.Set();
                // With no form, this loop never ends, so the thread keeps pumping between tests;
                // IsBackground still lets the process exit.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            return ui;
        }

        public RunningShell()
        {
            Ui.Invoke(new Action(() =>
            {
                Form = new MainForm();
                Form.FormClosed += delegate { _closed = true; };
                Form.Show();
            }));
            // The constructor returns only once the form shows its web view, so every test starts
            // after the workbench has opened.
            WaitFor(() => WebView.Visible, "the workbench never opened");
        }

        public WebView2 WebView { get { return Private<WebView2>("_webView"); } }
        public string Page { get { return OnUi(() => WebView.Controls[0].Text); } }
        public bool Closed { get { return _closed; } }

        public T Private<T>(string field)
        {
            // A renamed field makes GetField return null, and this line then throws
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public T OnUi<T>(Func<T> read)
        {
            return (T)Ui.Invoke(read);
        }

        /// <summary>The page's side: a line typed into the stand-in's input box.</summary>
        public void PageSends(string line)
        {
            // Calls FromPage directly instead of typing into the input box, and does so on the UI
            // thread, where its events are raised.
            Ui.Invoke(new Action(() => WebView.CoreWebView2.FromPage(line)));
        }

        public Form WaitForDialog()
        {
            Form dialog = null;
            // Any open form other than the main window counts as the dialog, so this relies on the
            // file dialog being listed in Application.OpenForms.
            WaitFor(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form)) != null, "no file dialog showed");
            return dialog;
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                // The condition runs on the UI thread, so it may touch controls; it is retried
                // every 100 ms until 20 seconds pass, and then Assert.Fail throws.
                if (OnUi(condition)) return;
                Thread.Sleep(100);
            }
            Assert.Fail(what);
        }

        public void Dispose()
        {
            if (!Closed) Ui.Invoke(new Action(Form.Close));
        }
    }

    public class MainFormTests
    {
        [Fact]
        public void OpensTheWorkbenchWithThePage()
        {
            using (var shell = new RunningShell())
            {
                Assert.False(shell.OnUi(() => shell.Private<Panel>("_wait").Visible));
                Assert.Contains("<h1>dorreren</h1>", shell.Page);
            }
        }

        [Fact]
        public void QuitClosesTheWindowAndStopsTheService()
        {
            using (var shell = new RunningShell())
            {
                shell.PageSends("quit");
                shell.WaitFor(() => shell.Closed, "quit did not close the window");
                // Port 18631 goes silent and its session file is gone, so quitting stopped the
                // service as well.
                Assert.False(NodeServerManagerTests.Answers(18631));
                Assert.False(File.Exists(NodeServerManagerTests.SessionFile(18631)));
            }
        }

        [Fact]
        public void SaveAsShowsTheDialogAndPostsTheChosenPath()
        {
            using (var shell = new RunningShell())
            {
                shell.PageSends("{\"type\":\"save-as\",\"id\":\"7\",\"suggestedName\":\"报表.csv\"}");
                Form dialog = shell.WaitForDialog();
                shell.OnUi(() => { ((IButtonControl)dialog.AcceptButton).PerformClick(); return true; });
                shell.WaitFor(() => shell.Page.Contains("dialog-result"), "no dialog-result was posted");
                // The reply lands in the page text, so it is matched there: id 7, not cancelled,
                // and the quoted filePath captured in group 1.
                Match reply = Regex.Match(shell.Page, "\\{\"type\":\"dialog-result\",\"id\":\"7\",\"cancelled\":false,\"filePath\":\"([^\"]*)\"\\}");
                Assert.True(reply.Success, shell.Page);
                Assert.EndsWith("报表.csv", reply.Groups[1].Value);
            }
        }

        [Fact]
        public void SecondRequestWhileADialogIsOpenIsBusyAndCancelIsReported()
        {
            using (var shell = new RunningShell())
            {
                shell.PageSends("{\"type\":\"open-files\",\"id\":\"1\",\"multiple\":true}");
                Form dialog = shell.WaitForDialog();
                // Sent while the first dialog is still open, this request is answered at once as
                // busy, and id 1 stays unanswered until that dialog is cancelled.
                shell.PageSends("{\"type\":\"save-as\",\"id\":\"2\"}");
                shell.WaitFor(() => shell.Page.Contains("\"id\":\"2\""), "the second request got no answer");
                Assert.Contains("{\"type\":\"dialog-result\",\"id\":\"2\",\"cancelled\":true,\"busy\":true,\"error\":\"已有文件窗口打开\"}", shell.Page);
                shell.OnUi(() => { ((IButtonControl)dialog.CancelButton).PerformClick(); return true; });
                shell.WaitFor(() => shell.Page.Contains("\"id\":\"1\""), "the cancel was not reported");
                Assert.Contains("{\"type\":\"dialog-result\",\"id\":\"1\",\"cancelled\":true}", shell.Page);
            }
        }

        [Fact]
        public void NewWindowForTheAppItselfNavigatesInPlace()
        {
            using (var shell = new RunningShell())
            {
                // The app's own address opens in the same view instead of a new window, so the
                // health answer becomes the shown page.
                shell.PageSends("open http://127.0.0.1:18631/api/health");
                shell.WaitFor(() => shell.Page.Contains("无极魔方全球版"), "the address was not opened in place");
                Assert.True(shell.OnUi(() => shell.WebView.Visible));
            }
        }

        [Fact]
        public void FailedNavigationShowsTheLoadFailure()
        {
            using (var shell = new RunningShell())
            {
                shell.PageSends("open http://127.0.0.1:18631/missing");
                shell.WaitFor(() => shell.Private<Label>("_status").Text.StartsWith("界面加载失败"), "the failure was not shown");
                Assert.True(shell.OnUi(() => shell.Private<Panel>("_wait").Visible && !shell.WebView.Visible));
            }
        }

        [Fact]
        public void SecondLaunchBringsTheWindowBack()
        {
            using (var shell = new RunningShell())
            using (var listener = new SingleInstance())
            {
                listener.Start();
                listener.SetActivate(shell.Form.ActivateFromSecondLaunch);
                // With the form hidden, NotifyExistingInstance from this same process plays the
                // second launch.
                shell.OnUi(() => { shell.Form.Hide(); return true; });
                Assert.True(SingleInstance.NotifyExistingInstance());
                shell.WaitFor(() => shell.Form.Visible, "the window did not come back");
            }
        }

        [Fact]
        public void KilledServiceShowsDisconnected()
        {
            using (var shell = new RunningShell())
            {
                int pid = NodeServerManagerTests.SessionPid();
                // Kills the service process named in the session file, behind the manager's back.
                Process.GetProcessById(pid).Kill();
                shell.WaitFor(() => shell.Private<Label>("_status").Text.StartsWith("本地服务已断开"), "the disconnect was not shown");
                Assert.True(shell.OnUi(() => shell.Private<Panel>("_wait").Visible));
            }
        }
    }
}
