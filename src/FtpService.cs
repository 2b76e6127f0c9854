using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace FTPQuickLink {
    sealed class FtpEntry {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// DateTime.MinValue when the listing gives no time.
        /// </summary>
        public DateTime Modified { get; set; }
    }

    sealed class FtpListResult {
        public readonly List<FtpEntry> Entries = new List<FtpEntry>();
        public string RawListing;
    }

    public sealed class FtpException : Exception {
        public FtpException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class FtpCredential {
        public string UserName;
        public string Password;
    }

    /// <summary>
    /// Cancelled by Cancel() or by the token, whichever comes first.
    /// </summary>
    sealed class FtpOperation {
        readonly CancellationToken token;
        volatile bool cancelled;

        public FtpOperation(CancellationToken token) {
            this.token = token;
        }

        public bool IsCancelled { get { return cancelled || token.IsCancellationRequested; } }

        public void Cancel() {
            cancelled = true;
        }

        public void ThrowIfCancelled() {
            if (IsCancelled) throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// One FtpWire connection per call, disposed at the end. FtpException messages from the wire
    /// pass through unchanged, because MainWindow shows them to the user.
    /// </summary>
    static class FtpService {
        static readonly Regex UnixLine = new Regex(
            @"^([bcdlps-])\S*\s+.*?(\d+)\s+([A-Za-z]{3})\s+(\d{1,2})\s+(\d{1,2}:\d{2}|\d{4})\s(.+)$");
        static readonly Regex IisLine = new Regex(
            @"^(\d{1,2}-\d{1,2}-\d{2,4})\s+(\d{1,2}:\d{2}\s*[AaPp][Mm])\s+(<DIR>|\d+)\s+(.+)$");

        public static FtpListResult ListDirectory(string url, string user, string password, string encoding, FtpOperation op) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            using (FtpWire wire = Open(info, user, password, encoding, op)) {
                return wire.List(info.RemotePath);
            }
        }

        public static void DownloadFile(string url, string user, string password, string localPath,
                                        FtpOperation op, Action<long, long> progress) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            string dir, name;
            SplitFile(info, out dir, out name);
            using (FtpWire wire = Open(info, user, password, "auto", op)) {
                UploadProbe probe = SafeUpload.Probe(wire, dir, name);
                long total = probe.Exists ? probe.Entry.Size : 0;
                wire.Download(dir, name, localPath, Progress(op, progress, total));
            }
        }

        public static void UploadFile(string localPath, string url, string user, string password,
                                      FtpOperation op, Action<long, long> progress) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            string dir, name;
            SplitFile(info, out dir, out name);
            long total = new FileInfo(localPath).Length;
            using (FtpWire wire = Open(info, user, password, "auto", op)) {
                wire.Upload(dir, name, localPath, Progress(op, progress, total));
            }
        }

        public static void MakeDirectory(string url, string user, string password, FtpOperation op) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            using (FtpWire wire = OpenPinned(info, user, password, op)) {
                wire.MakeDirectory(info.RemotePath.TrimEnd('/'));
            }
        }

        public static void Rename(string url, string newName, string user, string password, FtpOperation op) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            using (FtpWire wire = OpenPinned(info, user, password, op)) {
                wire.Rename(info.RemotePath.TrimEnd('/'), newName);
            }
        }

        public static void DeleteEntry(string url, bool isDirectory, string user, string password, FtpOperation op) {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            using (FtpWire wire = OpenPinned(info, user, password, op)) {
                string path = info.RemotePath.TrimEnd('/');
                if (isDirectory) wire.RemoveDirectory(path);
                else wire.DeleteFile(path);
            }
        }

        public static FtpWire Open(FtpConnectionInfo info, string user, string password, string encoding, FtpOperation op) {
            if (op != null) op.ThrowIfCancelled();
            FtpWire wire = new FtpWire(info.Host, info.Port, user, password, encoding);
            try {
                wire.Connect();
            } catch {
                wire.Dispose();
                throw;
            }
            return wire;
        }

        /// <summary>
        /// These commands send a path with no listing of their own, so the parent folder is listed
        /// first to pin the path encoding, as Download does before RETR. A failed listing is
        /// ignored; the command itself then reports the error.
        /// </summary>
        static FtpWire OpenPinned(FtpConnectionInfo info, string user, string password, FtpOperation op) {
            FtpWire wire = Open(info, user, password, "auto", op);
            try { wire.List(UrlHelper.ParentPath(info.RemotePath)); } catch { }
            return wire;
        }

        /// <summary>
        /// A file's address parses to "/dir/name/"; the final '/' is dropped before the split.
        /// </summary>
        public static void SplitFile(FtpConnectionInfo info, out string dir, out string name) {
            string path = info.RemotePath.TrimEnd('/');
            int si = path.LastIndexOf('/');
            dir = path.Substring(0, si + 1);
            name = path.Substring(si + 1);
        }

        /// <summary>
        /// Checked on every chunk, so a cancel stops the transfer between two chunks.
        /// </summary>
        static Action<long> Progress(FtpOperation op, Action<long, long> progress, long total) {
            return delegate(long done) {
                if (op != null) op.ThrowIfCancelled();
                if (progress != null) progress(done, total);
            };
        }

        /// <summary>
        /// Reads one LIST line in the Unix "ls -l" form or the Windows/IIS form. Blank lines,
        /// "total N" and anything else unreadable give null.
        /// </summary>
        public static FtpEntry ParseLine(string line) {
            if (string.IsNullOrEmpty(line) || line.Trim().Length == 0) return null;
            Match m = UnixLine.Match(line);
            if (m.Success) {
                DateTime modified;
                if (!UnixTime(m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, out modified)) return null;
                FtpEntry e = new FtpEntry();
                e.IsDirectory = m.Groups[1].Value == "d";
                e.Size = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                e.Modified = modified;
                e.Name = m.Groups[6].Value;
                if (m.Groups[1].Value == "l") {
                    int arrow = e.Name.IndexOf(" -> ", StringComparison.Ordinal);
                    if (arrow > 0) e.Name = e.Name.Substring(0, arrow);
                }
                return e;
            }
            m = IisLine.Match(line);
            if (m.Success) {
                DateTime modified;
                string stamp = m.Groups[1].Value + " " + m.Groups[2].Value.Replace(" ", "").ToUpperInvariant();
                string[] formats = { "M-d-yy h:mmtt", "M-d-yyyy h:mmtt" };
                if (!DateTime.TryParseExact(stamp, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out modified))
                    return null;
                FtpEntry e = new FtpEntry();
                e.IsDirectory = m.Groups[3].Value == "<DIR>";
                e.Size = e.IsDirectory ? 0 : long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                e.Modified = modified;
                e.Name = m.Groups[4].Value;
                return e;
            }
            return null;
        }

        /// <summary>
        /// "Mon dd hh:mm" carries no year: it is this year, or last year when that would lie more
        /// than a day in the future (the day allows for a server in a later time zone).
        /// "Mon dd yyyy" carries no time.
        /// </summary>
        static bool UnixTime(string month, string day, string timeOrYear, out DateTime result) {
            bool hasTime = timeOrYear.IndexOf(':') >= 0;
            string format = hasTime ? "MMM d yyyy H:mm" : "MMM d yyyy";
            string text = month + " " + day + " " + (hasTime ? DateTime.Now.Year + " " + timeOrYear : timeOrYear);
            if (!DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return false;
            if (hasTime && result > DateTime.Now.AddDays(1)) result = result.AddYears(-1);
            return true;
        }

        public static string FormatSize(long bytes) {
            if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = -1;
            while (value >= 1024 && unit < units.Length - 1) {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
