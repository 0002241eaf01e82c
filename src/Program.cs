/*
 * Runs the desktop shell as a single instance by using a named mutex to decide whether this
 * process owns the session. A later launch calls SingleInstance.NotifyExistingInstance, shows an
 * information box only if that returns false, and exits with 0. The owning process registers
 * fatal-error handlers, starts the SingleInstance listener, creates MainForm, passes it the form's
 * activation callback and runs the message loop, returning 0 on close or 1 on a caught exception.
 */
using System;
using System.Windows.Forms;

namespace BellaRa
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current Windows session, so launches in other
        /// user sessions are not treated as duplicates.
        /// </summary>
        private const string MutexName = @"Local\ObleroGlobalMofang.DesktopShell.v1";
        internal const string ProductName = "无极魔方全球版";

        [STAThread]
        private static int Main()
        {
            BootLog.Write("boot-start");
            BootLog.Write("main-entry");
            BootLog.Write("build=1.0.14");
            bool singleInstanceCreated;
            // Passing true for initial ownership means the first process holds the mutex until
            // this using block ends.
            using (var singleMutex = new System.Threading.Mutex(true, MutexName, out singleInstanceCreated))
            {
                if (!singleInstanceCreated)
                {
                    BootLog.Write("second-instance");
                    if (!SingleInstance.NotifyExistingInstance())
                    {
                        MessageBox.Show("无极魔方全球版正在启动，请稍候再打开。", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // ThreadException catches exceptions on the UI thread, and UnhandledException
                // catches those from other threads; both must be registered before
                // Application.Run.
                Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs args)
                {
                    ShowFatal(args.Exception);
                };
                AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs args)
                {
                    ShowFatal(args.ExceptionObject as Exception);
                };

                try
                {
                    using (var singleInstance = new SingleInstance())
                    {
                        singleInstance.Start();
                        using (var form = new MainForm())
                        {
                            singleInstance.SetActivate(form.ActivateFromSecondLaunch);
                            Application.Run(form);
                        }
                    }
                    BootLog.Write("window-closed");
                    return 0;
                }
                catch (Exception ex)
                {
                    ShowFatal(ex);
                    return 1;
                }
            }
        }

        private static void ShowFatal(Exception ex)
        {
            // The value is null when UnhandledException reports an object that is not an
            // Exception, so a fixed message is used instead.
            var detail = ex == null ? "发生未知错误。" : ex.Message;
            BootLog.Write("boot-fail " + detail);
            MessageBox.Show("无极魔方全球版启动失败：\r\n" + detail, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
