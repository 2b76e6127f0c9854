/*
 * Holds two startup helpers. ShellStartup manages a value under the current user's Run registry
 * key that launches this executable, quoted, with " --autostart" appended, and RepairIfStale
 * points that value at the current executable when the path it holds no longer exists. FtpCompat
 * uses reflection on FtpWebRequest's non-public method table to set bit 0x100 in the flags of each
 * known method, at most once per process; if a field it needs is missing it returns without
 * changes.
 */
using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace FTPQuickLink {
    public static class ShellStartup {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "FTPQuickLink";
        private const string AutoStartArg = " --autostart";

        /// <summary>
        /// Location of the running assembly, or an empty string when it cannot be read.
        /// </summary>
        public static string ExePath {
            get {
                try { return System.Reflection.Assembly.GetExecutingAssembly().Location; }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Any non-empty value counts as enabled, even one that names another path.
        /// </summary>
        public static bool IsEnabled() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false)) {
                    if (k == null) return false;
                    string v = k.GetValue(ValueName) as string;
                    return !string.IsNullOrEmpty(v);
                }
            } catch { return false; }
        }

        /// <summary>
        /// Returns false when the key is missing, the executable path is empty or the registry
        /// throws; turning off when no value is stored still returns true.
        /// </summary>
        public static bool SetEnabled(bool on) {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (k == null) return false;
                    if (on) {
                        string exe = ExePath;
                        if (string.IsNullOrEmpty(exe)) return false;
                        k.SetValue(ValueName, "\"" + exe + "\"" + AutoStartArg, RegistryValueKind.String);
                    } else {
                        if (k.GetValue(ValueName) != null) k.DeleteValue(ValueName, false);
                    }
                }
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Does nothing when no value is stored, so it never turns autostart on by itself.
        /// </summary>
        public static void RepairIfStale() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) {
                    if (k == null) return;
                    string cur = k.GetValue(ValueName) as string;
                    if (string.IsNullOrEmpty(cur)) return;
                    string path = cur.Trim();
                    // A quoted value yields the text between the first pair of quotes. An unquoted
                    // one is cut at the first space where the text before it names an existing
                    // file.
                    if (path.StartsWith("\"", StringComparison.Ordinal)) {
                        int second = path.IndexOf('\"', 1);
                        path = second > 0 ? path.Substring(1, second - 1) : path.Trim('\"');
                    } else {
                        int sp = path.IndexOf(' ');
                        while (sp > 0 && !System.IO.File.Exists(path.Substring(0, sp))) sp = path.IndexOf(' ', sp + 1);
                        if (sp > 0) path = path.Substring(0, sp);
                    }
                    string exe = ExePath;
                    if (string.IsNullOrEmpty(exe)) return;
                    // Only a stored path that is missing on disk is rewritten; an existing path,
                    // even one to another copy, is left as it is.
                    bool stale = !System.IO.File.Exists(path)
                        && !string.Equals(path, exe, StringComparison.OrdinalIgnoreCase);
                    if (stale) k.SetValue(ValueName, "\"" + exe + "\"" + AutoStartArg, RegistryValueKind.String);
                }
            } catch { }
        }
    }

    public static class FtpCompat {
        private static bool applied;
        public static bool Applied { get { return applied; } }

        public static void EnableLegacyCwd() {
            if (applied) return;
            // The flag is set before the work, so a failed attempt is not retried.
            applied = true;
            try {
                Type tWeb = typeof(FtpWebRequest);
                FieldInfo fMeta = tWeb.GetField("m_MethodInfo", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fMeta == null) return;
                Type tMeta = fMeta.FieldType;
                FieldInfo fList = tMeta.GetField("KnownMethodInfo", BindingFlags.Static | BindingFlags.NonPublic);
                if (fList == null) return;
                Array list = fList.GetValue(null) as Array;
                if (list == null) return;
                FieldInfo fFlags = tMeta.GetField("Flags", BindingFlags.Instance | BindingFlags.NonPublic);
                if (fFlags == null) return;
                // Every entry in the array gets the bit, and a failure on one entry skips only
                // that entry.
                foreach (object item in list) {
                    if (item == null) continue;
                    try {
                        int f = (int)fFlags.GetValue(item);
                        f |= 0x100;
                        fFlags.SetValue(item, f);
                    } catch { }
                }
            } catch { }
        }
    }
}
