/*
 * Drives the FtpService calls end to end against the shared test server and checks each result on
 * the server's disk. It covers listing with folder-first order, sizes and times, a failed login,
 * and a byte-exact download and upload with progress. It also covers cancelling from inside the
 * progress callback, and creating, renaming and deleting entries. Every call gets a fresh
 * FtpOperation from FtpServer.Op(), except the cancel test, which keeps its own so it can cancel
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FTPQuickLink.Tests {
    [Collection("server")]
    public class FtpServiceTests {
        readonly FtpServer server;

        public FtpServiceTests(FtpServer server) {
            this.server = server;
        }

        [Fact]
        public void ListDirectory_GivesNamesFlagsAndSizes_FoldersFirst() {
            Directory.CreateDirectory(server.Disk("browse/sub"));
            Directory.CreateDirectory(server.Disk("browse/子目录"));
            File.WriteAllText(server.Disk("browse/b.txt"), "hello");
            File.WriteAllBytes(server.Disk("browse/报告 2024.xlsx"), new byte[1234]);

            // The entries come back from a single LIST of the folder, already parsed into name,
            // directory flag, size and time.
            FtpListResult r = FtpService.ListDirectory(server.Url("/browse/"), FtpServer.User, FtpServer.Password, "auto", FtpServer.Op());

            // Both folders come before both files.
            Assert.Equal(new[] { "sub", "子目录", "b.txt", "报告 2024.xlsx" }, r.Entries.Select(e => e.Name));
            Assert.Equal(new[] { true, true, false, false }, r.Entries.Select(e => e.IsDirectory));
            // "hello" written as text is 5 bytes, so this checks that the size column is read, not
            // guessed.
            Assert.Equal(5, r.Entries[2].Size);
            Assert.Equal(1234, r.Entries[3].Size);
            // The time must be read from the listing line, not left at its default.
            Assert.NotEqual(DateTime.MinValue, r.Entries[3].Modified);
        }

        [Fact]
        public void ListDirectory_WrongPassword_ThrowsFtpException() {
            // A rejected login surfaces as FtpException rather than a success with an empty
            // listing.
            Assert.Throws<FtpException>(() =>
                FtpService.ListDirectory(server.Url("/"), FtpServer.User, "wrong", "auto", FtpServer.Op()));
        }

        [Fact]
        public void DownloadThenUpload_KeepsBytes_IntoMissingRemoteFolder() {
            byte[] data = new byte[300000];
            // The fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(data);
            Directory.CreateDirectory(server.Disk("xfer"));
            File.WriteAllBytes(server.Disk("xfer/data.bin"), data);
            string local = Path.Combine(server.LocalDir(), "data.bin");
            long lastDone = 0, lastTotal = 0;

            FtpService.DownloadFile(server.Url("/xfer/data.bin"), FtpServer.User, FtpServer.Password, local, FtpServer.Op(),
                (done, total) => { lastDone = done; lastTotal = total; });
            Assert.Equal(data, File.ReadAllBytes(local));
            // The last progress call must report the whole length as both done and total.
            Assert.Equal(data.Length, lastDone);
            Assert.Equal(data.Length, lastTotal);

            lastDone = lastTotal = 0;
            // The target folders do not exist yet, one has a space and non-ASCII name, and
            // UploadFile must create the missing folders on the way.
            FtpService.UploadFile(local, server.Url("/xfer/新 目录/deeper/up.bin"), FtpServer.User, FtpServer.Password, FtpServer.Op(),
                (done, total) => { lastDone = done; lastTotal = total; });
            Assert.Equal(data, File.ReadAllBytes(server.Disk("xfer/新 目录/deeper/up.bin")));
            Assert.Equal(data.Length, lastDone);
            Assert.Equal(data.Length, lastTotal);
        }

        [Fact]
        public void Cancel_DuringTransfer_EndsInOperationCanceled() {
            Directory.CreateDirectory(server.Disk("cancel"));
            // 1 << 20 bytes is 1 MiB.
            File.WriteAllBytes(server.Disk("cancel/big.bin"), new byte[1 << 20]);
            FtpOperation op = FtpServer.Op();
            int calls = 0;

            Assert.Throws<OperationCanceledException>(() =>
                FtpService.DownloadFile(server.Url("/cancel/big.bin"), FtpServer.User, FtpServer.Password,
                    Path.Combine(server.LocalDir(), "big.bin"), op, (done, total) => { calls++; op.Cancel(); }));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void MakeRenameDelete_AreSeenOnTheServer() {
            Directory.CreateDirectory(server.Disk("ops/empty"));
            File.WriteAllText(server.Disk("ops/old.txt"), "x");
            File.WriteAllText(server.Disk("ops/gone.txt"), "x");

            FtpService.MakeDirectory(server.Url("/ops/新建文件夹"), FtpServer.User, FtpServer.Password, FtpServer.Op());
            FtpService.Rename(server.Url("/ops/old.txt"), "新名字.txt", FtpServer.User, FtpServer.Password, FtpServer.Op());
            // The bool tells DeleteEntry whether the path is a folder: false for a file here, true
            // for the empty folder on the next line.
            FtpService.DeleteEntry(server.Url("/ops/gone.txt"), false, FtpServer.User, FtpServer.Password, FtpServer.Op());
            FtpService.DeleteEntry(server.Url("/ops/empty"), true, FtpServer.User, FtpServer.Password, FtpServer.Op());

            Assert.True(Directory.Exists(server.Disk("ops/新建文件夹")));
            Assert.True(File.Exists(server.Disk("ops/新名字.txt")));
            Assert.False(File.Exists(server.Disk("ops/old.txt")));
            Assert.False(File.Exists(server.Disk("ops/gone.txt")));
            Assert.False(Directory.Exists(server.Disk("ops/empty")));
        }
    }
}
