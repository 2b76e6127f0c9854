/*
 * Exercises the edit-and-sync session against the shared test FTP server. Each test puts a file in
 * its own server folder, downloads it to a local path and starts an EditSync whose base is the
 * server listing's size and modified time. It then writes the local file and waits for the session
 * to react. The notifier records every notice as "ok color message" in notes. Resolve records
 * every ConflictRequest in asked and returns the answer the test fixed in advance, so assertions
 * can check both what was reported and which conflict kind was raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FTPQuickLink.Tests {
    [Collection("server")]
    public class EditSyncTests {
        /// <summary>
        /// Fixture shared by every class in the "server" collection, so each test works in a folder
        /// name no other test uses.
        /// </summary>
        readonly FtpServer server;
        /// <summary>
        /// Filled from the session's callback, which may run on another thread, so every read and
        /// write locks the list.
        /// </summary>
        readonly List<string> notes = new List<string>();
        /// <summary>
        /// Conflicts the session raised, in order. An empty list means the save went through
        /// without any conflict check failing.
        /// </summary>
        readonly List<ConflictRequest> asked = new List<ConflictRequest>();

        public EditSyncTests(FtpServer server) {
            this.server = server;
        }

        /// <summary>
        /// Puts the file on the server and fetches it into a local cache as OpenRemoteFile does,
        /// then starts a session with the listing's size and time as the base.
        /// </summary>
        EditSync Open(string dir, string name, string content, int answer) {
            // The server folder must exist before the seed file can be written into it.
            Directory.CreateDirectory(server.Disk(dir));
            File.WriteAllText(server.Disk(dir + "/" + name), content);
            string url = UrlHelper.FileUrl(server.Url(""), "/" + dir + "/", name);
            // The base comes from the server's own listing, not from the local copy, so a later
            // change on the server shows up as a size or time mismatch. Single throws unless
            // exactly one entry has this name.
            FtpEntry entry = FtpService.ListDirectory(server.Url("/" + dir + "/"), FtpServer.User, FtpServer.Password, "auto", FtpServer.Op())
                .Entries.Single(e => e.Name == name);
            string local = Path.Combine(server.LocalDir(), name);
            FtpService.DownloadFile(url, FtpServer.User, FtpServer.Password, local, FtpServer.Op(), null);
            // The callback only formats and stores the notice. Noted reads it back by prefix.
            EditSync session = new EditSync(url, local, name, FtpServer.User, FtpServer.Password, "auto", entry.Size, entry.Modified,
                (ok, color, message) => { lock (notes) notes.Add(ok + " " + color + " " + message); });
            // Conflicts never prompt. Each is logged and answered with the test's fixed action.
            session.Resolve = req => { lock (asked) asked.Add(req); return answer; };
            session.Start();
            return session;
        }

        /// <summary>
        /// Ordinal prefix match, so a test can check just "ok" or "ok color" without knowing the
        /// message text.
        /// </summary>
        bool Noted(string start) {
            lock (notes) return notes.Any(n => n.StartsWith(start, StringComparison.Ordinal));
        }

        [Fact]
        public void Save_PutsTheNewContentOnTheServer() {
            // ActionLater is the answer only if a conflict is raised. Here none should be, and
            // asked must stay empty.
            using (EditSync s = Open("edit1", "表格.xlsx", "v1", ConflictRequest.ActionLater)) {
                File.WriteAllText(s.LocalPath, "version two");
                // Waits for the notice that starts with True and this color, which the session
                // sends after a successful upload.
                FtpServer.WaitFor(() => Noted("True #16A34A"), "success notice");
                Assert.Equal("version two", File.ReadAllText(server.Disk("edit1/表格.xlsx")));
                Assert.Empty(asked);

                // The session's own upload is the new base, so the next save asks nothing.
                File.WriteAllText(s.LocalPath, "version three");
                // This polls the server file directly, because the success notice from the first
                // save is already in notes.
                FtpServer.WaitFor(() => server.Text("edit1/表格.xlsx") == "version three", "second save");
                Assert.Empty(asked);
            }
        }

        [Fact]
        public void ChangedOnServer_SaveCopy_KeepsTheServersVersion() {
            using (EditSync s = Open("edit2", "a.txt", "v1", ConflictRequest.ActionSaveCopy)) {
                // The server copy now differs in size from the base ("v1" is 2 bytes, this is 13),
                // so the next save must raise KindChanged.
                File.WriteAllText(server.Disk("edit2/a.txt"), "somebody else");
                File.WriteAllText(s.LocalPath, "mine");
                FtpServer.WaitFor(() => Noted("True"), "copy uploaded");

                Assert.Equal(ConflictRequest.KindChanged, asked.Single().Kind);
                Assert.Equal("somebody else", File.ReadAllText(server.Disk("edit2/a.txt")));
                // With SaveCopy the upload goes to a new name beside the original: the stem, then
                // a parenthesised tag, then the same extension. Single proves exactly one such
                // copy was made.
                string copy = Directory.GetFiles(server.Disk("edit2"), "a (我改的 *).txt").Single();
                Assert.Equal("mine", File.ReadAllText(copy));
            }
        }

        [Fact]
        public void LockedOnServer_Later_SendsNothing() {
            using (EditSync s = Open("edit3", "b.xlsx", "v1", ConflictRequest.ActionLater)) {
                // Lock checking is off unless set, and without it the "~$" file below would not be
                // looked at.
                s.CheckLock = true;
                File.WriteAllText(server.Disk("edit3/~$b.xlsx"), "lock");
                File.WriteAllText(s.LocalPath, "mine");
                // With Later the notice is sent with ok false and this color, and nothing is
                // uploaded.
                FtpServer.WaitFor(() => Noted("False #D97706"), "later notice");

                Assert.Equal(ConflictRequest.KindLocked, asked.Single().Kind);
                // Detail names the lock file that was found, not the file being saved.
                Assert.Equal("~$b.xlsx", asked.Single().Detail);
                Assert.Equal("v1", File.ReadAllText(server.Disk("edit3/b.xlsx")));
            }
        }

        [Fact]
        public void MissingOnServer_Overwrite_PutsItBack() {
            using (EditSync s = Open("edit4", "c.txt", "v1", ConflictRequest.ActionOverwrite)) {
                // The file is gone from the server, so the session asks with KindMissing.
                // Overwrite then uploads it under the original name.
                File.Delete(server.Disk("edit4/c.txt"));
                File.WriteAllText(s.LocalPath, "mine");
                FtpServer.WaitFor(() => Noted("True"), "upload");

                Assert.Equal(ConflictRequest.KindMissing, asked.Single().Kind);
                Assert.Equal("mine", File.ReadAllText(server.Disk("edit4/c.txt")));
            }
        }

        [Fact]
        public void UploadAtomic_OverAnExistingFile_LeavesNoTempFiles() {
            Directory.CreateDirectory(server.Disk("atomic"));
            File.WriteAllText(server.Disk("atomic/d.txt"), "old");
            string local = Path.Combine(server.LocalDir(), "d.txt");
            File.WriteAllText(local, "new content");

            // Connects a raw FtpWire to the loopback server to call UploadAtomic directly, without
            // going through FtpService.
            using (FtpWire wire = new FtpWire("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, "auto")) {
                wire.Connect();
                SafeUpload.UploadAtomic(wire, "/atomic/", "d.txt", local, true, null);
            }

            Assert.Equal("new content", File.ReadAllText(server.Disk("atomic/d.txt")));
            // Only the target name remains in the folder, so any intermediate name used during the
            // upload did not survive it.
            Assert.Equal(new[] { "d.txt" }, Directory.GetFiles(server.Disk("atomic")).Select(Path.GetFileName));
        }
    }
}
