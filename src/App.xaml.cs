/*
 * Starts the application: applies the FtpWebRequest flag change and software-only rendering for
 * the whole process, then routes both kinds of unhandled exception to one handler. That handler
 * appends to a log under local application data and shows an error box. Only then is the main
 * window built from the command-line arguments, shown and possibly hidden, and the autostart entry
 * repaired.
 */
using System;
using System.Windows;

namespace FTPQuickLink
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            FtpCompat.EnableLegacyCwd();
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            this.DispatcherUnhandledException += OnDispatcherUnhandled;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandled;
            base.OnStartup(e);
            MainWindow w = new MainWindow(e.Args);
            w.Show();
            // StartHidden is read only after Show, so a hidden start still creates and shows the
            // window once before hiding it.
            if (w.StartHidden) w.Hide();
            ShellStartup.RepairIfStale();
        }

        void OnDispatcherUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowFatal(e.Exception);
            // Marking the exception handled keeps the dispatcher running after the message box,
            // instead of ending the process.
            e.Handled = true;
        }

        void OnDomainUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case null goes on and the generic
            // message is shown; this event cannot keep the process alive.
            ShowFatal(e.ExceptionObject as Exception);
        }

        static void ShowFatal(Exception ex)
        {
            // One try with an empty catch covers both steps, so a failure writing the log also
            // skips the message box and nothing escapes the handler.
            try {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FTPQuickLink");
                System.IO.Directory.CreateDirectory(dir);
                // Each entry is the time, the full exception text (or "null") and a "----"
                // separator line.
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "fatal.log"),
                    DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + (ex == null ? "null" : ex.ToString()) + Environment.NewLine + "----" + Environment.NewLine);
                string msg = ex == null ? "发生未知错误。" : ex.Message;
                MessageBox.Show("程序遇到问题：" + Environment.NewLine + Environment.NewLine + msg,
                    "轻连 FTP", MessageBoxButton.OK, MessageBoxImage.Error);
            } catch { }
        }
    }
}
