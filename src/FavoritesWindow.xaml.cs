/*
 * Shows the caller's list of saved profiles and lets the user connect to one, add the current
 * connection, rename or annotate an entry, or delete it. The window keeps the list it is given by
 * reference, so rename, remark and delete change the caller's list directly. After each of those
 * edits it raises ProfilesChanged. Because a plain List gives the view no change notice,
 * RefreshList rebinds the view after every change. Connecting raises ConnectSelected and then
 * closes the window.
 */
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
        /// <summary>
        /// Raised with the selected profile just before the window closes, so handlers run while it
        /// is still open.
        /// </summary>
        public event Action<SavedProfile> ConnectSelected;

        /// <summary>
        /// The window rebinds right after this event, so a new entry appears only if the handler
        /// adds it to the same list instance passed to the constructor.
        /// </summary>
        public event Action AddCurrent;

        /// <summary>
        /// Raised only after a rename, remark edit or deletion has already changed the shared list;
        /// adding the current connection does not raise it.
        /// </summary>
        public event Action ProfilesChanged;

        public FavoritesWindow(List<SavedProfile> profiles, bool canAddCurrent)
        {
            this.InitializeComponent();
            // Held by reference, not copied: every change made here is visible to the caller.
            this.profiles = profiles;
            this.canAddCurrent = canAddCurrent;
            
            this.list.SelectionChanged += delegate(object s, SelectionChangedEventArgs e)
            {
                this.UpdateButtons();
            };
            // A double-click reuses the Connect path; with nothing selected, OnConnect returns
            // without doing anything.
            this.list.MouseDoubleClick += delegate(object s, MouseButtonEventArgs e)
            {
                this.OnConnect(null, null);
            };
            this.btnAddCurrent.IsEnabled = canAddCurrent;
            this.RefreshList();
        }

        private void RefreshList()
        {
            // Clearing the source first forces a full rebind, because setting the same unchanged
            // List instance again would not refresh the items; the rebind also drops the
            // selection.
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
            // All four selection-dependent buttons share this one test, so they are always enabled
            // or disabled together.
            bool hasSelection = this.SelectedProfile() != null;
            this.btnConnect.IsEnabled = hasSelection;
            this.btnRename.IsEnabled = hasSelection;
            this.btnRemark.IsEnabled = hasSelection;
            this.btnDelete.IsEnabled = hasSelection;
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            if (this.ConnectSelected != null)
            {
                this.ConnectSelected(savedProfile);
            }
            // The window closes only when a profile was selected and the event has been raised.
            base.Close();
        }

        private void OnAddCurrent(object sender, RoutedEventArgs e)
        {
            if (this.AddCurrent != null)
            {
                this.AddCurrent();
            }
            this.RefreshList();
        }

        private void OnRename(object sender, RoutedEventArgs e)
        {
            SavedProfile savedProfile = this.SelectedProfile();
            if (savedProfile == null)
            {
                return;
            }
            // Prompt returns null on cancel, which leaves the profile untouched; an empty or
            // whitespace-only answer still applies and becomes an empty name.
            string text = this.Prompt("重命名", "显示名称：", savedProfile.Name);
            if (text == null)
            {
                return;
            }
            savedProfile.Name = text.Trim();
            if (this.ProfilesChanged != null)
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
            // A missing remark is shown as an empty box, and saving it stores an empty string, not
            // null.
            string text = this.Prompt("编辑备注", "备注：", savedProfile.Remark ?? "");
            if (text == null)
            {
                return;
            }
            savedProfile.Remark = text.Trim();
            if (this.ProfilesChanged != null)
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
            // Only a Yes answer removes the entry and notifies listeners; any other answer leaves
            // the list as it was.
            if (MessageBox.Show("确定删除收藏「" + savedProfile.Name + "」吗？" + Environment.NewLine + "已保存的登录密码不会被删除。", "轻连 FTP - 删除收藏", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                this.profiles.Remove(savedProfile);
                if (this.ProfilesChanged != null)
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

        /// <summary>
        /// Builds a small modal input dialog in code. Its styles come from resources reachable from
        /// this window, and FindResource throws if a key is missing. It returns the edited text on
        /// OK, or null on cancel or close.
        /// </summary>
        private string Prompt(string title, string label, string defaultValue)
        {
            Window window = new Window();
            window.Title = title;
            window.Width = 380.0;
            window.Height = 160.0;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ResizeMode = ResizeMode.NoResize;
            window.Background = (Brush)base.FindResource("AppBackgroundBrush");
            TextBlock textBlock = new TextBlock();
            textBlock.Text = label;
            textBlock.Margin = new Thickness(12.0, 14.0, 12.0, 6.0);
            textBlock.Foreground = (Brush)base.FindResource("TextSecondaryBrush");
            TextBox textBox = new TextBox();
            textBox.Text = (defaultValue ?? "");
            textBox.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);
            textBox.Style = (Style)base.FindResource("InputBox");
            Button okButton = new Button();
            okButton.Content = "确定";
            okButton.Style = (Style)base.FindResource("PrimaryButton");
            okButton.MinWidth = 76.0;
            okButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            // IsDefault makes Enter act as OK; IsCancel on the other button lets Esc close the
            // dialog with a non-true result.
            okButton.IsDefault = true;
            Button cancelButton = new Button();
            cancelButton.Content = "取消";
            cancelButton.Style = (Style)base.FindResource("SecondaryButton");
            cancelButton.MinWidth = 76.0;
            cancelButton.IsCancel = true;
            StackPanel buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            buttonPanel.Margin = new Thickness(12.0, 14.0, 12.0, 0.0);
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            StackPanel rootPanel = new StackPanel();
            rootPanel.Children.Add(textBlock);
            rootPanel.Children.Add(textBox);
            rootPanel.Children.Add(buttonPanel);
            window.Content = rootPanel;
            okButton.Click += delegate(object s, RoutedEventArgs e)
            {
                // Setting DialogResult closes the dialog, and this handler is the only way
                // ShowDialog can return true.
                window.DialogResult = true;
            };
            return window.ShowDialog() == true ? textBox.Text : null;
        }

        private readonly List<SavedProfile> profiles;

        private readonly bool canAddCurrent;
    }
}
