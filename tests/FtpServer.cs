using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FTPQuickLink.Tests {
    /// <summary>
    /// Debian's pyftpdlib on a free loopback port, serving a temporary folder. The XDG folders
    /// point into the same temporary tree, so settings and credentials stay away from the real
    /// user folders; Mono reads HOME (and so its registry) once at start, which is why the
    /// README's test command gives the test host a HOME of its own.
    /// </summary>
    public sealed class FtpServer : IDisposable {
        public const string User = "tester";
        public const string Password = "s3cret";

        readonly string temp;
        readonly Process process;

        public int Port { get; private set; }
        public string Root { get; private set; }

        public FtpServer() {
            temp = Path.Combine(Path.GetTempPath(), "ftpq-tests-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(temp, "server");
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -w -d \"" + Root + "\" -u " + User + " -P " + Password);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            process = Process.Start(psi);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor(delegate {
                try {
                    using (TcpClient c = new TcpClient()) c.Connect(IPAddress.Loopback, Port);
                    return true;
                } catch (SocketException) {
                    return false;
                }
            }, "pyftpdlib did not start");
        }

        public string Url(string path) {
            return "ftp://127.0.0.1:" + Port + path;
        }

        public string Disk(string relative) {
            return Path.Combine(Root, relative);
        }

        /// <summary>
        /// A file's text on the server's disk, or null while it is missing (an atomic upload moves
        /// the old file aside for a moment).
        /// </summary>
        public string Text(string relative) {
            try {
                return File.ReadAllText(Disk(relative));
            } catch (IOException) {
                return null;
            }
        }

        /// <summary>
        /// A fresh local folder under the temporary tree.
        /// </summary>
        public string LocalDir() {
            string dir = Path.Combine(temp, "local", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static FtpOperation Op() {
            return new FtpOperation(CancellationToken.None);
        }

        /// <summary>
        /// Polls the condition for at most 20 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what) {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition()) {
                if (sw.ElapsedMilliseconds > 20000) Assert.Fail("timed out: " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose() {
            try { process.Kill(); } catch { }
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<FtpServer> { }
}
