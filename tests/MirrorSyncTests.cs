/*
 * Tests MirrorSync, which keeps a local folder in step with a server folder. Pull downloads the
 * tree, ignores temporary and lock files, and on a repeat pull skips files that have not changed.
 * After Pull, StartWatch follows local changes and sends them back. Edits and new folders are
 * uploaded. Local deletes are sent only when DeleteSync is on. A file the server changed or locked
 * is kept, and the local version is added beside it as a copy. Notices are logged as "state
 * message" in notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FTPQuickLink.Tests {
    [Collection("server")]
    public class MirrorSyncTests {
        readonly FtpServer server;
        readonly List<string> notes = new List<string>();

        public MirrorSyncTests(FtpServer server) {
            this.server = server;
        }

        /// <summary>
        /// The remote folder is passed as "/dir/" relative to the server's base URL. The local root
        /// need not exist beforehand.
        /// </summary>
        MirrorSync Mirror(string dir, string localRoot) {
            // The watcher calls back from its own thread, so notes is locked.
            return new MirrorSync(server.Url(""), "/" + dir + "/", localRoot, FtpServer.User, FtpServer.Password, "auto",
                (state, color, message) => { lock (notes) notes.Add(state + " " + message); });
        }

        /// <summary>
        /// Pulls the server folder, which holds a.txt, into a new local folder and starts watching.
        /// </summary>
        MirrorSync Watching(string dir, bool deleteSync) {
            Directory.CreateDirectory(server.Disk(dir));
            File.WriteAllText(server.Disk(dir + "/a.txt"), "server v1");
            MirrorSync m = Mirror(dir, Path.Combine(server.LocalDir(), "root"));
            // Lock checking is needed for the "~$" test in Watch_ServerChangedOrLocked to produce
            // a copy.
            m.CheckLock = true;
            m.DeleteSync = deleteSync;
            // The pull runs before the watch so the local root already holds a.txt and its base
            // when the test starts editing.
            m.Pull(FtpServer.Op());
            m.StartWatch();
            return m;
        }

        bool Noted(string start) {
            lock (notes) return notes.Any(n => n.StartsWith(start, StringComparison.Ordinal));
        }

        [Fact]
        public void Pull_FetchesTheTree_ThenSkipsWhatIsUnchanged() {
            Directory.CreateDirectory(server.Disk("m1/子目录"));
            File.WriteAllText(server.Disk("m1/a.txt"), "alpha");
            File.WriteAllText(server.Disk("m1/子目录/报告.docx"), "beta");
            File.WriteAllText(server.Disk("m1/a.txt.ftpq-part"), "temp");
            File.WriteAllText(server.Disk("m1/子目录/~$报告.docx"), "lock");
            string root = Path.Combine(server.LocalDir(), "m1");

            MirrorSync first = Mirror("m1", root);
            first.Pull(FtpServer.Op());

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(root, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(root, "子目录", "报告.docx")));
            Assert.Equal(new[] { "a.txt", "子目录/报告.docx" },
                Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)).OrderBy(f => f));
            // Two real files: a.txt and the report in the subfolder. The part and lock files count
            // toward neither the pulled number nor the warnings.
            Assert.Equal(2, first.PulledFiles);
            Assert.Equal(0, first.FailedFiles + first.WarningCount);
            Assert.False(File.Exists(server.Disk("m1/a.txt.ftpq-part")));

            MirrorSync second = Mirror("m1", root);
            // A new instance on the same root finds both files unchanged and downloads nothing, so
            // both count as skipped.
            second.Pull(FtpServer.Op());
            Assert.Equal(0, second.PulledFiles);
            Assert.Equal(2, second.SkippedFiles);
        }

        [Fact]
        public void Watch_SendsEditsAndNewFoldersBack() {
            using (MirrorSync m = Watching("m2", false)) {
                File.WriteAllText(Path.Combine(m.LocalRoot, "a.txt"), "local edit");
                // Polls the server copy until the watcher has uploaded the edit.
                FtpServer.WaitFor(() => server.Text("m2/a.txt") == "local edit", "edit on server");

                // The folder is created before the file inside it, so the sync must create the
                // remote folder before it can send n.txt.
                Directory.CreateDirectory(Path.Combine(m.LocalRoot, "新建"));
                File.WriteAllText(Path.Combine(m.LocalRoot, "新建", "n.txt"), "new");
                FtpServer.WaitFor(() => server.Text("m2/新建/n.txt") == "new", "new file in new folder");
                // At least one note starts with "uploaded", which comes from the state part of
                // "state message".
                Assert.True(Noted("uploaded"));
            }
        }

        [Fact]
        public void Watch_ServerChangedOrLocked_KeepsTheServersFileAndAddsACopy() {
            using (MirrorSync m = Watching("m3", false)) {
                // The server changes after the pull, so its file no longer matches the base the
                // watcher holds for a.txt.
                File.WriteAllText(server.Disk("m3/a.txt"), "changed on the server");
                File.WriteAllText(Path.Combine(m.LocalRoot, "a.txt"), "local one");
                FtpServer.WaitFor(() => Directory.GetFiles(server.Disk("m3"), "a (我改的 *).txt").Length == 1, "first copy");
                // The server's own change is kept, and the local text lands only in the copy.
                Assert.Equal("changed on the server", File.ReadAllText(server.Disk("m3/a.txt")));
                Assert.Equal("local one", File.ReadAllText(Directory.GetFiles(server.Disk("m3"), "a (我改的 *).txt")[0]));
            }
            using (MirrorSync m = Watching("m4", false)) {
                // A lock file beside a.txt blocks overwriting it even though the server copy is
                // unchanged, and a copy is made instead.
                File.WriteAllText(server.Disk("m4/~$a.txt"), "lock");
                File.WriteAllText(Path.Combine(m.LocalRoot, "a.txt"), "local two");
                FtpServer.WaitFor(() => Directory.GetFiles(server.Disk("m4"), "a (我改的 *).txt").Length == 1, "copy beside a lock");
                Assert.Equal("server v1", File.ReadAllText(server.Disk("m4/a.txt")));
            }
        }

        [Fact]
        public void Watch_LocalDelete_FollowsDeleteSync() {
            // With DeleteSync on, removing the local file removes the server file.
            using (MirrorSync m = Watching("m5", true)) {
                File.Delete(Path.Combine(m.LocalRoot, "a.txt"));
                FtpServer.WaitFor(() => !File.Exists(server.Disk("m5/a.txt")), "server file deleted");
            }
            using (MirrorSync m = Watching("m6", false)) {
                File.Delete(Path.Combine(m.LocalRoot, "a.txt"));
                // A new file after the delete: once it is on the server, the delete has been dealt with.
                File.WriteAllText(Path.Combine(m.LocalRoot, "b.txt"), "b");
                FtpServer.WaitFor(() => File.Exists(server.Disk("m6/b.txt")), "later file sent");
                // With DeleteSync off, the local delete left the server file in place.
                Assert.True(File.Exists(server.Disk("m6/a.txt")));
            }
        }

        [Fact]
        public void Pull_FolderDeeperThanTheLimit_IsSkippedWithAWarning() {
            string deep = "m7";
            // The loop adds MaxDepth + 1 nested folders under m7. For example, with MaxDepth 3 the
            // path is m7/d0/d1/d2/d3, one level more than the limit allows.
            for (int i = 0; i <= MirrorSync.MaxDepth; i++) deep += "/d" + i;
            Directory.CreateDirectory(server.Disk(deep));
            File.WriteAllText(server.Disk(deep + "/bottom.txt"), "x");
            File.WriteAllText(server.Disk("m7/top.txt"), "x");
            string root = Path.Combine(server.LocalDir(), "m7");

            MirrorSync m = Mirror("m7", root);
            m.Pull(FtpServer.Op());

            // Exactly one warning, and it names the deepest folder, d + MaxDepth, so only the
            // folder past the limit is refused.
            Assert.Equal(1, m.WarningCount);
            Assert.Contains("d" + MirrorSync.MaxDepth, m.FirstWarning);
            // Only top.txt is pulled. bottom.txt, inside the skipped folder, never reaches the
            // local root.
            Assert.Equal(1, m.PulledFiles);
            Assert.Empty(Directory.GetFiles(root, "bottom.txt", SearchOption.AllDirectories));
        }
    }
}
