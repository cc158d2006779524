/*
 * Runs the main window: a folder tree, a file list for the folder shown and an ACL editing pane
 * for either that folder or the file picked in the list. NavigateAsync turns a path into tree
 * nodes, expands and selects them, and then hands over to ShowFolderAsync, which records history
 * and loads the file list and the ACL at the same time. ACL edits live in a PermissionEditSession,
 * and m_changes always points at the loaded session or at ReadOnlyChanges.Instance when none is
 * loaded. Handlers that move away from the current target go through CanLeaveAsync first, and it
 * asks LeaveGuard only when edits are pending. Per-load cancellation sources and a navigation
 * generation counter make a slower, older load drop its result. A set of boolean flags (applying,
 * asking, reverting, navigating, setting) stops handlers from re-entering while a dialog, a revert
 * or a programmatic change is under way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Wpf.ViewModels;
using FileAuthorityDesigner.Wpf.Views;
using static FileAuthorityDesigner.Wpf.Services.WindowHelpers;
using Microsoft.Win32;

namespace FileAuthorityDesigner.Wpf
{
    /// <summary>
    /// メイン画面。左 = フォルダツリー、上 = 選択フォルダのファイル一覧、下 = ACL 編集。
    /// ACL は確認なしには書き込まない。
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Top-level tree items. The constructor adds each ready fixed drive, then the network root
        /// and, on a domain-joined PC, the domain-servers root. AddShareRoot later inserts UNC
        /// share roots in front of the network root. NavigateAsync scans this list to find which
        /// root a typed path starts under.
        /// </summary>
        private readonly ObservableCollection<FolderNode> m_roots = new ObservableCollection<FolderNode>();
        /// <summary>
        /// Completed in the finally block of the Loaded handler, so Ready finishes even when the
        /// first navigation throws or the start path does not exist. TrySetResult makes a second
        /// completion attempt harmless.
        /// </summary>
        private readonly TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();

        /// <summary>Window.Loaded 完了 + 初期フォルダへの Navigate 完了後に状態遷移する Task。</summary>
        public Task Ready => m_ready.Task;

        /// <summary>
        /// Owned by the newest ShowAclAsync call. Each call cancels the previous source and keeps
        /// its own copy in a local, so a slower, earlier load sees cancellation and drops its
        /// result instead of replacing the newer session.
        /// </summary>
        private CancellationTokenSource m_aclCancel;
        /// <summary>
        /// Same pattern for LoadFileListAsync. The token also ends the background owner-reading
        /// loop of a list that has been abandoned.
        /// </summary>
        private CancellationTokenSource m_listCancel;
        /// <summary>
        /// Set when the last list read failed without being cancelled. While it is not null,
        /// UpdateStatus shows this error instead of the file and account counts. It is cleared at
        /// the start of each list load.
        /// </summary>
        private Exception m_listError;
        /// <summary>
        /// Files in the order currently shown. A header click sorts a copy and replaces this
        /// reference, and the status counts are read from it.
        /// </summary>
        private List<FileItem> m_files = new List<FileItem>();
        /// <summary>
        /// Matched against the Tag of each file-list column header. Together with m_bSortDescending
        /// it picks the FileListReader comparer, both for fresh loads and for header clicks.
        /// </summary>
        private string m_strSortKey = "Name";
        private bool m_bSortDescending;
        private readonly LayoutSettings m_layout = LayoutSettings.Current;
        /// <summary>
        /// Folder shown in the list and in the address box. Only ShowFolderAsync sets it, so it
        /// stays empty until the first folder has been shown, and several menu handlers do nothing
        /// while it is empty.
        /// </summary>
        private string m_strCurrentPath;
        /// <summary>
        /// Read by CanLeaveAsync, OnClosing, OpenList and the apply/discard UI. SetSession points
        /// it at the loaded session, or back to ReadOnlyChanges.Instance when the session is
        /// cleared.
        /// </summary>
        private IPendingChanges m_changes = ReadOnlyChanges.Instance;
        /// <summary>
        /// True while NavigateAsync changes the tree selection itself. OnFolderSelected then skips
        /// the leave prompt and does not take a new navigation generation.
        /// </summary>
        private bool m_bNavigating;
        /// <summary>
        /// True while GoHistoryAsync navigates, so ShowFolderAsync does not push the destination
        /// onto the history again.
        /// </summary>
        private bool m_bHistoryMove;
        private readonly FolderHistory m_history = new FolderHistory();
        /// <summary>
        /// Set once leaving has been agreed, either by the deferred prompt in OnClosing or by a
        /// completed relaunch. The next Close then skips the pending-changes check.
        /// </summary>
        private bool m_bCloseConfirmed;
        /// <summary>
        /// Last tree node accepted as the shown folder. RevertTreeSelection puts the selection back
        /// on it, and OnFolderSelected ignores a new selection of this same node.
        /// </summary>
        private FolderNode m_selected;
        /// <summary>
        /// Turns OnThemeChanged into a no-op while the constructor selects the saved theme, so
        /// startup neither re-applies nor re-saves it.
        /// </summary>
        private bool m_bThemeInit;
        /// <summary>
        /// Opened in the default browser by OpenManual, and only after the user answers Yes.
        /// </summary>
        private const string MANUAL_URL = "https://manual.example/fad/manual/";
        /// <summary>
        /// Recorded batch edits. A session receives it only while batch mode is on. It is replaced
        /// by the loaded file on open, and by a new empty root on clear and after a batch apply
        /// that the dialog reports as done.
        /// </summary>
        private EditingRoot m_batchRoot = new EditingRoot();
        /// <summary>
        /// File the batch was last loaded from or saved to; null after a clear or a completed
        /// apply. OnBatchSave uses it to fill in the folder, name and format.
        /// </summary>
        private string m_strBatchFile = null;
        private bool m_bBatchMode = false;
        /// <summary>
        /// Makes the discard-batch question in OnClosing come up at most once, because closing can
        /// re-enter OnClosing after the pending-changes prompt.
        /// </summary>
        private bool m_bBatchCloseAsked = false;
        private bool m_bAsking = false;   // 確認ダイアログ中の再入防止
        private bool m_bRevertingTree = false; // 戻し選択中のツリー再入防止
        /// <summary>
        /// NavigateAsync takes the incremented value and compares it after each await. A user's
        /// tree click also increments it, which makes a running NavigateAsync stop at its next
        /// check.
        /// </summary>
        private int m_nNavigation = 0;        // 移動世代（追い越された移動を捨てる）
        private bool m_bRevertingFile = false; // 戻し選択中の一覧再入防止
        private FileItem m_shownFile = null;   // ACL 表示中のファイル（null = 左で選んだフォルダ）
        private FolderNode m_networkRoot = null;
        private FolderNode m_domainServersRoot = null;
        /// <summary>
        /// Registered UNC places in the order they were registered. Loaded from configuration at
        /// startup, changed by connect and disconnect, and written back by SaveNetworkPlaces.
        /// RegisteredPlaceOf matches tree paths against it.
        /// </summary>
        private List<string> m_networkPlaces = new List<string>();
        private readonly string m_strStartPath;
        /// <summary>
        /// Starts from App.IsStartInsteadOfNetworkPath and is cleared the first time a folder other
        /// than the start path is shown. While it is true, SaveLayout leaves the stored LastPath as
        /// it was.
        /// </summary>
        private bool m_bKeepNetworkPath = App.IsStartInsteadOfNetworkPath;
        /// <summary>
        /// Path the ACL pane is aimed at. It is set before the load finishes, so it can name a
        /// target whose session then failed to load. Empty until the first ACL request.
        /// </summary>
        private string m_strAclTarget = "";
        private PermissionEditSession m_session = null;   // ACL 編集の素材。null = フォルダ未選択
        private ZoomBar m_zoomBar = null;
        private bool m_bCheckBoxView = false;   // ACL の「○/× 表示モード」現在値
        private bool m_bExplorerView = false;   // ACL の「Windows の表示」現在値
        /// <summary>
        /// Set by SyncAclViewCombo while it changes the combo, so OnAclViewChanged does not take
        /// that change for a user choice.
        /// </summary>
        private bool m_bSettingAclView = false;
        private bool m_bPendingShown = false;   // 未確定 ON からの遷移（点滅させる判定用）
        private bool m_bPaneVeryNarrow = false; // ACL ペインが極端に狭い状態
        private bool m_bTitlePending = false;   // タイトルの未確定マーク
        /// <summary>
        /// True for the whole of ApplyAsync. Key presses, mouse side buttons, CanLeaveAsync and
        /// OnClosing all refuse to act while it is set.
        /// </summary>
        private bool m_bApplying;
        /// <summary>
        /// Set by SetInheritCheck so that OnInheritChanged ignores changes of the check box made by
        /// code.
        /// </summary>
        private bool m_bSettingInherit;

        /// <summary>
        /// Accent colour of the window while batch mode is on, paired with white text in
        /// ShowBatchModeLook.
        /// </summary>
        private static readonly Color BatchAccent = Color.FromRgb(180, 83, 9);

        /// <summary>
        /// Builds the window in a fixed order. Controls must exist before any text is set, the
        /// FolderNode statics must be set before the first node is created, and the tree roots and
        /// the theme are ready before the Loaded handler navigates to strInitialPath.
        /// </summary>
        public MainWindow(string strInitialPath, string strTheme)
        {
            m_strStartPath = strInitialPath;
            InitializeComponent();
            SetTexts();
            // COLORICON はライセンスが無ければ無効にする
            if (FADConfig.fadConval.COLORICON && !Licence.IsLicensed())
            {
                // Turned off in the shared configuration itself, so later readers such as
                // OnSettingsMenuOpened also see it off.
                FADConfig.fadConval.COLORICON = false;
            }
            // These static switches are read by every FolderNode, so they are set before any root
            // is created below.
            FolderNode.ColorTones = FADConfig.fadConval.COLORICON;
            FolderNode.FetchDirs = FADConfig.fadConval.FETCHDIR;
            m_history.LoadRecent(m_layout.RecentFolders);
            PreviewMouseDown += OnPreviewMouseNavigate;
            // Zoom and ACL view mode are restored before the first layout, so the window opens at
            // the saved scale and in the saved mode.
            ApplyZoom(m_layout.Zoom);   // 前回の倍率
            ShowAclViewMode(AclViewModes.From(m_layout.AclCheckBox, m_layout.AclView));   // ACL の表示モードも前回のもの
            // The remove and edit buttons depend on the selected ACL row, so they follow every
            // selection change; the direct call sets their state for the still-empty grid.
            AceGrid.SelectionChanged += delegate { UpdateEditEntryButton(); };
            UpdateEditEntryButton();
            FolderTree.ItemsSource = m_roots;
            // Column headers raise the routed Click event of ButtonBase. One handler on the list
            // catches the clicks of all headers, and OnFileListHeaderClick ignores headers without
            // a string Tag.
            FileList.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnFileListHeaderClick));
            ApplyLayout();
            UpdateSortArrows();
            // The owner column is removed here once, at construction; toggling the setting later
            // goes through OnOwnerDisplay, which does not touch the columns.
            if (!FADConfig.fadConval.OwnerSettingDisplay)
            {
                ((GridView) FileList.View).Columns.Remove(OwnerColumn);
            }

            // Only fixed drives that report ready become roots. A drive name such as "C:\" is
            // trimmed to "C:" for display, while the node keeps the root directory as its path.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    m_roots.Add(new FolderNode(drive.Name.TrimEnd('\\'), drive.RootDirectory.FullName, true));
                }
            }

            AddNetworkRoots();

            // Selecting the item raises OnThemeChanged, which m_bThemeInit turns into a no-op.
            // When no item Tag matches strTheme, the first item is selected.
            m_bThemeInit = true;
            foreach (ComboBoxItem item in ThemeBox.Items)
            {
                if ((string) item.Tag == strTheme)
                {
                    ThemeBox.SelectedItem = item;
                }
            }

            if (ThemeBox.SelectedItem == null)
            {
                ThemeBox.SelectedIndex = 0;
            }

            m_bThemeInit = false;
            UpdateLicenceMenu();

            // Navigation waits for Loaded so that the tree has its containers when RevealAsync
            // walks them.
            Loaded += async (s, e) =>
            {
                try
                {
                    await NavigateAsync(strInitialPath);
                }
                finally
                {
                    m_ready.TrySetResult(true);
                }
            };
        }

        /// <summary>
        /// Switching the theme swaps resources and rebuilds the list's template, which resets its
        /// scroll position. The offset is read from the old ScrollViewer, the theme is applied and
        /// saved, the title bars are updated, and the offset is put back on the new ScrollViewer
        /// once the dispatcher reaches Loaded priority, after the new visual tree exists.
        /// </summary>
        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_bThemeInit)
            {
                return;
            }

            if (ThemeBox.SelectedItem is ComboBoxItem item)
            {
                ScrollViewer scroll = FindVisualChild<ScrollViewer>(FileList);
                double offset = scroll != null ? scroll.VerticalOffset : 0;   // リソース差し替えで先頭に戻るのを防ぐ
                App.SetTheme((string) item.Tag);
                m_layout.Theme = (string) item.Tag;
                m_layout.Save();
                ApplyTitleBarTheme();
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ScrollViewer fresh = FindVisualChild<ScrollViewer>(FileList);
                    if (fresh != null)
                    {
                        fresh.ScrollToVerticalOffset(offset);
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            ApplyTitleBarTheme();
        }

        /// <summary>
        /// 開いている全ウィンドウのタイトルバーの色を今のテーマに合わせる。
        /// </summary>
        private void ApplyTitleBarTheme()
        {
            // Runs on source initialisation and after every theme change. After the loop over the
            // application's windows, this window is applied once more on its own.
            foreach (Window window in Application.Current.Windows)
            {
                WindowTheme.Apply(window);
            }

            WindowTheme.Apply(this);
        }

        private void OnThemeMenu(object sender, RoutedEventArgs e)
        {
            // The menu items carry the same Tag strings as the combo items, so selecting the
            // matching combo item goes through OnThemeChanged and keeps menu and combo in step. An
            // unknown Tag changes nothing.
            string strTag = (string) ((MenuItem) sender).Tag;
            foreach (ComboBoxItem item in ThemeBox.Items)
            {
                if ((string) item.Tag == strTag)
                {
                    ThemeBox.SelectedItem = item;
                }
            }
        }

        private void OnOpenMenu(object sender, RoutedEventArgs e)
        {
            // Opens the button's ContextMenu as a drop-down under the button; a button without one
            // does nothing. OnOpenRecent also ends here after filling its menu.
            Button button = (Button) sender;
            if (button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private async void OnUp(object sender, RoutedEventArgs e)
        {
            await GoUpAsync();
        }

        private async void OnBack(object sender, RoutedEventArgs e)
        {
            await GoHistoryAsync(false);
        }

        private async void OnForward(object sender, RoutedEventArgs e)
        {
            await GoHistoryAsync(true);
        }

        /// <summary>
        /// 履歴を一つ戻る/進む。変更待ちを確かめてから移動し、空なら何もしない。
        /// </summary>
        private async Task GoHistoryAsync(bool IsForward)
        {
            // The availability check comes first, so no leave prompt appears when there is nowhere
            // to go. A refused prompt also ends the move here.
            bool bNothing = IsForward ? !m_history.CanForward : !m_history.CanBack;
            if (!bNothing)
            {
                bNothing = !await CanLeaveAsync();
            }

            if (bNothing)
            {
                return;
            }

            // Forward and Back move the history position before navigating. If the folder has
            // since gone, NavigateAsync only reports it in the status bar, and the position stays
            // where it moved.
            string strPath = IsForward ? m_history.Forward() : m_history.Back();
            UpdateHistoryButtons();
            m_bHistoryMove = true;   // 履歴の移動では履歴を積み直さない
            try
            {
                await NavigateAsync(strPath);
            }
            finally
            {
                m_bHistoryMove = false;
            }
        }

        private void UpdateHistoryButtons()
        {
            BackButton.IsEnabled = m_history.CanBack;
            ForwardButton.IsEnabled = m_history.CanForward;
        }

        // マウスの横ボタン（戻る=XButton1 / 進む=XButton2）で履歴を移動する。
        private async void OnPreviewMouseNavigate(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.XButton1 && e.ChangedButton != MouseButton.XButton2)
            {
                return;
            }

            // Marked handled before the busy check, so side-button presses never reach other
            // controls, even while an apply is running.
            e.Handled = true;

            if (m_bApplying)
            {
                return;
            }

            await GoHistoryAsync(e.ChangedButton == MouseButton.XButton2);
        }

        private void OnOpenRecent(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every open, so the menu always reflects the latest history and marks the
            // folder shown now.
            RecentMenu.Items.Clear();
            foreach (string strPath in m_history.Recent)
            {
                MenuItem item = new MenuItem();
                // A single underscore in a WPF header marks an access key and is not drawn.
                // Doubling it makes a path such as "D:\my_docs" show exactly as typed.
                item.Header = strPath.Replace("_", "__");   // アンダースコアを含むパス名を正しく見せる
                item.Tag = strPath;
                // Both paths go through FolderHistory.Normalize and are compared
                // case-insensitively, so different spellings of the same folder still get the
                // tick.
                item.IsChecked = string.Equals(FolderHistory.Normalize(strPath), FolderHistory.Normalize(m_strCurrentPath), StringComparison.OrdinalIgnoreCase);
                item.Click += OnRecentItem;
                RecentMenu.Items.Add(item);
            }

            // With an empty history a single disabled item is added, so the menu never opens
            // empty.
            if (RecentMenu.Items.Count == 0)
            {
                RecentMenu.Items.Add(new MenuItem { Header = M(11127), IsEnabled = false });
            }

            OnOpenMenu(sender, e);
        }

        /// <summary>
        /// 開いた履歴の項目から移動する。変更待ちを確かめてから、その場所へ移動する。
        /// </summary>
        private async void OnRecentItem(object sender, RoutedEventArgs e)
        {
            // The Tag holds the path without the underscore doubling used in the header.
            string strPath = (string) ((MenuItem) sender).Tag;
            if (!await CanLeaveAsync())
            {
                return;
            }

            // A vanished folder is dropped from the recent list, but NavigateAsync still runs and
            // reports the missing path in the status bar.
            if (!Directory.Exists(strPath))
            {
                // 消えていれば履歴から外す
                m_history.RemoveRecent(strPath);
            }

            await NavigateAsync(strPath);
        }

        private async void OnRefresh(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        // ------------------------------------------------------------------ 表示テキスト

        private static string M(int nId)
        {
            // All screen texts come through here from the current language, which is why SetTexts
            // has to run again after a language change.
            return Messages.Message(nId);
        }

        private static string AppName => M(10788);

        /// <summary>タイトルバーに出すバージョン（「+」以降のビルド情報は除く）。</summary>
        internal static string AppVersion
        {
            get
            {
                // Prefers the informational version of the entry assembly, using this assembly
                // when there is no entry assembly, and falls back to the assembly version. Build
                // metadata after '+' is cut off: "1.2.3+abc" gives "1.2.3". A '+' at index 0
                // leaves the string whole, because the cut needs a positive index.
                Assembly entry = Assembly.GetEntryAssembly() ?? typeof(MainWindow).Assembly;
                object[] attrs = entry.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                string strVersion = attrs.Length > 0 ? ((AssemblyInformationalVersionAttribute) attrs[0]).InformationalVersion : null;
                if (string.IsNullOrEmpty(strVersion))
                {
                    strVersion = entry.GetName().Version.ToString();
                }

                int nPlus = strVersion.IndexOf('+');
                return nPlus > 0 ? strVersion.Substring(0, nPlus) : strVersion;
            }
        }

        private void SetTexts()
        {
            // Runs from the constructor and again after each language change, so besides plain
            // labels it also refreshes texts that depend on state: the title, the batch banner,
            // the virtual tree roots and the check-box column widths.
            UpdateTitle();
            if (m_bBatchMode)
            {
                BatchBannerText.Text = Messages.Message(10772);
                AutomationProperties.SetName(BatchBanner, BatchBannerText.Text);
            }

            AutomationProperties.SetName(FolderTree, M(10104));
            AutomationProperties.SetName(FileList, M(10105));
            AutomationProperties.SetName(AceGrid, M(10326));
            UpText.Text = M(10790); UpButton.ToolTip = M(10789);
            BackButton.ToolTip = M(11124); AutomationProperties.SetName(BackButton, M(11124));
            ForwardButton.ToolTip = M(11125); AutomationProperties.SetName(ForwardButton, M(11125));
            RecentButton.ToolTip = M(11126); AutomationProperties.SetName(RecentButton, M(11126));
            RefreshText.Text = M(10792); RefreshButton.ToolTip = M(10791);
            ApplyText.Text = M(10794); ApplyButton.ToolTip = M(10793);
            DiscardText.Text = M(10796); DiscardButton.ToolTip = M(10795);
            ListText.Text = M(11108); ListButton.ToolTip = M(10901);
            InspectText.Text = M(10380); InspectButton.ToolTip = M(10380);
            FileOpenMenu.Header = MenuText(10270);
            FileExplorerMenu.Header = MenuText(10271);
            FilePropertiesMenu.Header = MenuText(10272);
            FileNewFolderMenu.Header = MenuText(10504);
            FileRenameMenu.Header = MenuText(10505);
            FileDeleteMenu.Header = MenuText(10506);
            FileRefreshMenu.Header = MenuText(15);
            TreeRefreshMenu.Header = MenuText(15);
            TreeNewFolderMenu.Header = MenuText(10504);
            TreeExplorerMenu.Header = MenuText(10271);
            TreePropertiesMenu.Header = MenuText(10272);
            TreeConnectMenu.Header = MenuText(11100) + "...";
            TreeDisconnectMenu.Header = MenuText(11101);
            TreeOtherDomainMenu.Header = MenuText(11102) + "...";
            TreeNetOnlyMenu.Header = M(11050);
            TreeNetOnlyMenu.ToolTip = M(11053);
            // The virtual roots are renamed in place instead of being rebuilt, so their expansion
            // and children are kept.
            m_networkRoot?.Rename(M(102));

            if (m_domainServersRoot != null)
            {
                m_domainServersRoot.Rename(NetworkPlaces.DomainServersText());
            }

            EffectiveAccessMenu.Header = MenuText(10902);
            RiskCheckMenu.Header = MenuText(10903);
            OrphanSidMenu.Header = MenuText(10904);
            UnusedAccountMenu.Header = MenuText(10905);
            DiskUsageMenu.Header = MenuText(11121) + "...";
            PasswordFilesMenu.Header = MenuText(10906);
            FileHashMenu.Header = MenuText(11122) + "...";
            UserListMenu.Header = MenuText(10908);
            ShareAccessMenu.Header = MenuText(11123) + "...";
            SetNameAndTip(MoreButton, M(10909), M(10909));
            MoreButtonText.Text = M(10909);
            ChangeMenu.Header = MenuText(11115);
            ExitMenu.Header = MenuText(11107);
            BatchMenu.Header = MenuText(10760);
            BatchModeMenu.Header = MenuText(10911);
            BatchOpenMenu.Header = MenuText(10912);
            BatchSaveMenu.Header = MenuText(11098);
            BatchClearMenu.Header = MenuText(10913);
            BatchApplyMenu.Header = MenuText(10761) + "...";
            ExcelApplyMenu.Header = MenuText(11099) + "...";
            MigrationMenu.Header = MenuText(11120) + "...";
            ChangeHistoryMenu.Header = MenuText(11119) + "...";
            ReportMenu.Header = MenuText(11116);
            AuditDiffMenu.Header = MenuText(11118) + "...";
            OutputHistoryMenu.Header = MenuText(11117) + "...";
            SettingsMenu.Header = MenuText(10776);
            ThemeMenu.Header = MenuText(10915);
            ThemeSystemMenu.Header = MenuText(10786);
            ThemeLightMenu.Header = MenuText(10916);
            ThemeDarkMenu.Header = MenuText(10917);
            ThemeSystemItem.Content = M(10786);
            ThemeLightItem.Content = M(10916);
            ThemeDarkItem.Content = M(10917);
            ThemeBox.ToolTip = M(10915);
            HelpMenu.Header = MenuText(23);
            AddressBox.ToolTip = M(10918);
            NameHeader.Content = M(354); SizeHeader.Content = M(355);
            CreatedHeader.Content = M(356); ModifiedHeader.Content = M(357);
            OwnerHeader.Content = M(10133);
            InheritCheck.Content = M(10919);
            InheritCheck.ToolTip = M(10920);
            ChangeOwnerText.Text = M(10921);
            AutomationProperties.SetName(ChangeOwnerButton, M(10921));
            ChangeOwnerButton.ToolTip = M(10922);
            AddRowText.Text = MenuText(11055);
            AddRowButton.ToolTip = M(11057);
            AutomationProperties.SetName(AddRowButton, M(11055).Replace("&", ""));
            RemoveRowText.Text = MenuText(11056);
            AutomationProperties.SetName(RemoveRowButton, M(11056).Replace("&", ""));
            EditEntryText.Text = MenuText(10923);
            AutomationProperties.SetName(EditEntryButton, M(10923).Replace("&", ""));
            EditEntryButton.ToolTip = M(11033);
            // Sets the relaunch button and menu texts; for a non-administrator it also hooks the
            // watcher on the status text.
            SetupRelaunch();
            AceTypeColumn.Header = M(310);
            AceNameColumn.Header = M(354);
            AceDomainColumn.Header = M(2055);
            AceAccessColumn.Header = M(10251);
            AceFullColumn.Header = M(325);
            AceModifyColumn.Header = M(326);
            AceReadExecuteColumn.Header = M(327);
            AceReadColumn.Header = M(328);
            AceWriteColumn.Header = M(329);
            AceSpecialColumn.Header = M(10264);
            // In check-box mode the minimum widths depend on the translated headers, so the widths
            // go back to equal stars and FitCheckBoxColumns measures the new words again.
            if (m_bCheckBoxView)
            {
                // 幅は「1*」に戻してから採り直す
                foreach (DataGridColumn column in new[] { AceFullColumn, AceModifyColumn, AceReadExecuteColumn,
                                                          AceReadColumn, AceWriteColumn, AceSpecialColumn })
                {
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }

                FitCheckBoxColumns();
            }

            AclViewLabel.Text = M(11173);
            ToolTipService.SetToolTip(AclViewLabel, M(11190));
            ToolTipService.SetToolTip(AclViewCombo, M(11190));
            AclViewListItem.Content = M(11174);
            ToolTipService.SetToolTip(AclViewListItem, M(11191));
            AclViewCheckBoxItem.Content = M(11181);
            ToolTipService.SetToolTip(AclViewCheckBoxItem, M(11192));
            AclViewExplorerItem.Content = M(11175);
            ToolTipService.SetToolTip(AclViewExplorerItem, M(11193));
            SyncAclViewCombo(true);   // 言語を変えた直後は選択を外してから付け直し、表示テキストも作り直す
            ExplorerTypeColumn.Header = AceTypeColumn.Header;
            ExplorerNameColumn.Header = AceNameColumn.Header;
            ExplorerDomainColumn.Header = AceDomainColumn.Header;
            ExplorerAccessColumn.Header = AceAccessColumn.Header;
            ExplorerInheritedColumn.Header = M(10250);
            ExplorerAppliesToColumn.Header = M(319);
            AceInheritedColumn.Header = M(10250);
            AcePendingColumn.Header = M(11061);
            AceAppliesToColumn.Header = M(319);
            ReplaceChildText.Text = M(11110) + "...";
            // The long tooltip is a wrapping TextBlock capped at 480 wide, so it does not stretch
            // across the screen.
            ReplaceChildButton.ToolTip = new TextBlock
            {
                Text = M(11111) + Environment.NewLine + Environment.NewLine + M(10301),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480
            };
            AutomationProperties.SetName(ReplaceChildButton, M(11110));
            // 列幅は表示中の文字で決まるので、表示の組み立て後に採り直す
            Dispatcher.BeginInvoke(new Action(FitAceColumns), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ------------------------------------------------------------------ ACL 表の列幅

        /// <summary>
        /// ACL 表の種類列・「反映待ち」列・継承列・適用先列の幅を最長の文字に合わせる。
        /// </summary>
        private void FitAceColumns()
        {
            // Each width is the widest text plus padding for the cell's chrome, with a floor. For
            // the type column: widest type 40, header 50 gives max(84, ceil(max(40 + 72, 50 +
            // 28))) = 112. Errors are only logged, because this runs later from the dispatcher
            // where no caller could handle them.
            try
            {
                double nTypeWidth = 0;
                foreach (string strType in RightsChoices.TypeNames)
                {
                    nTypeWidth = Math.Max(nTypeWidth, MeasureText(strType));
                }

                double nType = Math.Max(84, Math.Ceiling(Math.Max(nTypeWidth + 72, MeasureHeaderText(Convert.ToString(AceTypeColumn.Header)) + 28)));
                AceTypeColumn.MinWidth = nType;
                AceTypeColumn.Width = new DataGridLength(nType);

                // The pending column must fit its header plus 28 and each of the three row texts
                // plus 16; its minimum width is at least 60.
                double nPending = MeasureHeaderText(Convert.ToString(AcePendingColumn.Header)) + 28;
                foreach (int nId in new[] { 11058, 11059, 11060 })
                {
                    nPending = Math.Max(nPending, MeasureText(M(nId)) + 16);
                }

                AcePendingColumn.MinWidth = Math.Max(60, Math.Ceiling(nPending));

                double nInherited = Math.Max(72, Math.Ceiling(MeasureHeaderText(Convert.ToString(AceInheritedColumn.Header)) + 28));
                AceInheritedColumn.MinWidth = nInherited;
                AceInheritedColumn.Width = new DataGridLength(nInherited);

                double nExplorerInherited = Math.Max(72, Math.Ceiling(MeasureHeaderText(Convert.ToString(ExplorerInheritedColumn.Header)) + 28));
                ExplorerInheritedColumn.MinWidth = nExplorerInherited;
                ExplorerInheritedColumn.Width = new DataGridLength(nExplorerInherited);

                double nAppliesToWidth = 0;
                foreach (string strAppliesTo in RightsChoices.FolderAppliesToNames)
                {
                    nAppliesToWidth = Math.Max(nAppliesToWidth, MeasureText(strAppliesTo));
                }

                // The applies-to minimum is clamped to 200..360: a widest text of 150 gives 222,
                // one of 400 gives 360.
                AceAppliesToColumn.MinWidth = Math.Max(200, Math.Min(360, Math.Ceiling(nAppliesToWidth + 72)));
            }
            catch (Exception e1)
            {
                FADLog.Error("", e1);
            }
        }

        /// <summary>
        /// 列見出しと同じ太字での文字列の幅。
        /// </summary>
        private double MeasureHeaderText(string strText)
        {
            // Uses the window's font family, style and stretch in bold with the current DPI scale,
            // so the width matches what a header draws. A null text measures as empty.
            return new FormattedText(strText ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretch), FontSize, Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
        }

        /// <summary>行の本文と同じ標準の太さでの文字列の幅</summary>
        private double MeasureText(string strText)
        {
            // Same as MeasureHeaderText but in normal weight, for the text of cells.
            return new FormattedText(strText ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeights.Normal, FontStretch), FontSize, Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
        }

        private static void SetNameAndTip(FrameworkElement element, string strName, string strTip)
        {
            AutomationProperties.SetName(element, strName);
            element.ToolTip = strTip;
        }

        /// <summary>
        /// 言語リソースのメニュー文字列を WPF のアクセスキー表記に直す。
        /// </summary>
        private static string MenuText(int nId)
        {
            // Language strings mark access keys in their own notation; AccessKeyText.ToWpf
            // converts them for the current language code so that menu mnemonics work in WPF.
            return AccessKeyText.ToWpf(Messages.Message(nId), FADLanguages.Current.Code);
        }

        // ------------------------------------------------------------------ ライセンスメニュー

        private void OnLicenceMenuOpened(object sender, RoutedEventArgs e)
        {
            UpdateLicenceMenu();
        }

        /// <summary>
        /// 設定メニューを開いたときに、項目の文言とチェック状態を今の設定に合わせて作り直す。
        /// </summary>
        private void OnSettingsMenuOpened(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, SettingsMenu))
            {
                return;   // 子メニューの Opened でも届くのを防ぐ
            }

            // Every text is set again on each open, so a language change made since the last open
            // shows up, and the checks are read back from the live configuration and log state.
            SettingsMenu.Header = MenuText(10776);
            LanguageMenu.Header = MenuText(29);
            LanguageMenu.ToolTip = Messages.Message(10787);
            OtherDomainMenu.Header = MenuText(11102) + "...";
            BuildLanguageMenu();
            AdvancedMenu.Header = MenuText(10777);
            OwnerDisplayMenu.Header = MenuText(10778); OwnerDisplayMenu.ToolTip = Messages.Message(10779);
            OwnerDisplayMenu.IsChecked = FADConfig.fadConval.OwnerSettingDisplay;
            IconColorMenu.Header = MenuText(54); IconColorMenu.ToolTip = Messages.Message(11003);
            IconColorMenu.IsChecked = FADConfig.fadConval.COLORICON;
            FetchDirMenu.Header = MenuText(11103); FetchDirMenu.ToolTip = Messages.Message(11104);
            FetchDirMenu.IsChecked = FADConfig.fadConval.FETCHDIR;
            ZoomMenu.Header = ZoomHeader();
            EventLogMenu.Header = MenuText(10780); EventLogMenu.ToolTip = Messages.Message(10781);
            EventLogMenu.IsChecked = FADConfig.fadConval.Evnetlog;
            EventSourceRemoveMenu.Header = MenuText(11138);
            // Removing the event source needs administrator rights; for other users the item stays
            // visible but disabled, with the reason as its tooltip.
            SetEnabledHint(EventSourceRemoveMenu, Licence.IsAdministrator(), M(11139), M(11140));
            EventLogTextMenu.Header = MenuText(10782); EventLogTextMenu.ToolTip = Messages.Message(10783);
            EventLogTextMenu.IsChecked = FADConfig.fadConval.EvnetlogText;
            FadLogMenu.Header = MenuText(10784);
            LogEnabledMenu.Header = MenuText(10358);
            LogEnabledMenu.IsChecked = FADLog.IsEnabled;
            LogEnabledMenu.ToolTip = Messages.Message(11071);
            LogMaskMenu.Header = MenuText(10359);
            LogMaskMenu.IsChecked = FADLog.IsMask;
            LogDetailMenu.Header = MenuText(10282);
            LogDetailMenu.IsChecked = FADLog.IsDetail;
            LogDetailMenu.ToolTip = Messages.Message(11072);
            LogFolderMenu.Header = MenuText(10283);
            LogSaveMaskMenu.Header = MenuText(10287);
            LogSaveMenu.Header = MenuText(10288);
        }

        /// <summary>
        /// 言語メニューを組み立てる。システム既定（0）を一番上に置く。
        /// </summary>
        private void BuildLanguageMenu()
        {
            // Rebuilt on each open. The system item has Tag 0, and each language item carries its
            // LCID as Tag, which OnLanguage reads back.
            LanguageMenu.Items.Clear();

            MenuItem system = new MenuItem { Header = MenuText(10786), Tag = 0, IsCheckable = true };
            system.Click += OnLanguage;
            LanguageMenu.Items.Add(system);
            LanguageMenu.Items.Add(new Separator());

            bool bSystem = FADConfig.fadConval.LICD == 0;
            foreach (FADLanguages.Language language in FADLanguages.All)
            {
                MenuItem item = new MenuItem { Header = language.NativeName, Tag = language.Lcid, IsCheckable = true };
                // A language is ticked only when a fixed language is configured (LICD is not 0)
                // and it equals the active LCID. With LICD 0 only the system item is ticked, even
                // when the system language is in the list.
                item.IsChecked = !bSystem && (int) Messages.LCID == language.Lcid;
                item.Click += OnLanguage;
                LanguageMenu.Items.Add(item);
            }

            system.IsChecked = bSystem;
        }

        /// <summary>
        /// 言語を変えて、画面の表示テキストを作り直す。
        /// </summary>
        private void OnLanguage(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
            {
                return;
            }

            // The Tag is always an int here, because BuildLanguageMenu gives both the system item
            // and the language items int Tags.
            int nLcid = (int) item.Tag;
            FADLanguages.Apply(nLcid);   // 0 のときはシステム言語に合わせる
            WindowTheme.ApplyFontToAll();   // 言語に合ったフォントで引き直し
            FADConfig.fadConval.LICD = nLcid;   // 0 = システムに合わせる
            ConfigStore.Save(this);
            UpdateLicenceMenu();
            SetTexts();                          // 全部のコントロールを訳し直す

            // Row texts are built by the session, so they are regenerated before RefreshRows
            // rebinds the grid.
            if (m_session != null)
            {
                m_session.RebuildRowTexts();
            }

            RefreshRows();
            UpdateSortArrows();
            UpdatePendingUi();
            UpdateStatus();
            // Set last, because UpdateStatus just above overwrites the status text.
            StatusText.Text = Messages.Message(10785);
        }

        private void OnOtherDomain(object sender, RoutedEventArgs e)
        {
            OtherDomainWindow.ShowFor(this);
        }

        private async void OnIconColor(object sender, RoutedEventArgs e)
        {
            // The click has already toggled IsChecked. When turning the option on fails the
            // licence check, the menu is unticked again and the option stays off.
            bool bOn = IconColorMenu.IsChecked;
            if (bOn && !Licence.CheckOrNotify(LicensedOperation.ToneIcon, this))
            {
                bOn = false;
                IconColorMenu.IsChecked = false;
            }

            FADConfig.fadConval.COLORICON = bOn;
            FolderNode.ColorTones = bOn;
            ConfigStore.Save(this);
            // Every root is reloaded so existing nodes pick up the new static setting; the current
            // folder is then navigated to again so it is selected in the rebuilt tree.
            foreach (FolderNode root in m_roots)
            {
                await root.ReloadAsync();
            }

            if (!string.IsNullOrEmpty(m_strCurrentPath))
            {
                await NavigateAsync(m_strCurrentPath);
            }
        }

        private async void OnFetchDir(object sender, RoutedEventArgs e)
        {
            // Same reload-and-reselect sequence as OnIconColor, but without a licence check.
            FADConfig.fadConval.FETCHDIR = FetchDirMenu.IsChecked;
            FolderNode.FetchDirs = FetchDirMenu.IsChecked;
            ConfigStore.Save(this);
            foreach (FolderNode root in m_roots)
            {
                await root.ReloadAsync();
            }

            if (!string.IsNullOrEmpty(m_strCurrentPath))
            {
                await NavigateAsync(m_strCurrentPath);
            }
        }

        private async void OnOwnerDisplay(object sender, RoutedEventArgs e)
        {
            FADConfig.fadConval.OwnerSettingDisplay = OwnerDisplayMenu.IsChecked;
            ConfigStore.Save(this);
            // Rereads the shown ACL through ReloadAclAfterInspectAsync, which does nothing while
            // edits are pending.
            await ReloadAclAfterInspectAsync();
        }

        private void OnEventLog(object sender, RoutedEventArgs e)
        {
            FADConfig.fadConval.Evnetlog = EventLogMenu.IsChecked;
            ConfigStore.Save(this);
        }

        private void OnEventLogText(object sender, RoutedEventArgs e)
        {
            FADConfig.fadConval.EvnetlogText = EventLogTextMenu.IsChecked;
            ConfigStore.Save(this);
        }

        private void OnEventSourceRemove(object sender, RoutedEventArgs e)
        {
            if (!Licence.IsAdministrator())
            {
                return;   // 管理者だけ
            }

            string strKey;
            bool bRegistered;
            try
            {
                // Reading the registration can throw; the failure is logged and shown, and nothing
                // is removed.
                bRegistered = EventSourceRegistration.ReadCurrent(out strKey);
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.EventSourceRemove", e1);
                MessageBox.Show(this, string.Format(M(11145), ErrorText.Of(e1)), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!bRegistered)
            {
                MessageBox.Show(this, M(11143), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // ShouldRemove compares the registered key with this program's message DLL; when it
            // says no, the key read above is included in the message.
            if (!EventSourceRegistration.ShouldRemove(true, bRegistered, strKey, EventSourceRegistration.OwnMessageDll))
            {
                // 他のアプリが共有しているソースは消さない
                MessageBox.Show(this, string.Format(M(11144), strKey ?? ""), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(this, M(11141), Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            // Remove reports one of several outcomes and each is mapped to its own message; only
            // Removed also updates the status bar, and anything not listed falls to the error text
            // with strError.
            EventSourceRegistration.RemoveOutcome outcome = EventSourceRegistration.Remove(true, out string strError);
            switch (outcome)
            {
                case EventSourceRegistration.RemoveOutcome.Removed:
                    StatusText.Text = M(11142);
                    MessageBox.Show(this, M(11142), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case EventSourceRegistration.RemoveOutcome.NotRegistered:
                    MessageBox.Show(this, M(11143), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case EventSourceRegistration.RemoveOutcome.OtherFolder:
                    MessageBox.Show(this, string.Format(M(11144), strError), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                default:
                    MessageBox.Show(this, string.Format(M(11145), strError), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }

        private void OnLogEnabled(object sender, RoutedEventArgs e)
        {
            // 停止は確認してから。開始はそのまま開始する
            if (FADLog.IsEnabled && MessageBox.Show(this, M(10361), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // The click has already toggled the check; reading FADLog.IsEnabled back keeps the
                // menu true to the log when stopping is cancelled.
                LogEnabledMenu.IsChecked = FADLog.IsEnabled;
                return;
            }

            // The configuration flag is flipped and the menu then reads FADLog.IsEnabled, so the
            // check shows the state the log itself reports.
            FADConfig.fadConval.LogEnabled = !FADConfig.fadConval.LogEnabled;
            LogEnabledMenu.IsChecked = FADLog.IsEnabled;
            ConfigStore.Save(this);
        }

        private void OnLogMask(object sender, RoutedEventArgs e)
        {
            // After the flip the menu again reads the log's own state; when masking turns on, the
            // location of the map file is shown.
            FADConfig.fadConval.LogMask = !FADConfig.fadConval.LogMask;
            LogMaskMenu.IsChecked = FADLog.IsMask;
            ConfigStore.Save(this);
            if (FADLog.IsMask)
            {
                MessageBox.Show(this, string.Format(M(10360), FADLog.MapFile), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnLogDetail(object sender, RoutedEventArgs e)
        {
            FADLog.IsDetail = !FADLog.IsDetail;
            LogDetailMenu.IsChecked = FADLog.IsDetail;
            ConfigStore.Save(this);
            if (FADLog.IsDetail)
            {
                // The environment summary is flattened onto one line, so it forms a single log
                // entry.
                FADLog.Info("Detailed log ON: " + EnvironmentText().Replace(Environment.NewLine, " / "));
                MessageBox.Show(this, M(10291), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnLogFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(FADLog.LogFolder);   // 一度も保存していなくても開けるように
                Process.Start("explorer.exe", "\"" + FADLog.LogFolder + "\"");
            }
            catch (Exception e1)
            {
                FADLog.Error("", e1);
                MessageBox.Show(this, e1.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnLogSaveMask(object sender, RoutedEventArgs e)
        {
            SaveSupportLog(true);
        }

        private void OnLogSave(object sender, RoutedEventArgs e)
        {
            SaveSupportLog(false);
        }

        /// <summary>サポート用 ZIP を書き出して、保存先を選択状態で開く</summary>
        private void SaveSupportLog(bool IsMask)
        {
            // The default file name carries a timestamp to the minute and a "_masked" suffix for
            // the masked variant; the dialog starts on the desktop. A cancelled dialog writes
            // nothing.
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = Messages.Message(10292);
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            dialog.FileName = "FAD_log_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + (IsMask ? "_masked" : "") + ".zip";
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                Cursor = Cursors.Wait;
                // strCreated is only used in the masked message. The wait cursor is cleared on
                // both the success and the failure path.
                FADLog.CreateSupportZip(dialog.FileName, IsMask, 14, EnvironmentText(), out string strCreated);
                Cursor = null;
                string strMessage = IsMask ? string.Format(Messages.Message(10289), dialog.FileName, strCreated)
                                           : string.Format(Messages.Message(10290), dialog.FileName);
                MessageBox.Show(this, strMessage, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // Explorer is started with /select so the new archive is already highlighted.
                Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\"");
            }
            catch (Exception e1)
            {
                Cursor = null;
                FADLog.Error("SaveSupportLog", e1);
                MessageBox.Show(this, e1.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// バージョン・OS・言語・設定などの実行環境を集める
        /// </summary>
        private string EnvironmentText()
        {
            // One line per fact: title, both version forms, timestamp, OS and process bitness,
            // machine and user, domain membership, language and settings. Of the LDAP passwords
            // only the count is written, and the settings line is skipped when the configuration
            // object is null.
            StringBuilder sb = new StringBuilder();
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(MainWindow).Assembly;
            sb.AppendLine("FAD: " + Title);
            sb.AppendLine("Version: " + AppVersion + " (" + entry.GetName().Version?.ToString() + ")");
            sb.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("OS: " + Environment.OSVersion?.ToString() + (Environment.Is64BitOperatingSystem ? " (64bit)" : " (32bit)")
                + "  Process: " + (Environment.Is64BitProcess ? "64bit" : "32bit"));
            sb.AppendLine("CLR: " + Environment.Version?.ToString());
            sb.AppendLine("Machine: " + Environment.MachineName + "  User: " + Environment.UserDomainName + "\\" + Environment.UserName
                + "  Domain joined: " + NetServers.IsThisPCJoinedToDomain);
            sb.AppendLine("Language: " + Messages.LCID.ToString());
            if (FADConfig.fadConval != null)
            {
                sb.AppendLine("Settings: DetailedLog=" + FADLog.IsDetail
                    + "  OwnerSettingDisplay=" + FADConfig.fadConval.OwnerSettingDisplay
                    + "  EventLog=" + FADConfig.fadConval.Evnetlog + "  EventLogText=" + FADConfig.fadConval.EvnetlogText
                    + "  LDAPPasswords=" + (FADConfig.fadConval.LDAPPasswords != null ? FADConfig.fadConval.LDAPPasswords.Count : 0));
            }

            return sb.ToString();
        }

        private void OnHelpMenuOpened(object sender, RoutedEventArgs e)
        {
            // Help texts are set again on every open, like the settings menu, so they follow a
            // language change.
            HelpMenu.Header = MenuText(23);
            ManualMenu.Header = MenuText(26);
            ReadMeMenu.Header = MenuText(25);
            PurchaseMenu.Header = MenuText(37);
            VersionMenu.Header = MenuText(24);
            PurchaseMenu.Visibility = IsPurchaseShown() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>制限無しの版、または期限付きの版で購入ページを表示する</summary>
        private static bool IsPurchaseShown()
        {
            try
            {
                // The purchase item is shown when no product values are available, when the
                // version code is 0, or when the edition is time-limited.
                PID.PIDCore.PIDValues values = PID.PIDCore.GlobalPIDValues.pidValues;
                return values == null || values.VersionCode == 0 || values.IsWithTimeLimit();
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.IsPurchaseShown", e1);
                return true;   // 判定できないときは表示する
            }
        }

        private void OnManual(object sender, RoutedEventArgs e)
        {
            OpenManual();
        }

        /// <summary>
        /// 確認してからオンラインマニュアルを既定のブラウザで開く。
        /// </summary>
        private void OpenManual()
        {
            // Nothing opens unless the user answers Yes. A failed launch is only logged, with no
            // message box.
            bool bOpen = MessageBox.Show(this, Messages.Message(33), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!bOpen)
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(MANUAL_URL) { UseShellExecute = true });
            }
            catch (Exception e1)
            {
                FADLog.Error("WebLink; https://manual.example/fad/manual/", e1);
            }
        }

        /// <summary>
        /// ReadMe を既定のアプリで開く。
        /// 起動フォルダの ReadMe\ReadMe_{言語}.txt を探し、無ければ ReadMe_en.txt にする
        /// </summary>
        private void OnReadMe(object sender, RoutedEventArgs e)
        {
            try
            {
                // Looks in the ReadMe subfolder, or in the program folder when that subfolder does
                // not exist. With language code "fr" it tries ReadMe\ReadMe_fr.txt, then
                // ReadMe\ReadMe_en.txt. The English file is not checked for existence; a failed
                // start is caught, logged and shown.
                string strFolder = Path.Combine(AppContext.BaseDirectory, "ReadMe");
                if (!Directory.Exists(strFolder))
                {
                    strFolder = AppContext.BaseDirectory;
                }

                string strFile = Path.Combine(strFolder, "ReadMe_" + FADLanguages.Current.Code + ".txt");
                if (!File.Exists(strFile))
                {
                    strFile = Path.Combine(strFolder, "ReadMe_en.txt");
                }

                Process.Start(new ProcessStartInfo(strFile) { UseShellExecute = true });
            }
            catch (Exception e1)
            {
                FADLog.Error("ReadMe.txt", e1);
                MessageBox.Show(this, e1.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnPurchase(object sender, RoutedEventArgs e)
        {
            AboutWindow.ShowPurchase(this);
        }

        private void OnVersion(object sender, RoutedEventArgs e)
        {
            AboutWindow.ShowVersion(this);
        }

        /// <summary>登録/登録解除項目の文言と使える/使えないを直す</summary>
        private void UpdateLicenceMenu()
        {
            // Exactly one of register and remove is usable, chosen by the current registration;
            // the disabled one carries its reason as tooltip and help text.
            LicenceMenu.Header = MenuText(16);
            LicenceRegisterMenu.Header = MenuText(11105) + "...";
            LicenceRemoveMenu.Header = MenuText(11106) + "...";

            // 使えない理由も出す
            bool bRegistered = LicenceRegistration.IsRegistered;
            SetEnabledHint(LicenceRegisterMenu, !bRegistered, null, M(11136));
            SetEnabledHint(LicenceRemoveMenu, bRegistered, null, M(11137));
        }

        /// <summary>
        /// 使える/使えないを設定し、使えない項目にも理由のツールチップを出す。
        /// </summary>
        private static void SetEnabledHint(FrameworkElement element, bool bIsEnabled, string strNormal, string strWhyNot)
        {
            // Tooltip text: when enabled, or when no reason is given, it is strNormal. When
            // disabled, it is strWhyNot alone if strNormal is empty, otherwise strNormal, a blank
            // line and strWhyNot. ShowOnDisabled lets the reason appear on a disabled element, and
            // an empty result removes the tooltip.
            element.IsEnabled = bIsEnabled;
            ToolTipService.SetShowOnDisabled(element, true);
            string strHint = bIsEnabled || string.IsNullOrEmpty(strWhyNot)
                ? strNormal
                : (string.IsNullOrEmpty(strNormal) ? strWhyNot : strNormal + Environment.NewLine + Environment.NewLine + strWhyNot);
            element.ToolTip = !string.IsNullOrEmpty(strHint) ? new TextBlock { Text = strHint, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 } : null;
            // The help text mirrors the tooltip for screen readers; null becomes empty.
            AutomationProperties.SetHelpText(element, strHint ?? "");
        }

        private void OnLicenceRegister(object sender, RoutedEventArgs e)
        {
            // Status and title change only when the dialog reports a completed registration; the
            // title shows the edition.
            if (LicenceWindow.ShowFor(this))
            {
                StatusText.Text = LicenceRegistration.Text("FRM_REG_SCC");
                UpdateTitle();
            }
        }

        /// <summary>確認を挟んで登録を外す</summary>
        private void OnLicenceRemove(object sender, RoutedEventArgs e)
        {
            if (!LicenceRegistration.IsRegistered)
            {
                return;   // 消すものがないので何もしない
            }

            if (MessageBox.Show(this, M(11114), Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                // Unregister can throw; on failure the title and status keep their previous values
                // and the error is shown.
                LicenceRegistration.Unregister();
                StatusText.Text = M(10051);
                UpdateTitle();
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.LicenceRemove", e1);
                MessageBox.Show(this, ErrorText.Of(e1), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnEffectiveAccess(object sender, RoutedEventArgs e)
        {
            // ACL 表で選んでいる行のアカウントを渡して始める
            AceRow selection = AceGrid.SelectedItem as AceRow;
            EffectiveAccessWindow.ShowFor(this, selection != null ? selection.Account : null, ListWindow.LastSavedList);
        }

        private void OnRiskCheck(object sender, RoutedEventArgs e)
        {
            RiskCheckWindow.ShowFor(this, ListWindow.LastSavedList);
        }

        private void OnDiskUsage(object sender, RoutedEventArgs e)
        {
            DiskUsageWindow.ShowFor(this);
        }

        private void OnPasswordFiles(object sender, RoutedEventArgs e)
        {
            PasswordFilesWindow.ShowFor(this, m_strCurrentPath);
        }

        private void OnFileHash(object sender, RoutedEventArgs e)
        {
            FileHashWindow.ShowFor(this, m_strCurrentPath);
        }

        private void OnUserList(object sender, RoutedEventArgs e)
        {
            UserListWindow.ShowFor(this);
        }

        private async void OnShareAccess(object sender, RoutedEventArgs e)
        {
            await ShareAccessWindow.ShowForAsync(this, m_strCurrentPath);
        }

        /// <summary>
        /// ACL 変化記録
        /// </summary>
        private void OnAuditDiff(object sender, RoutedEventArgs e)
        {
            AuditDiffWindow.ShowFor(this, null, ListWindow.LastSavedList);
        }

        private void OnOutputHistory(object sender, RoutedEventArgs e)
        {
            OutputHistoryWindow.ShowFor(this, m_strCurrentPath);
        }

        // Excel からの反映に成功したら一覧を取り直す
        private async void OnExcelApply(object sender, RoutedEventArgs e)
        {
            // ShowFor returns true after it has written; the refresh then goes through
            // CanLeaveAsync like any other refresh.
            bool bApplied = ExcelApplyWindow.ShowFor(this, ListWindow.LastSavedList);
            if (bApplied)
            {
                await RefreshAsync();
            }
        }

        /// <summary>
        /// Wrapper for code that cannot await: it starts RefreshAsync and returns at once.
        /// </summary>
        internal async void RefreshAfterApply()
        {
            await RefreshAsync();
        }

        private async void OnMigration(object sender, RoutedEventArgs e)
        {
            if (ExcelApplyWindow.ShowMigrationFor(this, ListWindow.LastSavedList))
            {
                await RefreshAsync();
            }
        }

        private void OnChangeHistory(object sender, RoutedEventArgs e)
        {
            ChangeHistoryWindow.ShowFor(this);
        }

        private async void OnBatchMode(object sender, RoutedEventArgs e)
        {
            // ON/OFF を切り替える前に変更待ちを聞いてから状態を変える
            bool bOn = BatchModeMenu.IsChecked;
            // The menu has already toggled its own check; on a refused leave it is set back to the
            // real mode.
            if (!await CanLeaveAsync())
            {
                BatchModeMenu.IsChecked = m_bBatchMode;
                return;
            }

            // Mode, look, event log and status change before the reload, so the session rebuilt by
            // ReloadForBatchAsync is created with or without the batch root to match the new mode.
            m_bBatchMode = bOn;
            ShowBatchModeLook();
            FADEventLog.WriteEventLog(bOn ? 210 : 220);
            StatusText.Text = bOn ? Messages.Message(10772) : "";
            await ReloadForBatchAsync();
        }

        /// <summary>
        /// 一括モードの見た目（タイトル・バナー・アクセント色）を今の状態に合わせる。
        /// </summary>
        private void ShowBatchModeLook()
        {
            // Everything here is derived from m_bBatchMode, so it can run after any change of it;
            // with the mode off the accent colours are reset by passing null.
            UpdateTitle();
            BatchBannerText.Text = m_bBatchMode ? Messages.Message(10772) : "";
            BatchBanner.Visibility = m_bBatchMode ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(BatchBanner, BatchBannerText.Text);
            WindowTheme.SetAccent(this, m_bBatchMode ? BatchAccent : (Color?) null, m_bBatchMode ? Colors.White : (Color?) null);
            if (m_bBatchMode)
            {
                // A peer is created when none exists yet, so the LiveRegionChanged event can
                // announce the banner to screen readers.
                AutomationPeer peer = UIElementAutomationPeer.FromElement(BatchBanner)
                    ?? UIElementAutomationPeer.CreatePeerForElement(BatchBanner);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }

        /// <summary>
        /// タイトル = アプリ名・バージョン・エディション・現在のパス・一括モード・管理者の印。
        /// </summary>
        private void UpdateTitle()
        {
            // Example with a path, pending edits, batch mode and an administrator: "● AppName 1.2
            // (Edition) - C:\data" followed by the batch mark and " - " with the administrator
            // text. When the administrator part follows, trailing spaces and dashes are trimmed
            // from the batch part so no separator is doubled.
            string strBase = AppName + " " + AppVersion + " (" + Licence.EditionText() + ")";
            string strTitle = string.IsNullOrEmpty(m_strCurrentPath) ? strBase : strBase + " - " + m_strCurrentPath;
            string strAdmin = Licence.IsAdministrator() ? " - " + Messages.Message(10080) : "";
            string strBatch = m_bBatchMode ? " " + Messages.Message(11112) : "";
            if (strAdmin.Length > 0)
            {
                strBatch = strBatch.TrimEnd(' ', '-');
            }

            Title = (m_bTitlePending ? "● " : "") + strTitle + strBatch + strAdmin;
        }

        /// <summary>ツリーの一括登録済みの印を付け直す</summary>
        private void RefreshBatchMarks()
        {
            // The marker captures the root held at call time, so after m_batchRoot is replaced
            // this has to run again. With batch mode off the marker is null; it is both passed to
            // every root and stored on FolderNode for nodes created later.
            EditingRoot root = m_batchRoot;
            Func<string, bool> marker = m_bBatchMode ? new Func<string, bool>(path => BatchList.IsFolderMarked(root, path)) : null;
            FolderNode.BatchMarker = marker;
            foreach (FolderNode node in m_roots)
            {
                node.RefreshBatchMarks(marker);
            }
        }

        /// <summary>
        /// 一括モードの切り替え後に、ツリーの印と表示中の ACL を読み直す。
        /// </summary>
        private async Task ReloadForBatchAsync()
        {
            // Rebuilding through ShowAclAsync replaces the session, so the pane is read with or
            // without the batch root to match the current mode. Without an ACL target only the
            // marks and the pending UI change.
            RefreshBatchMarks();
            if (m_session != null && !string.IsNullOrEmpty(m_strAclTarget))
            {
                await ShowAclAsync(m_session.Path, m_session.IsDirectory);   // 一括時は一括の記録から読み込む
            }

            UpdatePendingUi();
        }

        private void OnBatchSave(object sender, RoutedEventArgs e)
        {
            // Nothing recorded means nothing to save; the check looks at the top-level children of
            // the batch root.
            if (m_batchRoot == null || m_batchRoot.Root.Children == null || m_batchRoot.Root.Children.Count == 0)
            {
                MessageBox.Show(this, Messages.Message(11113), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = Messages.Message(11078);
            dialog.DefaultExt = ".tsv";
            dialog.AddExtension = true;
            dialog.OverwritePrompt = true;
            dialog.FilterIndex = 1;
            // With a known batch file the dialog starts at its folder and name, and filter 2 is
            // preselected for an .xml file.
            if (!string.IsNullOrEmpty(m_strBatchFile))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(m_strBatchFile);
                dialog.FileName = Path.GetFileName(m_strBatchFile);
                dialog.FilterIndex = string.Equals(Path.GetExtension(m_strBatchFile), ".xml", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            }

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                string strFile = dialog.FileName;
                string strExt = Path.GetExtension(strFile).ToLowerInvariant();
                // XML is chosen by an .xml extension, or by filter 2 when the extension is neither
                // .tsv nor .txt. For example "list.tsv" saved with filter 2 is still written as
                // TSV.
                bool IsXml = strExt == ".xml" || (dialog.FilterIndex == 2 && strExt != ".tsv" && strExt != ".txt");
                // TSV に書けない内容のときは確認して XML で保存する
                if (!IsXml)
                {
                    // CannotWriteReason returns null when TSV can hold the content; otherwise the
                    // extension is changed to .xml and XML is written only after the user accepts.
                    string strReason = BatchTsv.CannotWriteReason(m_batchRoot);
                    if (strReason != null)
                    {
                        strFile = Path.ChangeExtension(strFile, ".xml");
                        if (MessageBox.Show(this, string.Format(Messages.Message(11096), strReason, strFile), Title,
                                MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                        {
                            return;
                        }

                        IsXml = true;
                    }
                }

                if (IsXml)
                {
                    m_batchRoot.SaveFile(strFile);
                }
                else
                {
                    m_batchRoot.SaveFileTsv(strFile);
                }

                // The remembered file changes only after a successful write.
                m_strBatchFile = strFile;
                string strEventLog = Messages.Message(1203) + Path.GetDirectoryName(strFile) + Environment.NewLine
                                   + Messages.Message(1204) + Path.GetFileName(strFile);
                FADEventLog.WriteEventLog(250, strEventLog);
                ShowBatchStatus();
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.BatchSave", e1);
                MessageBox.Show(this, e1.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Counts the items in the batch list. Menu availability and apply use it, while save and
        /// closing look at the root's children.
        /// </summary>
        private int BatchCount => BatchList.Items(m_batchRoot).Count;

        private void OnBatchMenuOpened(object sender, RoutedEventArgs e)
        {
            bool bHas = BatchCount > 0;
            BatchModeMenu.IsChecked = m_bBatchMode;
            SetEnabledHint(BatchClearMenu, bHas, null, M(11135));
            SetEnabledHint(BatchApplyMenu, bHas, null, M(11135));
            // Save is enabled by the root's children, which can differ from BatchCount used for
            // clear and apply.
            SetEnabledHint(BatchSaveMenu, (m_batchRoot.Root.Children.Count > 0), null, M(11135));
        }

        private void OnBatchOpen(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = Messages.Message(11077);
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Load replaces the whole recording; when it throws, the previous root and file
                // stay in place.
                m_batchRoot = BatchList.Load(dialog.FileName);
                m_strBatchFile = dialog.FileName;
                string strEventLog = Messages.Message(1203) + Path.GetDirectoryName(dialog.FileName) + Environment.NewLine
                                   + Messages.Message(1204) + Path.GetFileName(dialog.FileName);
                FADEventLog.WriteEventLog(240, strEventLog);
                ShowBatchStatus();
                if (m_bBatchMode)
                {
                    // Not awaited: the handler returns while the tree marks and the pane reload
                    // continue. OnBatchClear below does the same.
                    ReloadForBatchAsync();
                }
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.BatchOpen", e1);
                string strMessage = e1 is BatchTsvException ? e1.Message : ExceptionText.OfXmlLoad(e1);   // TSV の例外は元から十分な文言を持つ
                MessageBox.Show(this, strMessage, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnBatchClear(object sender, RoutedEventArgs e)
        {
            // Drops every recorded entry without confirmation and forgets the file.
            m_batchRoot = new EditingRoot();
            m_strBatchFile = null;
            FADEventLog.WriteEventLog(230);
            ShowBatchStatus();
            if (m_bBatchMode)
            {
                ReloadForBatchAsync();
            }
        }

        private async void OnBatchApply(object sender, RoutedEventArgs e)
        {
            // 一括の反映にはライセンスが要る
            if (!Licence.CheckOrNotify(LicensedOperation.BatchApply, this))
            {
                return;
            }

            if (BatchCount == 0)
            {
                MessageBox.Show(this, M(10769), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Pending pane edits are settled before the batch dialog, which works on m_batchRoot
            // rather than on the pane's session.
            if (!await CanLeaveAsync())
            {
                return;
            }

            // True means the batch was applied, so recording starts fresh; on false the recording
            // is kept for another try.
            if (BatchApplyWindow.ShowFor(this, m_batchRoot, m_strBatchFile))
            {
                m_batchRoot = new EditingRoot();
                m_strBatchFile = null;
            }

            ShowBatchStatus();
            RefreshBatchMarks();
            await ReloadAclAfterInspectAsync();   // 反映した結果を画面に出す
        }

        private void ShowBatchStatus()
        {
            // The count uses group separators of the display culture, and the file name part is
            // empty when no batch file is known.
            int nCount = BatchCount;
            StatusText.Text = nCount == 0
                ? Messages.Message(10769)
                : string.Format(Messages.Message(10770), nCount.ToString("#,0", FADLanguages.DisplayCulture),
                    Path.GetFileName(m_strBatchFile ?? ""));
        }

        private async void OnOrphanSid(object sender, RoutedEventArgs e)
        {
            // After the inspection window closes, the ACL is reread only if nothing is pending;
            // OnUnusedAccount follows the same pattern.
            OrphanSidWindow.ShowFor(this, ListWindow.LastSavedList);
            await ReloadAclAfterInspectAsync();
        }

        private async void OnUnusedAccount(object sender, RoutedEventArgs e)
        {
            UnusedAccountWindow.ShowFor(this, ListWindow.LastSavedList);
            await ReloadAclAfterInspectAsync();
        }

        /// <summary>保留中の変更が無ければ ACL を読み直す（調査画面から戻ったとき用）</summary>
        private async Task ReloadAclAfterInspectAsync()
        {
            // Skipped while edits are pending, so coming back from another window never throws
            // them away.
            if (m_session != null && !m_session.HasPendingChanges && !string.IsNullOrEmpty(m_strAclTarget))
            {
                await ShowAclAsync(m_session.Path, m_session.IsDirectory);
            }
        }

        private void OnOpenList(object sender, RoutedEventArgs e)
        {
            OpenList();
        }

        /// <summary>
        /// 現在のフォルダを調査する一覧を開く。一括モード中は開かない
        /// </summary>
        private void OpenList()
        {
            if (m_bBatchMode)
            {
                StatusText.Text = Messages.Message(10774);
                return;
            }

            // The list window opens even while edits are pending; in that case a note is put in
            // the status bar afterwards.
            ListWindow.ShowFor(this, m_strCurrentPath);
            if (m_changes.HasPendingChanges)
            {
                StatusText.Text = M(10928);
            }
        }

        // ------------------------------------------------------------------ キー操作

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled at window preview level, so shortcuts work whatever control has focus.
            // During an apply every key is swallowed.
            if (m_bApplying)
            {
                e.Handled = true;
                return;
            }

            // With Alt held, WPF reports Key.System and gives the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool IsAltDown = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            bool IsControlDown = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // Zoom keys are left alone inside text boxes and with Alt. Plus keys step up, minus
            // keys step down, and 0 on either keyboard resets to 100.
            if (IsControlDown && !IsAltDown && !(Keyboard.FocusedElement is TextBox))
            {
                if (key == Key.Add || key == Key.OemPlus || key == Key.Subtract || key == Key.OemMinus ||
                    key == Key.NumPad0 || key == Key.D0)
                {
                    e.Handled = true;
                    SetZoom(key == Key.Add || key == Key.OemPlus ? StepZoom(m_layout.Zoom, 1)
                        : (key == Key.Subtract || key == Key.OemMinus ? StepZoom(m_layout.Zoom, -1) : 100));
                    return;
                }
            }

            // Only one branch runs per key. Backspace, Insert and Ctrl+Z act only outside text
            // boxes, while Ctrl+R discards from anywhere.
            if (key == Key.F1)
            {
                e.Handled = true;
                OpenManual();
            }
            else if (key == Key.F5)
            {
                e.Handled = true;
                await RefreshAsync();
            }
            else if (IsAltDown && key == Key.Up)
            {
                e.Handled = true;
                await GoUpAsync();
            }
            else if (IsAltDown && (key == Key.Left || key == Key.Right))
            {
                e.Handled = true;
                await GoHistoryAsync(key == Key.Right);
            }
            else if (IsControlDown && key == Key.S)
            {
                e.Handled = true;
                await ApplyAsync();
            }
            else if (IsControlDown && (key == Key.R || (key == Key.Z && !(Keyboard.FocusedElement is TextBox))))
            {
                e.Handled = true;   // Ctrl+R / Ctrl+Z で変更を破棄
                DiscardChanges();
            }
            else if (key == Key.Insert && !(Keyboard.FocusedElement is TextBox))
            {
                e.Handled = true;   // Insert で「追加…」
                // Called with null event arguments, which OnPickAccount does not read.
                OnPickAccount(this, null);
            }
            else if (key == Key.Back && !(Keyboard.FocusedElement is TextBox))
            {
                e.Handled = true;
                await GoUpAsync();
            }
            else if (IsControlDown && key == Key.E)
            {
                e.Handled = true;
                OpenList();
            }
            else if ((IsControlDown && key == Key.L) || (IsAltDown && key == Key.D))
            {
                e.Handled = true;
                // Focuses the address box and selects its text so typing replaces the path.
                AddressBox.Focus();
                AddressBox.SelectAll();
            }
        }

        // ------------------------------------------------------------------ 変更の確定操作

        /// <summary>
        /// フォルダを変える前に、変更待ちの扱いを聞く（<see cref="LeaveGuard"/>）。
        /// </summary>
        private async Task<bool> CanLeaveAsync()
        {
            // Returns false, not true, while a prompt is open, a tree revert is running or an
            // apply is in progress, so a second navigation request can neither stack another
            // dialog nor move away during a write.
            if (m_bAsking || m_bRevertingTree || m_bApplying)
            {
                return false;
            }

            if (!m_changes.HasPendingChanges)
            {
                return true;
            }

            // m_bAsking and the busy state are held for the whole prompt and released in finally,
            // even when LeaveGuard throws.
            m_bAsking = true;
            SetBusy(true);
            try
            {
                return await LeaveGuard.CanLeaveAsync(this, m_changes);
            }
            finally
            {
                SetBusy(false);
                m_bAsking = false;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Checks run in order: an apply blocks closing; a running list scan asks on its own; a
            // non-empty batch is asked about once; then pending edits.
            if (m_bApplying)
            {
                e.Cancel = true;
                return;
            }

            // 調査の実行中は閉じずに、調査の終了を確認する
            if (ListWindow.IsRunning)
            {
                e.Cancel = true;
                ListWindow.AskCloseRunning();
                return;
            }

            // 一括モードで登録がある場合は、破棄してよいか一度だけ聞く
            if (!m_bBatchCloseAsked && m_bBatchMode && m_batchRoot.Root.Children.Count > 0)
            {
                if (MessageBox.Show(this, Messages.Message(52), Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                    return;
                }

                m_bBatchCloseAsked = true;
            }

            // Layout is saved only on the path that really closes.
            if (m_bCloseConfirmed || !m_changes.HasPendingChanges)
            {
                SaveLayout();
                base.OnClosing(e);
                return;
            }

            // 閉じる処理をいったん止め、確認が済んでから閉じ直す
            e.Cancel = true;
            // If a prompt is already open, this close attempt is simply cancelled.
            if (m_bAsking)
            {
                return;
            }

            // OnClosing cannot await, so the prompt runs later on the dispatcher; on consent
            // m_bCloseConfirmed lets the second Close pass straight through.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (await CanLeaveAsync())
                {
                    m_bCloseConfirmed = true;
                    Close();
                }
            }));
        }

        // ------------------------------------------------------------------ 移動 / 表示

        private async Task GoUpAsync()
        {
            // The leave prompt comes before the parent check. Parent is null at a drive root such
            // as "C:\", so Up then does nothing.
            if (string.IsNullOrEmpty(m_strCurrentPath) || !await CanLeaveAsync())
            {
                return;
            }

            DirectoryInfo parent = new DirectoryInfo(m_strCurrentPath).Parent;
            if (parent != null)
            {
                await NavigateAsync(parent.FullName);
            }
        }

        private async Task RefreshAsync()
        {
            if (!await CanLeaveAsync())
            {
                return;
            }

            // Reloads the children of the selected tree node, skipping nodes flagged
            // IsPlaceholder, and then shows the current folder directly rather than through
            // NavigateAsync, so the tree selection is left as it is.
            if (FolderTree.SelectedItem is FolderNode node && !node.IsPlaceholder)
            {
                await node.ReloadAsync();
            }

            if (!string.IsNullOrEmpty(m_strCurrentPath))
            {
                await ShowFolderAsync(m_strCurrentPath);
            }
        }

        private async void OnAddressKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;   // 長押しの連続発行は無視する
                }

                if (!await CanLeaveAsync())
                {
                    // On refusal the box is reset to the folder still shown.
                    AddressBox.Text = m_strCurrentPath;
                    return;
                }

                await NavigateAsync(AddressBox.Text.Trim());
            }
        }

        /// <summary>
        /// ツリーで選んだフォルダを表示する。変更待ちがあれば先に聞き、やめたときは選択を戻す。
        /// </summary>
        private async void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Ignored while a revert is running, for items without a path, and for the node
            // already shown.
            FolderNode node = e.NewValue as FolderNode;
            if (m_bRevertingTree || node == null || node.FullPath == null || ReferenceEquals(node, m_selected))
            {
                return;
            }

            // Selections that NavigateAsync makes skip the prompt; a refused user selection is
            // reverted.
            if (!m_bNavigating && !await CanLeaveAsync())
            {
                RevertTreeSelection();
                return;
            }

            m_selected = node;
            if (!m_bNavigating)
            {
                // A user selection takes a new generation, which makes any NavigateAsync still
                // expanding the tree stop at its next check.
                m_nNavigation++;
            }

            await ShowFolderAsync(node.FullPath);
        }

        /// <summary>
        /// 指定したフォルダへ移動してツリーでもそこが選ばれた状態にする。
        /// </summary>
        private async Task NavigateAsync(string strPath)
        {
            int nGeneration = ++m_nNavigation;   // フォルダを切り替えるたびに新しい世代を採る

            // ドライブ文字だけの入力（例: "C:"）は「C:\」に直す
            if (strPath != null && strPath.Length == 2 && strPath[1] == ':' && char.IsLetter(strPath[0]))
            {
                strPath += "\\";
            }

            // A missing or empty path only sets the status text; the shown folder, tree and
            // history stay as they are.
            if (string.IsNullOrEmpty(strPath) || !Directory.Exists(strPath))
            {
                StatusText.Text = string.Format(M(10929), strPath);
                return;
            }

            // Roots match on a whole path segment: with root "C:" the path "C:\data" matches
            // because the next character is '\', while a root "\\srv\a" does not match "\\srv\ab".
            // When several roots match, the last one in the list wins.
            string strFull = Path.GetFullPath(strPath).TrimEnd('\\');
            FolderNode current = null;
            foreach (FolderNode root in m_roots)
            {
                string strRoot = root.FullPath?.TrimEnd('\\');
                if (strRoot != null && strFull.StartsWith(strRoot, StringComparison.OrdinalIgnoreCase)
                    && (strFull.Length == strRoot.Length || strFull[strRoot.Length] == '\\'))
                {
                    current = root;
                }
            }

            // どのルートにも入らないなら共有のルートを足す
            if (current == null)
            {
                current = AddShareRoot(strFull);
            }

            if (current == null)
            {
                // Without any tree root the folder is still shown, but nothing is selected in the
                // tree.
                await ShowFolderAsync(strFull);
                return;
            }

            List<FolderNode> path = new List<FolderNode> { current };
            // With root "C:\" and path "C:\a\b" the rest is "a\b", walked one name at a time.
            string strRest = strFull.Substring(current.FullPath.TrimEnd('\\').Length).Trim('\\');
            foreach (string strName in strRest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Children are loaded level by level, and after each await the generation is
                // compared, so a newer navigation ends this one before it touches the selection.
                await current.LoadChildrenAsync();
                if (nGeneration != m_nNavigation)
                {
                    return;   // 別の場所へ移動した
                }

                current.IsExpanded = true;
                FolderNode child = null;
                foreach (FolderNode item in current.Children)
                {
                    if (string.Equals(item.Name, strName, StringComparison.OrdinalIgnoreCase))
                    {
                        child = item;
                        break;
                    }
                }

                // Stops at the first name the tree does not list; the deepest node found is
                // selected and shown, so the folder shown can be an ancestor of the requested one.
                if (child == null)
                {
                    break;
                }

                current = child;
                path.Add(current);
            }

            m_bNavigating = true;   // ツリー選択の変化で確認を出さない
            try
            {
                // m_selected is set before IsSelected so that OnFolderSelected, raised by the
                // selection, sees the same node and returns at once.
                m_selected = current;
                current.IsSelected = true;
                await RevealAsync(path);
                if (nGeneration != m_nNavigation)
                {
                    return;   // 追い越された移動は捨てる
                }
            }
            finally
            {
                m_bNavigating = false;
            }

            // Runs after m_bNavigating is cleared, with the node's path rather than the typed
            // text.
            await ShowFolderAsync(current.FullPath);
        }

        /// <summary>
        /// 共有フォルダのパスなら、その共有のルートをツリーに足して返す。共有でなければ null。
        /// </summary>
        private FolderNode AddShareRoot(string strFull)
        {
            // ShareRootOf returns null for a path that is not under a share. An existing root with
            // the same share path is reused rather than added twice.
            string strShareRoot = FolderHistory.ShareRootOf(strFull);
            if (strShareRoot == null)
            {
                return null;
            }

            foreach (FolderNode root in m_roots)
            {
                if (root.FullPath != null && string.Equals(root.FullPath.TrimEnd('\\'), strShareRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return root;
                }
            }

            if (m_selected != null)
            {
                // The previous selection is cleared before the new root is added.
                m_selected.IsSelected = false;
            }

            FolderNode shareRoot = new FolderNode(strShareRoot, strShareRoot, false);
            int nIndex = m_networkRoot != null ? m_roots.IndexOf(m_networkRoot) : -1;
            if (nIndex >= 0)
            {
                m_roots.Insert(nIndex, shareRoot);   // ネットワークの前に置く
            }
            else
            {
                m_roots.Add(shareRoot);
            }

            return shareRoot;
        }

        /// <summary>
        /// ツリー選択を直前のフォルダに戻す。選択変更の処理中には効かないので後回しにして行う。
        /// </summary>
        private void RevertTreeSelection()
        {
            // The revert runs later at Background priority, because a selection change made inside
            // the selection handler does not take effect. m_bRevertingTree is cleared only at
            // ApplicationIdle, after the selection events caused by the revert have been ignored
            // by OnFolderSelected; CanLeaveAsync also refuses meanwhile.
            FolderNode previous = m_selected;
            if (previous == null)
            {
                return;
            }

            m_bRevertingTree = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (FolderTree.SelectedItem is FolderNode current && !ReferenceEquals(current, previous))
                    {
                        current.IsSelected = false;
                    }

                    previous.IsSelected = true;
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() => m_bRevertingTree = false),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// ツリーの各段を順に開いて、最後の段を見えるようにして選ぶ
        /// </summary>
        private async Task RevealAsync(IList<FolderNode> path)
        {
            // Before each level the dispatcher is allowed to reach Loaded priority, so containers
            // for children that were just expanded have been generated. If a container cannot be
            // realised, the walk ends silently and nothing is focused.
            ItemsControl parent = FolderTree;
            TreeViewItem container = null;
            for (int nIndex = 0; nIndex < path.Count; nIndex++)
            {
                await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Loaded);
                container = RealizeContainer(parent, path[nIndex]);
                if (container == null)
                {
                    return;
                }

                // Every level but the last is expanded; the last is selected, scrolled into view
                // and focused.
                if (nIndex < path.Count - 1)
                {
                    container.IsExpanded = true;
                }

                parent = container;
            }

            container.IsSelected = true;
            container.BringIntoView();
            container.Focus();
        }

        /// <summary>
        /// 仮想化で作られていない項目のコンテナを作って返す
        /// </summary>
        private static TreeViewItem RealizeContainer(ItemsControl parent, object data)
        {
            // With virtualisation, items out of view have no container. The index is looked up,
            // layout forced, and BringIndexIntoViewPublic asks the panel to create the container
            // before the generator is asked again. Returns null when the item is not among the
            // parent's items.
            if (parent.ItemContainerGenerator.ContainerFromItem(data) is TreeViewItem item)
            {
                return item;
            }

            int nIndex = parent.Items.IndexOf(data);
            if (nIndex < 0)
            {
                return null;
            }

            parent.ApplyTemplate();
            parent.UpdateLayout();
            VirtualizingStackPanel panel = FindVisualChild<VirtualizingStackPanel>(parent);
            if (panel != null)
            {
                panel.BringIndexIntoViewPublic(nIndex);
                parent.UpdateLayout();
            }

            return parent.ItemContainerGenerator.ContainerFromItem(data) as TreeViewItem;
        }

        private async Task ShowFolderAsync(string strPath)
        {
            // The current path is set before anything awaits, so handlers running during the loads
            // already see the new folder.
            m_strCurrentPath = strPath;
            if (!m_bHistoryMove)
            {
                m_history.Visit(strPath);   // 履歴の移動では履歴に積まない
            }

            UpdateHistoryButtons();
            // The first folder other than the start path ends the keep-network-path state for
            // good; the comparison ignores case.
            if (!string.Equals(strPath, m_strStartPath, StringComparison.OrdinalIgnoreCase))
            {
                m_bKeepNetworkPath = false;
            }

            DirectoryInfo parent = new DirectoryInfo(strPath).Parent;
            // Up is disabled at a root, with the reason in its tooltip.
            SetEnabledHint(UpButton, parent != null, M(10789), M(11134));
            AddressBox.Text = strPath;
            UpdateTitle();

            // 一覧と ACL は並行して読み込む
            Task list = LoadFileListAsync(strPath);
            // The list task starts first and runs while the ACL loads; awaiting it afterwards
            // means this method finishes only when both are done.
            await ShowAclAsync(strPath, true);
            await list;
        }

        private async Task LoadFileListAsync(string strFolder)
        {
            // The previous read is cancelled, and the new source is kept both in the field and in
            // a local, so every later check here uses this call's own token.
            if (m_listCancel != null)
            {
                m_listCancel.Cancel();
            }

            CancellationTokenSource cancel = new CancellationTokenSource();
            m_listCancel = cancel;
            ScrollViewer scroller = FindVisualChild<ScrollViewer>(FileList);
            if (scroller != null)
            {
                scroller.ScrollToTop();   // フォルダを変えたら先頭から見せる
            }

            // The old items are unbound at once, so a stale list is not shown while the new one
            // loads.
            FileList.ItemsSource = null;
            m_listError = null;
            FileListErrorText.Visibility = Visibility.Collapsed;
            List<FileItem> items;
            try
            {
                // The read runs on the thread pool, with the same token given to Task.Run and to
                // the reader.
                items = await Task.Run(() => FileListReader.Read(strFolder, cancel.Token), cancel.Token);
            }
            catch (Exception e1)
            {
                // 一覧を読めなかったことを一覧の場所に出す
                if (!cancel.IsCancellationRequested)
                {
                    // After a cancellation nothing is changed, because a newer load owns the list.
                    m_files = new List<FileItem>();
                    m_listError = e1;
                    ShowListError();
                }

                return;
            }

            if (cancel.IsCancellationRequested)
            {
                return;
            }

            // A fresh list takes the current sort column and direction.
            items.Sort(FileListReader.Comparer(m_strSortKey, m_bSortDescending));
            m_files = items;
            FileList.ItemsSource = items;
            // Scrolled to the top once more after layout settles, but only if this list is still
            // the one bound.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ScrollViewer s = FindVisualChild<ScrollViewer>(FileList);
                if (s != null && ReferenceEquals(FileList.ItemsSource, items))
                {
                    s.ScrollToTop();
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            UpdateStatus();

            // 所有者は一覧を出したあとで順に読み込む
            if (FADConfig.fadConval.OwnerSettingDisplay)
            {
                // Owners are read one by one in the background, and each result is posted to the
                // UI thread at Background priority, so the list is usable while owners fill in.
                // Cancellation ends the loop at the next item; the OperationCanceledException from
                // Task.Run is ignored.
                try
                {
                    await Task.Run(() =>
                    {
                        foreach (FileItem item in items)
                        {
                            if (cancel.IsCancellationRequested)
                            {
                                return;
                            }

                            string owner = FileListReader.ReadOwner(item);
                            Dispatcher.BeginInvoke(new Action(() => item.Owner = owner),
                                System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }, cancel.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// 一覧で選んだ項目の ACL を出す。未選択ならフォルダの ACL に戻す。
        /// 変更待ちがあって移動をやめたときは選択を戻す。
        /// </summary>
        private async void OnFileSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while this handler itself puts the selection back.
            if (m_bRevertingFile)
            {
                return;
            }

            FileItem item = FileList.SelectedItem as FileItem;
            if (item != null && ReferenceEquals(item, m_shownFile))
            {
                return;   // 同じ項目では画面を作り直さない
            }

            // The prompt is asked only when edits are pending. A refusal restores the item whose
            // ACL is shown, or else the item just deselected.
            bool bRevert = m_changes.HasPendingChanges && !await CanLeaveAsync();
            if (bRevert)
            {
                m_bRevertingFile = true;
                try
                {
                    FileList.SelectedItem = m_shownFile ?? (e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null);
                }
                finally
                {
                    m_bRevertingFile = false;
                }

                return;
            }

            // With no item the pane goes back to the ACL of the current folder.
            m_shownFile = item;
            if (item != null)
            {
                await ShowAclAsync(item.FullPath, item.IsDirectory);
            }
            else if (!string.IsNullOrEmpty(m_strCurrentPath))
            {
                await ShowAclAsync(m_strCurrentPath, true);
            }
        }

        private void OnFileMenuOpened(object sender, RoutedEventArgs e)
        {
            // Without a current folder the menu closes at once. Open is offered only for a folder
            // and rename only for a single selection; new folder, rename and delete are hidden in
            // batch mode.
            ContextMenu menu = (ContextMenu) sender;
            if (string.IsNullOrEmpty(m_strCurrentPath))
            {
                menu.IsOpen = false;
                return;
            }

            FileItem item = FileList.SelectedItem as FileItem;
            FileOpenMenu.Visibility = item != null && item.IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            // 一括モードではファイル操作を出さない
            Visibility batch = m_bBatchMode ? Visibility.Collapsed : Visibility.Visible;
            FileOpsSeparator.Visibility = batch;
            FileNewFolderMenu.Visibility = batch;
            FileRenameMenu.Visibility = !m_bBatchMode && item != null && FileList.SelectedItems.Count == 1
                ? Visibility.Visible : Visibility.Collapsed;
            FileDeleteMenu.Visibility = !m_bBatchMode && item != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnTreeMenuOpened(object sender, RoutedEventArgs e)
        {
            // The menu closes with no selection or with a node flagged IsPlaceholder. Explorer and
            // properties need a shell path; new folder also needs a real path, a node other than
            // the network root, and batch mode off; disconnect appears only inside a registered
            // place.
            if (!(FolderTree.SelectedItem is FolderNode node) || node.IsPlaceholder)
            {
                ((ContextMenu) sender).IsOpen = false;
                return;
            }

            Visibility usable = node.ShellPath != null ? Visibility.Visible : Visibility.Collapsed;
            TreeExplorerMenu.Visibility = usable;
            TreePropertiesMenu.Visibility = usable;
            TreeNewFolderMenu.Visibility = node.ShellPath != null && !node.IsNetworkRoot && !string.IsNullOrEmpty(node.FullPath)
                && !m_bBatchMode ? Visibility.Visible : Visibility.Collapsed;
            TreeConnectMenu.Visibility = Visibility.Visible;
            TreeDisconnectMenu.Visibility = RegisteredPlaceOf(node) != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>登録したネットワークの場所の表記を返す。登録した場所の中でなければ null</summary>
        private string RegisteredPlaceOf(FolderNode node)
        {
            if (node == null)
            {
                return null;
            }

            // A registered place node answers with its own name.
            if (node.IsNetworkPlace)
            {
                return node.Name;
            }

            string strPath = node.FullPath;
            if (string.IsNullOrEmpty(strPath) || !strPath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return null;   // UNC でない場所
            }

            string strMatch = null;
            // The longest registered prefix wins: with places "\\srv" and "\\srv\share", node
            // "\\srv\share\x" gives "\\srv\share". A match needs the exact path or a following
            // '\', so "\\srv2" does not match "\\srv".
            foreach (string nth in m_networkPlaces)
            {
                string strUnc = nth.TrimEnd('\\');
                if (strPath.Equals(strUnc, StringComparison.OrdinalIgnoreCase) || strPath.StartsWith(strUnc + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    if (strMatch == null || strUnc.Length > strMatch.Length)
                    {
                        strMatch = nth;   // 一番長く一致するもの
                    }
                }
            }

            return strMatch;
        }

        private async void OnFileOpenMenu(object sender, RoutedEventArgs e)
        {
            await OpenSelectedAsync();
        }

        private async void OnTreeRefresh(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>一覧で選んだ項目、未選択のときは現在のフォルダ</summary>
        private void SelectedOrCurrent(out string strPath, out bool IsDirectory)
        {
            // Decides the target of file-list shell actions: the selected item, or the current
            // folder as a directory when nothing is selected.
            FileItem item = FileList.SelectedItem as FileItem;
            if (item != null)
            {
                strPath = item.FullPath;
                IsDirectory = item.IsDirectory;
            }
            else
            {
                strPath = m_strCurrentPath;
                IsDirectory = true;
            }
        }

        private void OnFileExplorer(object sender, RoutedEventArgs e)
        {
            SelectedOrCurrent(out string strPath, out bool IsDirectory);
            // Shell failures are logged under the given name and shown as a warning.
            RunShell("ShellActionForFileList", () => ShellOperations.OpenInExplorer(strPath, IsDirectory));
        }

        private void OnFileProperties(object sender, RoutedEventArgs e)
        {
            SelectedOrCurrent(out string strPath, out _);
            // The properties dialog gets this window's handle as its owner.
            RunShell("ShellActionForFileList", () => ShellOperations.ShowProperties(new WindowInteropHelper(this).Handle, strPath));
        }

        private void OnTreeExplorer(object sender, RoutedEventArgs e)
        {
            if (FolderTree.SelectedItem is FolderNode node && node.ShellPath != null)
            {
                RunShell("ShellActionForTree", () => ShellOperations.OpenInExplorer(node.ShellPath, true));
            }
        }

        private void OnTreeProperties(object sender, RoutedEventArgs e)
        {
            if (FolderTree.SelectedItem is FolderNode node && node.ShellPath != null)
            {
                RunShell("ShellActionForTree", () => ShellOperations.ShowProperties(new WindowInteropHelper(this).Handle, node.ShellPath));
            }
        }

        /// <summary>
        /// Returns false after logging and showing any exception, so callers refresh only after
        /// success.
        /// </summary>
        private bool RunShell(string strWhere, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e1)
            {
                FADLog.Error(strWhere, e1);
                MessageBox.Show(this, e1.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void AddNetworkRoots()
        {
            // Places come from configuration, or from null when no configuration is loaded.
            m_networkPlaces = NetworkPlaces.Load(FADConfig.fadConval != null ? FADConfig.fadConval.UNC : null);

            // The network root always exists; its children are produced by LoadNetworkPlaces.
            m_networkRoot = FolderNode.Virtual(M(102), LoadNetworkPlaces, null);   // 「ネットワーク」
            m_networkRoot.IsNetworkRoot = true;
            m_roots.Add(m_networkRoot);

            // A failure to detect domain membership is logged and treated as not joined, so only
            // the domain-servers root is left out.
            bool bJoined = false;
            try
            {
                bJoined = NetServers.IsThisPCJoinedToDomain;
            }
            catch (Exception e1)
            {
                FADLog.Error("", e1);
            }

            if (bJoined)
            {
                m_domainServersRoot = FolderNode.Virtual(NetworkPlaces.DomainServersText(), LoadDomainServers, null);
                m_roots.Add(m_domainServersRoot);
            }
        }

        /// <summary>登録したネットワークの場所をツリーの項目にする（サーバーなら共有一覧を持つ項目）</summary>
        private List<FolderNode> LoadNetworkPlaces()
        {
            List<FolderNode> nodes = new List<FolderNode>();
            // Walks a copy of the list. Server-only places such as "\\srv" become virtual nodes
            // that list shares; other entries become folder nodes for that path.
            foreach (string strPlace in m_networkPlaces.ToArray())
            {
                FolderNode node = NetworkPlaces.IsServer(strPlace) ? ServerNode(strPlace) : new FolderNode(strPlace, strPlace, false);
                node.IsNetworkPlace = true;
                nodes.Add(node);
            }

            return nodes;
        }

        private FolderNode ServerNode(string strServerPath)
        {
            // Cuts the leading "\\", so "\\srv" gives "srv", the name used for the share lookup.
            string strServer = strServerPath.Substring(2);
            return FolderNode.Virtual(strServerPath, () => LoadShares(strServerPath, strServer), strServerPath);
        }

        /// <summary>サーバーのディスク共有を読む。サーバーが見つからなければ知らせる</summary>
        private List<FolderNode> LoadShares(string strServerPath, string strServer)
        {
            List<FolderNode> shares = new List<FolderNode>();
            try
            {
                // A missing server gives an empty list and a warning posted through the dispatcher
                // rather than shown directly. Each disk share becomes a node: server "\\srv" and
                // share "data" give "\\srv\data". Other errors are logged and the list ends with
                // what was gathered.
                if (!NetServers.Exists(strServer))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                        MessageBox.Show(this, M(349) + strServer + ")", Title, MessageBoxButton.OK, MessageBoxImage.Warning)));
                    return shares;
                }

                foreach (string strShare in NetworkPlaces.DiskShares(strServer))
                {
                    shares.Add(new FolderNode(strShare, strServerPath + "\\" + strShare, false));
                }
            }
            catch (Exception e1)
            {
                FADLog.Error("ListTreeTop_MyNetworkComputer", e1);
            }

            return shares;
        }

        private List<FolderNode> LoadDomainServers()
        {
            List<FolderNode> servers = new List<FolderNode>();
            foreach (string strServer in NetworkPlaces.DomainServers())
            {
                servers.Add(ServerNode("\\\\" + strServer));
            }

            // An empty domain list is reported, and the empty result still becomes the root's
            // children.
            if (servers.Count == 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    MessageBox.Show(this, M(10280), Title, MessageBoxButton.OK, MessageBoxImage.Information)));
            }

            return servers;
        }

        /// <summary>登録したネットワークの場所を設定と設定ファイルに保存する</summary>
        private void SaveNetworkPlaces()
        {
            // Written to two places: the configuration (when loaded) and the separate places file.
            // A failed file write names the file and the error, while the configuration save has
            // already happened.
            if (FADConfig.fadConval != null)
            {
                FADConfig.fadConval.UNC.Clear();
                FADConfig.fadConval.UNC.AddRange(m_networkPlaces);
                ConfigStore.Save(this);
            }

            try
            {
                NetworkPlaces.SaveSettingsFile(m_networkPlaces);
            }
            catch (Exception e1)
            {
                string strMessage = M(345) + NetworkPlacesFile.FullPath + Environment.NewLine + Environment.NewLine + M(346) + e1.Message;
                FADLog.Error(strMessage, e1);
                MessageBox.Show(this, strMessage, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>ネットワークの場所を入力して登録する</summary>
        private async void OnNetworkConnect(object sender, RoutedEventArgs e)
        {
            // Ask returns null on cancel.
            NetworkConnectWindow window = NetworkConnectWindow.Ask(this);
            if (window == null || m_networkRoot == null)
            {
                return;   // キャンセル
            }

            // The place is added, saved, logged and the network root reloaded; the new child with
            // exactly that name is then selected, which goes through OnFolderSelected and its
            // leave prompt.
            m_networkPlaces.Add(window.Place);
            SaveNetworkPlaces();
            FADEventLog.WriteEventLog(510, Messages.Message(1203) + window.Place, window.Place);
            m_networkRoot.IsExpanded = true;
            await m_networkRoot.ReloadAsync();
            foreach (FolderNode item in m_networkRoot.Children)
            {
                if (item.Name == window.Place)
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }

        private async void OnNetworkDisconnect(object sender, RoutedEventArgs e)
        {
            // Works for the registered place itself or any folder under it. The leave prompt is
            // asked only when the selected node has a path, and the registered string is removed
            // as it was stored.
            FolderNode node = FolderTree.SelectedItem as FolderNode;
            string strPlace = RegisteredPlaceOf(node);
            if (strPlace == null || m_networkRoot == null)
            {
                MessageBox.Show(this, M(350), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (node.FullPath != null && !await CanLeaveAsync())
            {
                return;
            }

            m_networkPlaces.Remove(strPlace);
            SaveNetworkPlaces();
            FADEventLog.WriteEventLog(520, Messages.Message(1203) + strPlace, strPlace);
            await m_networkRoot.ReloadAsync();
        }

        /// <summary>
        /// 一括モード中はファイル操作をさせない
        /// </summary>
        private bool CheckNotBatch()
        {
            // Shared guard of the file operations; in batch mode it explains the refusal and
            // returns false.
            if (m_bBatchMode)
            {
                MessageBox.Show(this, M(10513), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        private async void OnFileNewFolder(object sender, RoutedEventArgs e)
        {
            // Suggests a free name from FileOperationRules and validates input with CheckName
            // against the folder; the list is refreshed only if creation succeeded.
            string strFolder = m_strCurrentPath;
            if (string.IsNullOrEmpty(strFolder) || !CheckNotBatch())
            {
                return;
            }

            string strName = NameInputWindow.Ask(this, M(10504).TrimEnd('.'),
                FileOperationRules.NewFolderName(strFolder),
                s => FileOperationRules.CheckName(s, strFolder, null));
            if (strName != null && RunShell("FileOperationForFileList", () => ShellOperations.CreateFolder(strFolder, strName)))
            {
                await RefreshAsync();
            }
        }

        private async void OnFileRename(object sender, RoutedEventArgs e)
        {
            if (!(FileList.SelectedItem is FileItem item) || !CheckNotBatch())
            {
                return;
            }

            // Trailing backslashes are trimmed so folder and name split correctly. The old name
            // goes to CheckName so keeping it is not reported, and an unchanged name does nothing.
            string strFolder = Path.GetDirectoryName(item.FullPath.TrimEnd('\\'));
            string strOld = Path.GetFileName(item.FullPath.TrimEnd('\\'));
            string strName = NameInputWindow.Ask(this, M(10505).TrimEnd('.'), strOld,
                s => FileOperationRules.CheckName(s, strFolder, strOld));
            if (strName != null && strName != strOld
                && RunShell("FileOperationForFileList", () => ShellOperations.Rename(item.FullPath, item.IsDirectory, strName)))
            {
                await RefreshAsync();
            }
        }

        private async void OnFileDelete(object sender, RoutedEventArgs e)
        {
            if (!(FileList.SelectedItem is FileItem item) || !CheckNotBatch())
            {
                return;
            }

            // All selected items are deleted together, while the network check uses the primary
            // selected item only.
            List<string> paths = new List<string>();
            foreach (object selected in FileList.SelectedItems)
            {
                if (selected is FileItem nth)
                {
                    paths.Add(nth.FullPath);
                }
            }

            bool IsNetwork = FileOperationRules.IsNetworkPath(item.FullPath);
            string strMessage = FileOperationRules.DeleteMessage(paths, IsNetwork);
            // Confirmed here first; the shell delete gets a callback for any further confirmation
            // it asks for.
            if (!RemoveConfirmWindow.Ask(this, strMessage, M(10512), null))
            {
                return;
            }

            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            RunShell("FileOperationForFileList", () => ShellOperations.Delete(hWnd, paths, IsNetwork,
                s => RemoveConfirmWindow.Ask(this, s, M(10512), null)));
            // Refreshes whether or not the delete succeeded, because part of the selection may
            // already be gone.
            await RefreshAsync();
        }

        private async void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 項目の上でのダブルクリックだけに反応する
            if (!(e.OriginalSource is DependencyObject source)
                || ItemsControl.ContainerFromElement(FileList, source) == null)
            {
                return;
            }

            await OpenSelectedAsync();
        }

        private async void OnFileListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await OpenSelectedAsync();
            }
        }

        private async Task OpenSelectedAsync()
        {
            FileItem item = FileList.SelectedItem as FileItem;
            // Only folders are opened, and only after the leave prompt; Enter or double-click on a
            // file does nothing.
            if (item == null || !item.IsDirectory || !await CanLeaveAsync())
            {
                return;
            }

            await NavigateAsync(item.FullPath);
        }

        /// <summary>列見出しのクリックで並び替える（同じ列なら昇順/降順を切り替える）</summary>
        private void OnFileListHeaderClick(object sender, RoutedEventArgs e)
        {
            // The same column flips direction and a new column starts ascending: Name ascending,
            // click Name gives descending, then click Size gives Size ascending.
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (!(header?.Tag is string key))
            {
                return;
            }

            m_bSortDescending = key == m_strSortKey ? !m_bSortDescending : false;
            m_strSortKey = key;
            UpdateSortArrows();
            FileItem selected = FileList.SelectedItem as FileItem;
            // A sorted copy replaces the bound list, and the selected item is put back and
            // scrolled into view.
            List<FileItem> sorted = new List<FileItem>(m_files);
            sorted.Sort(FileListReader.Comparer(m_strSortKey, m_bSortDescending));
            m_files = sorted;
            FileList.ItemsSource = sorted;
            if (selected != null)
            {
                FileList.SelectedItem = selected;
                FileList.ScrollIntoView(selected);
            }
        }

        /// <summary>並び替え中の列見出しに矢印を付ける</summary>
        private void UpdateSortArrows()
        {
            foreach (GridViewColumn column in ((GridView) FileList.View).Columns)
            {
                if (column.Header is GridViewColumnHeader header && header.Tag is string key)
                {
                    // An existing arrow is removed by cutting at the last space, but only when the
                    // text ends with one: "Name ▲" becomes "Name" and then gets " ▼" if sorted
                    // descending. Headers with a space but no arrow keep their text.
                    string text = header.Content as string ?? "";
                    int arrow = text.LastIndexOf(' ');
                    if (arrow >= 0)
                    {
                        // 付いている矢印を外す
                        if (text.EndsWith("▲") || text.EndsWith("▼"))
                        {
                            text = text.Substring(0, arrow);
                        }
                    }

                    header.Content = key == m_strSortKey
                        ? text + (m_bSortDescending ? " ▼" : " ▲")
                        : text;
                }
            }
        }

        /// <summary>保存しておいた区切りの位置を戻す</summary>
        private void ApplyLayout()
        {
            // List and ACL rows share the height as stars: a ratio of 0.6 gives 0.6* and 0.4*.
            TreeColumn.Width = new GridLength(m_layout.TreeWidth);
            FileListRow.Height = new GridLength(m_layout.FileListRatio, GridUnitType.Star);
            AclRow.Height = new GridLength(1 - m_layout.FileListRatio, GridUnitType.Star);
        }

        private void OnSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SaveLayout();
        }

        private void SaveLayout()
        {
            // Called when a splitter drag ends and when the window really closes.
            m_layout.TreeWidth = TreeColumn.ActualWidth;
            double nListHeight = FileListRow.ActualHeight;
            double nAclHeight = AclRow.ActualHeight;
            if (nListHeight + nAclHeight > 0)
            {
                // The ratio is clamped to 0.15..0.85: 300 list and 100 ACL pixels give 0.75, 950
                // and 50 give 0.85. Skipped when both heights are zero.
                m_layout.FileListRatio = Math.Min(0.85, Math.Max(0.15, nListHeight / (nListHeight + nAclHeight)));
            }

            m_layout.MainWindowRect = LayoutSettings.RectOf(this);
            // LastPath keeps its earlier value while the start path is being kept.
            if (!string.IsNullOrEmpty(m_strCurrentPath) && !m_bKeepNetworkPath)
            {
                m_layout.LastPath = m_strCurrentPath;
            }

            m_layout.RecentFolders = m_history.RecentText;
            m_layout.Save();
        }

        /// <summary>
        /// ACL 編集ペインを指定された場所の編集素材に作り替える。読み込みは別スレッドで行う。
        /// </summary>
        private async Task ShowAclAsync(string strPath, bool IsDirectory)
        {
            // Cancelling only marks the older load; its result is dropped after Load returns.
            if (m_aclCancel != null)
            {
                m_aclCancel.Cancel();
            }

            CancellationTokenSource cancel = new CancellationTokenSource();
            m_aclCancel = cancel;

            SetSession(null);   // 作り替える前に前の素材を外す
            // The target and pending UI change at once, before loading starts.
            m_strAclTarget = strPath;
            UpdatePendingUi();
            StatusText.Text = M(10930);

            try
            {
                // In batch mode the session reads and records against the batch root.
                PermissionEditSession session = new PermissionEditSession(strPath, IsDirectory,
                    m_bBatchMode ? m_batchRoot : null);
                // Load runs on the thread pool; the token only stops a task that has not started,
                // so a started Load finishes and its session is discarded.
                await Task.Run(() => session.Load(), cancel.Token);
                if (cancel.IsCancellationRequested)
                {
                    return;   // 別の読み込みが始まっている
                }

                SetSession(session);
                UpdateStatus();
            }
            catch (Exception e1)
            {
                // Errors of a superseded load are dropped; otherwise the grid is emptied and the
                // error shown.
                if (!cancel.IsCancellationRequested)
                {
                    AceGrid.ItemsSource = null;
                    StatusText.Text = ErrorText.Of(e1);
                }
            }
        }

        /// <summary>
        /// ACL 編集ペインの表示対象を切り替える。前の素材の変更通知は外す
        /// </summary>
        private void SetSession(PermissionEditSession session)
        {
            // The old session is unsubscribed so it can no longer refresh the pane. ApplyRunner
            // makes the new session run its apply through ReplaceChildWindow.RunApplyAsync, with
            // this window as owner.
            if (m_session != null)
            {
                m_session.PendingChanged -= OnSessionChanged;
            }

            m_session = session;
            m_changes = (IPendingChanges) session ?? ReadOnlyChanges.Instance;
            if (session != null)
            {
                session.PendingChanged += OnSessionChanged;
                session.ApplyRunner = (strPath, work) => ReplaceChildWindow.RunApplyAsync(this, strPath, work);
            }

            RefreshRows();
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            // Session changes are handled later on the dispatcher at Background priority; in batch
            // mode the tree marks are refreshed as well.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshRows();
                if (m_bBatchMode)
                {
                    RefreshBatchMarks();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshRows()
        {
            // Rebinds the grid, and the Windows-style grid when shown, and sets the inherit box
            // without triggering OnInheritChanged. The box is disabled with a reason when nothing
            // is loaded.
            AceGrid.ItemsSource = m_session?.Rows;
            if (m_bExplorerView)
            {
                RefreshExplorerRows();
            }

            if (m_session != null)
            {
                SetInheritCheck(m_session.IsInheriting);
            }

            SetEnabledHint(InheritCheck, m_session != null, M(10920), M(11133));
            UpdatePendingUi();
        }

        private void UpdateStatus()
        {
            // 一覧が読めなかったときはそのエラーを出す
            if (m_listError != null)
            {
                ShowListError();
                return;
            }

            // Counts use group separators of the display culture; without a session only the file
            // count is shown.
            int nAccounts = m_session != null ? m_session.Rows.Count : 0;
            StatusText.Text = m_session != null
                ? string.Format(M(10932), m_files.Count.ToString("#,0", FADLanguages.DisplayCulture), nAccounts.ToString("#,0", FADLanguages.DisplayCulture))
                : string.Format(M(10931), m_files.Count.ToString("#,0", FADLanguages.DisplayCulture));
        }

        private void ShowListError()
        {
            // The error goes both to the status bar and into the list area.
            string strMessage = ErrorText.Of(m_listError);
            StatusText.Text = strMessage;
            FileListErrorText.Text = strMessage;
            FileListErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>変更待ちの状態に合わせて、所有者・反映/破棄ボタン・対象表示・タイトルを直す</summary>
        private void UpdatePendingUi()
        {
            // Owner label and button show only when the session has an owner.
            bool IsPending = m_changes.HasPendingChanges;
            bool IsOwner = m_session != null && m_session.Owner != null;
            OwnerText.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
            ChangeOwnerButton.Visibility = IsOwner ? Visibility.Visible : Visibility.Collapsed;
            if (IsOwner)
            {
                // A pending owner is shown with a "●" mark, and its tooltip compares it with the
                // current owner.
                bool bOwnerPending = m_session.PendingOwner != null;
                string strOwner = Messages.Message(10618) + " ";   // 所有者
                OwnerText.Text = strOwner + (bOwnerPending ? m_session.PendingOwnerDisplay + " ●" : m_session.OwnerDisplay);
                OwnerText.ToolTip = bOwnerPending
                    ? string.Format(M(10933), strOwner + m_session.PendingOwnerDisplay, m_session.OwnerDisplay)
                    : strOwner + m_session.OwnerDisplay;
            }

            // Batch differences enable Discard even with no pending edits, because DiscardChanges
            // can clear the recorded batch folder.
            bool IsBatchDiff = m_bBatchMode && m_session != null && m_session.HasBatchDiff;
            if (m_bBatchMode)
            {
                ChangeOwnerButton.Visibility = Visibility.Collapsed;   // 一括モードでは所有者変更をさせない
            }

            ApplyButton.IsEnabled = IsPending;
            ShowPendingLook(IsPending);
            SetEnabledHint(DiscardButton, IsPending || IsBatchDiff, M(10795), M(11129));
            SetEnabledHint(ReplaceChildButton, m_session != null && m_session.IsDirectory, M(11111) + Environment.NewLine + Environment.NewLine + M(10301), M(11130));

            // The visible target is shortened to 72 characters by ShortPath, and the tooltip keeps
            // the full path.
            string strTarget = string.Format(M(10934), m_strAclTarget);
            AclTargetText.Text = (IsPending ? "● " : "") + string.Format(M(10934), ShortPath(m_strAclTarget, 72))
                               + (IsBatchDiff ? "　" + Messages.Message(374) : "");
            AclTargetText.ToolTip = strTarget;
            // The title follows the pending state through m_bTitlePending.
            m_bTitlePending = IsPending;
            UpdateTitle();
        }

        /// <summary>
        /// 管理者として再起動する操作を用意する。管理者でないときは、権限不足のメッセージが出たら再起動ボタンを出す。
        /// </summary>
        private void SetupRelaunch()
        {
            // The administrator relaunch menu is hidden for administrators, and the status watcher
            // below is only hooked for others.
            bool bAdmin = Licence.IsAdministrator();
            AdminRelaunchText.Text = M(11046);
            AdminRelaunchButton.ToolTip = M(11047);
            AutomationProperties.SetName(AdminRelaunchButton, M(11046));
            RelaunchAdminMenu.Header = M(11046);
            RelaunchAdminMenu.ToolTip = M(11047);
            RelaunchAdminMenu.Visibility = bAdmin ? Visibility.Collapsed : Visibility.Visible;
            RelaunchUserMenu.Header = M(11049);
            if (bAdmin)
            {
                return;
            }

            // Every change of the status text is checked: the relaunch button appears when the
            // text starts with either of two message texts, or contains "unauthorized" in any
            // case, and hides otherwise.
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(StatusText, (s, e) =>
            {
                string strText = StatusText.Text ?? "";
                bool bNeedAdmin = strText.StartsWith(M(10417), StringComparison.Ordinal)
                    || strText.StartsWith(M(1150), StringComparison.Ordinal)
                    || strText.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0;
                AdminRelaunchButton.Visibility = bNeedAdmin ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private async void OnRelaunchAdmin(object sender, RoutedEventArgs e)
        {
            if (Licence.IsAdministrator() || !await CanLeaveAsync())
            {
                return;
            }

            // The relaunch is handed the current folder.
            var outcome = Relaunch.AsAdministrator(this, m_strCurrentPath, out string strDetail);
            FinishRelaunch(outcome, strDetail, 11048);
        }

        private async void OnRelaunchUser(object sender, RoutedEventArgs e)
        {
            await RelaunchOtherUserAsync(false);
        }

        private async void OnRelaunchNetOnly(object sender, RoutedEventArgs e)
        {
            await RelaunchOtherUserAsync(true);
        }

        private async Task RelaunchOtherUserAsync(bool IsNetOnly)
        {
            if (!await CanLeaveAsync())
            {
                return;
            }

            var outcome = Relaunch.AsOtherUser(this, m_strCurrentPath, IsNetOnly, M(11051),
                IsNetOnly ? M(11053) : M(11052), out string strDetail);
            FinishRelaunch(outcome, strDetail, 11054);
        }

        /// <summary>再起動の共通の終了処理（成功なら閉じ、失敗のときだけエラーを出す）</summary>
        private void FinishRelaunch(Relaunch.Outcome outcome, string strError, int nErrorMessage)
        {
            // Completed closes this window without another pending-changes prompt; Failed shows
            // the detail; any other outcome does nothing.
            if (outcome == Relaunch.Outcome.Completed)
            {
                m_bCloseConfirmed = true;
                Close();
            }
            else if (outcome == Relaunch.Outcome.Failed)
            {
                MessageBox.Show(this, string.Format(M(nErrorMessage), strError), AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnExitMenu(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ------------------------------------------------------------------ 画面の倍率

        private static readonly int[] ZoomSteps = ZoomBar.Steps;

        /// <summary>
        /// 次の段の倍率（段に無い値のときは 100 からたどる）
        /// </summary>
        private static int StepZoom(int nNow, int nDirection)
        {
            // An unknown current value is treated as 100 before stepping, and the result is
            // clamped to the first and last steps, so stepping past either end returns that end.
            int nIndex = Array.IndexOf(ZoomSteps, nNow);
            if (nIndex < 0)
            {
                nIndex = Array.IndexOf(ZoomSteps, 100);
            }

            return ZoomSteps[Math.Max(0, Math.Min(ZoomSteps.Length - 1, nIndex + nDirection))];
        }

        /// <summary>
        /// 画面の倍率を適用する。倍率のバー自体は拡大しない。
        /// </summary>
        private void ApplyZoom(int nPercent)
        {
            // Values outside the step list fall back to 100.
            if (Array.IndexOf(ZoomSteps, nPercent) < 0)
            {
                nPercent = 100;
            }

            double nScale = nPercent / 100.0;
            // At 100 the identity transform is used instead of a 1:1 scale.
            RootPanel.LayoutTransform = nPercent == 100 ? Transform.Identity : new ScaleTransform(nScale, nScale);
            // The zoom bar is created once, and its Changed event routes to SetZoom.
            if (m_zoomBar == null)
            {
                m_zoomBar = new ZoomBar(ZoomSteps[0], ZoomSteps[ZoomSteps.Length - 1]);
                m_zoomBar.Changed += n => SetZoom(n);
                ZoomBarHost.Child = m_zoomBar;
            }

            // At 125 the panel scales by 1.25 and the bar host by 0.8, since 1.25 × 0.8 = 1.
            m_zoomBar.Show(nPercent);
            ZoomButtonText.Text = nPercent.ToString() + "%";
            AutomationProperties.SetName(ZoomButton, ZoomName() + " " + nPercent.ToString() + "%");

            // 倍率のバーは拡大を打ち消して元の大きさのまま出す
            ZoomBarHost.LayoutTransform = nPercent == 100 ? Transform.Identity : new ScaleTransform(1 / nScale, 1 / nScale);
        }

        private string ZoomHeader()
        {
            return MenuText(11027) + " (" + m_layout.Zoom.ToString() + "%)";
        }

        /// <summary>倍率を変えて保存する</summary>
        private void SetZoom(int nPercent)
        {
            // Unchanged values do nothing. Otherwise the value is saved before it is applied, and
            // the menu header and status text show it.
            if (nPercent == m_layout.Zoom)
            {
                return;
            }

            m_layout.Zoom = nPercent;
            m_layout.Save();
            ApplyZoom(nPercent);
            ZoomMenu.Header = ZoomHeader();
            StatusText.Text = ZoomName() + ": " + nPercent.ToString() + "%";
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms one step per event and is marked handled, so the list under the
            // pointer does not scroll.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                SetZoom(StepZoom(m_layout.Zoom, e.Delta > 0 ? 1 : -1));
            }
        }

        private static string ZoomName()
        {
            return AccessKeyText.Strip(Messages.Message(11027));
        }

        private void OnZoomButtonMenuOpened(object sender, RoutedEventArgs e)
        {
            FillZoomItems(ZoomButtonMenu.Items);
        }

        private void FillZoomItems(ItemCollection items)
        {
            ZoomBar.FillMenu(items, m_layout.Zoom, SetZoom);
        }

        private void OnZoomMenuOpened(object sender, RoutedEventArgs e)
        {
            // Rebuilt on each open with the current value ticked; only the 100 entry shows the
            // Ctrl+0 shortcut.
            ZoomMenu.Items.Clear();
            foreach (int nPercent in ZoomSteps)
            {
                MenuItem item = new MenuItem { Header = nPercent.ToString() + "%", IsCheckable = true, IsChecked = nPercent == m_layout.Zoom, Tag = nPercent };
                if (nPercent == 100)
                {
                    item.InputGestureText = "Ctrl+0";
                }

                item.Click += (s, args) => SetZoom((int) ((MenuItem) s).Tag);
                ZoomMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// ACL 表の ○/× 表示モードを切り替える。
        /// </summary>
        private void ShowCheckBoxView(bool IsOn)
        {
            // Check-box mode replaces the single access column with six rights columns sharing
            // width equally, with wrapping headers.
            FADLog.Info("ACL check box view: " + (IsOn ? "on" : "off"));
            m_bCheckBoxView = IsOn;
            AceAccessColumn.Visibility = IsOn ? Visibility.Collapsed : Visibility.Visible;
            foreach (DataGridColumn column in new DataGridColumn[] { AceFullColumn, AceModifyColumn, AceReadExecuteColumn,
                                                                     AceReadColumn, AceWriteColumn, AceSpecialColumn })
            {
                column.Visibility = IsOn ? Visibility.Visible : Visibility.Collapsed;
                if (IsOn)
                {
                    column.HeaderTemplate = (DataTemplate) FindResource("WrapHeaderTemplate");   // 列見出しを折り返し表示に
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                }
            }

            if (IsOn)
            {
                FitCheckBoxColumns();
            }
        }

        /// <summary>
        /// 折り返し表示の列見出しの最小幅を、一番広い一語に合わせて決める。
        /// </summary>
        private void FitCheckBoxColumns()
        {
            // The minimum width is the widest header word plus 40, at least 64: a widest word of
            // 52 gives 92. Headers with kana or kanji are not split into words, so they get 64 and
            // wrap.
            foreach (DataGridColumn column in new DataGridColumn[] { AceFullColumn, AceModifyColumn, AceReadExecuteColumn,
                                                                     AceReadColumn, AceWriteColumn, AceSpecialColumn })
            {
                string strHeader = Convert.ToString(column.Header) ?? "";
                double nWidest = 0;
                if (IsSpacedText(strHeader))
                {
                    foreach (string nth in strHeader.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        nWidest = Math.Max(nWidest, MeasureHeaderText(nth));
                    }
                }

                column.MinWidth = Math.Max(64, Math.Ceiling(nWidest + 40));
            }
        }

        /// <summary>空白で語に分けられる文字列か（かな・漢字を含むなら false）</summary>
        private static bool IsSpacedText(string strText)
        {
            // Hiragana and katakana (U+3040 to U+30FF) and common CJK ideographs (U+4E00 to
            // U+9FFF) count as not splittable; an empty string also returns false.
            foreach (char c in strText)
            {
                if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u4E00' && c <= '\u9FFF'))
                {
                    return false;
                }
            }

            return strText.Length > 0;
        }

        /// <summary>
        /// ACL を Windows の標準画面に合わせた表で表示するかを切り替える。
        /// </summary>
        private void ShowAclView(bool IsExplorer)
        {
            // Swaps which grid is visible; the Windows-style grid is rebuilt each time it is
            // shown.
            m_bExplorerView = IsExplorer;
            AceGrid.Visibility = IsExplorer ? Visibility.Collapsed : Visibility.Visible;
            ExplorerGrid.Visibility = IsExplorer ? Visibility.Visible : Visibility.Collapsed;
            if (IsExplorer)
            {
                RefreshExplorerRows();
            }
        }

        private void RefreshExplorerRows()
        {
            // Explorer rows are built anew from the session rows each time.
            ExplorerGrid.ItemsSource = m_session != null
                ? ExplorerRowView.Build(m_session.Rows, m_session.IsDirectory)
                : null;
        }

        private void ShowAclViewMode(AclViewMode mode)
        {
            // Both flags are set from one mode, so check boxes and the Windows view are never on
            // together, and then the combo is synced.
            ShowCheckBoxView(mode == AclViewMode.CheckBoxes);
            ShowAclView(mode == AclViewMode.Explorer);
            SyncAclViewCombo(false);
        }

        private AclViewMode CurrentAclViewMode
        {
            get
            {
                // When the flags are read back, the Windows view takes precedence over check
                // boxes.
                if (m_bExplorerView)
                {
                    return AclViewMode.Explorer;
                }

                return m_bCheckBoxView ? AclViewMode.CheckBoxes : AclViewMode.List;
            }
        }

        /// <summary>コンボの選択を現在の表示モードに合わせる</summary>
        private void SyncAclViewCombo(bool IsRefresh)
        {
            if (AclViewCombo == null)
            {
                return;
            }

            // The combo index is the enum value cast to int. Setting -1 first forces a selection
            // change even when the index stays the same, which rebuilds the shown text after
            // translation.
            m_bSettingAclView = true;
            try
            {
                if (IsRefresh)
                {
                    AclViewCombo.SelectedIndex = -1;
                }

                AclViewCombo.SelectedIndex = (int) CurrentAclViewMode;
            }
            finally
            {
                m_bSettingAclView = false;
            }
        }

        /// <summary>
        /// コンボで選んだ ACL の表示モードに切り替えて保存する。
        /// </summary>
        private void OnAclViewChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during programmatic sync and for an empty selection; choosing the mode
            // already shown does nothing.
            if (m_bSettingAclView || AclViewCombo == null || AclViewCombo.SelectedIndex < 0)
            {
                return;
            }

            AclViewMode mode = AclViewModes.FromIndex(AclViewCombo.SelectedIndex);
            if (mode == CurrentAclViewMode)
            {
                return;
            }

            // Saved before it is applied.
            SaveAclViewMode(mode);
            ShowAclViewMode(mode);
        }

        private void SaveAclViewMode(AclViewMode mode)
        {
            AclViewModes.To(mode, out bool IsCheckBox, out string strView);
            m_layout.AclCheckBox = IsCheckBox;
            m_layout.AclView = strView;
            m_layout.Save();
        }

        /// <summary>
        /// Windows の表示では編集できないので、編集操作のときは標準の表に切り替える。
        /// 切り替えたときは true。
        /// </summary>
        private bool EnsureWindowsView()
        {
            // Returns true when it switched. OnRemoveRow and OnEditEntry then stop, so their first
            // gesture only changes the view, while OnPickAccount carries on after switching.
            if (!m_bExplorerView)
            {
                return false;
            }

            SaveAclViewMode(AclViewMode.List);
            ShowAclViewMode(AclViewMode.List);
            StatusText.Text = M(11176);
            AceGrid.Focus();
            return true;
        }

        private void OnExplorerGridEdit(object sender, MouseButtonEventArgs e)
        {
            EnsureWindowsView();
        }

        private void OnExplorerGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete || e.Key == Key.Enter || e.Key == Key.F2)
            {
                e.Handled = true;
                EnsureWindowsView();
            }
        }

        /// <summary>
        /// 変更待ちの見た目（反映ボタンの件数と強調、破棄ボタンの枠、初回の点滅と読み上げ）。
        /// </summary>
        private void ShowPendingLook(bool IsPending)
        {
            // With a session the count is at least 1; without one it is 1 when pending, else 0.
            int nChangeCount = m_session != null ? Math.Max(1, m_session.ChangeCount) : (IsPending ? 1 : 0);
            // A very narrow pane shows only the count, e.g. "(3)", while pending and nothing
            // otherwise, in which case the text is collapsed; wider panes show the label with the
            // count.
            ApplyText.Text = m_bPaneVeryNarrow
                ? (IsPending ? "(" + nChangeCount.ToString() + ")" : "")
                : (IsPending
                    ? M(10794) + " (" + nChangeCount.ToString() + ")"
                    : M(10794));
            ApplyText.Visibility = ApplyText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            SetEnabledHint(ApplyButton, ApplyButton.IsEnabled, M(10793), M(11128));

            if (IsPending)
            {
                // Pending paints Apply with theme accent resources; clearing the values returns it
                // to its style.
                ApplyButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentFillColorDefaultBrush");
                ApplyButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            }
            else
            {
                ApplyButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                ApplyButton.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }

            DiscardButton.BorderThickness = new Thickness(IsPending ? 2 : 0);
            DiscardButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "AccentFillColorDefaultBrush");

            // 変更待ちになった時だけ点滅させる
            if (IsPending && !m_bPendingShown && SystemParameters.ClientAreaAnimation)
            {
                // Fades to 0.45 and back three times, 260 ms each way, only on the change from not
                // pending to pending and only when the system allows client-area animation.
                DoubleAnimation animation = new DoubleAnimation(1.0, 0.45, new Duration(TimeSpan.FromMilliseconds(260)))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(3)
                };
                ApplyButton.BeginAnimation(UIElement.OpacityProperty, animation);
            }

            // スクリーンリーダーにも変更待ちになったことを知らせる
            if (IsPending && !m_bPendingShown && m_session != null)
            {
                // Announced once per transition, with the count in the help text.
                AutomationProperties.SetHelpText(ApplyButton, string.Format(M(11034), nChangeCount));
                AutomationPeer peer = UIElementAutomationPeer.FromElement(ApplyText)
                    ?? UIElementAutomationPeer.CreatePeerForElement(ApplyText);
                peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }

            // Recorded last so the next call can detect a new transition.
            m_bPendingShown = IsPending;
        }

        /// <summary>選んでいる行に合わせて、削除・編集ボタンの使える/使えないと文言を直す</summary>
        private void UpdateEditEntryButton()
        {
            // Inherited rows cannot be removed; a row marked removed turns the button into restore
            // and cannot be edited; with no row selected, the tooltips add the reason.
            AceRow row = AceGrid.SelectedItem as AceRow;
            RemoveRowButton.IsEnabled = m_session != null && row != null && !row.IsInheritedRow;
            RemoveRowButton.ToolTip = row != null && row.IsInheritedRow ? M(10947)
                : (row != null && row.IsRemovedRow ? M(11063) : (row == null ? M(10900) + Environment.NewLine + Environment.NewLine + M(11131) : M(10900)));
            RemoveRowText.Text = row != null && row.IsRemovedRow ? MenuText(11062) : MenuText(11056);
            SetEnabledHint(EditEntryButton, row != null && !row.IsRemovedRow, M(11033), row == null ? M(11131) : M(11132));
        }

        /// <summary>ACL 表の右クリックメニューを選んでいる行に合わせる</summary>
        private void OnAceMenuOpened(object sender, RoutedEventArgs e)
        {
            // Mirrors the pane buttons for the selected row each time the menu opens.
            AceRow row = AceGrid.SelectedItem as AceRow;
            AceDetailsMenu.Header = MenuText(10923);
            SetEnabledHint(AceDetailsMenu, row != null && !row.IsRemovedRow, null, row == null ? M(11131) : M(11132));
            AceRemoveMenu.Header = row != null && row.IsRemovedRow ? MenuText(11062) : MenuText(11056);
            AceRemoveMenu.IsEnabled = m_session != null && row != null && !row.IsInheritedRow;
            AceRemoveMenu.ToolTip = row != null && row.IsInheritedRow ? M(10947)
                : (row == null ? M(10900) + Environment.NewLine + Environment.NewLine + M(11131) : M(10900));
            ToolTipService.SetShowOnDisabled(AceRemoveMenu, true);
        }

        // ------------------------------------------------------------------ ACL の反映

        private async void OnApply(object sender, RoutedEventArgs e)
        {
            await ApplyAsync();
        }

        /// <summary>
        /// 保留中の変更を書き込む。確認は <see cref="PermissionEditSession.ApplyAsync"/> が行う。
        /// システムフォルダへの書き込みは先に確認する。
        /// </summary>
        private async Task ApplyAsync()
        {
            PermissionEditSession session = m_session;   // 途中でフォルダが変わっても同じ素材を使う
            // Skipped during another apply or prompt, and when nothing is pending.
            if (m_bApplying || m_bAsking || session == null || !session.HasPendingChanges)
            {
                return;
            }

            // System folders need an extra confirmation naming the folder kind before anything is
            // written.
            string strKind = SystemFolders.Kind(session.Path);
            if (strKind != null && !RemoveConfirmWindow.Ask(this, string.Format(M(11031), session.Path, strKind), M(11032), M(10794)))
            {
                return;
            }

            // m_bApplying and the busy state cover the whole write and are cleared in finally.
            m_bApplying = true;
            SetBusy(true);
            try
            {
                StatusText.Text = M(10936);
                bool bApplied = await session.ApplyAsync();
                // The session's own summary is preferred; otherwise a success or failure text.
                StatusText.Text = session.LastApplySummary ?? (bApplied ? M(1091) : M(10937));
            }
            finally
            {
                SetBusy(false);
                m_bApplying = false;
            }
        }

        /// <summary>
        /// 書き込み中は画面を触れなくする。
        /// </summary>
        private void SetBusy(bool IsBusy)
        {
            // Disables the window's content rather than the window, and shows the wait cursor;
            // null returns the cursor to the default.
            if (Content is UIElement root)
            {
                root.IsEnabled = !IsBusy;
            }
            Cursor = IsBusy ? System.Windows.Input.Cursors.Wait : null;
        }

        private void OnDiscard(object sender, RoutedEventArgs e)
        {
            DiscardChanges();
        }

        private async void OnReplaceChild(object sender, RoutedEventArgs e)
        {
            await ReplaceChildAsync();
        }

        /// <summary>
        /// 子にまで ACL を置き換える
        /// </summary>
        private async Task ReplaceChildAsync()
        {
            // Works only for a folder with no pending edits; those must be applied first.
            PermissionEditSession session = m_session;
            if (m_bApplying || m_bAsking || session == null)
            {
                return;
            }

            if (!session.IsDirectory)
            {
                MessageBox.Show(this, Messages.Message(364), Title, MessageBoxButton.OK, MessageBoxImage.Information);   // フォルダにだけ使える
                return;
            }

            if (session.HasPendingChanges)
            {
                MessageBox.Show(this, Messages.Message(10732), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A batch session records the replacement instead of writing, without a licence check.
            if (session.IsBatch)
            {
                // 一括モードでは置き換えを記録するだけ
                if (MessageBox.Show(this, Messages.Message(1090), Messages.Message(11110),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        session.RecordBatchReplace();
                        StatusText.Text = Messages.Message(10773);
                    }
                    catch (Exception e1)
                    {
                        FADLog.Error("MainWindow.BatchReplace", e1);
                        MessageBox.Show(this, ErrorText.Of(e1), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                return;
            }

            if (!Licence.CheckOrNotify(LicensedOperation.Replace, this))
            {
                return;
            }

            // Run returns null when nothing was done; otherwise the folder's ACL is reloaded and
            // the summary shown.
            string strSummary = ReplaceChildWindow.Run(this, session.Path);
            if (strSummary != null)
            {
                await ShowAclAsync(session.Path, true);
                StatusText.Text = strSummary;
            }
        }

        // ------------------------------------------------------------------ 変更の破棄

        private void DiscardChanges()
        {
            // A batch session with recorded differences is handled first: after confirmation, with
            // Cancel as default, its batch folder is cleared. Pending edits of that session are
            // not discarded in this branch.
            if (m_session != null && m_session.IsBatch && m_session.HasBatchDiff)
            {
                if (MessageBox.Show(this, Messages.Message(10775), Title, MessageBoxButton.OKCancel,
                        MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    return;
                }

                try
                {
                    m_session.ClearBatchFolder();
                    StatusText.Text = M(10938);
                }
                catch (Exception e1)
                {
                    StatusText.Text = ErrorText.Of(e1);
                }

                return;
            }

            if (m_session == null || !m_session.HasPendingChanges)
            {
                return;
            }

            try
            {
                m_session.Discard();
                StatusText.Text = M(10938);
            }
            catch (Exception e1)
            {
                StatusText.Text = ErrorText.Of(e1);
            }
        }

        /// <summary>
        /// ユーザー・グループを選ぶ画面を開き、選んだものを ACL に追加する
        /// </summary>
        private void OnPickAccount(object sender, RoutedEventArgs e)
        {
            // Switches out of the Windows view first, then adds each picked name; a failure shows
            // a message for that name and the rest are still added.
            EnsureWindowsView();
            if (m_session == null)
            {
                return;
            }

            List<string> names = ObjectPicker.PickOrNotify(this, true);
            if (names == null)
            {
                return;   // キャンセル
            }

            foreach (string strName in names)
            {
                AddAccount(strName);
            }
        }

        /// <summary>
        /// ACL ペインの幅に合わせて、ボタンの並びと表示する文字を切り替える。
        /// </summary>
        private void OnPaneHeaderSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // The narrow threshold has hysteresis: entering narrow needs a width under 620,
            // leaving needs 660 or more, so at 640 the layout stays as it is.
            double nWidth = PaneCommands.ActualWidth;
            bool bVeryNarrow = PaneCommands2.Children.Contains(PaneRightGroup) ? nWidth < 660 : nWidth < 620;

            // 極端に狭いときは右側のボタン群を二段目に移す
            if (bVeryNarrow && !PaneCommands2.Children.Contains(PaneRightGroup))
            {
                // The inherit check moves into the title row after the change-owner button, and
                // the right-hand group into the second row.
                PaneCommands.Children.Remove(PaneRightGroup);
                PaneCommands.Children.Remove(InheritCheck);
                PaneCommands.Children.Remove(InheritSeparator);
                DockPanel.SetDock(InheritCheck, Dock.Right);
                InheritCheck.Margin = new Thickness(8, 0, 0, 0);
                PaneTitleRow.Children.Insert(PaneTitleRow.Children.IndexOf(ChangeOwnerButton) + 1, InheritCheck);
                DockPanel.SetDock(PaneRightGroup, Dock.Left);
                PaneCommands2.Children.Add(PaneRightGroup);
                PaneCommands2.Visibility = Visibility.Visible;
            }
            else if (!bVeryNarrow && PaneCommands2.Children.Contains(PaneRightGroup))
            {
                PaneCommands2.Children.Remove(PaneRightGroup);
                PaneTitleRow.Children.Remove(InheritCheck);
                DockPanel.SetDock(InheritCheck, Dock.Left);
                InheritCheck.Margin = new Thickness(0, 0, 4, 0);
                DockPanel.SetDock(PaneRightGroup, Dock.Right);
                PaneCommands.Children.Insert(0, InheritCheck);
                PaneCommands.Children.Insert(1, InheritSeparator);
                PaneCommands.Children.Add(PaneRightGroup);
                PaneCommands2.Visibility = Visibility.Collapsed;
            }

            // The apply label depends on narrowness, so it is redrawn only when that changes.
            if (m_bPaneVeryNarrow != bVeryNarrow)
            {
                m_bPaneVeryNarrow = bVeryNarrow;
                ShowPendingLook(m_session != null && m_session.HasPendingChanges);
            }

            // 幅に応じてボタンの文字を隠す
            Visibility nShow = nWidth < 980 ? Visibility.Collapsed : Visibility.Visible;
            // Labels hide below 980 (replace, discard) and below 820 (row buttons, view label); in
            // very narrow mode the owner text moves into the change-owner tooltip.
            Visibility nShowRight = nWidth < 820 ? Visibility.Collapsed : Visibility.Visible;
            ReplaceChildText.Visibility = nShow;
            DiscardText.Visibility = nShow;
            AddRowText.Visibility = nShowRight;
            RemoveRowText.Visibility = nShowRight;
            EditEntryText.Visibility = nShowRight;
            AclViewLabel.Visibility = nShowRight;
            ChangeOwnerText.Visibility = bVeryNarrow ? Visibility.Collapsed : Visibility.Visible;
            OwnerText.Visibility = bVeryNarrow ? Visibility.Collapsed : Visibility.Visible;
            ChangeOwnerButton.ToolTip = bVeryNarrow ? OwnerText.Text + Environment.NewLine + M(10922) : M(10922);
        }

        private static string ShortPath(string strPath, int nMax)
        {
            // Keeps two fifths at the start and the rest at the end: for nMax 72, head 28 and tail
            // 43 plus "…" make 72 characters.
            if (string.IsNullOrEmpty(strPath) || strPath.Length <= nMax)
            {
                return strPath;
            }

            int nHead = nMax * 2 / 5;
            int nTail = nMax - nHead - 1;
            return strPath.Substring(0, nHead) + "…" + strPath.Substring(strPath.Length - nTail);
        }

        /// <summary>
        /// アカウントを ACL に追加する。失敗したら理由を出す。
        /// </summary>
        private bool AddAccount(string strName)
        {
            // Rejects an empty name; errors from the session are shown and reported as false.
            if (m_session == null || strName == "")
            {
                return false;
            }

            try
            {
                m_session.AddAccount(strName);
                StatusText.Text = string.Format(M(10939), strName);
                return true;
            }
            catch (Exception e1)
            {
                MessageBox.Show(this, string.Format(M(10940), strName) + Environment.NewLine + Environment.NewLine + ErrorText.Of(e1), AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// 所有者の変更を保留中の変更として登録する。
        /// </summary>
        private void OnChangeOwner(object sender, RoutedEventArgs e)
        {
            if (m_session == null)
            {
                return;
            }

            if (!Licence.CheckOrNotify(LicensedOperation.OwnerChange, this))
            {
                return;
            }

            // The dialog starts from the pending owner, else the owner name, else the raw owner.
            string strNew = OwnerWindow.Ask(this, m_strAclTarget, m_session.PendingOwner ?? m_session.OwnerName ?? m_session.Owner);
            if (strNew == null)
            {
                return;   // キャンセル
            }

            try
            {
                // SetOwner returns false when no change was recorded, which gets its own message.
                if (m_session.SetOwner(strNew))
                {
                    StatusText.Text = string.Format(M(10941), m_session.PendingOwnerDisplay, m_session.OwnerDisplay);
                }
                else
                {
                    StatusText.Text = M(10942);
                }
            }
            catch (Exception e1)
            {
                MessageBox.Show(this, string.Format(M(10943), strNew) + Environment.NewLine + Environment.NewLine + ErrorText.Of(e1), AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnRemoveRow(object sender, RoutedEventArgs e)
        {
            if (EnsureWindowsView())
            {
                return;
            }

            RemoveSelectedRow();
        }

        private void OnEditEntry(object sender, RoutedEventArgs e)
        {
            if (EnsureWindowsView())
            {
                return;
            }

            OpenSelectedEntry();
        }

        /// <summary>
        /// ACL の行をダブルクリックしたら編集画面を開く（コンボボックスの上では開かない）
        /// </summary>
        private void OnAceGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignored on combo boxes inside cells and outside rows, such as on headers.
            if (!(e.OriginalSource is DependencyObject source) || FindParent<ComboBox>(source) != null
                || FindParent<DataGridRow>(source) == null)
            {
                return;
            }

            e.Handled = true;
            OpenSelectedEntry();
        }

        private void OnAceGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter without modifiers only; handling it at preview keeps the grid from moving to
            // the next row.
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            // コンボボックスでの Enter はそちらに任せる
            if (e.OriginalSource is DependencyObject source && FindParent<ComboBox>(source) != null)
            {
                return;
            }

            e.Handled = true;
            OpenSelectedEntry();
        }

        private void OpenSelectedEntry()
        {
            AceRow row = AceGrid.SelectedItem as AceRow;
            if (m_session == null || row == null)
            {
                StatusText.Text = M(10944);
                return;
            }

            string strName = row.Account;
            // Edit returns true after a change, and the message depends on whether the row still
            // has rights.
            if (AceEntryWindow.Edit(this, row, m_strAclTarget, m_session.IsDirectory))
            {
                StatusText.Text = row.HasNoRights
                    ? string.Format(M(10945), strName)
                    : string.Format(M(10946), strName);
            }
        }

        /// <summary>
        /// 行の読み上げ名を付け、削除予定の行は薄く見せる。
        /// </summary>
        private void OnAceGridLoadingRow(object sender, DataGridRowEventArgs e)
        {
            AceRow row = e.Row.Item as AceRow;
            // Rows are named by account plus pending text for screen readers. Removed rows fade to
            // 0.55 opacity, and other rows are set back to 1 in case the row object is reused.
            AutomationProperties.SetName(e.Row, row != null ? row.Account + (row.PendingText != "" ? " " + row.PendingText : "") : "");
            e.Row.Opacity = row != null && row.IsRemovedRow ? 0.55 : 1;
        }

        private void OnAceGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                RemoveSelectedRow();
            }
        }

        private void RemoveSelectedRow()
        {
            // Delete toggles: a removed row is restored, and inherited rows are refused.
            AceRow row = AceGrid.SelectedItem as AceRow;
            if (m_session == null || row == null)
            {
                return;
            }

            if (row.IsInheritedRow)
            {
                StatusText.Text = M(10947);   // 継承した行は削除できない
                return;
            }

            if (row.IsRemovedRow)
            {
                m_session.RestoreRow(row);
                StatusText.Text = string.Format(M(11070), row.Account);
                return;
            }

            m_session.RemoveRow(row);
            StatusText.Text = string.Format(M(10948), row.Account);
        }

        private void OnInheritChanged(object sender, RoutedEventArgs e)
        {
            if (m_bSettingInherit || m_session == null)
            {
                return;
            }

            // A check equal to the session state means the change came from the session and is
            // ignored.
            bool bWantInherit = InheritCheck.IsChecked == true;
            if (bWantInherit == m_session.IsInheriting)
            {
                return;
            }

            try
            {
                // Turning inheritance on needs the licence; on failure the box is unchecked again.
                if (bWantInherit)
                {
                    if (!Licence.CheckOrNotify(LicensedOperation.EnableInheritance, this))
                    {
                        SetInheritCheck(false);
                        return;
                    }

                    m_session.SetInheriting(true, false);
                    StatusText.Text = M(10949);
                    if (m_session.IsBatch)
                    {
                        StatusText.Text = Messages.Message(10773);
                    }
                }
                else
                {
                    // 継承を止めるときは、継承した行をコピーするか削除するかを聞く
                    InheritBlockWindow.Choice choice = InheritBlockWindow.Ask(this);
                    // Cancel puts the check back.
                    if (choice == InheritBlockWindow.Choice.Cancel)
                    {
                        SetInheritCheck(true);
                        return;
                    }

                    if (!Licence.CheckOrNotify(LicensedOperation.EnableInheritance, this))
                    {
                        SetInheritCheck(true);
                        return;
                    }

                    bool IsCopy = choice == InheritBlockWindow.Choice.Copy;
                    // Removing inherited entries when no explicit entries exist asks once more,
                    // with No as default.
                    if (!IsCopy && m_session.ExplicitCount == 0
                        && MessageBox.Show(this, M(10950), AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                               MessageBoxResult.No) != MessageBoxResult.Yes)
                    {
                        SetInheritCheck(true);
                        return;
                    }

                    m_session.SetInheriting(false, IsCopy);
                    StatusText.Text = IsCopy ? M(10951) : M(10952);
                    // For a batch session the status is overwritten with the batch text.
                    if (m_session.IsBatch)
                    {
                        StatusText.Text = Messages.Message(10773);
                    }
                }
            }
            catch (Exception e1)
            {
                FADLog.Error("MainWindow.OnInheritChanged", e1);
                // On error the box is reset from the session state.
                SetInheritCheck(m_session.IsInheriting);
                MessageBox.Show(this, ErrorText.Of(e1), AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>継承のチェックを、変更イベントを起こさずに設定する</summary>
        private void SetInheritCheck(bool IsChecked)
        {
            // The flag is cleared in finally, so OnInheritChanged never stays muted.
            m_bSettingInherit = true;
            try
            {
                InheritCheck.IsChecked = IsChecked;
            }
            finally
            {
                m_bSettingInherit = false;
            }
        }
    }
}
