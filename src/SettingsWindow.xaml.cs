/*
 * Settings dialog that edits the AppSettings object passed in by the caller. The constructor fills
 * each checkbox from that object, except auto-start, which is read from ShellStartup's current
 * state. OK applies auto-start first and checks that it took. If it did not, nothing is saved and
 * the dialog stays open. Otherwise every checkbox is copied into the settings, which are saved,
 * and Saved is set.
 */
using System.Windows;

namespace FTPQuickLink
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(AppSettings settings)
        {
            this.InitializeComponent();
            this.settings = settings;
            // The box shows the shell's real startup state, not the stored AutoStart value.
            this.chkAutoStart.IsChecked = ShellStartup.IsEnabled();
            this.chkStartMin.IsChecked = settings.StartMinimized;
            this.chkCloseTray.IsChecked = settings.CloseToTray;
            this.chkAutoMirror.IsChecked = settings.AutoMirrorOnStart;
            this.chkLockCheck.IsChecked = settings.CheckLock;
            this.chkDeleteSync.IsChecked = settings.MirrorDeleteSync;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            bool autoStart = this.chkAutoStart.IsChecked == true;
            // Applies the change and re-reads it, at most twice; the second attempt runs only if
            // the first did not take.
            for (int i = 0; i < 2; i++)
            {
                ShellStartup.SetEnabled(autoStart);
                if (ShellStartup.IsEnabled() == autoStart)
                {
                    break;
                }
            }
            if (ShellStartup.IsEnabled() != autoStart)
            {
                MessageBox.Show("开机自启设置未生效，可能是安全软件拦截了对启动项的修改。\r\n请允许后重试，或手动把程序快捷方式放进启动文件夹。", "轻连 FTP - 提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // The dialog stays open and no setting is written, including the other checkboxes.
                this.chkAutoStart.IsChecked = ShellStartup.IsEnabled();
            }
            else
            {
                settings.StartMinimized = (this.chkStartMin.IsChecked == true);
                settings.CloseToTray = (this.chkCloseTray.IsChecked == true);
                settings.AutoMirrorOnStart = (this.chkAutoMirror.IsChecked == true);
                settings.CheckLock = (this.chkLockCheck.IsChecked == true);
                settings.MirrorDeleteSync = (this.chkDeleteSync.IsChecked == true);
                settings.AutoStart = autoStart;
                SettingsStore.Save(settings);
                this.Saved = true;
                // On a modal window this also closes it, and ShowDialog returns true.
                base.DialogResult = true;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Saved = false;
            base.Close();
        }

        public bool Saved { get; private set; }

        private const string AppNameConst = "轻连 FTP";

        /// <summary>
        /// Shared with the caller, because OK changes it in place.
        /// </summary>
        private readonly AppSettings settings;
    }
}
