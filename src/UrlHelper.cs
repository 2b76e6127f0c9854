using System;
using System.Globalization;
using System.Text;

namespace FTPQuickLink {
    sealed class FtpConnectionInfo {
        public string Host;
        public int Port;
        public string UserName;
        public string Password;
        /// <summary>
        /// "ftp://host:port", with no credentials and no trailing '/'.
        /// </summary>
        public string BaseUrl;
        /// <summary>
        /// Always in folder form, "/" or "/a/b/"; callers append names to it.
        /// </summary>
        public string RemotePath;
        /// <summary>
        /// Names the server, not the user: one login is kept per server.
        /// </summary>
        public string CredentialKey;
    }

    /// <summary>
    /// Paths stay raw in these addresses, not percent-encoded, so Parse gives back exactly the
    /// path that FileUrl wrote, whatever the name holds ('#', '%', '?', spaces). System.Uri is
    /// not used for that reason.
    /// </summary>
    static class UrlHelper {
        public static FtpConnectionInfo Parse(string text) {
            string rest = text == null ? "" : text.Trim();
            if (rest.Length == 0) throw new FormatException("请输入 FTP 地址。");
            int scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) {
                if (!string.Equals(rest.Substring(0, scheme), "ftp", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException("只支持 ftp:// 开头的地址。");
                rest = rest.Substring(scheme + 3);
            }
            int slash = rest.IndexOf('/');
            string authority = slash >= 0 ? rest.Substring(0, slash) : rest;
            FtpConnectionInfo info = new FtpConnectionInfo();
            info.UserName = "";
            info.Password = "";
            // The last '@' ends the credentials, so a user name such as "a@b.com" stays whole; the
            // first ':' before it ends the user name.
            int at = authority.LastIndexOf('@');
            if (at >= 0) {
                string credentials = authority.Substring(0, at);
                int colon = credentials.IndexOf(':');
                info.UserName = colon >= 0 ? credentials.Substring(0, colon) : credentials;
                if (colon >= 0) info.Password = credentials.Substring(colon + 1);
                authority = authority.Substring(at + 1);
            }
            // "[::1]:2121": the port colon is looked for after the closing bracket.
            int close = authority.StartsWith("[", StringComparison.Ordinal) ? authority.IndexOf(']') : -1;
            int portColon = authority.IndexOf(':', close + 1);
            string host = portColon >= 0 ? authority.Substring(0, portColon) : authority;
            info.Host = host.Trim().TrimStart('[').TrimEnd(']');
            if (info.Host.Length == 0) throw new FormatException("地址中缺少服务器名称。");
            info.Port = 21;
            if (portColon >= 0) {
                int port;
                if (!int.TryParse(authority.Substring(portColon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    || port < 1 || port > 65535)
                    throw new FormatException("端口号无效，应为 1 到 65535 之间的数字。");
                info.Port = port;
            }
            string hostPart = info.Host.IndexOf(':') >= 0 ? "[" + info.Host + "]" : info.Host;
            info.BaseUrl = "ftp://" + hostPart + ":" + info.Port.ToString(CultureInfo.InvariantCulture);
            info.RemotePath = NormalizePath(slash >= 0 ? rest.Substring(slash) : "/");
            info.CredentialKey = info.Host.ToLowerInvariant() + ":" + info.Port.ToString(CultureInfo.InvariantCulture);
            return info;
        }

        /// <summary>
        /// Drops "user:pass@" (or "user@") from an address; any other text is returned as it is.
        /// </summary>
        public static string StripCredentials(string text) {
            if (text == null) return "";
            int start = text.IndexOf("://", StringComparison.Ordinal);
            start = start >= 0 ? start + 3 : 0;
            int end = text.IndexOf('/', start);
            if (end < 0) end = text.Length;
            int at = text.Substring(start, end - start).LastIndexOf('@');
            if (at < 0) return text;
            return text.Substring(0, start) + text.Substring(start + at + 1);
        }

        public static string Combine(string baseUrl, string path) {
            return baseUrl + NormalizePath(path);
        }

        public static string FileUrl(string baseUrl, string dir, string name) {
            return baseUrl + NormalizePath(dir) + name;
        }

        /// <summary>
        /// Folder form: '\' becomes '/', repeated '/' collapse, and the path starts and ends with
        /// '/'. Null or empty gives "/".
        /// </summary>
        public static string NormalizePath(string path) {
            StringBuilder sb = new StringBuilder("/");
            foreach (char c in path ?? "") {
                char ch = c == '\\' ? '/' : c;
                if (ch == '/' && sb[sb.Length - 1] == '/') continue;
                sb.Append(ch);
            }
            if (sb[sb.Length - 1] != '/') sb.Append('/');
            return sb.ToString();
        }

        /// <summary>
        /// "/a/b/" gives "/a/"; the root is its own parent.
        /// </summary>
        public static string ParentPath(string path) {
            string p = NormalizePath(path);
            if (p == "/") return "/";
            return p.Substring(0, p.LastIndexOf('/', p.Length - 2) + 1);
        }

        /// <summary>
        /// Percent-encodes each segment as UTF-8 and keeps the '/' between them, for the address
        /// handed to Explorer.
        /// </summary>
        public static string EscapePath(string path) {
            string[] parts = (path ?? "").Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }
    }
}
