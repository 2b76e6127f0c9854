/*
 * Implements a small FTP client over raw sockets and a safer upload layer on top of it. FtpWire
 * owns one control connection: Connect logs in, then each operation sends a command line encoded
 * with the path encoding and reads a possibly multi-line reply, and each transfer opens its own
 * passive-mode data socket. The path encoding is UTF-8 or GBK (code page 936) when preferred,
 * otherwise fixed by the first directory listing, while currentDir caches the last successful CWD
 * so repeated calls skip it. SafeUpload uploads under a temporary part name, moves an existing
 * file to a backup name, renames the part into place and cleans up, and UploadProbe reports
 * whether a remote file exists, looks changed or has an Office-style lock file beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FTPQuickLink {
    /// <summary>
    /// State such as currentDir and the chosen encoding carries across calls, so calls on one
    /// instance run one after another, and Connect must succeed first because every command writes
    /// to ctrlStream.
    /// </summary>
    sealed class FtpWire : IDisposable {
        /// <summary>
        /// Both timeouts apply to each single send or receive, not to a whole transfer.
        /// </summary>
        const int CmdTimeoutMs = 20000;
        const int DataTimeoutMs = 20000;

        readonly string host;
        readonly int port;
        readonly string user;
        readonly string password;
        readonly string encodingPref;

        Socket ctrl;
        NetworkStream ctrlStream;
        Encoding respEnc = Encoding.UTF8;
        /// <summary>
        /// Null means not decided yet; PathEncoding reads as UTF-8 meanwhile, and the first List
        /// without a preference fixes it.
        /// </summary>
        Encoding pathEnc = null;
        /// <summary>
        /// Path of the last CWD that succeeded; null makes the next ChangeDirectory send CWD.
        /// </summary>
        string currentDir = null;
        bool disposed;

        public Encoding PathEncoding { get { return pathEnc ?? Encoding.UTF8; } }

        public FtpWire(string host, int port, string user, string password, string encodingPref) {
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
            // Any other value, such as "auto", leaves pathEnc null so the encoding is detected
            // from a listing.
            this.encodingPref = string.IsNullOrEmpty(encodingPref) ? "auto" : encodingPref;
            if (this.encodingPref == "utf8") {
                pathEnc = new UTF8Encoding(false);
            } else if (this.encodingPref == "gbk") {
                // If code page 936 cannot be loaded, the system default encoding is used instead.
                try { pathEnc = Encoding.GetEncoding(936); } catch { pathEnc = Encoding.Default; }
            }
        }

        public void Connect() {
            // Only IPv4 is used for the control socket.
            ctrl = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ctrl.ReceiveTimeout = CmdTimeoutMs;
            ctrl.SendTimeout = CmdTimeoutMs;
            ctrl.NoDelay = true;
            ctrl.Connect(host, port);
            // The stream does not own the socket, so closing the stream leaves the socket open;
            // Dispose closes both.
            ctrlStream = new NetworkStream(ctrl, false);
            string greeting = ReadResponse();
            Expect(greeting, "220");

            // An empty user or password falls back to anonymous login.
            string u = string.IsNullOrEmpty(user) ? "anonymous" : user;
            string pw = string.IsNullOrEmpty(password) ? "anonymous@" : password;
            FtpReply r = Command("USER " + u);
            // PASS is sent only when USER answers 331; a 230, 202 or 200 right after USER counts
            // as logged in.
            if (r.Code == 331) r = Command("PASS " + pw);
            if (r.Code != 230 && r.Code != 202 && r.Code != 200)
                throw Error(r, "登录失败");

            Command("TYPE I");
            Command("OPTS UTF8 ON");
        }

        public FtpListResult List(string remoteDir) {
            ChangeDirectory(remoteDir);
            // ASCII mode is used for the listing and switched back to binary once it is read.
            Command("TYPE A");
            byte[] bytes;
            // The data socket is connected before LIST is sent; the 150/125 reply arrives on the
            // control channel while the data socket carries the listing.
            Socket data = OpenData();
            try {
                FtpReply r = Command("LIST");
                if (r.Code != 150 && r.Code != 125)
                    throw Error(r, "列目录失败");
                bytes = ReadAllFrom(data);
            } finally {
                try { data.Close(); } catch { }
            }
            // The 226 completion reply is read only after the data socket has been closed.
            string done = ReadResponse();
            Expect(done, "226");

            // Detection runs only on the first listing without a preferred encoding; it may send a
            // probe CWD and clear currentDir.
            if (pathEnc == null) PinEncoding(bytes, remoteDir);

            Command("TYPE I");
            FtpListResult result = new FtpListResult();
            string listing = pathEnc.GetString(bytes);
            result.RawListing = listing;
            string[] lines = listing.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string l in lines) {
                FtpEntry e = FtpService.ParseLine(l);
                // Lines ParseLine rejects (null) are dropped, as are the "." and ".." entries.
                if (e != null && e.Name != "." && e.Name != "..") result.Entries.Add(e);
            }
            // Directories sort before files, then by name ignoring case, so a folder "b" comes
            // before a file "A".
            result.Entries.Sort(delegate(FtpEntry a, FtpEntry b) {
                if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Strict UTF-8 counts as valid when decoding throws nothing, and GBK when re-encoding the
        /// decoded text gives the same byte count. With neither valid the system default is used,
        /// with one valid that one is used. Pure ASCII passes both, so then each encoding in turn
        /// decodes the listing and CWDs into the first non-ASCII directory name, and the first one
        /// the server accepts is kept. If no such directory exists or every CWD fails, UTF-8 (first
        /// in the list) is kept.
        /// </summary>
        void PinEncoding(byte[] bytes, string remoteDir) {
            List<Encoding> valid = new List<Encoding>();

            try {
                UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
                strictUtf8.GetString(bytes);
                valid.Add(new UTF8Encoding(false));
            } catch { }

            try {
                Encoding e = Encoding.GetEncoding(936);
                string t = e.GetString(bytes);
                if (e.GetBytes(t).Length == bytes.Length) valid.Add(e);
            } catch { }

            if (valid.Count == 0) { pathEnc = Encoding.Default; return; }
            if (valid.Count == 1) { pathEnc = valid[0]; return; }

            foreach (Encoding e in valid) {
                string dirName = FirstNonAsciiEntryName(e.GetString(bytes), remoteDir);
                if (dirName == null) continue;
                // pathEnc is set before the CWD because SendLine encodes the command with it.
                pathEnc = e;
                FtpReply r = Command("CWD " + dirName);
                if (r.Code >= 200 && r.Code < 300) {
                    // The probe CWD moved the server away from the listed directory, so the cache
                    // is cleared.
                    currentDir = null;
                    return;
                }
            }

            pathEnc = valid[0];
            currentDir = null;
        }

        /// <summary>
        /// Joins remoteDir with the first directory entry whose name holds any character above 127,
        /// e.g. "/pub/" and "Ärger" give "/pub/Ärger"; returns null when there is none.
        /// </summary>
        static string FirstNonAsciiEntryName(string text, string remoteDir) {
            string[] lines = text.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string l in lines) {
                FtpEntry e = FtpService.ParseLine(l);
                if (e == null || !e.IsDirectory) continue;
                bool nonAscii = false;
                foreach (char c in e.Name) if (c > 127) { nonAscii = true; break; }
                if (nonAscii) return remoteDir.TrimEnd('/') + "/" + e.Name;
            }
            return null;
        }

        public void Download(string remoteDir, string name, string localPath, Action<long> onBytes) {
            // A root listing runs first if the encoding is still undecided, so the RETR name is
            // encoded as later listings will be.
            EnsureEncoding();
            ChangeDirectory(remoteDir);
            Command("TYPE I");
            string localDir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                Directory.CreateDirectory(localDir);
            Socket data = OpenData();
            try {
                FtpReply r = Command("RETR " + name);
                if (r.Code != 150 && r.Code != 125)
                    throw Error(r, "下载失败");

                // FileMode.Create truncates an existing local file, and a failed transfer leaves
                // whatever was written so far.
                using (FileStream fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] buf = new byte[8192];
                    long total = 0;
                    while (true) {
                        // The loop ends when the server closes the data connection and Receive
                        // returns 0; onBytes gets the running total after each chunk, e.g. 8192,
                        // then 16384.
                        int n = data.Receive(buf, 0, buf.Length, SocketFlags.None);
                        if (n <= 0) break;
                        fs.Write(buf, 0, n);
                        total += n;
                        if (onBytes != null) onBytes(total);
                    }
                    fs.Flush();
                }

                // Here 226 is read while the data socket is still open, unlike List, which closes
                // the socket first.
                string done = ReadResponse();
                Expect(done, "226");
            } finally {
                try { data.Close(); } catch { }
            }
        }

        public void Upload(string remoteDir, string name, string localPath, Action<long> onBytes) {
            // EnsureDirectory creates missing path segments and also triggers encoding detection.
            EnsureDirectory(remoteDir);
            ChangeDirectory(remoteDir);

            Command("TYPE I");
            Socket data = OpenData();
            try {
                FtpReply r = Command("STOR " + name);
                if (r.Code != 150 && r.Code != 125)
                    throw Error(r, "上传失败");

                // FileShare.ReadWrite lets the file be read while another program holds it open
                // for writing.
                using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] buf = new byte[8192];
                    long total = 0;
                    while (true) {
                        int n = fs.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        data.Send(buf, 0, n, SocketFlags.None);
                        total += n;
                        if (onBytes != null) onBytes(total);
                    }
                }

                // Shutting down the data socket tells the server the file is complete, after which
                // it sends 226.
                try { data.Shutdown(SocketShutdown.Both); } catch { }
                string done = ReadResponse();
                Expect(done, "226");
            } finally {
                try { data.Close(); } catch { }
            }
        }

        public void MakeDirectory(string remotePath) {
            FtpReply r = Command("MKD " + remotePath);
            // 550 is accepted along with 257 and 250, so MKD on a directory that already exists
            // does not throw.
            if (r.Code != 257 && r.Code != 250 && r.Code != 550)
                throw Error(r, "新建目录失败");
        }

        void EnsureEncoding() {
            if (pathEnc != null) return;
            // A failed listing is ignored apart from clearing currentDir, leaving PathEncoding at
            // its UTF-8 default until a later listing succeeds.
            try { List("/"); } catch { currentDir = null; }
        }

        /// <summary>
        /// Walks the path from the root one segment at a time, e.g. "/a/b" tries CWD /a and then
        /// CWD /a/b, sending MKD and a second CWD only where a CWD fails. It leaves the server in
        /// the deepest directory with currentDir set to it, so a ChangeDirectory to the same path
        /// right after sends nothing.
        /// </summary>
        public void EnsureDirectory(string remoteDir) {
            EnsureEncoding();

            if (string.IsNullOrEmpty(remoteDir) || remoteDir == "/") return;
            string clean = remoteDir.Trim('/');
            string[] parts = clean.Split('/');
            string cur = "";
            for (int i = 0; i < parts.Length; i++) {
                if (parts[i].Length == 0) continue;
                cur = cur + "/" + parts[i];
                FtpReply cd = Command("CWD " + cur);
                if (cd.Code >= 200 && cd.Code < 300) {
                    currentDir = cur;
                    continue;
                }
                FtpReply mkd = Command("MKD " + cur);
                if (mkd.Code != 257 && mkd.Code != 250 && mkd.Code != 550)
                    throw Error(mkd, "创建目录失败：" + cur);
                cd = Command("CWD " + cur);
                if (cd.Code < 200 || cd.Code >= 300)
                    throw Error(cd, "创建目录后无法进入：" + cur);
                currentDir = cur;
            }
        }

        public void DeleteFile(string remotePath) {
            FtpReply r = Command("DELE " + remotePath);
            if (r.Code != 250 && r.Code != 200) throw Error(r, "删除文件失败");
        }

        public void RemoveDirectory(string remotePath) {
            FtpReply r = Command("RMD " + remotePath);
            if (r.Code != 250 && r.Code != 200) throw Error(r, "删除目录失败");
        }

        /// <summary>
        /// newName is a bare name placed in the source's directory: "/a/b.txt" renamed to "c.txt"
        /// sends RNTO /a/c.txt, and a path without a slash sends the name alone.
        /// </summary>
        public void Rename(string remotePath, string newName) {
            FtpReply r = Command("RNFR " + remotePath);
            if (r.Code != 350) throw Error(r, "重命名失败（源）");
            string dir = "";
            int si = remotePath.LastIndexOf('/');
            if (si >= 0) dir = remotePath.Substring(0, si + 1);
            r = Command("RNTO " + dir + newName);
            if (r.Code != 250) throw Error(r, "重命名失败");
        }

        void ChangeDirectory(string remoteDir) {
            // Trailing slashes are trimmed so "/a/" and "/a" share one cache entry, and empty
            // input or "/" both mean the root.
            string target = string.IsNullOrEmpty(remoteDir) ? "/" : remoteDir.TrimEnd('/');
            if (target.Length == 0) target = "/";
            if (currentDir != null && string.Equals(currentDir, target, StringComparison.Ordinal))
                return;

            FtpReply r = Command("CWD " + target);
            if (r.Code < 200 || r.Code >= 300) {
                // On a failed CWD the other of UTF-8/GBK is tried once. When the retry fails too,
                // the encoding goes back to what it was, so a missing folder does not switch it.
                Encoding alt = AlternateEncoding();
                if (alt != null) {
                    Encoding before = pathEnc;
                    pathEnc = alt;
                    r = Command("CWD " + target);
                    if (r.Code >= 200 && r.Code < 300) { currentDir = target; return; }
                    pathEnc = before;
                }
                // Cleared on failure so the next call always sends CWD.
                currentDir = null;
                throw Error(r, "进入目录失败：" + target);
            }
            currentDir = target;
        }

        /// <summary>
        /// Swaps only between UTF-8 (code page 65001) and GBK (936); any other encoding, such as
        /// the system default, has no alternate and yields null.
        /// </summary>
        Encoding AlternateEncoding() {
            try {
                Encoding cur = PathEncoding;
                if (cur.CodePage == 65001) return Encoding.GetEncoding(936);
                if (cur.CodePage == 936) return new UTF8Encoding(false);
            } catch { }
            return null;
        }

        static Encoding DetectEncoding(byte[] bytes) {
            try {
                UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
                string s = strictUtf8.GetString(bytes);
                if (strictUtf8.GetBytes(s).Length == bytes.Length)
                    return new UTF8Encoding(false);
            } catch (DecoderFallbackException) {
            } catch (ArgumentException) {
            }
            try { return Encoding.GetEncoding(936); } catch { return Encoding.Default; }
        }

        /// <summary>
        /// Parses the "(h1,h2,h3,h4,p1,p2)" group of the 227 reply and connects to the address the
        /// server reports, with port p1*256+p2, e.g. 19,137 gives 5001. A non-numeric field makes
        /// int.Parse throw FormatException rather than FtpException.
        /// </summary>
        Socket OpenData() {
            FtpReply r = Command("PASV");
            if (r.Code != 227) throw Error(r, "服务器不支持被动模式");
            int[] vals = new int[4];
            int p1 = 0, p2 = 0;
            string text = r.Text;
            int s = text.IndexOf('(');
            int e = text.IndexOf(')', s + 1);
            if (s < 0 || e < 0) throw new FtpException("FTP 错误 227：被动模式地址无法解析。", null);
            string[] nums = text.Substring(s + 1, e - s - 1).Split(',');
            if (nums.Length < 6) throw new FtpException("FTP 错误 227：被动模式地址无法解析。", null);
            for (int i = 0; i < 4; i++) vals[i] = int.Parse(nums[i].Trim());
            p1 = int.Parse(nums[4].Trim());
            p2 = int.Parse(nums[5].Trim());
            string ip = vals[0] + "." + vals[1] + "." + vals[2] + "." + vals[3];
            int dataPort = p1 * 256 + p2;
            Socket data = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            data.ReceiveTimeout = DataTimeoutMs;
            data.SendTimeout = DataTimeoutMs;
            data.NoDelay = true;
            // A failed connect closes the socket before the exception goes up.
            try { data.Connect(ip, dataPort); } catch { data.Close(); throw; }
            return data;
        }

        /// <summary>
        /// Stops at end of stream or once more than 8 MiB have been collected, so anything past
        /// that point is never read from a larger listing.
        /// </summary>
        byte[] ReadAllFrom(Socket data) {
            List<byte> all = new List<byte>();
            byte[] buf = new byte[8192];
            do {
                int n = data.Receive(buf, 0, buf.Length, SocketFlags.None);
                if (n <= 0) break;
                for (int i = 0; i < n; i++) all.Add(buf[i]);
            } while (all.Count <= 8 * 1024 * 1024);
            return all.ToArray();
        }

        /// <summary>
        /// One command gets exactly one reply and nothing is pipelined, so commands on one
        /// connection must not interleave.
        /// </summary>
        FtpReply Command(string cmd) {
            SendLine(cmd);
            return ParseReply(ReadResponse());
        }

        void SendLine(string cmd) {
            // CR and LF are removed so a name that contains them cannot add another command line.
            string line = cmd.Replace("\r", "").Replace("\n", "");
            byte[] b = PathEncoding.GetBytes(line + "\r\n");
            ctrlStream.Write(b, 0, b.Length);
            ctrlStream.Flush();
        }

        /// <summary>
        /// A first line with '-' after the code, like "220-Welcome", continues until a line
        /// starting with the same code and a space, like "220 Ready"; lines are joined with "\n",
        /// and reading also stops past 8192 characters or on disconnect.
        /// </summary>
        string ReadResponse() {
            string first = ReadLine();
            if (first == null) throw new FtpException("FTP 错误 0：服务器断开连接。", null);
            StringBuilder sb = new StringBuilder(first);
            if (first.Length > 3 && first[3] == '-') {
                string code3 = first.Substring(0, 3);
                string next;
                do {
                    next = ReadLine();
                    if (next == null) break;
                    sb.Append("\n").Append(next);
                } while (!next.StartsWith(code3 + " ", StringComparison.Ordinal) && sb.Length <= 8192);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads one byte at a time so no bytes past the line end are taken from the stream. Each
        /// byte is cast straight to a char with no encoding applied, CR is dropped, LF ends the
        /// line and a line stops at 4097 characters. A receive timeout arrives as IOException and
        /// returns the text read so far, or null when nothing was read.
        /// </summary>
        string ReadLine() {
            StringBuilder sb = new StringBuilder();
            byte[] one = new byte[1];
            while (true) {
                int n;
                try { n = ctrlStream.Read(one, 0, 1); }
                catch (IOException) {
                    return sb.Length == 0 ? null : sb.ToString();
                }
                if (n <= 0) {
                    if (sb.Length == 0) return null;
                    return sb.ToString();
                }
                if (one[0] == 10) break;
                if (one[0] != 13) {
                    sb.Append((char)one[0]);
                    if (sb.Length > 4096) break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Code stays 0 when the text is null, shorter than three characters or not numeric at its
        /// start.
        /// </summary>
        static FtpReply ParseReply(string text) {
            FtpReply r = new FtpReply(0, text);
            if (text == null || text.Length < 3) return r;
            int code;
            if (int.TryParse(text.Substring(0, 3), out code)) r.Code = code;
            return r;
        }

        void Expect(string text, string expected) {
            FtpReply r = ParseReply(text);
            if (!text.StartsWith(expected, StringComparison.Ordinal))
                throw Error(r, "服务器未按预期响应");
        }

        /// <summary>
        /// Flattens the reply to one line, CR becoming a space and each line break " | ", and
        /// returns the exception without throwing it, so callers write throw Error(...).
        /// </summary>
        FtpException Error(FtpReply r, string what) {
            string info = r.Text == null ? "" : r.Text.Replace("\r", " ").Replace("\n", " | ").Trim();
            string msg = "FTP 错误 " + r.Code + "：" + what + "。服务器信息：" + info;
            return new FtpException(msg, null);
        }

        /// <summary>
        /// Closing the control socket makes a read or write blocked on it fail, which ends an
        /// operation in progress.
        /// </summary>
        public void Abort() {
            try { if (ctrl != null) ctrl.Close(); } catch { }
        }

        /// <summary>
        /// QUIT is sent without waiting for a reply; each step has its own catch so a broken
        /// connection still gets closed, and the flag makes repeat calls do nothing.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            try { if (ctrlStream != null) SendLine("QUIT"); } catch { }
            try { ctrlStream.Close(); } catch { }
            try { ctrl.Close(); } catch { }
        }
    }

    sealed class FtpReply {
        public int Code;
        public string Text;
        public FtpReply(int code, string text) { Code = code; Text = text; }
    }

    /// <summary>
    /// Result of SafeUpload.Probe: the matching file entry, if any, and the first Office-style lock
    /// file found for the name.
    /// </summary>
    sealed class UploadProbe {
        public FtpEntry Entry;
        public string LockName;
        public bool Exists { get { return Entry != null; } }
        public bool IsLocked { get { return !string.IsNullOrEmpty(LockName); } }
        /// <summary>
        /// A missing remote entry or a different size counts as changed. Times are compared only
        /// when both are known (not MinValue), and more than 60 seconds apart counts as changed,
        /// e.g. 90 s gives true and 30 s gives false.
        /// </summary>
        public bool ChangedFrom(long size, DateTime modified) {
            if (Entry == null) return true;
            if (Entry.Size != size) return true;
            if (modified != DateTime.MinValue && Entry.Modified != DateTime.MinValue) {
                double secs = Math.Abs((Entry.Modified - modified).TotalSeconds);
                if (secs > 60) return true;
            }
            return false;
        }
    }

    static class SafeUpload {
        public const string PartSuffix = ".ftpq-part";
        public const string BakSuffix = ".ftpq-bak";

        /// <summary>
        /// A failed listing returns an empty probe, which reads as neither existing nor locked;
        /// names match ignoring case and directories are skipped.
        /// </summary>
        public static UploadProbe Probe(FtpWire wire, string remoteDir, string name) {
            UploadProbe p = new UploadProbe();
            FtpListResult list;
            try { list = wire.List(remoteDir); } catch { return p; }
            foreach (FtpEntry e in list.Entries) {
                if (e.IsDirectory) continue;
                if (p.Entry == null && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                    p.Entry = e;
                if (p.LockName == null && IsOfficeLock(e.Name, name))
                    p.LockName = e.Name;
            }
            return p;
        }

        /// <summary>
        /// An entry is a lock for name when it is "~$" plus the name, or "~$" plus the name with
        /// its first two characters dropped; for "report.docx" both "~$report.docx" and
        /// "~$port.docx" match.
        /// </summary>
        public static bool IsOfficeLock(string entryName, string name) {
            if (string.IsNullOrEmpty(entryName) || entryName.Length <= 2) return false;
            if (!entryName.StartsWith("~$")) return false;
            string core = entryName.Substring(2);
            if (string.Equals(core, name, StringComparison.OrdinalIgnoreCase)) return true;
            string nameTrim = TrimLockPrefix(name);
            if (nameTrim != null && string.Equals(core, nameTrim, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Gives the same candidates IsOfficeLock accepts: one name when the name has two
        /// characters or fewer, otherwise the trimmed form first and then the full one.
        /// </summary>
        public static string[] LockNamesFor(string name) {
            if (string.IsNullOrEmpty(name)) return new string[0];
            string trimmed = TrimLockPrefix(name);
            if (trimmed == null) return new string[] { "~$" + name };
            if (trimmed == name) return new string[] { "~$" + name };
            return new string[] { "~$" + trimmed, "~$" + name };
        }

        static string TrimLockPrefix(string name) {
            if (name == null || name.Length <= 2) return name;
            return name.Substring(2);
        }

        /// <summary>
        /// Steps run in this order: ensure the directory, delete leftover part and backup files for
        /// this name, upload under the part name, move an existing target to the backup name, then
        /// rename the part to the final name. If either rename fails, the backup is moved back, the
        /// part is deleted and the error is rethrown. On success the backup is deleted.
        /// targetExists comes from the caller and decides whether the backup step runs.
        /// </summary>
        public static void UploadAtomic(FtpWire wire, string remoteDir, string name,
                                        string localPath, bool targetExists, Action<long> onBytes) {
            if (remoteDir == null) remoteDir = "/";
            // A trailing "/" lets names be appended directly, e.g. "/docs" and "a.txt" give
            // "/docs/a.txt".
            if (!remoteDir.EndsWith("/")) remoteDir = remoteDir + "/";

            // The name is cut to 180 characters before the suffix is added, and a null name
            // becomes "upload".
            string partName = Truncate(name) + PartSuffix;
            string bakName = Truncate(name) + BakSuffix;
            string remoteFinal = remoteDir + name;
            string remotePart = remoteDir + partName;
            string remoteBak = remoteDir + bakName;

            wire.EnsureDirectory(remoteDir);
            CleanNamed(wire, remoteDir, new string[] { partName, bakName });

            // A failed upload throws here before any rename, so the existing target is untouched
            // and the partial part file stays until the next clean-up.
            wire.Upload(remoteDir, partName, localPath, onBytes);

            bool moved = false;
            try {
                if (targetExists) {
                    wire.Rename(remoteFinal, bakName);
                    moved = true;
                }
                wire.Rename(remotePart, name);
            } catch {
                if (moved) {
                    try { wire.Rename(remoteBak, name); } catch { }
                }
                TryDelete(wire, remotePart);
                throw;
            }

            if (moved) TryDelete(wire, remoteBak);
        }

        /// <summary>
        /// Deletes only files whose names match one of names, ignoring case; every failure, the
        /// listing included, is ignored.
        /// </summary>
        static void CleanNamed(FtpWire wire, string remoteDir, string[] names) {
            try {
                FtpListResult r = wire.List(remoteDir);
                foreach (FtpEntry e in r.Entries) {
                    if (e.IsDirectory) continue;
                    for (int i = 0; i < names.Length; i++) {
                        if (string.Equals(e.Name, names[i], StringComparison.OrdinalIgnoreCase)) {
                            try { wire.DeleteFile(remoteDir.TrimEnd('/') + "/" + e.Name); } catch { }
                            break;
                        }
                    }
                }
            } catch { }
        }

        static string Truncate(string name) {
            if (name == null) return "upload";
            if (name.Length <= 180) return name;
            return name.Substring(0, 180);
        }

        static bool Exists(FtpWire wire, string remoteDir, string name) {
            try {
                FtpListResult r = wire.List(remoteDir);
                foreach (FtpEntry e in r.Entries) {
                    if (!e.IsDirectory && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            } catch { }
            return false;
        }

        static void TryDelete(FtpWire wire, string remotePath) {
            try { wire.DeleteFile(remotePath); } catch { }
        }

        /// <summary>
        /// Deletes every file in remoteDir that ends in either suffix, whatever upload left it, not
        /// only those for one name.
        /// </summary>
        public static void CleanLeftovers(FtpWire wire, string remoteDir) {
            try {
                FtpListResult r = wire.List(remoteDir);
                foreach (FtpEntry e in r.Entries) {
                    if (e.IsDirectory) continue;
                    if (e.Name.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase) ||
                        e.Name.EndsWith(BakSuffix, StringComparison.OrdinalIgnoreCase)) {
                        try { wire.DeleteFile(remoteDir.TrimEnd('/') + "/" + e.Name); } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Inserts a label holding the current time as "yyyyMMdd HHmm" before the last extension;
        /// with no dot, or a dot only at position 0 as in ".env", the label goes at the end.
        /// </summary>
        public static string CopyVariantName(string name) {
            string stamp = DateTime.Now.ToString("yyyyMMdd HHmm");
            string stem = name;
            string ext = "";
            int dot = name.LastIndexOf('.');
            if (dot > 0) {
                stem = name.Substring(0, dot);
                ext = name.Substring(dot);
            }
            return stem + " (我改的 " + stamp + ")" + ext;
        }

        /// <summary>
        /// Tries the labelled name, then appends " (2)" through " (60)" to its stem, with each try
        /// a full directory listing through Probe. A failed listing reads as free, and when every
        /// probed name is taken the " (60)" name is returned without a check.
        /// </summary>
        public static string UniqueCopyName(FtpWire wire, string remoteDir, string name) {
            string first = CopyVariantName(name);
            string stem = first, ext = "";
            int dot = first.LastIndexOf('.');
            if (dot > 0) { stem = first.Substring(0, dot); ext = first.Substring(dot); }
            string candidate = first;
            for (int n = 2; n <= 60; n++) {
                UploadProbe p = Probe(wire, remoteDir, candidate);
                if (!p.Exists) return candidate;
                candidate = stem + " (" + n + ")" + ext;
            }
            return candidate;
        }
    }
}
