/*
 * Main window of a WPF FTP client. It connects to a server from a typed, saved or command-line
 * URL, browses folders, uploads and downloads files and folder trees, and handles rename, delete
 * and new folder. It also opens remote files for editing, sending saved changes back, mirrors a
 * remote folder into a local one, and keeps a tray icon. Every network step goes through
 * StartOperation, which runs DoWork on a worker task while the single busy flag is set, then hands
 * the result to OnWorkCompleted on the UI thread, which branches on lastAction. Multi-step work is
 * carried in pending fields and queues between operations, so each completion starts the next
 * step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace FTPQuickLink
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in the window title, tray tooltip, balloon, message box captions and shortcut
        /// names.
        /// </summary>
        private const string AppName = "轻连 FTP";
        private const string AppVersion = "2.12.5";

        /// <summary>
        /// Loaded once in the constructor and changed in place; each change is followed by
        /// SettingsStore.Save. The settings and favorites windows get this same instance.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Paths to go back to. A path is pushed when a NavigateTo listing succeeds and popped when
        /// a GoUp listing that used it succeeds; BeginConnect clears the stack.
        /// </summary>
        private Stack<string> history = new Stack<string>();
        /// <summary>
        /// Jobs of the current batch not yet started. NextTransfer takes one per operation; cancel
        /// and most errors empty it.
        /// </summary>
        private Queue<TransferJob> transferQueue = new Queue<TransferJob>();
        /// <summary>
        /// Upload and download jobs of the last batch that failed; directory jobs are never added.
        /// OnRetryClick runs them again as a new batch.
        /// </summary>
        private List<TransferJob> failedJobs = new List<TransferJob>();
        /// <summary>
        /// Entries still to delete. Each delete is a separate operation, and a successful one
        /// starts the next through StartDeleteNext.
        /// </summary>
        private List<FtpEntry> pendingDeletes = new List<FtpEntry>();
        /// <summary>
        /// Names of the folders chosen for folder download. CollectRemotePlan reads them on the
        /// worker thread after MiDownloadDir_Click fills them.
        /// </summary>
        private List<string> collectRoots = new List<string>();
        /// <summary>
        /// Unfiltered, unsorted listing of currentPath; RenderList derives the visible rows from it
        /// on every filter or sort change.
        /// </summary>
        private List<FtpEntry> currentEntries = new List<FtpEntry>();
        private bool sortAscending = true;
        private List<string> logLines = new List<string>();
        /// <summary>
        /// Connection parsed by the latest BeginConnect. It is set before the server answers, so it
        /// can describe a connection that has not succeeded yet.
        /// </summary>
        private FtpConnectionInfo current;
        private string baseUrl = "";
        private string currentPath = "/";
        private string currentUser = "";
        private string currentPassword = "";
        /// <summary>
        /// Target of the listing in flight. It becomes currentPath only when that listing succeeds,
        /// so a failed navigation leaves the view where it was.
        /// </summary>
        private string pendingPath = "";
        private string pendingPushFrom = "";
        /// <summary>
        /// Action of the running or last operation; OnWorkCompleted decides what to do with the
        /// result from this value.
        /// </summary>
        private string lastAction = "";
        /// <summary>
        /// Only one operation runs at a time: StartOperation refuses to start while this is true,
        /// and OnWorkCompleted clears it.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// False from BeginConnect until the first listing succeeds; the toolbar, menus and most
        /// commands require it.
        /// </summary>
        private bool connected = false;
        private CancellationTokenSource cancelSource;
        private FtpOperation operation;
        private TransferJob currentJob;
        /// <summary>
        /// One-based count of file jobs started in the current batch. Directory jobs do not advance
        /// it, so it matches fileTotal in the progress text.
        /// </summary>
        private int transferIndex = 0;
        private bool transferIsUpload = false;
        private int fileTotal = 0;
        private int dirTotal = 0;
        /// <summary>
        /// Index of the detail grid column sorted on: 0 name (also any unknown index), 1 size, 2
        /// type, 3 modified time.
        /// </summary>
        private int sortColumn = 0;
        /// <summary>
        /// Set by NavigateTo so a successful listing pushes pendingPushFrom onto history.
        /// </summary>
        private bool pendingPush = false;
        /// <summary>
        /// Set by GoUp when it returned to the top of history, so a successful listing pops that
        /// entry.
        /// </summary>
        private bool pendingPop = false;
        /// <summary>
        /// The pendingEdit fields hold the file being fetched by an edit-open operation until
        /// OnWorkCompleted starts its edit session.
        /// </summary>
        private string pendingEditUrl;
        private string pendingEditLocal;
        private string pendingEditName;
        private FtpEntry pendingEditEntry;
        /// <summary>
        /// Edit sessions keyed by the lower-cased file URL, so two spellings that differ only in
        /// case share one session. Every access here takes a lock on the dictionary.
        /// </summary>
        private Dictionary<string, EditSync> editSessions = new Dictionary<string, EditSync>();
        /// <summary>
        /// The active mirror. A new mirror-pull result replaces it and disposes the old one.
        /// </summary>
        private MirrorSync mirror;
        /// <summary>
        /// Local folder for the next mirror-pull. DoWork reads it on the worker thread, so
        /// OnFolderShortcutClick sets it before starting the operation.
        /// </summary>
        private string pendingMirrorLocal;
        private System.Windows.Forms.NotifyIcon tray;
        private bool isQuitting;
        /// <summary>
        /// Set at startup when the last server and mirror path are to be mirrored again; consumed
        /// by the first successful listing.
        /// </summary>
        private bool pendingAutoMirror;
        /// <summary>
        /// Set when the startup mirror first has to navigate to the saved path; the listing of that
        /// path then starts the mirror.
        /// </summary>
        private bool pendingMirrorAfterNav;
        /// <summary>
        /// Either "detail" (the grid) or "icon" (the icon list); it decides which control the
        /// selection is read from.
        /// </summary>
        private string viewMode = "detail";

        /// <summary>
        /// Settings are loaded before anything else because ApplySettings, GetStartupUrl and the
        /// view mode read them. InitEncoding must fill the combo box before ApplySettings selects
        /// an item in it. A startup URL connects at once. An autostart run with auto-mirror enabled
        /// reconnects to the last URL. Otherwise the last URL is only placed in the box, without
        /// connecting.
        /// </summary>
        public MainWindow(string[] args)
        {
            InitializeComponent();
            settings = SettingsStore.Load();
            InitEncoding();
            ApplySettings();
            WireEvents();
            UpdateButtons();
            if (!string.IsNullOrEmpty(settings.ViewMode))
            {
                viewMode = settings.ViewMode;
            }
            ApplyViewMode();
            // Either flag marks a launch by autostart. The window starts hidden only when the user
            // also enabled starting minimized.
            bool auto = HasArg(args, "--autostart") || HasArg(args, "--minimized");
            startHidden = auto && settings.StartMinimized;
            CreateTray();
            string startupUrl = GetStartupUrl(args);
            if (!string.IsNullOrEmpty(startupUrl))
            {
                cmbUrl.Text = startupUrl;
                BeginConnect();
            }
            else if (auto && settings.AutoMirrorOnStart && !string.IsNullOrEmpty(settings.LastUrl))
            {
                cmbUrl.Text = settings.LastUrl;
                // The mirror is only redone when a mirrored path was saved; OnWorkCompleted
                // navigates there after the connection succeeds.
                pendingAutoMirror = !string.IsNullOrEmpty(settings.LastMirrorPath);
                BeginConnect();
            }
            else if (!string.IsNullOrEmpty(settings.LastUrl))
            {
                cmbUrl.Text = settings.LastUrl;
                AddHistoryUrls();
            }
            // With no entries yet this shows the empty-list label and an empty selection.
            RenderList();
        }

        /// <summary>
        /// Reports the hidden-start decision made in the constructor.
        /// </summary>
        public bool StartHidden
        {
            get { return startHidden; }
        }

        private bool startHidden = false;

        /// <summary>
        /// Case-insensitive whole-argument match; a null array has no arguments.
        /// </summary>
        private static bool HasArg(string[] args, string name)
        {
            if (args == null)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every failure here is swallowed, so the window works without a tray; tray stays null
        /// when the NotifyIcon cannot be made. The icon comes from the running executable, with the
        /// generic application icon as fallback. The menu offers showing the window, mirroring the
        /// current folder again and exiting. Mirroring needs a connection, and ExitApp is the path
        /// that really closes the window when close-to-tray is on.
        /// </summary>
        private void CreateTray()
        {
            try
            {
                tray = new System.Windows.Forms.NotifyIcon();
                try
                {
                    tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(ShellStartup.ExePath);
                }
                catch
                {
                }
                if (tray.Icon == null)
                {
                    try
                    {
                        tray.Icon = System.Drawing.SystemIcons.Application;
                    }
                    catch
                    {
                    }
                }
                tray.Text = AppName + " " + AppVersion;
                tray.Visible = true;
                System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add("打开主界面", null, delegate { ShowFromTray(); });
                menu.Items.Add("重新镜像当前目录", null, delegate
                {
                    ShowFromTray();
                    if (connected)
                    {
                        OnFolderShortcutClick();
                    }
                    else
                    {
                        ShowHint("还没连接服务器，请先在主界面点连接。");
                    }
                });
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                menu.Items.Add("退出（停止同步）", null, delegate { ExitApp(); });
                tray.ContextMenuStrip = menu;
                tray.DoubleClick += delegate { ShowFromTray(); };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Setting Topmost to true and straight back to false brings the window in front of others
        /// without leaving it always on top.
        /// </summary>
        private void ShowFromTray()
        {
            try
            {
                Show();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
                Topmost = true;
                Topmost = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The balloon is shown for 1500 milliseconds and tells the user that syncing goes on in
        /// the background.
        /// </summary>
        private void HideToTray(bool balloon)
        {
            try
            {
                Hide();
                if (balloon && tray != null)
                {
                    tray.ShowBalloonTip(1500, AppName + " 仍在后台运行", "镜像同步继续。双击托盘图标恢复窗口，右键可退出。", System.Windows.Forms.ToolTipIcon.Info);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The icon is made invisible before disposal so it leaves the notification area; tray is
        /// set to null so later checks see no tray.
        /// </summary>
        private void DisposeTray()
        {
            try
            {
                if (tray != null)
                {
                    tray.Visible = false;
                    tray.Dispose();
                    tray = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// isQuitting must be set before Close, or OnWindowClosing would cancel the close and hide
        /// to the tray again. Shutdown then ends the application.
        /// </summary>
        private void ExitApp()
        {
            isQuitting = true;
            Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The Tag codes "auto", "utf8" and "gbk" are what EncodingCode returns, what ApplySettings
        /// matches and what SaveWindowState stores.
        /// </summary>
        private void InitEncoding()
        {
            cmbEncoding.Items.Add(new ComboBoxItem { Content = "自动", Tag = "auto" });
            cmbEncoding.Items.Add(new ComboBoxItem { Content = "UTF-8", Tag = "utf8" });
            cmbEncoding.Items.Add(new ComboBoxItem { Content = "GBK", Tag = "gbk" });
            cmbEncoding.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to "auto" when nothing is selected or the item has no string tag.
        /// StartOperation copies it into the work item so the worker thread never reads the combo
        /// box.
        /// </summary>
        private string EncodingCode
        {
            get
            {
                ComboBoxItem item = cmbEncoding.SelectedItem as ComboBoxItem;
                return item != null ? item.Tag as string ?? "auto" : "auto";
            }
        }

        /// <summary>
        /// A saved size is clamped between the window minimum and the virtual screen size; for
        /// example a saved width of 5000 on a desktop 1920 wide gives 1920. A size is only used
        /// when both values are positive. The position is used only when both coordinates are zero
        /// or more; otherwise the default startup location stays.
        /// </summary>
        private void ApplySettings()
        {
            chkRemember.IsChecked = settings.RememberPassword;
            if (settings.ListEncoding == "utf8")
            {
                cmbEncoding.SelectedIndex = 1;
            }
            else if (settings.ListEncoding == "gbk")
            {
                cmbEncoding.SelectedIndex = 2;
            }
            else
            {
                cmbEncoding.SelectedIndex = 0;
            }
            if (settings.WindowWidth > 0 && settings.WindowHeight > 0)
            {
                Width = Math.Min(Math.Max(settings.WindowWidth, MinWidth), SystemParameters.VirtualScreenWidth);
                Height = Math.Min(Math.Max(settings.WindowHeight, MinHeight), SystemParameters.VirtualScreenHeight);
            }
            if (settings.WindowX >= 0 && settings.WindowY >= 0)
            {
                Left = settings.WindowX;
                Top = settings.WindowY;
                WindowStartupLocation = WindowStartupLocation.Manual;
            }
        }

        /// <summary>
        /// Adds each saved profile URL not already in the list, comparing case-insensitively, at
        /// the end of the list.
        /// </summary>
        private void AddHistoryUrls()
        {
            foreach (SavedProfile profile in settings.Profiles)
            {
                if (!string.IsNullOrEmpty(profile.Url) && !UrlInCombo(profile.Url))
                {
                    cmbUrl.Items.Add(profile.Url);
                }
            }
        }

        /// <summary>
        /// New URLs go to the top of the drop-down; a URL already present keeps its place.
        /// </summary>
        private void AddUrlToHistory(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            if (!UrlInCombo(url))
            {
                cmbUrl.Items.Insert(0, url);
            }
        }

        /// <summary>
        /// Case-insensitive comparison; list items that are not strings never match.
        /// </summary>
        private bool UrlInCombo(string url)
        {
            foreach (object item in cmbUrl.Items)
            {
                if (string.Equals(item as string, url, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both views, the detail grid and the icon list, get the same handlers for double-click,
        /// Enter, selection and context menu, so each action reads the selection through
        /// ActiveSelectedItems. The last line sets the password placeholder for the initial state;
        /// TxtPassword_PasswordChanged keeps it in step afterwards.
        /// </summary>
        private void WireEvents()
        {
            btnConnect.Click += delegate { BeginConnect(); };
            btnFavorites.Click += delegate { OpenFavorites(); };
            btnUp.Click += delegate { GoUp(); };
            btnRefresh.Click += delegate { RefreshList(); };
            btnDownload.Click += delegate { OnDownloadClick(); };
            btnUpload.Click += delegate { OnUploadClick(); };
            btnFolderShortcut.Click += delegate { OnFolderShortcutClick(); };
            btnShortcut.Click += delegate { OnAppShortcutClick(); };
            btnCancel.Click += delegate { CancelCurrent(); };
            btnLog.Click += delegate { ToggleLog(); };
            btnRetry.Click += delegate { OnRetryClick(); };
            btnCloseLog.Click += delegate { panelLog.Visibility = Visibility.Collapsed; };
            txtFilter.TextChanged += delegate { RenderList(); };
            // Unchecking deletes the stored credential of the current server at once, not only at
            // the next connect.
            chkRemember.Click += delegate
            {
                settings.RememberPassword = chkRemember.IsChecked == true;
                if (chkRemember.IsChecked != true && current != null)
                {
                    CredentialStore.Delete(current.CredentialKey);
                }
                SettingsStore.Save(settings);
            };
            cmbUrl.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    BeginConnect();
                }
            };
            gridFiles.MouseDoubleClick += delegate { OnListDoubleClick(); };
            gridFiles.KeyDown += GridFiles_KeyDown;
            gridFiles.SelectionChanged += delegate { UpdateSelection(); };
            gridFiles.ContextMenu.ContextMenuOpening += delegate { RefreshMenuState(); };
            gridFiles.AllowDrop = true;
            gridFiles.DragEnter += GridFiles_DragEnter;
            gridFiles.Drop += GridFiles_Drop;
            gridFiles.Sorting += GridFiles_Sorting;
            gridIcons.MouseDoubleClick += delegate { OnListDoubleClick(); };
            gridIcons.KeyDown += GridFiles_KeyDown;
            gridIcons.SelectionChanged += delegate { UpdateSelection(); };
            gridIcons.ContextMenu.ContextMenuOpening += delegate { RefreshMenuState(); };
            // Runs in the preview phase so a click on blank space clears the selection before the
            // list processes the click.
            gridIcons.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                ClearIconBlankSelection(e);
            };
            KeyDown += MainWindow_KeyDown;
            Closing += OnWindowClosing;
            if (btnSettings != null)
            {
                btnSettings.Click += delegate { OpenSettings(); };
            }
            if (btnAbout != null)
            {
                btnAbout.Click += delegate { OpenAbout(); };
            }
            btnView.Click += delegate { ShowViewMenu(); };
            waterPassword.Visibility = string.IsNullOrEmpty(txtPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With close-to-tray on and a tray present, closing only hides the window, unless ExitApp
        /// set isQuitting. Otherwise the edit sessions, the mirror and the tray are torn down. The
        /// window state is saved in both cases.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (!isQuitting && settings.CloseToTray && tray != null)
            {
                e.Cancel = true;
                SaveWindowState();
                HideToTray(true);
                return;
            }
            SaveWindowState();
            CloseAllEditSessions();
            CloseMirror();
            DisposeTray();
        }

        private void OpenAbout()
        {
            AboutWindow aw = new AboutWindow();
            aw.Owner = this;
            aw.ShowDialog();
        }

        /// <summary>
        /// SettingsWindow edits the shared settings object. Only the tray is acted on here: it is
        /// created when close-to-tray was turned on without one, and it is left in place when the
        /// option is turned off.
        /// </summary>
        private void OpenSettings()
        {
            SettingsWindow sw = new SettingsWindow(settings);
            sw.Owner = this;
            bool? ok = sw.ShowDialog();
            if (ok == true && sw.Saved)
            {
                Log("✓ 设置已保存：开机自启 " + (settings.AutoStart ? "开" : "关") + " · 关闭到托盘 " + (settings.CloseToTray ? "开" : "关"));
                if (settings.CloseToTray && tray == null)
                {
                    CreateTray();
                }
            }
        }

        private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            waterPassword.Visibility = string.IsNullOrEmpty(txtPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Scans the arguments as flag and value pairs; the loop stops one short of the end, so a
        /// flag given last without a value is ignored. "--connect" maps a profile Id to its URL,
        /// and an unknown Id lets the scan go on; "--url" returns its value directly. The first
        /// match wins, and "" means no startup URL.
        /// </summary>
        private string GetStartupUrl(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "";
            }
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--connect", StringComparison.OrdinalIgnoreCase))
                {
                    string profileId = args[i + 1];
                    foreach (SavedProfile profile in settings.Profiles)
                    {
                        if (profile.Id == profileId)
                        {
                            return profile.Url;
                        }
                    }
                }
                if (string.Equals(args[i], "--url", StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return "";
        }

        /// <summary>
        /// Credentials come from the typed fields first, then from the URL, then from the
        /// credential store. A stored password is used only when no user was known or when the
        /// stored user name equals the known one, ignoring case. For example, with user "bob" typed
        /// and a stored credential for "alice", the password stays empty. The old session's
        /// navigation and list are then cleared, and a "connect" operation, which is a listing of
        /// the URL path, starts.
        /// </summary>
        private void BeginConnect()
        {
            FtpConnectionInfo info;
            try
            {
                // A URL that cannot be parsed stops here with the parser's message in the status
                // bar; no state has been changed yet.
                info = UrlHelper.Parse(cmbUrl.Text);
            }
            catch (Exception ex)
            {
                SetStatus("地址错误", "#DC2626", ex.Message, false);
                return;
            }
            string user = txtUser.Text.Trim();
            string pwd = txtPassword.Password;
            if (string.IsNullOrEmpty(user))
            {
                user = info.UserName;
            }
            if (string.IsNullOrEmpty(pwd))
            {
                pwd = info.Password;
            }
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pwd))
            {
                FtpCredential cred = CredentialStore.Load(info.CredentialKey);
                if (cred != null)
                {
                    if (string.IsNullOrEmpty(user))
                    {
                        user = cred.UserName;
                        if (string.IsNullOrEmpty(pwd))
                        {
                            pwd = cred.Password;
                        }
                    }
                    else if (string.IsNullOrEmpty(pwd) && string.Equals(cred.UserName, user, StringComparison.OrdinalIgnoreCase))
                    {
                        pwd = cred.Password;
                    }
                    if (!string.IsNullOrEmpty(user))
                    {
                        txtUser.Text = user;
                    }
                    if (!string.IsNullOrEmpty(pwd))
                    {
                        txtPassword.Password = pwd;
                    }
                }
            }
            current = info;
            baseUrl = info.BaseUrl;
            currentUser = user;
            currentPassword = pwd;
            // When the URL carried a user name, the fields are overwritten with the resolved
            // values, so the window shows what will be used.
            if (!string.IsNullOrEmpty(info.UserName))
            {
                txtUser.Text = user;
                txtPassword.Password = pwd;
            }
            // The old connection's state is dropped before the server answers; if this listing
            // fails, the window stays disconnected with an empty list.
            connected = false;
            history.Clear();
            pendingPath = info.RemotePath;
            pendingPush = false;
            pendingPop = false;
            gridFiles.ItemsSource = null;
            gridIcons.ItemsSource = null;
            currentEntries.Clear();
            lblSelection.Text = "";
            lblPath.Text = "当前位置：" + pendingPath;
            Title = AppName + " " + AppVersion + " - " + info.Host;
            // Only the credential-free URL is saved as the last URL.
            settings.LastUrl = UrlHelper.StripCredentials(cmbUrl.Text);
            SettingsStore.Save(settings);
            StartOperation("connect", UrlHelper.Combine(baseUrl, pendingPath), "", "正在连接 " + info.Host + " …");
        }

        /// <summary>
        /// Runs one network or file step in the background. It refuses while another runs, creates
        /// a fresh cancellation source and FtpOperation for each call, and copies encoding and
        /// credentials into the WorkItem so the worker does not read the controls. newName is used
        /// only by rename, and isDir by delete. The continuation runs on a pool thread and posts
        /// OnWorkCompleted to the dispatcher with either the result or the error.
        /// </summary>
        private void StartOperation(string action, string url, string localPath, string detail, string newName = null, bool isDir = false)
        {
            if (busy)
            {
                ShowHint("当前有操作正在进行，请稍候。");
                return;
            }
            busy = true;
            lastAction = action;
            cancelSource = new CancellationTokenSource();
            operation = new FtpOperation(cancelSource.Token);
            WorkItem item = new WorkItem();
            item.Action = action;
            item.Url = url;
            item.LocalPath = localPath;
            item.Encoding = EncodingCode;
            item.User = currentUser;
            item.Password = currentPassword;
            item.Op = operation;
            item.NewName = newName;
            item.IsDirectory = isDir;
            SetBusyUi(true);
            // Only transfers that report byte progress get a visible bar; other actions only show
            // the status text.
            bool showProgress = action == "download" || action == "upload" || action == "edit-open";
            progress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            if (showProgress)
            {
                progress.Value = 0;
            }
            SetStatus(ActionLabel(action), "#D97706", detail, showProgress);
            Task.Run(delegate
            {
                return DoWork(item);
            }).ContinueWith(delegate(Task<object> t)
            {
                object data = null;
                Exception err = null;
                if (t.IsFaulted)
                {
                    // A faulted task wraps the error in an AggregateException. The inner exception
                    // is passed on so OnWorkCompleted can test for OperationCanceledException and
                    // FtpException.
                    err = t.Exception != null ? t.Exception.InnerException ?? t.Exception : new Exception("操作失败");
                }
                else
                {
                    data = t.Result;
                }
                Dispatcher.BeginInvoke(new Action(delegate { OnWorkCompleted(data, err); }));
            });
        }

        /// <summary>
        /// Runs on the worker thread; any exception becomes a faulted task and reaches
        /// OnWorkCompleted as err. Transfers, mkdir, rename and delete return null; "collect-dir"
        /// returns a RemotePlan, "mirror-pull" a MirrorSync, and every other action, including
        /// "connect" and "list", returns the FtpListResult of item.Url. "mkdir" and "mkdir-dir" do
        /// the same call; they differ only in what OnWorkCompleted does next.
        /// </summary>
        private object DoWork(WorkItem item)
        {
            FtpOperation op = item.Op;
            switch (item.Action)
            {
                case "download":
                {
                    // The parent folder of the target file is created first so the download can
                    // write the file; a path with no parent skips this.
                    string dir = Path.GetDirectoryName(item.LocalPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    FtpService.DownloadFile(item.Url, item.User, item.Password, item.LocalPath, op, delegate(long d, long t)
                    {
                        ReportProgress(d, t);
                    });
                    return null;
                }
                case "edit-open":
                {
                    // Same fetch as a download, but into the edit cache; OnWorkCompleted then
                    // opens the file and starts its edit session.
                    string dir = Path.GetDirectoryName(item.LocalPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    FtpService.DownloadFile(item.Url, item.User, item.Password, item.LocalPath, op, delegate(long d, long t)
                    {
                        ReportProgress(d, t);
                    });
                    return null;
                }
                case "upload":
                    FtpService.UploadFile(item.LocalPath, item.Url, item.User, item.Password, op, delegate(long d, long t)
                    {
                        ReportProgress(d, t);
                    });
                    return null;
                case "mkdir":
                    FtpService.MakeDirectory(item.Url, item.User, item.Password, op);
                    return null;
                case "rename":
                    FtpService.Rename(item.Url, item.NewName, item.User, item.Password, op);
                    return null;
                case "delete":
                    FtpService.DeleteEntry(item.Url, item.IsDirectory, item.User, item.Password, op);
                    return null;
                case "mkdir-dir":
                    FtpService.MakeDirectory(item.Url, item.User, item.Password, op);
                    return null;
                case "mkdir-local":
                    Directory.CreateDirectory(item.LocalPath);
                    return null;
                case "collect-dir":
                    return CollectRemotePlan(op, item.Encoding);
                case "mirror-pull":
                {
                    // Unlike the other actions this reads baseUrl, currentPath and
                    // pendingMirrorLocal from the fields at the time the worker runs. Mirror
                    // status messages are passed to OnMirrorNotify, which hands them to the UI
                    // thread.
                    MirrorSync ms = new MirrorSync(baseUrl, currentPath, pendingMirrorLocal, item.User, item.Password, item.Encoding, delegate(string state, string color, string msg)
                    {
                        OnMirrorNotify(state, color, msg);
                    });
                    ms.CheckLock = settings.CheckLock;
                    ms.DeleteSync = settings.MirrorDeleteSync;
                    ms.Pull(op);
                    // The MirrorSync object is returned so the UI thread can start its watcher and
                    // keep it in mirror.
                    return ms;
                }
                default:
                    return FtpService.ListDirectory(item.Url, item.User, item.Password, item.Encoding, op);
            }
        }

        /// <summary>
        /// The percentage and byte text are computed on the worker thread; the label is built on
        /// the UI thread from the batch fields. For example, 512 of 2048 bytes of the second of
        /// three files gives 25% and a label with the file position 2/3 before the byte text; with
        /// one file the position part is left out.
        /// </summary>
        private void ReportProgress(long done, long total)
        {
            int pct = CalcPercent(done, total);
            string txt = FormatProgress(done, total);
            Dispatcher.BeginInvoke(new Action(delegate
            {
                progress.Value = pct;
                lblDetail.Text = (transferIsUpload ? "上传 " : "下载 ") + (fileTotal > 1 ? "第 " + transferIndex + "/" + fileTotal + " 个 · " : "") + txt;
            }));
        }

        /// <summary>
        /// Heading shown while an action runs; actions not listed here, such as mkdir, rename,
        /// delete and mirror-pull, get the generic text.
        /// </summary>
        private static string ActionLabel(string action)
        {
            if (action == "connect")
            {
                return "连接中…";
            }
            if (action == "list")
            {
                return "读取目录…";
            }
            if (action == "download")
            {
                return "下载中…";
            }
            if (action == "edit-open")
            {
                return "正在打开…";
            }
            if (action == "upload")
            {
                return "上传中…";
            }
            if (action == "collect-dir")
            {
                return "扫描文件夹…";
            }
            if (action == "mkdir-dir" || action == "mkdir-local")
            {
                return "创建目录…";
            }
            return "处理中…";
        }

        /// <summary>
        /// An unknown or zero total gives 0. The result is clamped to 0..100; for example 1500 of
        /// 1000 bytes computes 150 and returns 100. The multiplication is done in long before
        /// dividing.
        /// </summary>
        private static int CalcPercent(long done, long total)
        {
            if (total <= 0)
            {
                return 0;
            }
            int pct = (int)(done * 100 / total);
            if (pct > 100)
            {
                pct = 100;
            }
            if (pct < 0)
            {
                pct = 0;
            }
            return pct;
        }

        /// <summary>
        /// Without a known total only the bytes transferred so far are shown.
        /// </summary>
        private static string FormatProgress(long done, long total)
        {
            if (total > 0)
            {
                return FtpService.FormatSize(done) + " / " + FtpService.FormatSize(total);
            }
            return "已传输 " + FtpService.FormatSize(done);
        }

        // ---------- UI ----------

        private void SetStatus(string status, string colorHex, string detail, bool showProgress)
        {
            // colorHex is a "#RRGGBB" string parsed by BrushFromHex. Passing showProgress also
            // resets the bar to zero.
            lblStatus.Text = status;
            lblStatus.Foreground = BrushFromHex(colorHex);
            lblDetail.Text = detail ?? "";
            progress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            if (showProgress)
            {
                progress.Value = 0;
            }
        }

        /// <summary>
        /// Connection inputs are locked while an operation runs and the cancel button is shown.
        /// UpdateButtons reads busy, so callers set or clear busy before calling this.
        /// </summary>
        private void SetBusyUi(bool running)
        {
            btnConnect.IsEnabled = !running;
            cmbUrl.IsEnabled = !running;
            txtUser.IsEnabled = !running;
            txtPassword.IsEnabled = !running;
            chkRemember.IsEnabled = !running;
            cmbEncoding.IsEnabled = !running;
            btnCancel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            btnCancel.IsEnabled = running;
            UpdateButtons();
        }

        /// <summary>
        /// The toolbar commands need both a connection and no running operation.
        /// </summary>
        private void UpdateButtons()
        {
            bool ready = connected && !busy;
            btnUp.IsEnabled = ready;
            btnRefresh.IsEnabled = ready;
            btnDownload.IsEnabled = ready;
            btnUpload.IsEnabled = ready;
            btnFolderShortcut.IsEnabled = ready;
            btnShortcut.IsEnabled = ready;
        }

        private void ShowHint(string message)
        {
            SetStatus("提示", "#D97706", message, false);
        }

        /// <summary>
        /// A string that cannot be parsed as a brush gives gray instead of throwing.
        /// </summary>
        private static System.Windows.Media.Brush BrushFromHex(string hex)
        {
            try
            {
                return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            }
            catch
            {
                return System.Windows.Media.Brushes.Gray;
            }
        }

        /// <summary>
        /// The status bar gets only the first line of an error; the full message goes to the
        /// message boxes.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            int idx = text.IndexOfAny(new char[] { '\r', '\n' });
            if (idx >= 0)
            {
                return text.Substring(0, idx);
            }
            return text;
        }

        /// <summary>
        /// The result is at most max characters, the last being an ellipsis; for example a
        /// 30-character name with max 24 becomes its first 23 characters plus the ellipsis. Null or
        /// empty gives "".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            if (text.Length > max)
            {
                return text.Substring(0, max - 1) + "…";
            }
            return text;
        }

        /// <summary>
        /// Position and size are stored as whole numbers, together with the credential-free URL,
        /// the remember choice and the list encoding.
        /// </summary>
        private void SaveWindowState()
        {
            settings.LastUrl = UrlHelper.StripCredentials(cmbUrl.Text);
            settings.RememberPassword = chkRemember.IsChecked == true;
            settings.ListEncoding = EncodingCode;
            settings.WindowX = (int)Left;
            settings.WindowY = (int)Top;
            settings.WindowWidth = (int)Width;
            settings.WindowHeight = (int)Height;
            SettingsStore.Save(settings);
        }

        /// <summary>
        /// Each line is timestamped with a 24-hour time and kept in logLines. The text box is
        /// rewritten only while the log panel is visible; ToggleLog fills it when the panel opens.
        /// </summary>
        private void Log(string line)
        {
            logLines.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line);
            if (panelLog.Visibility == Visibility.Visible)
            {
                txtLog.Text = string.Join(Environment.NewLine, logLines);
                txtLog.ScrollToEnd();
            }
        }

        private void ToggleLog()
        {
            panelLog.Visibility = panelLog.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (panelLog.Visibility == Visibility.Visible)
            {
                txtLog.Text = string.Join(Environment.NewLine, logLines);
                txtLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// The queue is emptied first so the completion of the running job does not start the next
        /// one. Both the FtpOperation and the token are signalled; OnWorkCompleted shows the
        /// cancelled state when the worker stops.
        /// </summary>
        private void CancelCurrent()
        {
            if (!busy)
            {
                return;
            }
            transferQueue.Clear();
            if (operation != null)
            {
                operation.Cancel();
            }
            if (cancelSource != null)
            {
                cancelSource.Cancel();
            }
            SetStatus("正在取消…", "#98A2B0", "已请求停止当前操作", false);
        }

        /// <summary>
        /// Starts a new batch. Earlier failures are forgotten, and each job's Upload is set from
        /// the parameter. Directory and file jobs are counted apart: for example two folders and
        /// five files give dirTotal 2 and fileTotal 5, and the progress text counts only the five
        /// files. An empty or null list does nothing.
        /// </summary>
        private void StartTransfers(bool upload, IList<TransferJob> jobs)
        {
            if (jobs == null || jobs.Count == 0)
            {
                return;
            }
            transferQueue.Clear();
            failedJobs.Clear();
            btnRetry.Visibility = Visibility.Collapsed;
            for (int i = 0; i < jobs.Count; i++)
            {
                TransferJob job = jobs[i];
                job.Upload = upload;
                transferQueue.Enqueue(job);
            }
            transferIsUpload = upload;
            fileTotal = 0;
            dirTotal = 0;
            foreach (TransferJob j in jobs)
            {
                if (j.IsDirectory)
                {
                    dirTotal++;
                }
                else
                {
                    fileTotal++;
                }
            }
            transferIndex = 0;
            NextTransfer();
        }

        /// <summary>
        /// Starts the next job as its own operation; OnWorkCompleted calls back here after each
        /// success, and after a failed directory job. Directory jobs map to "mkdir-dir" on the
        /// server or "mkdir-local" on disk and do not advance transferIndex. An empty queue ends
        /// the batch.
        /// </summary>
        private void NextTransfer()
        {
            if (transferQueue.Count == 0)
            {
                FinishTransfers();
                return;
            }
            TransferJob job = transferQueue.Dequeue();
            currentJob = job;
            string action;
            string detail;
            if (job.IsDirectory)
            {
                action = job.Upload ? "mkdir-dir" : "mkdir-local";
                detail = (job.Upload ? "建远程目录：" : "建本地目录：") + job.Name;
            }
            else
            {
                transferIndex++;
                action = job.Upload ? "upload" : "download";
                detail = "第 " + transferIndex + "/" + fileTotal + " 个：" + job.Name;
            }
            StartOperation(action, job.Url, job.LocalPath, detail);
        }

        /// <summary>
        /// The success count is fileTotal minus the failures; for example five files with two
        /// failures report three successes and two failures and show the retry button. After an
        /// upload the listing is refreshed so new files appear; busy is already false here, so the
        /// refresh can start.
        /// </summary>
        private void FinishTransfers()
        {
            string verb = transferIsUpload ? "上传" : "下载";
            int failed = failedJobs.Count;
            string dirPart = dirTotal > 0 ? "、" + dirTotal + " 个文件夹" : "";
            if (failed > 0)
            {
                SetStatus(verb + "部分完成", "#D97706", (fileTotal - failed) + " 个成功，" + failed + " 个失败，可点「重试失败项」", false);
                btnRetry.Visibility = Visibility.Visible;
            }
            else
            {
                SetStatus(verb + "完成", "#16A34A", fileTotal + " 个文件" + dirPart + "已" + verb + "完成", false);
                btnRetry.Visibility = Visibility.Collapsed;
            }
            if (transferIsUpload)
            {
                RefreshList();
            }
        }

        /// <summary>
        /// The failures are copied before StartTransfers clears failedJobs. The direction is the
        /// one of the last batch, and only file jobs are retried because directory jobs are never
        /// recorded as failed.
        /// </summary>
        private void OnRetryClick()
        {
            if (failedJobs.Count == 0 || busy)
            {
                return;
            }
            List<TransferJob> retry = new List<TransferJob>(failedJobs);
            failedJobs.Clear();
            btnRetry.Visibility = Visibility.Collapsed;
            StartTransfers(transferIsUpload, retry);
            Log("重试 " + retry.Count + " 个失败项");
        }

        // ---------- Excel 式打开 / 自动回传 ----------

        private string EditCachePath(string remotePath, string fileName)
        {
            // The cache path is built from the server, the remote folder and the file name, under
            // the local application data folder. For example host h, port 21, folder /a/b/ and
            // file x.xlsx give ...\edit\h_21\a_b\x.xlsx. The server root maps to "root". Each part
            // goes through SafeLocalName.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FTPQuickLink", "edit");
            string serverKey = current == null ? "unknown" : current.Host + "_" + current.Port;
            string pathKey = remotePath.Trim('/').Replace('/', '_');
            if (pathKey.Length == 0)
            {
                pathKey = "root";
            }
            string dir = Path.Combine(root, SafeLocalName(serverKey), SafeLocalName(pathKey));
            return Path.Combine(dir, SafeLocalName(fileName));
        }

        /// <summary>
        /// Writes a sidecar file next to the cached copy holding "size|ticks" from the listing. A
        /// failure is ignored; CacheMatches then finds no meta and the file is fetched again.
        /// </summary>
        private static void WriteMeta(string localPath, long size, long ticks)
        {
            try
            {
                File.WriteAllText(localPath + ".meta", size + "|" + ticks);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fewer than two parts or an unreadable file gives false. A part that does not parse as a
        /// number is left at 0 while the method still returns true.
        /// </summary>
        private static bool ReadMeta(string localPath, out long size, out long ticks)
        {
            size = 0;
            ticks = 0;
            try
            {
                string text = File.ReadAllText(localPath + ".meta");
                string[] parts = text.Split('|');
                if (parts.Length < 2)
                {
                    return false;
                }
                long.TryParse(parts[0], out size);
                long.TryParse(parts[1], out ticks);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The cached copy is reused only when the file exists, its meta size equals the listing
        /// size and, when the listing has a modification time, the ticks match. For an entry
        /// without a time, WriteMeta stored 0 ticks and the time check is skipped.
        /// </summary>
        private bool CacheMatches(string localPath, FtpEntry entry)
        {
            if (entry == null || !File.Exists(localPath))
            {
                return false;
            }
            long size;
            long ticks;
            if (!ReadMeta(localPath, out size, out ticks))
            {
                return false;
            }
            if (size != entry.Size)
            {
                return false;
            }
            if (entry.Modified != DateTime.MinValue && ticks != entry.Modified.Ticks)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any failure to start the file is shown in a warning box and otherwise ignored.
        /// </summary>
        private void ShellOpen(string filePath)
        {
            try
            {
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开文件：" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Three paths lead to an open file. A live session whose local file still exists is
        /// reopened as it is. A cached copy that still matches the listing gets a new session
        /// without a download. Otherwise the file is fetched by an "edit-open" operation and
        /// OnWorkCompleted starts the session from the pendingEdit fields.
        /// </summary>
        private void OpenRemoteFile(FtpEntry entry)
        {
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            string url = UrlHelper.FileUrl(baseUrl, currentPath, entry.Name);
            string key = url.ToLowerInvariant();
            EditSync session = null;
            lock (editSessions)
            {
                editSessions.TryGetValue(key, out session);
            }
            if (session != null && File.Exists(session.LocalPath))
            {
                ShellOpen(session.LocalPath);
                SetStatus("已打开", "#16A34A", session.Name + " · 保存后自动传回服务器", false);
                return;
            }
            string local = EditCachePath(currentPath, entry.Name);
            if (CacheMatches(local, entry))
            {
                BeginEditSession(url, local, entry);
                ShellOpen(local);
                SetStatus("已打开", "#16A34A", entry.Name + " · 保存后自动传回服务器", false);
                return;
            }
            pendingEditUrl = url;
            pendingEditLocal = local;
            pendingEditName = entry.Name;
            pendingEditEntry = entry;
            StartOperation("edit-open", url, local, "正在取出 " + entry.Name + " …");
        }

        /// <summary>
        /// Any earlier session for the same URL is disposed first, so one session watches a cached
        /// file. The meta is written from the listing entry so the next open can skip the download.
        /// Conflicts are passed to ResolveEditConflict, and the session is stored under the lock
        /// after it starts.
        /// </summary>
        private void BeginEditSession(string url, string localPath, FtpEntry entry)
        {
            string key = url.ToLowerInvariant();
            DisposeEditSession(key);
            WriteMeta(localPath, entry.Size, entry.Modified == DateTime.MinValue ? 0 : entry.Modified.Ticks);
            EditSync session = new EditSync(url, localPath, entry.Name, currentUser, currentPassword, EncodingCode, entry.Size, entry.Modified, delegate(bool ok, string color, string msg)
            {
                OnEditSyncNotify(ok, color, msg);
            });
            session.Resolve = ResolveEditConflict;
            session.CheckLock = settings.CheckLock;
            session.Start();
            lock (editSessions)
            {
                editSessions[key] = session;
            }
            Log("已打开：" + entry.Name + "（本地缓存，保存后自动回传）");
        }

        /// <summary>
        /// May be called off the UI thread, so the status and log update is posted to the
        /// dispatcher. ok marks a successful upload; anything else is shown as a sync note.
        /// </summary>
        private void OnEditSyncNotify(bool ok, string color, string message)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (ok)
                {
                    SetStatus("已同步", color, message, false);
                    Log("✓ 已回传：" + message);
                    return;
                }
                SetStatus("同步提示", color, message, false);
                Log("! " + message);
            }));
        }

        private int ResolveEditConflict(ConflictRequest req)
        {
            if (!Dispatcher.CheckAccess())
            {
                // EditSync raises conflicts from its own thread. This re-enters on the UI thread
                // and blocks the caller until the user answers, because the MessageBox needs the
                // dispatcher. It returns ActionOverwrite to overwrite the server copy,
                // ActionSaveCopy to keep the user's changes as a separate copy, and ActionLater to
                // leave both alone for now.
                return (int)Dispatcher.Invoke(new Func<ConflictRequest, int>(ResolveEditConflict), req);
            }
            string title;
            string text;
            // KindLocked means a lock file on the server, KindChanged means the server copy changed
            // since it was fetched, and any other value means the server copy is gone. Detail
            // carries the lock file name or the description of the change.
            if (req.Kind == ConflictRequest.KindLocked)
            {
                title = "这张表正被别人开着";
                text = "「" + req.Name + "」现在正被别人用 Excel 打开（服务器上有锁文件 " + req.Detail + "）。\n\n现在覆盖很可能写到一半失败，对方的修改也会被冲掉。";
            }
            else if (req.Kind == ConflictRequest.KindChanged)
            {
                title = "服务器上的文件已被改动";
                text = "「" + req.Name + "」在服务器上已经变了（" + req.Detail + "）。\n\n直接覆盖会替换别人保存的版本，且无法找回。";
            }
            else
            {
                title = "服务器上找不到这个文件了";
                text = "「" + req.Name + "」在服务器上已经不存在，可能被人改名或删除。\n\n重新上传会新建一份同名文件。";
            }
            // Closing the box without choosing counts as Cancel and leads to ActionLater.
            MessageBoxResult answer = MessageBox.Show(this, text + "\n\n是：仍然覆盖服务器上的文件\n否：把我的改动另存为副本，两边都留着\n取消：先不动，稍后再说", title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
            {
                return ConflictRequest.ActionOverwrite;
            }
            if (answer == MessageBoxResult.No)
            {
                return ConflictRequest.ActionSaveCopy;
            }
            return ConflictRequest.ActionLater;
        }

        /// <summary>
        /// The session is removed under the lock but disposed after the lock is released, so the
        /// lock covers only the dictionary work.
        /// </summary>
        private void DisposeEditSession(string key)
        {
            EditSync session;
            lock (editSessions)
            {
                if (editSessions.TryGetValue(key, out session))
                {
                    editSessions.Remove(key);
                }
                else
                {
                    session = null;
                }
            }
            if (session != null)
            {
                session.Dispose();
            }
        }

        /// <summary>
        /// Disposing the mirror and setting the field to null lets OnFolderShortcutClick and the
        /// next mirror-pull see that no mirror is active.
        /// </summary>
        private void CloseMirror()
        {
            if (mirror != null)
            {
                mirror.Dispose();
                mirror = null;
            }
        }

        /// <summary>
        /// The sessions are copied and the dictionary cleared under the lock; each is disposed
        /// afterwards, outside it.
        /// </summary>
        private void CloseAllEditSessions()
        {
            List<EditSync> sessions = new List<EditSync>();
            lock (editSessions)
            {
                foreach (EditSync s in editSessions.Values)
                {
                    sessions.Add(s);
                }
                editSessions.Clear();
            }
            foreach (EditSync s in sessions)
            {
                s.Dispose();
            }
        }

        // ---------- 导航 ----------

        private void NavigateTo(string path)
        {
            // The target is normalized and the current path is recorded for history, but neither
            // takes effect until the listing succeeds in OnWorkCompleted.
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            pendingPath = UrlHelper.NormalizePath(path);
            pendingPush = true;
            pendingPushFrom = currentPath;
            pendingPop = false;
            StartOperation("list", UrlHelper.Combine(baseUrl, pendingPath), "", "读取 " + pendingPath);
        }

        /// <summary>
        /// With history, "up" returns to the most recently pushed path; the entry is only peeked
        /// here and popped when that listing succeeds, so a failed listing keeps it. Without
        /// history it goes to the parent of currentPath. For example, after moving from / to /a/
        /// and then to /a/b/, history holds /a/ on top, and going up lists /a/.
        /// </summary>
        private void GoUp()
        {
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            bool hasHistory = history.Count > 0;
            string target = hasHistory ? history.Peek() : UrlHelper.ParentPath(currentPath);
            pendingPath = target;
            pendingPush = false;
            pendingPop = hasHistory;
            StartOperation("list", UrlHelper.Combine(baseUrl, target), "", "返回 " + target);
        }

        /// <summary>
        /// Does nothing when not connected. It is also the step that follows uploads, mkdir, rename
        /// and the last delete.
        /// </summary>
        private void RefreshList()
        {
            if (!connected)
            {
                return;
            }
            StartOperation("list", UrlHelper.Combine(baseUrl, currentPath), "", "刷新 " + currentPath);
        }

        /// <summary>
        /// Replaces the stored listing, redraws it, and shows host plus path in the title.
        /// </summary>
        private void BindList(FtpListResult result)
        {
            currentEntries.Clear();
            foreach (FtpEntry e in result.Entries)
            {
                currentEntries.Add(e);
            }
            RenderList();
            lblPath.Text = "当前位置：" + currentPath;
            Title = AppName + " " + AppVersion + " - " + current.Host + currentPath;
        }

        /// <summary>
        /// Filters, sorts and wraps the entries in new rows, then gives the same row list to both
        /// views. Clearing ItemsSource first forces both controls to rebind, and UpdateSelection
        /// recomputes the selection label afterwards.
        /// </summary>
        private void RenderList()
        {
            List<FtpEntry> filtered = ApplyFilter(currentEntries);
            List<FileRow> rows = new List<FileRow>();
            List<FtpEntry> sorted = SortVisible(filtered);
            foreach (FtpEntry e in sorted)
            {
                rows.Add(new FileRow(e));
            }
            gridFiles.ItemsSource = null;
            gridIcons.ItemsSource = null;
            gridFiles.ItemsSource = rows;
            gridIcons.ItemsSource = rows;
            UpdateSelection();
            lblEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Every selection-based command reads from the view currently shown, chosen by viewMode.
        /// </summary>
        private System.Collections.IList ActiveSelectedItems()
        {
            if (viewMode == "icon")
            {
                return gridIcons.SelectedItems;
            }
            return gridFiles.SelectedItems;
        }

        private object ActiveSelectedItem()
        {
            if (viewMode == "icon")
            {
                return gridIcons.SelectedItem;
            }
            return gridFiles.SelectedItem;
        }

        /// <summary>
        /// Any mode other than "icon", ignoring case, shows the detail grid. The menu check marks
        /// are updated only when the menu items exist.
        /// </summary>
        private void ApplyViewMode()
        {
            bool icon = string.Equals(viewMode, "icon", StringComparison.OrdinalIgnoreCase);
            gridFiles.Visibility = icon ? Visibility.Collapsed : Visibility.Visible;
            gridIcons.Visibility = icon ? Visibility.Visible : Visibility.Collapsed;
            if (miViewDetail != null)
            {
                miViewDetail.IsChecked = !icon;
            }
            if (miViewIcon != null)
            {
                miViewIcon.IsChecked = icon;
            }
            UpdateSelection();
        }

        private void ShowViewMenu()
        {
            if (menuView == null)
            {
                return;
            }
            menuView.PlacementTarget = btnView;
            menuView.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menuView.IsOpen = true;
        }

        private void ViewDetail_Click(object sender, RoutedEventArgs e)
        {
            SwitchView("detail");
        }

        private void ViewIcon_Click(object sender, RoutedEventArgs e)
        {
            SwitchView("icon");
        }

        /// <summary>
        /// The mode is saved at once. The single selected row is carried to the other view; this
        /// works because both views bind the same row objects. Only one item is carried over, not a
        /// multi-selection.
        /// </summary>
        private void SwitchView(string mode)
        {
            object selected = viewMode == "icon" ? gridIcons.SelectedItem : gridFiles.SelectedItem;
            viewMode = mode;
            settings.ViewMode = mode;
            SettingsStore.Save(settings);
            ApplyViewMode();
            if (selected is FileRow)
            {
                if (viewMode == "icon")
                {
                    gridIcons.SelectedItem = selected;
                    gridIcons.ScrollIntoView(selected);
                }
                else
                {
                    gridFiles.SelectedItem = selected;
                    gridFiles.ScrollIntoView(selected);
                }
                UpdateSelection();
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. Reaching a ListBoxItem means an item
        /// was clicked and the selection stays; reaching the list itself, or the top of the tree,
        /// means blank space and the selection is cleared.
        /// </summary>
        private void ClearIconBlankSelection(MouseButtonEventArgs e)
        {
            DependencyObject dep = e.OriginalSource as DependencyObject;
            while (dep != null && dep != gridIcons)
            {
                if (dep is ListBoxItem)
                {
                    return;
                }
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }
            gridIcons.SelectedItems.Clear();
        }

        /// <summary>
        /// The filter text is trimmed; an empty filter keeps every entry.
        /// </summary>
        private List<FtpEntry> ApplyFilter(List<FtpEntry> source)
        {
            string pattern = txtFilter.Text == null ? "" : txtFilter.Text.Trim();
            List<FtpEntry> result = new List<FtpEntry>();
            foreach (FtpEntry e in source)
            {
                if (NameMatch(e.Name, pattern))
                {
                    result.Add(e);
                }
            }
            return result;
        }

        /// <summary>
        /// Without wildcards the pattern is a case-insensitive substring: "rep" matches
        /// "Report.doc". With * or ? it must match the whole name, with every other character
        /// escaped: "*.xls" becomes ^.*\.xls$, which matches "a.xls" but not "a.xlsx".
        /// </summary>
        private static bool NameMatch(string name, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            if (pattern.IndexOfAny(new char[] { '*', '?' }) < 0)
            {
                return name.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            StringBuilder sb = new StringBuilder("^");
            foreach (char c in pattern)
            {
                if (c == '*')
                {
                    sb.Append(".*");
                }
                else if (c == '?')
                {
                    sb.Append(".");
                }
                else
                {
                    sb.Append(Regex.Escape(c.ToString()));
                }
            }
            sb.Append("$");
            return Regex.IsMatch(name, sb.ToString(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Works on a copy so currentEntries keeps the server order. Folders always come before
        /// files whatever the direction; only the column comparison is negated for descending
        /// order. The type column compares GetTypeText results, and the time column compares raw
        /// ticks.
        /// </summary>
        private List<FtpEntry> SortVisible(List<FtpEntry> source)
        {
            List<FtpEntry> clone = new List<FtpEntry>(source);
            clone.Sort(delegate(FtpEntry a, FtpEntry b)
            {
                int typeCmp = a.IsDirectory == b.IsDirectory ? 0 : (a.IsDirectory ? -1 : 1);
                if (typeCmp != 0)
                {
                    return typeCmp;
                }
                int cmp;
                switch (sortColumn)
                {
                    case 1:
                        cmp = a.Size.CompareTo(b.Size);
                        break;
                    case 2:
                        cmp = string.Compare(GetTypeText(a.Name), GetTypeText(b.Name), StringComparison.OrdinalIgnoreCase);
                        break;
                    case 3:
                        cmp = a.Modified.Ticks.CompareTo(b.Modified.Ticks);
                        break;
                    default:
                        cmp = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                        break;
                }
                return sortAscending ? cmp : -cmp;
            });
            return clone;
        }

        /// <summary>
        /// Gives the upper-cased extension plus a suffix; "a.tar.gz" gives "GZ" plus the suffix. A
        /// name with no dot, a dot only in first place such as ".bashrc", or a trailing dot gets
        /// the generic text.
        /// </summary>
        private static string GetTypeText(string fileName)
        {
            int dot = fileName.LastIndexOf('.');
            if (dot <= 0 || dot >= fileName.Length - 1)
            {
                return "文件";
            }
            return fileName.Substring(dot + 1).ToUpperInvariant() + " 文件";
        }

        // ---------- 选择 / 下载 / 双击 打开 ----------

        private List<FtpEntry> SelectedEntries()
        {
            // Items that are not FileRow objects are skipped, so the list holds only real entries.
            List<FtpEntry> list = new List<FtpEntry>();
            foreach (object it in ActiveSelectedItems())
            {
                FileRow row = it as FileRow;
                if (row != null)
                {
                    list.Add(row.Entry);
                }
            }
            return list;
        }

        /// <summary>
        /// The selection without folders; download and the menu's download item use it.
        /// </summary>
        private List<FtpEntry> SelectedFiles()
        {
            return SelectedEntries().FindAll(delegate(FtpEntry x) { return !x.IsDirectory; });
        }

        private void UpdateSelection()
        {
            // Folders count toward the number selected but add nothing to the size. One selection
            // shows its name cut to 24 characters; two or more show the count and the total file
            // size.
            List<FtpEntry> files = SelectedEntries();
            if (files.Count == 0)
            {
                lblSelection.Text = "";
                return;
            }
            long total = 0;
            foreach (FtpEntry x in files)
            {
                if (!x.IsDirectory)
                {
                    total += x.Size;
                }
            }
            if (files.Count == 1)
            {
                lblSelection.Text = "已选：" + Truncate(files[0].Name, 24);
                return;
            }
            lblSelection.Text = "已选 " + files.Count + " 个 · " + FtpService.FormatSize(total);
        }

        /// <summary>
        /// Ignored while an operation runs. It acts on the active view's SelectedItem only, even
        /// when several rows are selected: a folder is listed by appending its name and a slash to
        /// currentPath, and a file is opened for editing.
        /// </summary>
        private void OnListDoubleClick()
        {
            if (busy || ActiveSelectedItems().Count == 0)
            {
                return;
            }
            FileRow row = ActiveSelectedItem() as FileRow;
            FtpEntry entry = row == null ? null : row.Entry;
            if (entry == null)
            {
                return;
            }
            if (entry.IsDirectory)
            {
                NavigateTo(currentPath.TrimEnd('/') + "/" + entry.Name + "/");
                return;
            }
            OpenRemoteFile(entry);
        }

        /// <summary>
        /// Enter acts like a double-click and is marked handled so the grid does not move the
        /// selection down.
        /// </summary>
        private void GridFiles_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                OnListDoubleClick();
                e.Handled = true;
            }
        }

        // ---------- 拖入上传 ----------

        private void GridFiles_DragEnter(object sender, DragEventArgs e)
        {
            // The copy cursor is offered only for file drops while connected and idle.
            if (!connected || busy)
            {
                return;
            }
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// The drop may mix files and folders; UploadFiles sorts them out and asks for
        /// confirmation.
        /// </summary>
        private void GridFiles_Drop(object sender, DragEventArgs e)
        {
            if (!connected || busy || e.Data == null)
            {
                return;
            }
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && paths.Length > 0)
            {
                UploadFiles(paths);
            }
        }

        /// <summary>
        /// Marked handled so the grid does not sort its own rows; the clicked column's index
        /// becomes sortColumn. Clicking the same column again reverses the order, and a new column
        /// starts ascending. This relies on the grid columns being ordered name, size, type, time.
        /// </summary>
        private void GridFiles_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            int index = gridFiles.Columns.IndexOf(e.Column);
            if (index == sortColumn)
            {
                sortAscending = !sortAscending;
            }
            else
            {
                sortColumn = index;
                sortAscending = true;
            }
            RenderList();
        }

        // ---------- 网络操作结果 ----------

        private void OnWorkCompleted(object data, Exception err)
        {
            // busy is cleared first so the follow-up steps started below (NextTransfer,
            // StartDeleteNext, RefreshList, NavigateTo) are not refused. Cancellation is checked
            // first, then errors, then each special action. Any other action is treated as a
            // listing that commits the pending navigation.
            busy = false;
            SetBusyUi(false);
            progress.Visibility = Visibility.Collapsed;
            // && binds tighter than ||, so this is true when the operation reports cancellation or
            // the error is an OperationCanceledException.
            bool cancel = operation != null && operation.IsCancelled || err is OperationCanceledException;
            if (cancel)
            {
                transferQueue.Clear();
                pendingDeletes.Clear();
                SetStatus("已取消", "#98A2B0", "操作已取消", false);
                UpdateButtons();
                return;
            }
            if (err != null)
            {
                // Any error but a directory job's empties the remaining queue; after a failed
                // folder the batch goes on below. The failing job is kept in failedJobs below when
                // it was an upload or download.
                if (lastAction != "mkdir-dir" && lastAction != "mkdir-local")
                {
                    transferQueue.Clear();
                }
                // Messages of FtpException are shown as they are; other errors get a generic
                // prefix.
                string message = err is FtpException ? err.Message : "操作失败：" + err.Message;
                string first = FirstLine(message);
                SetStatus("操作失败", "#DC2626", first, false);
                if (lastAction == "mirror-pull")
                {
                    // The failed mirror's local path is forgotten; an existing mirror is not
                    // touched.
                    pendingMirrorLocal = null;
                    Log("✗ 镜像失败：" + first);
                    MessageBox.Show(message, AppName + " - 错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (lastAction == "edit-open")
                {
                    pendingEditUrl = null;
                    pendingEditLocal = null;
                    pendingEditName = null;
                    pendingEditEntry = null;
                    Log("✗ 打开失败：" + first);
                    MessageBox.Show(message, AppName + " - 错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (lastAction == "download" || lastAction == "upload")
                {
                    // The failed job keeps its first error line and is added for retry; the batch
                    // stops here because the queue was emptied above.
                    if (currentJob != null)
                    {
                        currentJob.Error = first;
                        failedJobs.Add(currentJob);
                    }
                    Log("✗ 失败：" + (currentJob != null ? currentJob.Name : "") + " — " + first);
                    btnRetry.Visibility = failedJobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    MessageBox.Show(message, AppName + " - 错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (lastAction == "delete")
                {
                    // The remaining deletes are dropped after the first failure and the listing is
                    // not refreshed.
                    pendingDeletes.Clear();
                    Log("✗ 删除失败：" + first);
                }
                else if (lastAction == "mkdir" || lastAction == "rename")
                {
                    Log("✗ 操作失败：" + first);
                }
                else if (lastAction == "mkdir-dir" || lastAction == "mkdir-local")
                {
                    Log("✗ 目录失败：" + (currentJob != null ? currentJob.Name : "") + " — " + first);
                    // A failed folder is only logged, and the batch goes on with the next job or
                    // ends.
                    if (transferQueue.Count > 0)
                    {
                        NextTransfer();
                    }
                    else
                    {
                        FinishTransfers();
                    }
                }
                else if (lastAction == "collect-dir")
                {
                    Log("✗ 扫描文件夹失败：" + first);
                }
                UpdateButtons();
                return;
            }
            if (lastAction == "collect-dir")
            {
                // The scan result is turned into jobs only after the user picks a target folder;
                // cancelling the dialog leaves nothing queued. Directory jobs come before file
                // jobs so local folders exist before files are written into them. A path that
                // LocalPathUnder rejects is logged and skipped.
                RemotePlan plan = data as RemotePlan;
                if (plan == null)
                {
                    SetStatus("错误", "#DC2626", "未能扫描目录", false);
                    UpdateButtons();
                    return;
                }
                if (plan.Files.Count == 0 && plan.RemoteDirs.Count == 0)
                {
                    ShowHint("所选文件夹为空。");
                    UpdateButtons();
                    return;
                }
                System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.Description = "选择保存目录（共 " + plan.Files.Count + " 个文件、" + plan.RemoteDirs.Count + " 个文件夹）";
                if (!string.IsNullOrEmpty(settings.LastDownloadDir) && Directory.Exists(settings.LastDownloadDir))
                {
                    fbd.SelectedPath = settings.LastDownloadDir;
                }
                if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    UpdateButtons();
                    return;
                }
                settings.LastDownloadDir = fbd.SelectedPath;
                SettingsStore.Save(settings);
                List<TransferJob> jobs = new List<TransferJob>();
                foreach (string rel in plan.RemoteDirs)
                {
                    string dirLocal = LocalPathUnder(fbd.SelectedPath, rel);
                    if (dirLocal == null)
                    {
                        Log("✗ 已跳过无效目录名：" + rel);
                        continue;
                    }
                    TransferJob dj = new TransferJob();
                    dj.IsDirectory = true;
                    dj.Upload = false;
                    dj.Name = rel;
                    dj.RelativePath = rel;
                    dj.LocalPath = dirLocal;
                    jobs.Add(dj);
                }
                foreach (RemoteItem ri in plan.Files)
                {
                    // The file's relative folder and name are joined with "/" and rebuilt under
                    // the chosen folder, one sanitized segment at a time.
                    string fileLocal = LocalPathUnder(fbd.SelectedPath, (ri.RelativePath ?? "") + "/" + ri.Name);
                    if (fileLocal == null)
                    {
                        Log("✗ 已跳过无效文件名：" + ri.Name);
                        continue;
                    }
                    TransferJob j = new TransferJob();
                    j.Url = ri.Url;
                    j.LocalPath = fileLocal;
                    j.Name = ri.Name;
                    j.Upload = false;
                    j.RelativePath = ri.RelativePath;
                    jobs.Add(j);
                }
                Log("下载开始：" + plan.Files.Count + " 个文件、" + plan.RemoteDirs.Count + " 个文件夹");
                StartTransfers(false, jobs);
                return;
            }
            if (lastAction == "mirror-pull")
            {
                // The new mirror replaces any old one, starts watching for local changes and gets
                // a shortcut. The mirrored path is saved for the next automatic start. The status
                // then reports failures, or success with any skipped folders.
                MirrorSync ms = data as MirrorSync;
                if (ms == null)
                {
                    SetStatus("镜像失败", "#DC2626", "未能建立本地镜像文件夹", false);
                    UpdateButtons();
                    return;
                }
                if (mirror != null)
                {
                    mirror.Dispose();
                }
                mirror = ms;
                ms.StartWatch();
                BuildMirrorShortcut(ms);
                settings.LastMirrorPath = currentPath;
                SettingsStore.Save(settings);
                if (ms.FailedFiles > 0)
                {
                    SetStatus("镜像部分完成", "#D97706", "已下载 " + ms.PulledFiles + " 个，失败 " + ms.FailedFiles + " 个 · " + ms.FirstFailure, false);
                    Log("⚠ 镜像完成但有 " + ms.FailedFiles + " 项失败，首个：" + ms.FirstFailure);
                }
                else
                {
                    string skipped = ms.WarningCount > 0 ? " · 已跳过 " + ms.WarningCount + " 个异常目录（不影响使用）" : "";
                    SetStatus("镜像已就绪", "#16A34A", "已下载 " + ms.PulledFiles + " 个文件" + skipped + " · 在桌面「" + FolderShortcutName() + "」里直接编辑即可", false);
                    if (ms.WarningCount > 0)
                    {
                        Log("✓ 镜像完成：下载 " + ms.PulledFiles + " 个，跳过 " + ms.SkippedFiles + " 个；护栏跳过目录 " + ms.WarningCount + " 个，首个：" + ms.FirstWarning);
                    }
                    else
                    {
                        Log("✓ 镜像完成：下载 " + ms.PulledFiles + " 个，跳过 " + ms.SkippedFiles + " 个");
                    }
                }
                UpdateButtons();
                return;
            }
            if (lastAction == "edit-open")
            {
                // The pending fields are copied and cleared before the session starts, so a later
                // failure cannot reuse them.
                string editUrl = pendingEditUrl;
                string editLocal = pendingEditLocal;
                string editName = pendingEditName;
                FtpEntry editEntry = pendingEditEntry;
                pendingEditUrl = null;
                pendingEditLocal = null;
                pendingEditName = null;
                pendingEditEntry = null;
                // The session starts only when the fetched file is really on disk.
                if (editEntry != null && !string.IsNullOrEmpty(editLocal) && File.Exists(editLocal))
                {
                    BeginEditSession(editUrl, editLocal, editEntry);
                    ShellOpen(editLocal);
                    SetStatus("已打开", "#16A34A", editName + " · 保存后自动传回服务器", false);
                }
                else
                {
                    SetStatus("打开失败", "#DC2626", "文件未取到本地缓存", false);
                }
                UpdateButtons();
                return;
            }
            if (lastAction == "download" || lastAction == "upload")
            {
                // Each successful transfer starts the next job, or ends the batch when the queue
                // is empty.
                if (transferQueue.Count > 0)
                {
                    NextTransfer();
                }
                else
                {
                    FinishTransfers();
                }
                return;
            }
            if (lastAction == "mkdir-dir" || lastAction == "mkdir-local")
            {
                Log("✓ 目录已就绪：" + (currentJob != null ? currentJob.Name : ""));
                if (transferQueue.Count > 0)
                {
                    NextTransfer();
                }
                else
                {
                    FinishTransfers();
                }
                UpdateButtons();
                return;
            }
            if (lastAction == "mkdir" || lastAction == "rename" || lastAction == "delete")
            {
                Log("✓ " + RemoteActionText(lastAction) + "成功");
                // While deletes remain, the next one starts and the refresh waits until after the
                // last.
                if (pendingDeletes.Count > 0)
                {
                    StartDeleteNext();
                }
                else
                {
                    RefreshList();
                }
                UpdateButtons();
                return;
            }
            FtpListResult result = data as FtpListResult;
            if (result == null)
            {
                SetStatus("错误", "#DC2626", "服务器未返回有效数据", false);
                UpdateButtons();
                return;
            }
            // A listing succeeded: the connection is marked live and the pending navigation is
            // committed, with the history push or pop and the new currentPath, before the list is
            // drawn.
            connected = true;
            if (pendingPush)
            {
                history.Push(pendingPushFrom);
                pendingPush = false;
            }
            if (pendingPop)
            {
                if (history.Count > 0)
                {
                    history.Pop();
                }
                pendingPop = false;
            }
            currentPath = pendingPath;
            BindList(result);
            if (lastAction == "connect")
            {
                // After a connect, the checkbox decides whether the credentials are stored or
                // removed. Storing also needs a user name, and the credential-free URL joins the
                // drop-down history.
                if (chkRemember.IsChecked == true && !string.IsNullOrEmpty(currentUser))
                {
                    CredentialStore.Save(current.CredentialKey, currentUser, currentPassword);
                }
                else if (chkRemember.IsChecked != true)
                {
                    CredentialStore.Delete(current.CredentialKey);
                }
                AddUrlToHistory(UrlHelper.StripCredentials(cmbUrl.Text));
            }
            SetStatus("已连接", "#16A34A", "共 " + result.Entries.Count + " 个项目" + (result.Entries.Count == 0 ? "（空目录）" : ""), false);
            UpdateButtons();
            // For the startup mirror, the saved path is compared with the current one. When they
            // differ, a navigation starts and pendingMirrorAfterNav lets that listing start the
            // mirror; when they are the same, mirroring starts now. The return keeps this pass
            // from also acting on pendingMirrorAfterNav.
            if (pendingAutoMirror)
            {
                pendingAutoMirror = false;
                string target = string.IsNullOrEmpty(settings.LastMirrorPath) ? currentPath : UrlHelper.NormalizePath(settings.LastMirrorPath);
                if (!string.Equals(target, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    pendingMirrorAfterNav = true;
                    NavigateTo(target);
                }
                else
                {
                    OnFolderShortcutClick();
                }
                return;
            }
            if (pendingMirrorAfterNav)
            {
                pendingMirrorAfterNav = false;
                OnFolderShortcutClick();
            }
        }

        /// <summary>
        /// Unknown actions are returned as they are.
        /// </summary>
        private static string RemoteActionText(string action)
        {
            if (action == "mkdir")
            {
                return "新建文件夹";
            }
            if (action == "rename")
            {
                return "重命名";
            }
            if (action == "delete")
            {
                return "删除";
            }
            return action;
        }

        private string BuildExplorerUrl()
        {
            string host = current.Host;
            if (host.IndexOf(':') >= 0 && host[0] != '[')
            {
                host = "[" + host + "]";
            }
            return "ftp://" + host + ":" + current.Port + "/" + UrlHelper.EscapePath(currentPath).TrimStart('/');
        }

        /// <summary>
        /// The port is left out when it is 21, and the path's slashes become dashes. For example
        /// host h, port 2121 and path /a/b/ give "FTP 共享 - h (2121) a-b".
        /// </summary>
        private string FolderShortcutName()
        {
            string portTag = current.Port == 21 ? "" : " (" + current.Port.ToString(CultureInfo.InvariantCulture) + ")";
            string pathTag = "";
            if (!string.IsNullOrEmpty(currentPath) && currentPath != "/")
            {
                pathTag = " " + currentPath.Trim('/').Replace('/', '-');
            }
            return "FTP 共享 - " + current.Host + portTag + pathTag;
        }

        // ---------- 右键菜单 ----------

        private void RefreshMenuState()
        {
            // Both context menus, grid and icon view, get the same states. Rename needs exactly
            // one item, download needs a file, folder download needs a folder, and new folder and
            // opening in Explorer need only a connection.
            List<FtpEntry> selected = SelectedEntries();
            bool hasSelection = selected.Count > 0;
            bool hasFile = SelectedFiles().Count > 0;
            bool single = selected.Count == 1;
            bool hasDir = false;
            foreach (FtpEntry x in selected)
            {
                if (x.IsDirectory)
                {
                    hasDir = true;
                    break;
                }
            }
            miOpen.IsEnabled = connected && hasSelection;
            miDownload.IsEnabled = connected && hasFile;
            miDownloadDir.IsEnabled = connected && hasDir;
            miCopyName.IsEnabled = connected && hasSelection;
            miCopyUrl.IsEnabled = connected && hasSelection;
            miRename.IsEnabled = connected && single;
            miDelete.IsEnabled = connected && hasSelection;
            miMkDir.IsEnabled = connected;
            miOpenExplorer.IsEnabled = connected;
            iconMiOpen.IsEnabled = connected && hasSelection;
            iconMiDownload.IsEnabled = connected && hasFile;
            iconMiDownloadDir.IsEnabled = connected && hasDir;
            iconMiCopyName.IsEnabled = connected && hasSelection;
            iconMiCopyUrl.IsEnabled = connected && hasSelection;
            iconMiRename.IsEnabled = connected && single;
            iconMiDelete.IsEnabled = connected && hasSelection;
            iconMiMkDir.IsEnabled = connected;
            iconMiOpenExplorer.IsEnabled = connected;
        }

        private void MiOpen_Click(object sender, RoutedEventArgs e)
        {
            OnListDoubleClick();
        }

        private void MiDownload_Click(object sender, RoutedEventArgs e)
        {
            OnDownloadClick();
        }

        /// <summary>
        /// The selected folder names are stored for the worker thread and a "collect-dir" scan
        /// starts; OnWorkCompleted asks for the target folder once the scan is done.
        /// </summary>
        private void MiDownloadDir_Click(object sender, RoutedEventArgs e)
        {
            if (!connected || busy)
            {
                return;
            }
            List<FtpEntry> dirs = SelectedEntries().FindAll(delegate(FtpEntry x) { return x.IsDirectory; });
            if (dirs.Count == 0)
            {
                ShowHint("请选择要下载的文件夹。");
                return;
            }
            collectRoots.Clear();
            foreach (FtpEntry d in dirs)
            {
                collectRoots.Add(d.Name);
            }
            Log("开始扫描文件夹：" + string.Join("、", collectRoots));
            StartOperation("collect-dir", UrlHelper.Combine(baseUrl, currentPath), "", "扫描 " + dirs.Count + " 个文件夹");
        }

        /// <summary>
        /// Names are copied one per line.
        /// </summary>
        private void MiCopyName_Click(object sender, RoutedEventArgs e)
        {
            List<FtpEntry> list = SelectedEntries();
            if (list.Count == 0)
            {
                return;
            }
            Clipboard.SetText(string.Join(Environment.NewLine, list.ConvertAll(delegate(FtpEntry x) { return x.Name; })));
            SetStatus("已复制", "#16A34A", "文件名已复制到剪贴板", false);
        }

        /// <summary>
        /// Each selected entry's full FTP URL is copied, one per line.
        /// </summary>
        private void MiCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            List<FtpEntry> list = SelectedEntries();
            if (list.Count == 0)
            {
                return;
            }
            List<string> urls = new List<string>();
            foreach (FtpEntry x in list)
            {
                urls.Add(UrlHelper.FileUrl(baseUrl, currentPath, x.Name));
            }
            Clipboard.SetText(string.Join(Environment.NewLine, urls.ToArray()));
            SetStatus("已复制", "#16A34A", "FTP 地址已复制到剪贴板", false);
        }

        /// <summary>
        /// Prompt returns null on cancel. The name is checked against local file name rules before
        /// the server is asked to create the folder.
        /// </summary>
        private void MiMkDir_Click(object sender, RoutedEventArgs e)
        {
            if (!connected || busy)
            {
                return;
            }
            string name = Prompt("新建文件夹", "文件夹名称：", "新建文件夹");
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            name = name.Trim();
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ShowHint("名称不能包含 \\ / : * ? \" < > | 等字符。");
                return;
            }
            string url = UrlHelper.FileUrl(baseUrl, currentPath, name);
            StartOperation("mkdir", url, "", "新建文件夹：" + name, null, false);
            Log("新建文件夹：" + name);
        }

        /// <summary>
        /// Needs exactly one selected item; an unchanged name or a cancelled prompt does nothing.
        /// </summary>
        private void MiRename_Click(object sender, RoutedEventArgs e)
        {
            if (!connected || busy)
            {
                return;
            }
            List<FtpEntry> selected = SelectedEntries();
            if (selected.Count != 1)
            {
                return;
            }
            FtpEntry entry = selected[0];
            string name = Prompt("重命名", "新名称：", entry.Name);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            name = name.Trim();
            if (name == entry.Name)
            {
                return;
            }
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ShowHint("名称不能包含 \\ / : * ? \" < > | 等字符。");
                return;
            }
            string url = UrlHelper.FileUrl(baseUrl, currentPath, entry.Name);
            StartOperation("rename", url, "", "重命名：" + entry.Name + " → " + name, name, entry.IsDirectory);
            Log("重命名：" + entry.Name + " → " + name);
        }

        /// <summary>
        /// After confirmation the selection is queued and deleted one item per operation, each
        /// completion starting the next.
        /// </summary>
        private void MiDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!connected || busy)
            {
                return;
            }
            List<FtpEntry> selected = SelectedEntries();
            if (selected.Count == 0)
            {
                return;
            }
            string what = selected.Count == 1 ? "「" + selected[0].Name + "」" : "选中的 " + selected.Count + " 个项目";
            string text = "确定删除" + what + "吗？" + Environment.NewLine + "删除后不可恢复。";
            if (MessageBox.Show(text, AppName + " - 删除确认", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return;
            }
            pendingDeletes.Clear();
            pendingDeletes.AddRange(selected);
            StartDeleteNext();
        }

        /// <summary>
        /// The URL is quoted so a path with spaces reaches Explorer as one argument.
        /// </summary>
        private void MiOpenExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (!connected)
            {
                return;
            }
            try
            {
                Process.Start("explorer.exe", "\"" + BuildExplorerUrl() + "\"");
            }
            catch (Exception ex)
            {
                ShowHint("无法打开资源管理器：" + ex.Message);
            }
        }

        /// <summary>
        /// F5 refreshes. Backspace goes up only when focus is inside the detail grid, so typing in
        /// text boxes is not affected. Escape cancels only while an operation runs.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                if (connected && !busy)
                {
                    RefreshList();
                }
            }
            else if (e.Key == Key.Back && gridFiles.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (connected && !busy)
                {
                    GoUp();
                }
            }
            else if (e.Key == Key.Escape && busy)
            {
                e.Handled = true;
                CancelCurrent();
            }
        }

        /// <summary>
        /// Builds a small modal text dialog in code from the application's style resources. Enter
        /// triggers OK, which sets DialogResult; Esc or the cancel button closes without it. The
        /// entered text is returned only on OK, and null otherwise.
        /// </summary>
        private string Prompt(string title, string label, string defaultValue)
        {
            Window dlg = new Window();
            dlg.Title = title;
            dlg.Width = 380;
            dlg.Height = 160;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ResizeMode = ResizeMode.NoResize;
            dlg.Background = (System.Windows.Media.Brush)FindResource("AppBackgroundBrush");
            TextBlock lbl = new TextBlock();
            lbl.Text = label;
            lbl.Margin = new Thickness(12, 14, 12, 6);
            lbl.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            TextBox tb = new TextBox();
            tb.Text = defaultValue ?? "";
            tb.Margin = new Thickness(12, 0, 12, 0);
            tb.Style = (Style)FindResource("InputBox");
            Button ok = new Button();
            ok.Content = "确定";
            ok.Style = (Style)FindResource("PrimaryButton");
            ok.MinWidth = 76;
            ok.Margin = new Thickness(0, 0, 8, 0);
            ok.IsDefault = true;
            Button cancel = new Button();
            cancel.Content = "取消";
            cancel.Style = (Style)FindResource("SecondaryButton");
            cancel.MinWidth = 76;
            cancel.IsCancel = true;
            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            btns.Margin = new Thickness(12, 14, 12, 0);
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            StackPanel root = new StackPanel();
            root.Children.Add(lbl);
            root.Children.Add(tb);
            root.Children.Add(btns);
            dlg.Content = root;
            ok.Click += delegate { dlg.DialogResult = true; };
            bool? r = dlg.ShowDialog();
            return r == true ? tb.Text : null;
        }

        /// <summary>
        /// Folders in the selection are ignored. One file asks for a file name, several files ask
        /// for a folder.
        /// </summary>
        private void OnDownloadClick()
        {
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            List<FtpEntry> files = SelectedFiles();
            if (files.Count == 0)
            {
                ShowHint(SelectedEntries().Count > 0 ? "请选择文件，而不是文件夹。" : "请先在列表中选中文件。");
                return;
            }
            if (files.Count == 1)
            {
                DownloadEntry(files[0]);
                return;
            }
            DownloadBatch(files);
        }

        /// <summary>
        /// The save dialog asks about overwriting by itself, and its folder is remembered for the
        /// next download.
        /// </summary>
        private void DownloadEntry(FtpEntry entry)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = entry.Name;
            sfd.Filter = "所有文件|*.*";
            sfd.Title = "保存到本地";
            sfd.OverwritePrompt = true;
            if (!string.IsNullOrEmpty(settings.LastDownloadDir) && Directory.Exists(settings.LastDownloadDir))
            {
                sfd.InitialDirectory = settings.LastDownloadDir;
            }
            bool? ok = sfd.ShowDialog(this);
            if (ok != true)
            {
                return;
            }
            settings.LastDownloadDir = Path.GetDirectoryName(sfd.FileName);
            SettingsStore.Save(settings);
            TransferJob job = new TransferJob();
            job.Url = UrlHelper.FileUrl(baseUrl, currentPath, entry.Name);
            job.LocalPath = sfd.FileName;
            job.Name = entry.Name;
            job.Upload = false;
            StartTransfers(false, new TransferJob[] { job });
        }

        /// <summary>
        /// Names are sanitized with SafeLocalName, and files already present are counted for a
        /// single overwrite question; for example five files of which two exist ask once about two.
        /// Cancelling either dialog starts nothing.
        /// </summary>
        private void DownloadBatch(List<FtpEntry> files)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "选择保存目录（共 " + files.Count + " 个文件）";
            if (!string.IsNullOrEmpty(settings.LastDownloadDir) && Directory.Exists(settings.LastDownloadDir))
            {
                fbd.SelectedPath = settings.LastDownloadDir;
            }
            if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            settings.LastDownloadDir = fbd.SelectedPath;
            SettingsStore.Save(settings);
            int conflicts = 0;
            List<TransferJob> jobs = new List<TransferJob>();
            foreach (FtpEntry f in files)
            {
                string safeName = SafeLocalName(f.Name);
                string localPath = Path.Combine(fbd.SelectedPath, safeName);
                if (File.Exists(localPath))
                {
                    conflicts++;
                }
                TransferJob job = new TransferJob();
                job.Url = UrlHelper.FileUrl(baseUrl, currentPath, f.Name);
                job.LocalPath = localPath;
                job.Name = f.Name;
                job.Upload = false;
                jobs.Add(job);
            }
            if (conflicts > 0)
            {
                if (MessageBox.Show("有 " + conflicts + " 个同名文件将被覆盖，继续下载吗？", AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            StartTransfers(false, jobs);
        }

        /// <summary>
        /// This runs on the worker thread, so the encoding is the one StartOperation copied from
        /// the combo box. Each selected folder is added before its contents, so RemoteDirs lists
        /// parents before children, the order NextTransfer creates them in.
        /// </summary>
        private RemotePlan CollectRemotePlan(FtpOperation op, string encoding)
        {
            // The visited set holds normalized paths, compared ignoring case, so a folder reached
            // twice is listed once. For a root "docs", RemoteDirs gets "docs" and its files get
            // the relative path "docs".
            RemotePlan plan = new RemotePlan();
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rel in collectRoots)
            {
                plan.RemoteDirs.Add(rel);
                CollectRemoteDir(currentPath + rel + "/", rel + "/", plan, op, visited, encoding);
            }
            return plan;
        }

        /// <summary>
        /// Depth-first listing. Cancellation is checked before each listing and each entry, and "."
        /// and ".." are skipped. A subfolder is added to RemoteDirs before its contents are read,
        /// so parents precede children. For example, with relDir "docs/" and a folder "img",
        /// "docs/img" is added and the walk continues with relDir "docs/img/". File RelativePath
        /// has no trailing slash.
        /// </summary>
        private void CollectRemoteDir(string remotePath, string relDir, RemotePlan plan, FtpOperation op, HashSet<string> visited, string encoding)
        {
            op.ThrowIfCancelled();
            string key = UrlHelper.NormalizePath(remotePath);
            if (visited.Contains(key))
            {
                return;
            }
            visited.Add(key);
            FtpListResult listing = FtpService.ListDirectory(UrlHelper.Combine(baseUrl, remotePath), currentUser, currentPassword, encoding, op);
            foreach (FtpEntry e in listing.Entries)
            {
                op.ThrowIfCancelled();
                if (e.Name == "." || e.Name == "..")
                {
                    continue;
                }
                if (e.IsDirectory)
                {
                    string subRel = relDir + e.Name + "/";
                    plan.RemoteDirs.Add(subRel.TrimEnd('/'));
                    CollectRemoteDir(remotePath + e.Name + "/", subRel, plan, op, visited, encoding);
                }
                else
                {
                    RemoteItem ri = new RemoteItem();
                    ri.Name = e.Name;
                    ri.RelativePath = relDir.TrimEnd('/');
                    ri.Url = UrlHelper.FileUrl(baseUrl, remotePath, e.Name);
                    plan.Files.Add(ri);
                }
            }
        }

        // ---------- 上传收集 ----------

        private void OnUploadClick()
        {
            // Several files can be picked, starting in the last upload folder; only files are
            // offered, and folders arrive by drag and drop.
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.Title = "选择要上传的文件";
            ofd.Filter = "所有文件|*.*";
            if (!string.IsNullOrEmpty(settings.LastUploadDir) && Directory.Exists(settings.LastUploadDir))
            {
                ofd.InitialDirectory = settings.LastUploadDir;
            }
            bool? ok = ofd.ShowDialog(this);
            if (ok != true)
            {
                return;
            }
            UploadFiles(ofd.FileNames);
        }

        /// <summary>
        /// Folders are walked recursively into directory and file jobs, and plain files go straight
        /// into currentPath. All directory jobs are queued before all file jobs so remote folders
        /// exist before uploads into them. The folder of the first usable item is remembered. A
        /// local read error is logged, and jobs gathered before it stay in the lists. The user
        /// confirms the counts before anything starts.
        /// </summary>
        private void UploadFiles(string[] paths)
        {
            if (!connected)
            {
                ShowHint("请先连接服务器。");
                return;
            }
            if (paths == null || paths.Length == 0)
            {
                return;
            }
            List<TransferJob> dirJobs = new List<TransferJob>();
            List<TransferJob> fileJobs = new List<TransferJob>();
            string folder = "";
            foreach (string p in paths)
            {
                if (string.IsNullOrEmpty(p))
                {
                    continue;
                }
                if (Directory.Exists(p))
                {
                    if (string.IsNullOrEmpty(folder))
                    {
                        folder = Path.GetDirectoryName(p.TrimEnd('\\'));
                    }
                    try
                    {
                        WalkLocalDirectory(p, "", dirJobs, fileJobs);
                    }
                    catch (Exception ex)
                    {
                        Log("✗ 读取本地目录失败：" + p + " — " + ex.Message);
                    }
                    continue;
                }
                if (File.Exists(p))
                {
                    if (string.IsNullOrEmpty(folder))
                    {
                        folder = Path.GetDirectoryName(p);
                    }
                    TransferJob job = new TransferJob();
                    job.Name = Path.GetFileName(p);
                    job.LocalPath = p;
                    job.Url = UrlHelper.FileUrl(baseUrl, currentPath, job.Name);
                    job.Upload = true;
                    job.RelativePath = "";
                    fileJobs.Add(job);
                }
            }
            if (fileJobs.Count == 0 && dirJobs.Count == 0)
            {
                return;
            }
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                settings.LastUploadDir = folder;
            }
            SettingsStore.Save(settings);
            List<TransferJob> all = new List<TransferJob>();
            all.AddRange(dirJobs);
            all.AddRange(fileJobs);
            string msg = "即将上传 " + fileJobs.Count + " 个文件" + (dirJobs.Count > 0 ? "、" + dirJobs.Count + " 个文件夹" : "") + " 到 " + currentPath + Environment.NewLine + "服务器上的同名文件会被覆盖，是否继续？";
            if (MessageBox.Show(msg, AppName + " - 上传确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            Log("上传开始：" + fileJobs.Count + " 个文件" + (dirJobs.Count > 0 ? "、" + dirJobs.Count + " 个文件夹" : ""));
            StartTransfers(true, all);
        }

        /// <summary>
        /// Adds a directory job for this folder under currentPath plus relDir, then walks its
        /// subfolders, then its files; directories come out parent before child. For example,
        /// dropping photos with subfolder 2020 and file a.jpg gives directory jobs "photos" and
        /// "photos/2020" and a file job for photos/a.jpg. A path with no last segment, such as a
        /// drive root, is skipped entirely.
        /// </summary>
        private void WalkLocalDirectory(string localDir, string relDir, List<TransferJob> dirJobs, List<TransferJob> fileJobs)
        {
            string name = Path.GetFileName(localDir.TrimEnd('\\'));
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            string relative = relDir + name + "/";
            TransferJob dj = new TransferJob();
            dj.IsDirectory = true;
            dj.Upload = true;
            dj.Name = name;
            dj.RelativePath = relDir.TrimEnd('/');
            dj.Url = UrlHelper.FileUrl(baseUrl, currentPath + relDir, name);
            dirJobs.Add(dj);
            foreach (string sub in Directory.GetDirectories(localDir))
            {
                WalkLocalDirectory(sub, relative, dirJobs, fileJobs);
            }
            foreach (string file in Directory.GetFiles(localDir))
            {
                string fn = Path.GetFileName(file);
                TransferJob fj = new TransferJob();
                fj.Name = fn;
                fj.LocalPath = file;
                fj.Url = UrlHelper.FileUrl(baseUrl, currentPath + relative, fn);
                fj.Upload = true;
                fj.RelativePath = relative.TrimEnd('/');
                fileJobs.Add(fj);
            }
        }

        /// <summary>
        /// The first entry is taken off the list before its delete starts; the entry's directory
        /// flag goes along so the server gets the right delete command.
        /// </summary>
        private void StartDeleteNext()
        {
            if (pendingDeletes.Count == 0)
            {
                return;
            }
            FtpEntry entry = pendingDeletes[0];
            pendingDeletes.RemoveAt(0);
            string url = UrlHelper.FileUrl(baseUrl, currentPath, entry.Name);
            Log("删除：" + entry.Name);
            StartOperation("delete", url, "", "删除：" + entry.Name, null, entry.IsDirectory);
        }

        /// <summary>
        /// Rebuilds a "/"-separated relative path under baseDir. Empty segments are dropped, "."
        /// and ".." become "_." and "_..", and other segments pass through SafeLocalName. The full
        /// path must still lie inside baseDir, or baseDir itself, else null is returned. For
        /// example, base D:\dl and "a/../b" give D:\dl\a\_..\b.
        /// </summary>
        private static string LocalPathUnder(string baseDir, string relativePath)
        {
            string path = baseDir;
            if (!string.IsNullOrEmpty(relativePath))
            {
                foreach (string part in relativePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    path = Path.Combine(path, part == "." || part == ".." ? "_" + part : SafeLocalName(part));
                }
            }
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Characters not allowed in Windows file names become '_', and an empty result becomes
        /// "file". Names whose part before the first dot, with trailing spaces trimmed and ignoring
        /// case, is a reserved device name get a leading underscore: "con.txt" becomes "_con.txt",
        /// and "a:b" becomes "a_b".
        /// </summary>
        private static string SafeLocalName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                bool bad = false;
                foreach (char ic in invalid)
                {
                    if (c == ic)
                    {
                        bad = true;
                        break;
                    }
                }
                sb.Append(bad ? '_' : c);
            }
            string output = sb.ToString();
            if (output.Length == 0)
            {
                output = "file";
            }
            string upper = output;
            int dot = upper.IndexOf('.');
            if (dot >= 0)
            {
                upper = upper.Substring(0, dot);
            }
            upper = upper.TrimEnd(' ').ToUpperInvariant();
            bool reserved = upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL";
            for (int i = 1; i <= 9 && !reserved; i++)
            {
                if (upper == "COM" + i.ToString(CultureInfo.InvariantCulture) || upper == "LPT" + i.ToString(CultureInfo.InvariantCulture))
                {
                    reserved = true;
                }
            }
            if (reserved)
            {
                output = "_" + output;
            }
            return output;
        }

        // ---------- 收藏 / 快捷方式 ----------

        private void OpenFavorites()
        {
            // The favorites window works on the settings' profile list itself. Its events connect
            // to a profile, add the current location, or save after edits.
            FavoritesWindow fw = new FavoritesWindow(settings.Profiles, connected);
            fw.ConnectSelected += ConnectFromProfile;
            fw.AddCurrent += AddCurrentProfile;
            fw.ProfilesChanged += delegate { SettingsStore.Save(settings); };
            fw.Owner = this;
            fw.ShowDialog();
        }

        /// <summary>
        /// The password field is cleared so BeginConnect takes the password from the URL or from
        /// the stored credential of that user.
        /// </summary>
        private void ConnectFromProfile(SavedProfile profile)
        {
            if (profile == null)
            {
                return;
            }
            cmbUrl.Text = profile.Url;
            txtUser.Text = profile.UserName ?? "";
            txtPassword.Password = "";
            BeginConnect();
        }

        /// <summary>
        /// Creates or updates the profile of this server, port and folder. A name already given is
        /// kept; the URL and user name are refreshed.
        /// </summary>
        private void AddCurrentProfile()
        {
            if (!connected || current == null)
            {
                return;
            }
            string url = UrlHelper.StripCredentials(cmbUrl.Text);
            string id = MakeProfileId(current.Host, current.Port, currentPath);
            SavedProfile entry = null;
            foreach (SavedProfile p in settings.Profiles)
            {
                if (p.Id == id)
                {
                    entry = p;
                    break;
                }
            }
            if (entry == null)
            {
                entry = new SavedProfile();
                entry.Id = id;
                settings.Profiles.Add(entry);
            }
            entry.Url = url;
            if (string.IsNullOrEmpty(entry.Name))
            {
                entry.Name = current.Host + ":" + current.Port;
            }
            entry.UserName = currentUser;
            SettingsStore.Save(settings);
            Log("已收藏：" + entry.Name);
        }

        /// <summary>
        /// The Id is host_port, and for a non-root path also the path with slashes as underscores
        /// plus an 8-hex-digit hash of the path. Paths that flatten alike, such as /a_b/ and /a/b/,
        /// still differ by the hash. Characters other than letters, digits, '_' and '-' become '_',
        /// and the result is cut to 90 characters. Host h.x on port 21 at "/" gives "h_x_21".
        /// </summary>
        private static string MakeProfileId(string host, int port, string path)
        {
            string raw = host + "_" + port.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(path) && path != "/")
            {
                raw = raw + path.Replace('/', '_') + "_" + ShortHash(path);
            }
            char[] chars = raw.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-')
                {
                    chars[i] = '_';
                }
            }
            if (chars.Length > 90)
            {
                char[] cut = new char[90];
                Array.Copy(chars, cut, 90);
                chars = cut;
            }
            return new string(chars);
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 code units, written as eight lower-case hex digits.
        /// </summary>
        private static string ShortHash(string text)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619u;
            }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Like AddCurrentProfile, but it always resets the profile name, stores the credentials
        /// when remember is checked, and makes a shortcut that starts this program with "--connect"
        /// and the profile Id, which GetStartupUrl resolves on the next start.
        /// </summary>
        private void OnAppShortcutClick()
        {
            if (!connected)
            {
                ShowHint("请先连接服务器，再创建快捷方式。");
                return;
            }
            string url = UrlHelper.StripCredentials(cmbUrl.Text);
            string id = MakeProfileId(current.Host, current.Port, currentPath);
            SavedProfile entry = null;
            foreach (SavedProfile p in settings.Profiles)
            {
                if (p.Id == id)
                {
                    entry = p;
                    break;
                }
            }
            if (entry == null)
            {
                entry = new SavedProfile();
                entry.Id = id;
                settings.Profiles.Add(entry);
            }
            entry.Url = url;
            entry.Name = current.Host + ":" + current.Port;
            entry.UserName = currentUser;
            SettingsStore.Save(settings);
            if (chkRemember.IsChecked == true)
            {
                CredentialStore.Save(current.CredentialKey, currentUser, currentPassword);
            }
            // The shortcut target is the running executable.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            bool created = ShortcutHelper.CreateShortcut(AppName + " - " + entry.Name, exePath, "--connect " + id, AppName + " - 自动连接 " + entry.Name);
            AddHistoryUrls();
            AddUrlToHistory(url);
            if (created)
            {
                SetStatus("快捷方式已创建", "#16A34A", entry.Name + " · 双击桌面图标即可连接", false);
                return;
            }
            SetStatus("快捷方式创建失败", "#DC2626", "请检查桌面目录权限后重试", false);
            MessageBox.Show("快捷方式创建失败，请检查桌面目录权限后重试。", AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------- 镜像文件夹 ----------

        private void OnFolderShortcutClick()
        {
            // The local folder depends on the server and the current path. A mirror of a different
            // folder is disposed now; a mirror of the same folder stays until the new pull
            // replaces it in OnWorkCompleted.
            if (!connected)
            {
                ShowHint("请先连接服务器，再创建镜像文件夹。");
                return;
            }
            string local = MirrorDirPath(currentPath);
            if (mirror != null && !string.Equals(mirror.LocalRoot, local, StringComparison.OrdinalIgnoreCase))
            {
                mirror.Dispose();
                mirror = null;
            }
            pendingMirrorLocal = local;
            StartOperation("mirror-pull", UrlHelper.Combine(baseUrl, currentPath), "", "正在镜像到本地文件夹…");
        }

        /// <summary>
        /// The shortcut points at the local mirror root and uses an icon taken by index from
        /// shell32.dll. A failure to create it is reported, but the mirror stays active.
        /// </summary>
        private void BuildMirrorShortcut(MirrorSync ms)
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string icon = Path.Combine(windowsDir, "System32\\shell32.dll") + ",3";
            string name = FolderShortcutName();
            bool created = ShortcutHelper.CreateShortcut(name, ms.LocalRoot, "", AppName + " 镜像文件夹（编辑后自动回传）：" + ms.RemoteRoot, icon);
            if (created)
            {
                Log("✓ 已创建镜像文件夹快捷方式：" + name);
                return;
            }
            MessageBox.Show("快捷方式创建失败，请检查桌面目录权限后重试。", AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Called from the mirror's thread through DoWork's callback, so the update is posted to
        /// the dispatcher. "error" and "uploaded" are logged; any other state only updates the
        /// status as progress.
        /// </summary>
        private void OnMirrorNotify(string state, string color, string message)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (state == "error")
                {
                    SetStatus("同步失败", color, message, false);
                    Log("✗ " + message);
                    return;
                }
                if (state == "uploaded")
                {
                    SetStatus("已同步", color, message, false);
                    Log("✓ " + message);
                    return;
                }
                SetStatus("镜像中", color, message, false);
            }));
        }

        /// <summary>
        /// Same naming scheme as EditCachePath, but under a "mirror" folder and ending at the
        /// folder level; the server root maps to "root".
        /// </summary>
        private string MirrorDirPath(string remotePath)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FTPQuickLink", "mirror");
            string serverKey = current == null ? "unknown" : current.Host + "_" + current.Port;
            string pathKey = remotePath.Trim('/').Replace('/', '_');
            if (pathKey.Length == 0)
            {
                pathKey = "root";
            }
            return Path.Combine(root, SafeLocalName(serverKey), SafeLocalName(pathKey));
        }
    }

}
