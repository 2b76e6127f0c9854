/*
 * Checks the pure helpers without the test server, so this class is not in the "server"
 * collection. UrlHelper must build file URLs that parse back to the same path, read credentials,
 * ports and IPv6 hosts, and reject bad input with a message containing CJK text. It must also
 * normalise, walk up and escape paths. FtpService.ParseLine must read Unix and IIS-style listing
 * lines, including the year rule for lines that give a time instead of a year. FormatSize must
 * give short size text.
 */
using System;
using System.Globalization;
using Xunit;

namespace FTPQuickLink.Tests {
    public class UrlAndListingTests {
        [Theory]
        [InlineData("a b.txt")]
        [InlineData("x#1.txt")]
        [InlineData("100%20.txt")]
        [InlineData("why?.txt")]
        [InlineData("中文 报告.xlsx")]
        public void FileUrl_ThenParse_GivesThePathBack(string name) {
            // FileUrl escapes the name into the URL, and Parse unescapes it once. A literal "%20"
            // in a name must come back as "%20", not a space. RemotePath keeps a trailing "/" even
            // for a file.
            FtpConnectionInfo info = UrlHelper.Parse(UrlHelper.FileUrl("ftp://srv:21", "/dir one/", name));
            Assert.Equal("/dir one/" + name + "/", info.RemotePath);
        }

