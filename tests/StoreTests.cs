/*
 * Checks the local persistence helpers. SettingsStore must round-trip settings and saved profiles
 * without keeping credentials, and must upgrade a file written with an older schema.
 * CredentialStore must save, load and delete a login by key. ShellStartup must set and clear its
 * value under the per-user Run key, and must rewrite that value when it points to another
 * executable. The settings test reads the settings file directly to prove what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace FTPQuickLink.Tests {
    /// <summary>
    /// In the server collection, whose fixture points HOME and the XDG folders at a temporary tree
    /// before any of these stores is touched.
    /// </summary>
    [Collection("server")]
    public class StoreTests {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER, where ShellStartup writes its value.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Computed per test instance, after the server fixture exists, so it resolves against the
        /// environment as the fixture left it.
        /// </summary>
        readonly string settingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FTPQuickLink", "settings.xml");

        public StoreTests(FtpServer server) { }

        [Fact]
        public void Settings_SaveThenLoad_KeepsProfilesAndStripsCredentials() {
            AppSettings s = new AppSettings();
            s.LastUrl = "ftp://user:pw@srv:21/docs/";
            s.ViewMode = "detail";
            SavedProfile p = new SavedProfile();
            p.Id = "srv_21";
            p.Name = "办公室";
            p.Url = "ftp://srv:21/";
            p.UserName = "user";
            s.Profiles.Add(p);
            SettingsStore.Save(s);

            AppSettings loaded = SettingsStore.Load();

            Assert.Equal("ftp://srv:21/docs/", loaded.LastUrl);
            Assert.Equal("detail", loaded.ViewMode);
            SavedProfile q = Assert.Single(loaded.Profiles);
            Assert.Equal("办公室", q.Name);
            Assert.Equal("user", q.UserName);
            // Checks the raw file, not just the loaded object, so the password cannot be kept on
            // disk in a field Load ignores.
            Assert.DoesNotContain("pw", File.ReadAllText(settingsFile));
        }

        [Fact]
        public void Settings_OlderSchema_Migrates() {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            // A schema 2 file with CheckLock false and ViewMode detail.
            File.WriteAllText(settingsFile, "<?xml version=\"1.0\"?><Settings><SchemaVersion>2</SchemaVersion>" +
                "<CheckLock>false</CheckLock><ViewMode>detail</ViewMode></Settings>");

            AppSettings loaded = SettingsStore.Load();

            // Migration brings the file to schema 4 and resets these two fields to true and icon.
            // Old values are not carried across for them.
            Assert.Equal(4, loaded.SchemaVersion);
            Assert.True(loaded.CheckLock);
            Assert.Equal("icon", loaded.ViewMode);
        }

        [Fact]
        public void Credentials_SaveLoadDelete() {
            // A non-ASCII user and a password with "@" and a newline must come back byte for byte.
            CredentialStore.Save("srv:2121", "用户", "p@ss\nword");
            FtpCredential c = CredentialStore.Load("srv:2121");
            Assert.Equal("用户", c.UserName);
            Assert.Equal("p@ss\nword", c.Password);

            CredentialStore.Delete("srv:2121");
            // After Delete, Load returns null rather than an empty credential.
            Assert.Null(CredentialStore.Load("srv:2121"));
        }

        [Fact]
        public void ShellStartup_SetsClearsAndRepairs() {
            // Makes sure the Run key exists, since the helpers below open it without creating it.
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
            // The Run value is the quoted path of the running executable followed by --autostart.
            string expected = "\"" + ShellStartup.ExePath + "\" --autostart";

            Assert.True(ShellStartup.SetEnabled(true));
            Assert.True(ShellStartup.IsEnabled());
            Assert.Equal(expected, RunValue());
            Assert.True(ShellStartup.SetEnabled(false));
            Assert.False(ShellStartup.IsEnabled());

            // When there is no value, repair leaves it absent and does not turn startup on.
            ShellStartup.RepairIfStale();
            Assert.Null(RunValue());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                k.SetValue("FTPQuickLink", "\"/no/such/old/FTPQuickLink.exe\" --autostart");
            ShellStartup.RepairIfStale();
            Assert.Equal(expected, RunValue());
            // Leaves the Run value removed for later runs.
            ShellStartup.SetEnabled(false);
        }

        static string RunValue() {
            // The cast gives null when the value is missing.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                return k.GetValue("FTPQuickLink") as string;
        }
    }
}
