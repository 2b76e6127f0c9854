using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FTPQuickLink {
    /// <summary>
    /// Watches one file fetched into the edit cache and sends every save back to the server,
    /// asking Resolve when the server copy is locked, gone or changed since it was fetched. Sends
    /// run on a timer thread, one at a time, and nothing is thrown out of them.
    /// </summary>
    sealed class EditSync : IDisposable {
        /// <summary>
        /// Editors save in steps (a temp file, then a rename), so a send waits until the file has
        /// been quiet this long.
        /// </summary>
        public const int QuietMs = 1000;

        readonly string url;
        readonly string user;
        readonly string password;
        readonly string encoding;
        readonly Action<bool, string, string> notify;
        readonly object gate = new object();
        long baseSize;
        DateTime baseModified;
        FileSystemWatcher watcher;
        Timer timer;
        bool sending;
        bool pending;
        bool disposed;

        public string LocalPath { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Answers a conflict with one of the ConflictRequest Action constants; unset counts as
        /// ActionLater.
        /// </summary>
        public Func<ConflictRequest, int> Resolve;
        public bool CheckLock;

        /// <summary>
        /// size and modified describe the server copy as it was fetched: the base against which a
        /// change on the server is judged.
        /// </summary>
        public EditSync(string url, string localPath, string name, string user, string password, string encoding,
                        long size, DateTime modified, Action<bool, string, string> notify) {
            this.url = url;
            LocalPath = localPath;
            Name = name;
            this.user = user;
            this.password = password;
            this.encoding = encoding;
            baseSize = size;
            baseModified = modified;
            this.notify = notify;
        }

        public void Start() {
            lock (gate) {
                if (disposed || watcher != null) return;
                timer = new Timer(OnQuiet, null, Timeout.Infinite, Timeout.Infinite);
                watcher = new FileSystemWatcher(Path.GetDirectoryName(LocalPath), Path.GetFileName(LocalPath));
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size;
                watcher.Created += OnChanged;
                watcher.Changed += OnChanged;
                watcher.Renamed += OnChanged;
                watcher.EnableRaisingEvents = true;
            }
        }

        void OnChanged(object sender, FileSystemEventArgs e) {
            // For a rename this is the new name, so a temp file renamed onto the file counts.
            if (!string.Equals(e.Name, Path.GetFileName(LocalPath), StringComparison.OrdinalIgnoreCase)) return;
            lock (gate) {
                if (!disposed) timer.Change(QuietMs, Timeout.Infinite);
            }
        }

        void OnQuiet(object state) {
            lock (gate) {
                if (disposed) return;
                // A save during an upload is sent after it.
                if (sending) { pending = true; return; }
                sending = true;
            }
            bool again = false;
            try {
                if (File.Exists(LocalPath)) {
                    if (CanRead(LocalPath)) SendBack();
                    else again = true;
                }
            } catch (Exception ex) {
                Notify(false, "#DC2626", Name + " 传回失败：" + ex.Message);
            }
            lock (gate) {
                sending = false;
                if ((again || pending) && !disposed) timer.Change(QuietMs, Timeout.Infinite);
                pending = false;
            }
        }

        /// <summary>
        /// True when the file can be opened for reading, as it can once the editor has finished
        /// writing it.
        /// </summary>
        public static bool CanRead(string path) {
            try {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        void SendBack() {
            FtpConnectionInfo info = UrlHelper.Parse(url);
            string dir, name;
            FtpService.SplitFile(info, out dir, out name);
            using (FtpWire wire = FtpService.Open(info, user, password, encoding, null)) {
                UploadProbe probe = SafeUpload.Probe(wire, dir, name);
                ConflictRequest req = null;
                if (CheckLock && probe.IsLocked) req = Conflict(ConflictRequest.KindLocked, probe.LockName);
                else if (!probe.Exists) req = Conflict(ConflictRequest.KindMissing, "");
                else if (probe.ChangedFrom(baseSize, baseModified)) req = Conflict(ConflictRequest.KindChanged, Describe(probe.Entry));
                string target = name;
                if (req != null) {
                    Func<ConflictRequest, int> resolve = Resolve;
                    int action = resolve == null ? ConflictRequest.ActionLater : resolve(req);
                    if (action == ConflictRequest.ActionLater) {
                        Notify(false, "#D97706", Name + " 暂未传回服务器，下次保存时会再询问。");
                        return;
                    }
                    // The server's file is left as it is; the user's version goes up beside it.
                    if (action == ConflictRequest.ActionSaveCopy) target = SafeUpload.UniqueCopyName(wire, dir, name);
                }
                SafeUpload.UploadAtomic(wire, dir, target, LocalPath, target == name && probe.Exists, null);
                if (target == name) {
                    // The user's own upload becomes the base, so the next save does not take it for
                    // somebody else's change.
                    UploadProbe after = SafeUpload.Probe(wire, dir, name);
                    if (after.Exists) {
                        baseSize = after.Entry.Size;
                        baseModified = after.Entry.Modified;
                    }
                }
                Notify(true, "#16A34A", target + " 已传回服务器");
            }
        }

        ConflictRequest Conflict(int kind, string detail) {
            ConflictRequest req = new ConflictRequest();
            req.Name = Name;
            req.Kind = kind;
            req.Detail = detail;
            return req;
        }

        string Describe(FtpEntry now) {
            List<string> parts = new List<string>();
            if (now.Size != baseSize)
                parts.Add("大小 " + FtpService.FormatSize(baseSize) + " → " + FtpService.FormatSize(now.Size));
            if (baseModified != DateTime.MinValue && now.Modified != DateTime.MinValue && now.Modified != baseModified)
                parts.Add("修改时间 " + baseModified.ToString("yyyy-MM-dd HH:mm") + " → " + now.Modified.ToString("yyyy-MM-dd HH:mm"));
            return string.Join("，", parts.ToArray());
        }

        void Notify(bool ok, string color, string message) {
            try { if (notify != null) notify(ok, color, message); } catch { }
        }

        public void Dispose() {
            lock (gate) {
                if (disposed) return;
                disposed = true;
            }
            if (watcher != null) {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            if (timer != null) timer.Dispose();
        }
    }
}
