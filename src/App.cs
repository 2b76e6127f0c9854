using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FTPQuickLink
{
    public partial class FavoritesWindow : Window
    {
        public event Action<SavedProfile> ConnectSelected;

        public event Action AddCurrent;

        public event Action ProfilesChanged;

        public FavoritesWindow(List<SavedProfile> profiles, bool canAddCurrent)
        {
            this.InitializeComponent();
            this.profiles = profiles;
            this.canAddCurrent = canAddCurrent;
            
            this.list.SelectionChanged += delegate(object s, SelectionChangedEventArgs e)
            {
                this.UpdateButtons();
            };
            this.list.MouseDoubleClick += delegate(object s, MouseButtonEventArgs e)
            {
                // Double-click reuses the Connect path and does nothing when no row is selected.
                this.OnConnect(null, null);
            };
            // Add Current is set once from the constructor argument; UpdateButtons never changes
            // it, because it does not depend on the selection.
            this.btnAddCurrent.IsEnabled = canAddCurrent;
            this.RefreshList();
        }

        private void RefreshList()
        {
            // Null is assigned first because List<T> raises no change notifications and assigning
            // the same list instance again leaves ItemsSource unchanged, so the grid would not
            // rebuild. Clearing it forces new rows after edits, additions and removals.
            this.list.ItemsSource = null;
            this.list.ItemsSource = this.profiles;
            this.UpdateButtons();
        }

        private SavedProfile SelectedProfile()
        {
            return this.list.SelectedItem as SavedProfile;
        }

        private void UpdateButtons()
        {
            SavedProfile savedProfile = this.SelectedProfile();
            bool flag = savedProfile != null;
            this.btnConnect.IsEnabled = flag;
            this.btnRename.IsEnabled = flag;
            this.btnRemark.IsEnabled = flag;
            this.btnDelete.IsEnabled = flag;
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            bool flag = this.ConnectSelected != null;
            if (flag)
            {
                this.ConnectSelected(savedProfile);
            }
            // The window closes only after a profile was selected and the ConnectSelected handler
            // has returned.
            base.Close();
        }

        private void OnAddCurrent(object sender, RoutedEventArgs e)
        {
            bool flag = this.AddCurrent != null;
            if (flag)
            {
                this.AddCurrent();
            }
            // The list is refreshed even when no handler is attached, so any change a handler made
            // to the shared list appears.
            this.RefreshList();
        }

        private void OnRename(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            string text = this.Prompt("重命名", "显示名称：", savedProfile.Name);
            if (text == null)
            {
                return;
            }
            savedProfile.Name = text.Trim();
            bool flag = this.ProfilesChanged != null;
            if (flag)
            {
                this.ProfilesChanged();
            }
            this.RefreshList();
        }

        private void OnRemark(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            string text = this.Prompt("编辑备注", "备注：", savedProfile.Remark ?? "");
            if (text == null)
            {
                return;
            }
            savedProfile.Remark = text.Trim();
            bool flag = this.ProfilesChanged != null;
            if (flag)
            {
                this.ProfilesChanged();
            }
            this.RefreshList();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            // True means the user did not answer Yes; the profile is only removed on Yes.
            bool flag = MessageBox.Show("确定删除收藏「" + savedProfile.Name + "」吗？" + Environment.NewLine + "已保存的登录密码不会被删除。", "轻连 FTP - 删除收藏", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes;
            if (!flag)
            {
                // The list is the one passed to the constructor, so removals and edits reach the
                // caller's list directly. The saved password is not touched here.
                this.profiles.Remove(savedProfile);
                bool flag2 = this.ProfilesChanged != null;
                if (flag2)
                {
                    this.ProfilesChanged();
                }
                this.RefreshList();
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        private string Prompt(string title, string label, string defaultValue)
        {
            Window window = new Window();
            window.Title = title;
            window.Width = 380.0;
            window.Height = 160.0;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ResizeMode = ResizeMode.NoResize;
            // FindResource searches from this window, so the prompt gets the same styles. It
            // throws if a key is missing.
            window.Background = (Brush)base.FindResource("AppBackgroundBrush");
            TextBlock textBlock = new TextBlock();
            textBlock.Text = label;
            textBlock.Margin = new Thickness(12.0, 14.0, 12.0, 6.0);
            textBlock.Foreground = (Brush)base.FindResource("TextSecondaryBrush");
            TextBox textBox = new TextBox();
            textBox.Text = (defaultValue ?? "");
            textBox.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);
            textBox.Style = (Style)base.FindResource("InputBox");
            Button button = new Button();
            button.Content = "确定";
            button.Style = (Style)base.FindResource("PrimaryButton");
            button.MinWidth = 76.0;
            button.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            button.IsDefault = true;
            Button button2 = new Button();
            button2.Content = "取消";
            button2.Style = (Style)base.FindResource("SecondaryButton");
            button2.MinWidth = 76.0;
            button2.IsCancel = true;
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.HorizontalAlignment = HorizontalAlignment.Right;
            stackPanel.Margin = new Thickness(12.0, 14.0, 12.0, 0.0);
            stackPanel.Children.Add(button);
            stackPanel.Children.Add(button2);
            StackPanel stackPanel2 = new StackPanel();
            stackPanel2.Children.Add(textBlock);
            stackPanel2.Children.Add(textBox);
            stackPanel2.Children.Add(stackPanel);
            window.Content = stackPanel2;
            button.Click += delegate(object s, RoutedEventArgs e)
            {
                // Setting DialogResult on a modal window also closes it.
                window.DialogResult = new bool?(true);
            };
            bool? flag = window.ShowDialog();
            // Null means the prompt was dismissed: Cancel, Escape or the title-bar close leave
            // DialogResult false or unset. Accepting with an empty box returns an empty string,
            // not null.
            bool valueOrDefault = !flag.GetValueOrDefault();
            string result;
            if (valueOrDefault)
            {
                result = null;
            }
            else
            {
                result = textBox.Text;
            }
            return result;
        }

        private readonly List<SavedProfile> profiles;

        private readonly bool canAddCurrent;
    }
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(AppSettings settings)
        {
            this.InitializeComponent();
            this.settings = settings;
            // This checkbox shows the live startup state from the shell rather than
            // settings.AutoStart, so the two can differ when the dialog opens.
            this.chkAutoStart.IsChecked = new bool?(ShellStartup.IsEnabled());
            this.chkStartMin.IsChecked = new bool?(settings.StartMinimized);
            this.chkCloseTray.IsChecked = new bool?(settings.CloseToTray);
            this.chkAutoMirror.IsChecked = new bool?(settings.AutoMirrorOnStart);
            this.chkLockCheck.IsChecked = new bool?(settings.CheckLock);
            this.chkDeleteSync.IsChecked = new bool?(settings.MirrorDeleteSync);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            bool flag = this.chkAutoStart.IsChecked == true;
            int num = 0;
            int num2 = 0;
            // Make at most two attempts, stopping as soon as the startup state read back from the
            // shell matches the checkbox. The return value of SetEnabled is not trusted on its
            // own.
            for (int i = 0; i < 2; i++)
            {
                bool flag2 = ShellStartup.SetEnabled(flag);
                if (flag2)
                {
                    num++;
                }
                else
                {
                    num2++;
                }
                bool flag3 = ShellStartup.IsEnabled() == flag;
                if (flag3)
                {
                    break;
                }
            }
            // If the startup state still differs after the attempts, nothing is saved and the
            // window stays open. The checkbox is reset to the real state, so a second OK will not
            // retry the change.
            bool flag4 = ShellStartup.IsEnabled() != flag;
            if (flag4)
            {
                MessageBox.Show("开机自启设置未生效，可能是安全软件拦截了对启动项的修改。\r\n请允许后重试，或手动把程序快捷方式放进启动文件夹。", "轻连 FTP - 提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.chkAutoStart.IsChecked = new bool?(ShellStartup.IsEnabled());
            }
            else
            {
                settings.StartMinimized = (this.chkStartMin.IsChecked == true);
                settings.CloseToTray = (this.chkCloseTray.IsChecked == true);
                settings.AutoMirrorOnStart = (this.chkAutoMirror.IsChecked == true);
                settings.CheckLock = (this.chkLockCheck.IsChecked == true);
                settings.MirrorDeleteSync = (this.chkDeleteSync.IsChecked == true);
                // AutoStart is written only once the shell state is known to match it.
                settings.AutoStart = flag;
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

        /// <summary>
        /// True only after SettingsStore.Save has run. Cancel or closing the window leaves it
        /// false.
        /// </summary>
        public bool Saved { get; private set; }

        private const string AppNameConst = "轻连 FTP";

        private readonly AppSettings settings;
    }
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            bool flag = e.Key == Key.Escape;
            if (flag)
            {
                base.Close();
            }
            // The base handler still runs after Escape closes the window.
            base.OnKeyDown(e);
        }
    }
}
