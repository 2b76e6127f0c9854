/*
 * Persists FTP login secrets, application settings and desktop shortcuts, and defines the data
 * shapes used for file listings and transfers. CredentialStore joins a username and password with
 * a newline into one blob and writes it to the Windows Credential Manager; if that write fails, it
 * writes a DPAPI-encrypted file under the local application data folder instead. Load reads those
 * two places in the same order, and Delete clears both. SettingsStore round-trips AppSettings
 * through XML, upgrades older schema versions and strips credentials from URLs with UrlHelper.
 * ShortcutHelper writes desktop .lnk files through the WScript.Shell COM object, and FileRow turns
 * an FtpEntry into display text and an icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Serialization;

namespace FTPQuickLink
{
    /// <summary>
    /// Keyed store for one username/password pair per key, with the Credential Manager as primary
    /// storage and an encrypted per-key file as the second store.
    /// </summary>
    public static class CredentialStore
    {
        /// <summary>
        /// Win32 generic credential type; Save, Load and Delete must all pass the same type or
        /// CredRead and CredDelete will not find the entry.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1;
        /// <summary>
        /// Win32 persistence value that keeps the credential for this user across logon sessions on
        /// this computer.
        /// </summary>
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
        /// <summary>
        /// Prepended to every key so that this program's entries form their own group of target
        /// names in the Credential Manager.
        /// </summary>
        private const string TargetPrefix = "FTPQuickLink/";

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credentialPtr);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(string targetName, uint type, uint flags);

        /// <summary>
        /// Managed mirror of the Win32 CREDENTIALW structure; field order and types must match the
        /// native layout exactly, because it is both passed by ref to CredWrite and read back with
        /// PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// Does nothing for an empty key, or when both user and password are empty, so an existing
        /// stored entry is left untouched in those cases. The UTF-16 blob "user\npassword" is
        /// zeroed in the finally block whether or not the write succeeds.
        /// </summary>
        public static void Save(string key, string userName, string password)
        {
            if (String.IsNullOrEmpty(key)) return;
            if (String.IsNullOrEmpty(userName) && String.IsNullOrEmpty(password))
            {
                return;
            }
            var target = TargetPrefix + key;
            var blob = Encoding.Unicode.GetBytes(
                (userName ?? "") + "\n" + (password ?? ""));
            try
            {
                if (TryCredWrite(target, userName ?? "", blob)) return;
            }
            finally { Array.Clear(blob, 0, blob.Length); }
            // 降级保存，避免用户手工输入凭据却没有留存。
            SaveProtected(key, userName ?? "", password ?? "");
        }

        /// <summary>
        /// The Credential Manager is tried first. An entry that exists but has an empty or
        /// unparsable blob falls through to the encrypted file, and null is returned when neither
        /// store yields a credential.
        /// </summary>
        public static FtpCredential Load(string key)
        {
            if (String.IsNullOrEmpty(key)) return null;
            var target = TargetPrefix + key;
            byte[] blob;
            string user;
            if (TryCredRead(target, out user, out blob))
            {
                var cred = ParseBlob(user, blob);
                if (cred != null) return cred;
            }
            return LoadProtected(key);
        }

        /// <summary>
        /// Each store is removed in its own try block, so a failure in one store does not stop the
        /// other from being cleared.
        /// </summary>
        public static void Delete(string key)
        {
            if (String.IsNullOrEmpty(key)) return;
            try { CredDelete(TargetPrefix + key, CRED_TYPE_GENERIC, 0); }
            catch { }
            try
            {
                var path = Path.Combine(StoreDir, SafeFileName(key));
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Copies the blob and both strings into unmanaged memory for the native call. The finally
        /// block overwrites the blob copy with zeros before freeing it, and frees each pointer only
        /// if it was allocated, so a failure partway through still releases whatever was allocated.
        /// </summary>
        private static bool TryCredWrite(string target, string user, byte[] blob)
        {
            IntPtr blobPtr = IntPtr.Zero, targetPtr = IntPtr.Zero, userPtr = IntPtr.Zero;
            try
            {
                blobPtr = Marshal.AllocHGlobal(blob.Length);
                Marshal.Copy(blob, 0, blobPtr, blob.Length);
                targetPtr = Marshal.StringToCoTaskMemUni(target);
                userPtr = Marshal.StringToCoTaskMemUni(user);
                var c = new CREDENTIAL();
                c.Type = CRED_TYPE_GENERIC;
                c.TargetName = targetPtr;
                c.UserName = userPtr;
                c.CredentialBlob = blobPtr;
                c.CredentialBlobSize = (uint)blob.Length;
                c.Persist = CRED_PERSIST_LOCAL_MACHINE;
                return CredWrite(ref c, 0);
            }
            catch { return false; }
            finally
            {
                if (blobPtr != IntPtr.Zero)
                {
                    try
                    {
                        var wipe = new byte[blob.Length];
                        Marshal.Copy(wipe, 0, blobPtr, wipe.Length);
                    }
                    catch { }
                    Marshal.FreeHGlobal(blobPtr);
                }
                if (targetPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(targetPtr);
                if (userPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(userPtr);
            }
        }

        /// <summary>
        /// Returns true whenever CredRead finds the entry, even if it has no blob, in which case
        /// blob stays null. The buffer CredRead allocates is owned by the system and is released
        /// with CredFree in the finally block.
        /// </summary>
        private static bool TryCredRead(string target, out string user, out byte[] blob)
        {
            user = "";
            blob = null;
            IntPtr p = IntPtr.Zero;
            try
            {
                if (!CredRead(target, CRED_TYPE_GENERIC, 0, out p)) return false;
                var c = (CREDENTIAL)Marshal.PtrToStructure(p, typeof(CREDENTIAL));
                // The native UserName field can be null, so user keeps its empty default in that
                // case.
                if (c.UserName != IntPtr.Zero)
                    user = Marshal.PtrToStringUni(c.UserName) ?? "";
                var len = (int)c.CredentialBlobSize;
                if (c.CredentialBlob != IntPtr.Zero && len > 0)
                {
                    blob = new byte[len];
                    Marshal.Copy(c.CredentialBlob, blob, 0, len);
                }
                return true;
            }
            catch { return false; }
            finally { if (p != IntPtr.Zero) CredFree(p); }
        }

        /// <summary>
        /// Decodes the blob as UTF-16 first, since Save writes UTF-16. Only if no newline is found
        /// does it try UTF-8.
        /// </summary>
        private static FtpCredential ParseBlob(string fallbackUser, byte[] blob)
        {
            if (blob == null || blob.Length == 0) return null;
            var text = Encoding.Unicode.GetString(blob);
            var c = Split(text, fallbackUser);
            if (c != null) return c;
            return Split(Encoding.UTF8.GetString(blob), fallbackUser);
        }

        /// <summary>
        /// Splits at the first newline only, so the username cannot contain a newline but the
        /// password can. For example, "bob\npa\nss" gives user "bob" and password "pa\nss". Text
        /// with no newline yields null, and an empty user part is replaced by fallbackUser.
        /// </summary>
        private static FtpCredential Split(string text, string fallbackUser)
        {
            var idx = text.IndexOf('\n');
            if (idx < 0) return null;
            var c = new FtpCredential();
            c.UserName = text.Substring(0, idx);
            c.Password = text.Substring(idx + 1);
            if (String.IsNullOrEmpty(c.UserName)) c.UserName = fallbackUser ?? "";
            return c;
        }

        // ---------------------------------------------------------------
        // 降级保存：%LOCALAPPDATA%\FTPQuickLink\<key>.dat
        // 使用 DPAPI ProtectedData（CurrentUser 作用域）加密
        // ---------------------------------------------------------------
        private static string StoreDir
        {
            // Creates the folder on every access if it is missing, so callers can write into the
            // returned path directly.
            get
            {
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dir = Path.Combine(baseDir, "FTPQuickLink");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string SafeFileName(string key)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < key.Length && i < 80; i++)
            {
                var ch = key[i];
                if (Char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_')
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('_');
                }
            }
            sb.Append(".dat");
            return sb.ToString();
        }

        private static void SaveProtected(string key, string user, string password)
        {
            try
            {
                var plain = Encoding.UTF8.GetBytes(user + "\n" + password);
                // CurrentUser scope means only the same Windows account can decrypt the file. Any
                // failure here, including in DPAPI or file I/O, is swallowed, so Save gives no
                // sign that nothing was stored.
                var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                var path = Path.Combine(StoreDir, SafeFileName(key));
                File.WriteAllBytes(path, cipher);
            }
            catch { }
        }

        private static FtpCredential LoadProtected(string key)
        {
            try
            {
                var path = Path.Combine(StoreDir, SafeFileName(key));
                if (!File.Exists(path)) return null;
                var cipher = File.ReadAllBytes(path);
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                var text = Encoding.UTF8.GetString(plain);
                // The file keeps no separate username field, so the fallback user is empty.
                return Split(text, "");
            }
            catch { return null; }
        }
    }

    public sealed class SavedProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes each public field as a child element of the "Settings" root. Because
    /// the constructor runs before deserialization, any element missing from the file keeps its
    /// constructor default.
    /// </summary>
    [XmlRoot("Settings")]
    public sealed class AppSettings
    {
        public int SchemaVersion;
        public string LastUrl;
        public bool RememberPassword;
        public string ListEncoding;
        public int WindowX;
        public int WindowY;
        public int WindowWidth;
        public int WindowHeight;
        public string LastDownloadDir;
        public string LastUploadDir;
        public string LastMirrorPath;
        public bool AutoStart;
        public bool StartMinimized;
        public bool CloseToTray;
        public bool AutoMirrorOnStart;
        public string ViewMode;
        public bool CheckLock;
        public bool MirrorDeleteSync;
        public List<SavedProfile> Profiles;

        public AppSettings()
        {
            // Current schema number; SettingsStore.Load raises older files to this value after
            // applying its migrations.
            SchemaVersion = 4;
            LastUrl = "";
            RememberPassword = false;
            ListEncoding = "auto";
            WindowX = -1;
            WindowY = -1;
            WindowWidth = 900;
            WindowHeight = 600;
            LastDownloadDir = "";
            LastUploadDir = "";
            LastMirrorPath = "";
            AutoStart = false;
            StartMinimized = true;
            CloseToTray = true;
            AutoMirrorOnStart = true;
            ViewMode = "icon";
            CheckLock = true;
            MirrorDeleteSync = false;
            Profiles = new List<SavedProfile>();
        }
    }

    public static class SettingsStore
    {
        private static string Dir
        {
            get
            {
                var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(baseDir, "FTPQuickLink");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "settings.xml"); }
        }

        /// <summary>
        /// A missing, unreadable or malformed file yields fresh defaults rather than an exception.
        /// After deserializing, it refills null or empty collections and strings, then applies the
        /// schema migrations in ascending order.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppSettings();
                var ser = new XmlSerializer(typeof(AppSettings));
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var settings = ser.Deserialize(fs) as AppSettings;
                    if (settings == null) return new AppSettings();
                    if (settings.Profiles == null) settings.Profiles = new List<SavedProfile>();
                    if (String.IsNullOrEmpty(settings.ListEncoding)) settings.ListEncoding = "auto";
                    if (String.IsNullOrEmpty(settings.ViewMode)) settings.ViewMode = "icon";
                    // Upgrades run in sequence. For example, a file at version 2 gets CheckLock
                    // forced to true and then ViewMode forced to "icon", and ends at version 4. A
                    // file with no SchemaVersion element keeps the constructor's 4 and skips both
                    // upgrades.
                    if (settings.SchemaVersion < 3)
                    {
                        settings.CheckLock = true;
                        settings.SchemaVersion = 3;
                    }
                    if (settings.SchemaVersion < 4)
                    {
                        settings.ViewMode = "icon";
                        settings.SchemaVersion = 4;
                    }
                    // 地址簿支持多账号，保留配置文件中的用户名，并清掉 URL 中的凭据。
                    settings.LastUrl = UrlHelper.StripCredentials(settings.LastUrl);
                    for (int i = 0; i < settings.Profiles.Count; i++)
                    {
                        var p = settings.Profiles[i];
                        if (p != null) p.Url = UrlHelper.StripCredentials(p.Url);
                    }
                    return settings;
                }
            }
            catch { return new AppSettings(); }
        }

        /// <summary>
        /// Serializes to a ".tmp" file next to settings.xml and then swaps it in, so a
        /// serialization failure leaves the previous file intact. Only LastUrl is stripped here,
        /// and it is changed on the caller's object itself.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            if (settings == null) return;
            string temp = null;
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                settings.LastUrl = UrlHelper.StripCredentials(settings.LastUrl);
                temp = FilePath + ".tmp";
                var ser = new XmlSerializer(typeof(AppSettings));
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ser.Serialize(fs, settings);
                    fs.Flush();
                }
                // 原子替换，避免半写入状态。
                if (File.Exists(FilePath))
                {
                    try
                    {
                        // File.Replace needs the destination to exist, which is why the branch
                        // checks for it first. If Replace fails with an IOException, the old file
                        // is deleted and the temp file moved in, which is no longer a single step.
                        File.Replace(temp, FilePath, null);
                    }
                    catch (IOException)
                    {
                        File.Delete(FilePath);
                        File.Move(temp, FilePath);
                    }
                }
                else
                {
                    File.Move(temp, FilePath);
                }
            }
            catch
            {
                // Any failure removes the leftover temp file, so the next save starts clean.
                try { if (temp != null && File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }
    }

    public static class ShortcutHelper
    {
        public static string DesktopPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        /// <summary>
        /// Uses the fixed product description and the first icon resource of the target executable
        /// (the ",0" suffix).
        /// </summary>
        public static bool CreateShortcut(string name, string targetPath, string arguments)
        {
            return CreateShortcut(
                name,
                targetPath,
                arguments,
                "轻连 FTP - 一键连接常用 FTP 服务器",
                targetPath + ",0");
        }

        public static bool CreateShortcut(
            string name,
            string targetPath,
            string arguments,
            string description)
        {
            return CreateShortcut(
                name, targetPath, arguments, description, targetPath + ",0");
        }

        /// <summary>
        /// Every exception, including a null name or COM errors from WriteLink, is turned into a
        /// false return. The shortcut file name comes from MakeSafeFileName, so an existing
        /// shortcut with the same sanitized name is overwritten.
        /// </summary>
        public static bool CreateShortcut(
            string name,
            string targetPath,
            string arguments,
            string description,
            string iconLocation)
        {
            try
            {
                var desktop = DesktopPath;
                if (String.IsNullOrEmpty(desktop)) return false;
                var safe = MakeSafeFileName(name);
                var lnk = Path.Combine(desktop, safe + ".lnk");
                return WriteLink(lnk, targetPath, arguments, description, iconLocation);
            }
            catch { return false; }
        }

        private static bool WriteLink(string lnk, string targetPath, string arguments,
            string description, string iconLocation)
        {
            // 使用 WScript.Shell COM（late binding 不依赖编译时的 COM 引用，用反射实现）
            var t = Type.GetTypeFromProgID("WScript.Shell");
            // Returns false when WScript.Shell is not registered. Errors after this point
            // propagate to CreateShortcut's catch block.
            if (t == null) return false;
            object shell = Activator.CreateInstance(t);
            try
            {
                var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                try
                {
                    var st = sc.GetType();
                    SetProp(st, sc, "TargetPath", targetPath);
                    SetProp(st, sc, "Arguments", arguments ?? "");
                    // The working directory is set to the folder that holds the target executable.
                    SetProp(st, sc, "WorkingDirectory", Path.GetDirectoryName(targetPath));
                    SetProp(st, sc, "IconLocation", String.IsNullOrEmpty(iconLocation) ? (targetPath + ",0") : iconLocation);
                    SetProp(st, sc, "Description", description ?? "");
                    st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                }
                finally { Marshal.ReleaseComObject(sc); }
            }
            finally { Marshal.ReleaseComObject(shell); }
            return true;
        }

        private static void SetProp(Type type, object obj, string name, object value)
        {
            type.InvokeMember(name, BindingFlags.SetProperty, null, obj, new object[] { value });
        }

        /// <summary>
        /// Replaces every character that the file system forbids in names with '_'. An empty result
        /// becomes "FTPQuickLink", and the result is cut to 80 characters before ".lnk" is added.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                var c = name[i];
                bool bad = false;
                for (int k = 0; k < invalid.Length; k++)
                {
                    if (c == invalid[k]) { bad = true; break; }
                }
                sb.Append(bad ? '_' : c);
            }
            if (sb.Length == 0) sb.Append("FTPQuickLink");
            if (sb.Length > 80) sb.Length = 80;
            return sb.ToString();
        }
    }

    /// <summary>
    /// Read-only view model for one listing row; all display strings and the brush are computed
    /// once in the constructor.
    /// </summary>
    internal sealed class FileRow
    {
        public FtpEntry Entry { get; private set; }
        public string Name { get; private set; }
        public string SizeText { get; private set; }
        public string TypeText { get; private set; }
        public string ModifiedText { get; private set; }
        public string IconText { get; private set; }
        public Brush IconBrush { get; private set; }

        public FileRow(FtpEntry e)
        {
            Entry = e;
            Name = e.Name;
            SizeText = e.IsDirectory ? "" : FtpService.FormatSize(e.Size);
            TypeText = e.IsDirectory ? "文件夹" : GetTypeText(e.Name);
            // DateTime.MinValue marks an unknown modification time, which is shown as blank.
            ModifiedText = e.Modified == DateTime.MinValue
                ? ""
                : e.Modified.ToString("yyyy-MM-dd HH:mm");
            string icon;
            System.Windows.Media.Color bg;
            PickIcon(e, out icon, out bg);
            IconText = icon;
            var brush = new SolidColorBrush(bg);
            // Freezing makes the brush immutable, so WPF can share it and use it from threads
            // other than the one that created it.
            brush.Freeze();
            IconBrush = brush;
        }

        /// <summary>
        /// Folders get their own icon. Files are matched on the lowercased text after the last dot,
        /// and unmatched or missing extensions use the same icon and colour as plain text files.
        /// </summary>
        private static void PickIcon(FtpEntry e,
            out string icon, out System.Windows.Media.Color bg)
        {
            if (e.IsDirectory)
            {
                icon = "📁";
                bg = System.Windows.Media.Color.FromRgb(0xFD, 0xE6, 0x8A);
                return;
            }
            var ext = "";
            var dot = e.Name.LastIndexOf('.');
            // A leading dot (".profile") or a trailing dot ("name.") counts as no extension. For
            // example, "Report.XLSX" gives "xlsx".
            if (dot > 0 && dot < e.Name.Length - 1)
            {
                ext = e.Name.Substring(dot + 1).ToLowerInvariant();
            }
            switch (ext)
            {
                case "xls": case "xlsx": case "xlsm": case "csv":
                    icon = "📊";
                    bg = System.Windows.Media.Color.FromRgb(0xDC, 0xFC, 0xE7); break;
                case "doc": case "docx": case "rtf": case "wps":
                    icon = "📝";
                    bg = System.Windows.Media.Color.FromRgb(0xDB, 0xEA, 0xFE); break;
                case "pdf":
                    icon = "📕";
                    bg = System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2); break;
                case "txt": case "md": case "log": case "ini":
                    icon = "📄";
                    bg = System.Windows.Media.Color.FromRgb(0xE5, 0xE7, 0xEB); break;
                case "jpg": case "jpeg": case "png": case "bmp": case "gif": case "webp":
                    icon = "🖼";
                    bg = System.Windows.Media.Color.FromRgb(0xED, 0xE9, 0xFE); break;
                case "zip": case "rar": case "7z": case "tar": case "gz":
                    icon = "🗜";
                    bg = System.Windows.Media.Color.FromRgb(0xFF, 0xED, 0xD5); break;
                case "exe": case "msi": case "bat": case "cmd":
                    icon = "⚙";
                    bg = System.Windows.Media.Color.FromRgb(0xE0, 0xF2, 0xFE); break;
                case "ppt": case "pptx":
                    icon = "📈";
                    bg = System.Windows.Media.Color.FromRgb(0xFF, 0xE4, 0xE6); break;
                default:
                    icon = "📄";
                    bg = System.Windows.Media.Color.FromRgb(0xE5, 0xE7, 0xEB); break;
            }
        }

        /// <summary>
        /// Uses the same extension rule as PickIcon and shows the extension in upper case before
        /// the file label. For example, "a.pdf" gives "PDF" followed by the label, while ".bashrc"
        /// gets the generic file label.
        /// </summary>
        private static string GetTypeText(string fileName)
        {
            var dot = fileName.LastIndexOf('.');
            if (dot <= 0 || dot >= fileName.Length - 1) return "文件";
            return fileName.Substring(dot + 1).ToUpperInvariant() + " 文件";
        }
    }

    /// <summary>
    /// Plain field bag describing one queued operation, together with the connection details and
    /// encoding it needs.
    /// </summary>
    internal sealed class WorkItem
    {
        public string Action;
        public string Url;
        public string LocalPath;
        public string Encoding;
        public string User;
        public string Password;
        public FtpOperation Op;
        public string NewName;
        public bool IsDirectory;
    }

    /// <summary>
    /// Describes one upload or download. Error holds a message when that transfer fails.
    /// </summary>
    internal sealed class TransferJob
    {
        public string Url;
        public string LocalPath;
        public string Name;
        public bool Upload;
        public string Error;
        public bool IsDirectory;
        public string RelativePath;
    }

    internal sealed class RemoteItem
    {
        public string Url;
        public string Name;
        public string RelativePath;
    }

    /// <summary>
    /// Both lists are created with the object and are readonly, so callers add to them but never
    /// replace them.
    /// </summary>
    internal sealed class RemotePlan
    {
        public readonly List<RemoteItem> Files = new List<RemoteItem>();
        public readonly List<string> RemoteDirs = new List<string>();
    }

    /// <summary>
    /// Kind holds one of the Kind constants, and the Action constants give the available responses
    /// as integers.
    /// </summary>
    internal sealed class ConflictRequest
    {
        public const int KindLocked = 0;
        public const int KindChanged = 1;
        public const int KindMissing = 2;

        public const int ActionOverwrite = 0;
        public const int ActionSaveCopy = 1;
        public const int ActionLater = 2;

        public string Name;
        public int Kind;
        public string Detail;
    }
}
