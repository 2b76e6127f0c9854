using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FTPQuickLink {
    /// <summary>
    /// Mirrors one server folder into a local folder (Pull) and sends local changes back
    /// (StartWatch). Sends run on a timer thread, one at a time, and nothing is thrown out of them.
    /// </summary>
    sealed class MirrorSync : IDisposable {
        /// <summary>
        /// Folders deeper than this below the mirrored folder are skipped with a warning.
        /// </summary>
        public const int MaxDepth = 16;

        readonly string baseUrl;
        readonly string remotePath;
        readonly string user;
        readonly string password;
        readonly string encoding;
        readonly Action<string, string, string> notify;
        readonly object gate = new object();
        /// <summary>
        /// The server's size and time of each mirrored file, by relative path: the base against
        /// which a change on the server is judged.
        /// </summary>
        readonly Dictionary<string, FtpEntry> known = new Dictionary<string, FtpEntry>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        FileSystemWatcher watcher;
        Timer timer;
        bool sending;
        bool disposed;

        public bool CheckLock;
        public bool DeleteSync;
        public int PulledFiles { get; private set; }
        public int SkippedFiles { get; private set; }
        public int FailedFiles { get; private set; }
        public string FirstFailure { get; private set; }
        public int WarningCount { get; private set; }
        public string FirstWarning { get; private set; }
        public string LocalRoot { get; private set; }
        /// <summary>
        /// The mirrored folder's address.
        /// </summary>
        public string RemoteRoot { get; private set; }

        public MirrorSync(string baseUrl, string remotePath, string localRoot, string user, string password,
                          string encoding, Action<string, string, string> notify) {
            this.baseUrl = baseUrl;
            this.remotePath = UrlHelper.NormalizePath(remotePath);
            LocalRoot = localRoot;
            RemoteRoot = UrlHelper.Combine(baseUrl, remotePath);
            this.user = user;
            this.password = password;
            this.encoding = encoding;
            this.notify = notify;
        }

        /// <summary>
        /// Failing to connect or to list the mirrored folder itself throws; trouble further down is
        /// counted and the pull goes on.
        /// </summary>
        public void Pull(FtpOperation op) {
            Directory.CreateDirectory(LocalRoot);
            using (FtpWire wire = Connect(op)) {
                FtpListResult listing = wire.List(remotePath);
                HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                visited.Add(remotePath);
                PullFolder(wire, remotePath, "", listing, 0, op, visited);
            }
        }

        FtpWire Connect(FtpOperation op) {
            return FtpService.Open(UrlHelper.Parse(baseUrl), user, password, encoding, op);
        }

        void PullFolder(FtpWire wire, string remoteDir, string relDir, FtpListResult listing, int depth,
                        FtpOperation op, HashSet<string> visited) {
            bool leftovers = false;
            foreach (FtpEntry e in listing.Entries) {
                op.ThrowIfCancelled();
                if (IsTemp(e.Name)) {
                    leftovers = true;
                    continue;
                }
                if (IsLock(e.Name)) continue;
                string rel = relDir + e.Name;
                if (!IsLocalName(e.Name)) {
                    Warn(rel + "：名称不能用作本地文件名");
                    continue;
                }
                string local = Path.Combine(LocalRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!e.IsDirectory) {
                    PullFile(wire, remoteDir, rel, local, e, op);
                    continue;
                }
                string sub = remoteDir + e.Name + "/";
                if (depth >= MaxDepth) {
                    Warn(rel + "：目录层级超过 " + MaxDepth + " 层");
                    continue;
                }
                if (!visited.Add(sub)) {
                    Warn(rel + "：目录重复出现");
                    continue;
                }
                FtpListResult subListing;
                try {
                    subListing = wire.List(sub);
                } catch (Exception ex) {
                    Warn(rel + "：" + ex.Message);
                    continue;
                }
                Directory.CreateDirectory(local);
                PullFolder(wire, sub, rel + "/", subListing, depth + 1, op, visited);
            }
            if (leftovers) SafeUpload.CleanLeftovers(wire, remoteDir);
        }

        /// <summary>
        /// A local file with the server's size and the listing time that a pull gave it is not
        /// fetched again.
        /// </summary>
        void PullFile(FtpWire wire, string remoteDir, string rel, string local, FtpEntry e, FtpOperation op) {
            if (IsAsPulled(local, e)) {
                SkippedFiles++;
                known[rel] = e;
                return;
            }
            try {
                wire.Download(remoteDir, e.Name, local, delegate(long done) { op.ThrowIfCancelled(); });
                if (e.Modified != DateTime.MinValue) File.SetLastWriteTime(local, e.Modified);
                PulledFiles++;
                known[rel] = e;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                FailedFiles++;
                if (FirstFailure == null) FirstFailure = rel + "：" + ex.Message;
            }
        }

        static bool IsAsPulled(string local, FtpEntry e) {
            FileInfo fi = new FileInfo(local);
            return fi.Exists && fi.Length == e.Size && e.Modified != DateTime.MinValue && fi.LastWriteTime == e.Modified;
        }

        void Warn(string message) {
            WarningCount++;
            if (FirstWarning == null) FirstWarning = message;
        }

        static bool IsTemp(string name) {
            return name.EndsWith(SafeUpload.PartSuffix, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(SafeUpload.BakSuffix, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsLock(string name) {
            return name.StartsWith("~$", StringComparison.Ordinal);
        }

        static bool IsLocalName(string name) {
            return name.Length > 0 && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public void StartWatch() {
            lock (gate) {
                if (disposed || watcher != null) return;
                timer = new Timer(OnQuiet, null, Timeout.Infinite, Timeout.Infinite);
                watcher = new FileSystemWatcher(LocalRoot);
                watcher.IncludeSubdirectories = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                watcher.Created += OnEvent;
                watcher.Changed += OnEvent;
                watcher.Deleted += OnEvent;
                watcher.Renamed += delegate(object s, RenamedEventArgs e) {
                    Queue(e.OldFullPath);
                    Queue(e.FullPath);
                };
                watcher.EnableRaisingEvents = true;
            }
        }

        void OnEvent(object sender, FileSystemEventArgs e) {
            // A folder's own change event only says that its entries changed; they report
            // themselves.
            if (e.ChangeType == WatcherChangeTypes.Changed && Directory.Exists(e.FullPath)) return;
            Queue(e.FullPath);
        }

        static bool IsWatchSkipped(string name) {
            return IsTemp(name) || IsLock(name) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every event re-arms one timer, so the queued files are sent once the whole folder has
        /// been quiet for EditSync.QuietMs; whether a file was saved or deleted is decided then.
        /// </summary>
        void Queue(string path) {
            if (IsWatchSkipped(Path.GetFileName(path))) return;
            lock (gate) {
                if (disposed) return;
                queued.Add(path);
                timer.Change(EditSync.QuietMs, Timeout.Infinite);
            }
        }

        void OnQuiet(object state) {
            List<string> batch;
            lock (gate) {
                // A running batch re-arms the timer itself when it ends.
                if (disposed || sending) return;
                sending = true;
                batch = new List<string>(queued);
                queued.Clear();
            }
            List<string> again = new List<string>();
            foreach (string path in Expand(batch)) {
                lock (gate) {
                    if (disposed) break;
                }
                string rel = path.Substring(LocalRoot.Length).TrimStart('/', '\\').Replace('\\', '/');
                try {
                    if (!Send(path, rel)) again.Add(path);
                } catch (Exception ex) {
                    Notify("error", "#DC2626", rel + " 同步失败：" + ex.Message);
                }
            }
            lock (gate) {
                sending = false;
                foreach (string path in again) queued.Add(path);
                if (!disposed && queued.Count > 0) timer.Change(EditSync.QuietMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// A folder created or moved in stands for the files under it: a move brings no event for
        /// them, and files written at once into a new folder may come before it is watched.
        /// </summary>
        static HashSet<string> Expand(List<string> batch) {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in batch) {
                if (!Directory.Exists(path)) {
                    paths.Add(path);
                    continue;
                }
                try {
                    foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                        if (!IsWatchSkipped(Path.GetFileName(file))) paths.Add(file);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            return paths;
        }

        /// <summary>
        /// False when the file cannot be read yet and is tried again later.
        /// </summary>
        bool Send(string path, string rel) {
            string name = Path.GetFileName(path);
            string remoteDir = UrlHelper.NormalizePath(remotePath + rel.Substring(0, rel.Length - name.Length));
            if (!File.Exists(path)) {
                // Gone by now: a known file deleted locally goes on the server too with DeleteSync,
                // anything else is dropped without a word.
                lock (gate) {
                    if (!DeleteSync || !known.Remove(rel)) return true;
                }
                using (FtpWire wire = Connect(null)) {
                    wire.DeleteFile(remoteDir + name);
                }
                Notify("uploaded", "#16A34A", "已在服务器上删除 " + rel);
                return true;
            }
            if (!EditSync.CanRead(path)) return false;
            using (FtpWire wire = Connect(null)) {
                UploadProbe probe = SafeUpload.Probe(wire, remoteDir, name);
                FtpEntry baseEntry;
                lock (gate) {
                    known.TryGetValue(rel, out baseEntry);
                }
                // A file just as a pull left it matches the server already; a mirror still running
                // while the same folder is pulled again sees those writes.
                if (probe.Exists && IsAsPulled(path, probe.Entry)) return true;
                Notify("syncing", "#D97706", "正在上传 " + rel + " …");
                bool keepServer = probe.Exists && ((CheckLock && probe.IsLocked)
                    || (baseEntry != null && probe.ChangedFrom(baseEntry.Size, baseEntry.Modified)));
                if (keepServer) {
                    string copy = SafeUpload.UniqueCopyName(wire, remoteDir, name);
                    SafeUpload.UploadAtomic(wire, remoteDir, copy, path, false, null);
                    Notify("uploaded", "#16A34A", "服务器上的 " + rel + " 已被改动或正被占用，未覆盖；你的版本已另存为 " + copy);
                    return true;
                }
                SafeUpload.UploadAtomic(wire, remoteDir, name, path, probe.Exists, null);
                UploadProbe after = SafeUpload.Probe(wire, remoteDir, name);
                lock (gate) {
                    if (after.Exists) known[rel] = after.Entry;
                }
                Notify("uploaded", "#16A34A", rel + " 已同步到服务器");
            }
            return true;
        }

        void Notify(string state, string color, string message) {
            try { if (notify != null) notify(state, color, message); } catch { }
        }

        public void Dispose() {
            lock (gate) {
                if (disposed) return;
                disposed = true;
                queued.Clear();
            }
            if (watcher != null) {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            if (timer != null) timer.Dispose();
        }
    }
}