        [Fact]
        public void Parse_ReadsCredentialsPortAndIpv6() {
            FtpConnectionInfo a = UrlHelper.Parse("ftp://me@mail.com:p:w@Srv.Example:2121/a/b");
            Assert.Equal("me@mail.com", a.UserName);
            Assert.Equal("p:w", a.Password);
            Assert.Equal("Srv.Example", a.Host);
            Assert.Equal(2121, a.Port);
            // BaseUrl keeps the host's case and always includes the port.
            Assert.Equal("ftp://Srv.Example:2121", a.BaseUrl);
            Assert.Equal("/a/b/", a.RemotePath);
            // The key matches for another user and a lower-case host. It depends on host and port
            // only, and ignores case.
            Assert.Equal(UrlHelper.Parse("other@srv.example:2121").CredentialKey, a.CredentialKey);

            // A bare bracketed IPv6 address with no scheme gets port 21 and root path. Host drops
            // the brackets and BaseUrl puts them back.
            FtpConnectionInfo b = UrlHelper.Parse("[::1]");
            Assert.Equal("::1", b.Host);
            Assert.Equal(21, b.Port);
            Assert.Equal("ftp://[::1]:21", b.BaseUrl);
            Assert.Equal("/", b.RemotePath);
            // With no user part, UserName is an empty string, not null.
            Assert.Equal("", b.UserName);

            // Only the user part before the host is removed. An "@" later in the path stays.
            Assert.Equal("ftp://srv:21/a@b/", UrlHelper.StripCredentials("ftp://u:p@srv:21/a@b/"));
            // Text that is not a URL is returned unchanged rather than throwing.
            Assert.Equal("not an address", UrlHelper.StripCredentials("not an address"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("http://srv/")]
        [InlineData("ftp:///path")]
        [InlineData("srv:70000")]
        public void Parse_BadInput_ThrowsWithAChineseMessage(string text) {
            Exception ex = Assert.ThrowsAny<Exception>(() => UrlHelper.Parse(text));
            Assert.Matches(@"\p{IsCJKUnifiedIdeographs}", ex.Message);
        }

        [Fact]
        public void Paths_NormalizeParentAndEscape() {
            // Null becomes the root.
            Assert.Equal("/", UrlHelper.NormalizePath(null));
            // Backslashes turn into "/", runs of separators collapse, and a leading and trailing
            // "/" are added.
            Assert.Equal("/a/b/", UrlHelper.NormalizePath("a\\\\b//"));
            Assert.Equal("/a/", UrlHelper.ParentPath("/a/b/"));
            // The root is its own parent.
            Assert.Equal("/", UrlHelper.ParentPath("/"));
            // Each segment is escaped on its own. The space becomes %20, "#" becomes %23,
            // non-ASCII text becomes percent-encoded UTF-8, and "/" is kept.
            Assert.Equal("/a%20b/%E4%B8%AD%23/", UrlHelper.EscapePath("/a b/中#/"));
        }

        [Fact]
        public void ParseLine_ReadsUnixAndIisLines() {
            // When the Unix form gives a year instead of a time, the time is midnight of that day.
            FtpEntry dir = FtpService.ParseLine("drwxr-xr-x   2 owner    group        4096 Jan  5  2021 docs");
            Assert.True(dir.IsDirectory);
            Assert.Equal("docs", dir.Name);
            Assert.Equal(new DateTime(2021, 1, 5), dir.Modified);

            // The name is everything after the date field, so the double space inside it is kept.
            FtpEntry file = FtpService.ParseLine("-rw-r--r--   1 owner    group        1234 Mar 15 2021 my  report.txt");
            Assert.False(file.IsDirectory);
            Assert.Equal(1234, file.Size);
            Assert.Equal("my  report.txt", file.Name);

            // For a symlink, the name stops before " -> ", and the entry is not a directory even
            // though it may point to one.
            FtpEntry link = FtpService.ParseLine("lrwxrwxrwx   1 owner    group           7 Feb  1  2020 latest -> v2/app");
            Assert.Equal("latest", link.Name);
            Assert.False(link.IsDirectory);

            // IIS form: a month-day-year date, a 12-hour time with AM or PM, and <DIR> marking a
            // folder. 02:30PM gives 14:30.
            FtpEntry iisDir = FtpService.ParseLine("12-25-23  02:30PM       <DIR>          年度 资料");
            Assert.True(iisDir.IsDirectory);
            Assert.Equal("年度 资料", iisDir.Name);
            Assert.Equal(new DateTime(2023, 12, 25, 14, 30, 0), iisDir.Modified);

            // A four-digit year is accepted too, and the number in place of <DIR> is the size.
            FtpEntry iisFile = FtpService.ParseLine("01-02-2024  09:05AM                 2048 a b.txt");
            Assert.Equal(2048, iisFile.Size);
            Assert.Equal("a b.txt", iisFile.Name);

            Assert.Null(FtpService.ParseLine(""));
            Assert.Null(FtpService.ParseLine("total 12"));
            // Empty lines, the "total" header and unrecognised text all give null, so a caller can
            // skip them.
            Assert.Null(FtpService.ParseLine("this is not a listing line"));
        }

        [Fact]
        public void ParseLine_HourForm_IsThisYearUnlessThatLiesAhead() {
            // A line with a time but no year gets this year, unless that would put it in the
            // future. Three days back stays this year, and three days ahead becomes last year.
            foreach (int days in new[] { -3, 3 }) {
                DateTime d = DateTime.Now.Date.AddDays(days).AddHours(10);
                // InvariantCulture makes the month an English abbreviation such as "Jan", whatever
                // the machine's culture.
                string line = "-rw-r--r-- 1 owner group 1 " + d.ToString("MMM d", CultureInfo.InvariantCulture) + " 10:00 f.txt";
                // A date ahead of today is read as last year's.
                int year = days > 0 ? d.Year - 1 : d.Year;
                Assert.Equal(new DateTime(year, d.Month, d.Day, 10, 0, 0), FtpService.ParseLine(line).Modified);
            }
        }

        [Fact]
        public void FormatSize_GivesShortText() {
            // Below 1024 the size is whole bytes. Above that it is divided by powers of 1024 and
            // shown with one decimal: 1536/1024 = 1.5 KB, 3355443/1048576 ≈ 3.2 MB,
            // 1181116006/1073741824 ≈ 1.1 GB.
            Assert.Equal("0 B", FtpService.FormatSize(0));
            Assert.Equal("512 B", FtpService.FormatSize(512));
            Assert.Equal("1.5 KB", FtpService.FormatSize(1536));
            Assert.Equal("3.2 MB", FtpService.FormatSize(3355443));
            Assert.Equal("1.1 GB", FtpService.FormatSize(1181116006));
        }
    }
}
