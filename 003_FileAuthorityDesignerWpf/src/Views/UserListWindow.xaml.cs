/*
 * Collects search conditions from the window, turns them into a UserListSettings and runs a
 * UserListRun in the background under a BackgroundRun, which holds the busy and cancel state that
 * the button and input logic reads. While the search runs, progress callbacks pull only the
 * entries found since the last pull into m_rows and rebind the grid. When the run ends, the window
 * reports counts, may sort the rows, and, if the result carries a workbook, replaces the grid with
 * an XSheetView of it and moves to the result tab. Save writes that workbook to a chosen file, and
 * Open writes it to a file and opens it in the shell. The m_bClosed flag stops the awaited search
 * from touching the window after it has closed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// ユーザー一覧の画面。
    /// </summary>
    public partial class UserListWindow : Window
    {
        /// <summary>出力時のファイル名の頭</summary>
        private const string FILE_PREFIX = "UserList";

        /// <summary>
        /// Search runner state: Begin and End bracket each search, and UpdateButtons, ShowProgress
        /// and the save and open handlers read its IsBusy and CanCancel.
        /// </summary>
        private readonly BackgroundRun m_run;
        /// <summary>
        /// Computed once in the constructor from this PC's machine name; it is shown as the place
        /// name in local mode and passed into every search's settings.
        /// </summary>
        private readonly string m_strServerName_Fixed;

        /// <summary>結果一覧</summary>
        private readonly List<UserRow> m_rows = new List<UserRow>();

        /// <summary>一覧へ出した件数</summary>
        private int m_nShown;

        /// <summary>画面が閉じられたら、結果の描画を止める</summary>
        private bool m_bClosed;

        /// <summary>実行中の検索</summary>
        private UserListRun m_userList;

        /// <summary>結果</summary>
        private UserListResult m_result;

        /// <summary>検索した時に入力されていた値</summary>
        private string m_strSearchedWord = "";
        /// <summary>
        /// The word and place are captured when the search starts, so the event log written on open
        /// names what was searched even if the boxes were edited afterwards.
        /// </summary>
        private string m_strSearchedPlace = "";

        /// <summary>初期化中は Checked を無視</summary>
        private bool m_bInit = true;

        /// <summary>結果の表</summary>
        private XSheetView m_sheet;

        /// <summary>
        /// Private, so ShowFor is the way in. InitializeComponent must come first so SheetHost and
        /// the other controls exist, and m_run must exist before SetPlaceName and UpdateButtons
        /// read IsBusy.
        /// </summary>
        private UserListWindow()
        {
            InitializeComponent();
            SetupSheet();
            m_run = new BackgroundRun(this, new Button[] { CloseButton });
            // Disables the cancel button as soon as a cancel is requested, so it cannot be pressed
            // a second time while the run winds down.
            m_run.CancelRequested += delegate
            {
                CancelButton.IsEnabled = false;
                UserListStatusText.Text = M(10753);
            };

            // 画面の文言
            Title = M(FADDefine.MESSAGE_0000001055_UserList);
            ConditionTab.Header = M(11023);
            ResultTab.Header = M(11075);
            PlaceGroup.Header = M(1060);
            DomainRadio.Content = M(1061);
            LocalRadio.Content = M(1062);
            ComputerCheck.Content = M(1066);
            KeyGroup.Header = M(1253);
            AccountKeyRadio.Content = M(1254);
            DisplayKeyRadio.Content = M(1255);
            KindGroup.Header = M(1067);
            GroupCheck.Content = M(1068);
            UserCheck.Content = M(1069);
            OtherCheck.Content = M(1070);
            WellKnownCheck.Content = M(1071);
            OutputGroup.Header = M(401);
            PathCheck.Content = M(1072);
            DetailCheck.Content = M(1073);
            MatrixCheck.Content = M(411);
            MatrixCheck.ToolTip = M(10460);
            SearchWordLabel.Text = M(1065);
            FilterOULabel.Text = M(10082);
            MaxRowLabel.Text = M(1063);
            SearchButton.Content = M(1058);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            SaveButton.Content = M(403);
            OpenButton.Content = M(404);
            CloseButton.Content = M(1037);
            KindColumn.Header = M(313);
            AccountColumn.Header = M(1254);
            NameColumn.Header = M(354);
            DescriptionColumn.Header = M(1086);
            PathColumn.Header = M(1087);
            DisabledColumn.Header = M(10319);
            // A TextBlock is used as the header so that it can carry its own tooltip, which a
            // plain string header cannot.
            LastLogonColumn.Header = new TextBlock
            {
                Text = M(10333),
                ToolTip = M(11178)
            };

            // 読み上げソフトのために、見えているラベルを相手に渡す
            AutomationProperties.SetName(SearchWordBox, M(1065));
            AutomationProperties.SetName(FilterOUBox, M(10082));
            AutomationProperties.SetName(MaxRowBox, M(1063));
            AutomationProperties.SetName(PlaceNameBox, M(1060));
            AutomationProperties.SetName(AccountsGrid, M(FADDefine.MESSAGE_0000001055_UserList));
            // The progress bar gets the same accessible name as the grid.
            AutomationProperties.SetName(RunProgress, M(FADDefine.MESSAGE_0000001055_UserList));

            // この機のサーバー名
            m_strServerName_Fixed = NetServers.GetFixedName(
                AccountDirectory.ThisPCMachineName);

            // 初期値
            UserListPlaces place = UserListPlaces.Decide(
                NetServers.IsThisPCJoinedToDomain,
                m_strServerName_Fixed,
                AccountDirectory.ThisPCDomainName,
                Environment.MachineName,
                Environment.UserDomainName);
            // UserListPlaces works out from the domain-join state and the names which of the two
            // places may be chosen and which starts checked.
            DomainRadio.IsEnabled = place.DomainEnabled;
            LocalRadio.IsEnabled = place.LocalEnabled;
            DomainRadio.IsChecked = place.DomainChecked;
            LocalRadio.IsChecked = place.LocalChecked;
            // Cleared only after the radios are set, so the Checked events raised by the
            // assignments above are ignored by OnPlaceChanged and the other handlers. SetPlaceName
            // then runs once explicitly.
            m_bInit = false;

            SetPlaceName();
            UpdateButtons();
        }

        /// <summary>画面を開く。</summary>
        public static void ShowFor(Window owner)
        {
            UserListWindow window = new UserListWindow();
            // With a null or hidden owner, the dialog is shown without an owner.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            // Focus is given on Loaded because the controls cannot take focus before the window's
            // visual tree is loaded.
            window.Loaded += delegate { window.SearchWordBox.Focus(); };
            window.ShowDialog();
        }

        /// <summary>
        /// Shorthand for a localized message by id, used for every text in this window.
        /// </summary>
        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        /// <summary>検索先の名前欄を、ドメイン / PC に合わせて変える。</summary>
        private void SetPlaceName()
        {
            // IsChecked is a nullable bool, so comparing with true treats null as unchecked.
            bool bDomain = DomainRadio.IsChecked == true;
            PlaceNameBox.Text = bDomain ? AccountDirectory.ThisPCDomainName : m_strServerName_Fixed;
            // The computer option applies only to domain searches, and it stays disabled while a
            // search runs.
            ComputerCheck.IsEnabled = bDomain && !m_run.IsBusy;
            // Results belong to the place they were searched in, so changing the place discards
            // them.
            ClearResult();
        }

        private void OnPlaceChanged(object sender, RoutedEventArgs e)
        {
            if (m_bInit)
            {
                return;
            }
            SetPlaceName();
        }

        private void OnKeyChanged(object sender, RoutedEventArgs e)
        {
            // With no loaded configuration, the key choice is simply not stored.
            if (m_bInit || FADConfig.fadConval == null)
            {
                return;
            }
            // Stores true for the account key and false for the display key.
            FADConfig.fadConval.SRCKEY = AccountKeyRadio.IsChecked == true;
        }

        private void OnMatrixChecked(object sender, RoutedEventArgs e)
        {
            if (m_bInit)
            {
                return;
            }
            // Only shows a notice and leaves the box checked; the licence state itself reaches the
            // search through LicencePassed in MakeSettings.
            if (!Licence.IsLicensed())
            {
                MessageBox.Show(this, LicensedOperations.UserMatrixNoticeText(),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void UpdateButtons()
        {
            bool bBusy = m_run.IsBusy;
            SearchButton.IsEnabled = !bBusy;
            CancelButton.IsEnabled = m_run.CanCancel;
            PlaceGroup.IsEnabled = !bBusy;
            KeyGroup.IsEnabled = !bBusy;
            KindGroup.IsEnabled = !bBusy;
            OutputGroup.IsEnabled = !bBusy;
            SearchWordBox.IsEnabled = !bBusy;
            FilterOUBox.IsEnabled = !bBusy;
            MaxRowBox.IsEnabled = !bBusy;
            // Save and Open need both an idle runner and a result that produced a workbook.
            bool bResult = !bBusy && m_result != null && m_result.Workbook != null;
            SaveButton.IsEnabled = bResult;
            OpenButton.IsEnabled = bResult;
            RunProgress.Visibility = bBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetupSheet()
        {
            m_sheet = new XSheetView();
            // The family may be a comma-separated list, and only its first name is used; a null
            // family falls back to the fixed font name.
            string strFamily = WindowTheme.FontFamilyFor(FADLanguages.Current.Culture);
            m_sheet.Font = new System.Drawing.Font(
                strFamily == null ? "Yu Gothic UI" : strFamily.Split(',')[0].Trim(),
                9.0f);
            SheetHost.Child = m_sheet;
            // The zoom is stored as a percent, so a ListZoom of 125 becomes a factor of 1.25.
            m_sheet.SetZoom(LayoutSettings.Current.ListZoom / 100.0f);
            m_sheet.ZoomChanged += delegate
            {
                int nPercent = (int)Math.Round(m_sheet.Zoom * 100.0f);
                // Keeps the zoom between 50 and 200 percent: a zoom of 2.5 rounds to 250 and is
                // set back to 2.0. The return keeps the out-of-range value from being saved.
                if (nPercent < 50 || nPercent > 200)
                {
                    m_sheet.SetZoom(Math.Max(50, Math.Min(200, nPercent)) / 100.0f);
                    return;
                }
                // The settings are written only when the percent actually changes.
                if (nPercent != LayoutSettings.Current.ListZoom)
                {
                    LayoutSettings.Current.ListZoom = nPercent;
                    LayoutSettings.Current.Save();
                }
            };
        }

        private void ShowSheet(UserListResult result)
        {
            if (m_sheet == null)
            {
                return;
            }
            // With no workbook, the sheet is emptied and hidden and the plain grid is shown
            // instead.
            if (result == null || result.Workbook == null)
            {
                m_sheet.SetWorkbook(null);
                SheetFrame.Visibility = Visibility.Collapsed;
                AccountsGrid.Visibility = Visibility.Visible;
                return;
            }

            // The sheet shares the result's lock, the same lock that Save and WriteForOpen are
            // given, and it is set before the workbook is handed over.
            m_sheet.SyncRoot = result.SheetLock;
            m_sheet.SetWorkbook(result.Workbook);
            AccountsGrid.Visibility = Visibility.Collapsed;
            SheetFrame.Visibility = Visibility.Visible;
            // Focus is deferred at Input priority so that it runs after the visibility change has
            // been processed.
            Dispatcher.BeginInvoke(new Action(() => m_sheet.Focus()),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // The opaque background is reapplied on Loaded and on each activation, not just once
            // here.
            WindowTheme.UseOpaqueBackground(this);
            Loaded += delegate { WindowTheme.UseOpaqueBackground(this); };
            WindowHelpers.KeepInWorkArea(this);
            Activated += delegate { WindowTheme.UseOpaqueBackground(this); };
        }

        /// <summary>
        /// Counts kinds over the rows shown, using each row's SortKey1 text. Exactly "User" counts
        /// as a user, a prefix of Group, Alias or WellKnownGroup counts as a group, and anything
        /// else counts as other. For example, keys "User", "GroupX" and "Computer" give one of
        /// each, so the others text is appended.
        /// </summary>
        private string FoundText(int nFound, int nMax)
        {
            int nGroup = 0;
            int nUser = 0;
            int nOthers = 0;
            foreach (UserRow row in m_rows)
            {
                string strSort = Convert.ToString(row.Entry.SortKey1) ?? "";
                if (strSort == "User")
                {
                    nUser++;
                }
                else if (strSort.StartsWith("Group", StringComparison.Ordinal) ||
                         strSort.StartsWith("Alias", StringComparison.Ordinal) ||
                         strSort.StartsWith("WellKnownGroup", StringComparison.Ordinal))
                {
                    nGroup++;
                }
                else
                {
                    nOthers++;
                }
            }
            CultureInfo culture = FADLanguages.DisplayCulture;
            string strReturn = string.Format(M(11073),
                nFound.ToString("#,0", culture),
                nGroup.ToString("#,0", culture),
                nUser.ToString("#,0", culture));
            if (nOthers > 0)
            {
                strReturn += " " + string.Format(M(11076), nOthers.ToString("#,0", culture));
            }
            // Adds the limit notice when the search hit MaxRow, for example 500 found with a
            // maximum of 500.
            if (nMax > 0 && nFound >= nMax)
            {
                strReturn += " " + string.Format(M(11074), nMax.ToString("#,0", culture));
            }
            return strReturn;
        }

        /// <summary>
        /// Nulling m_userList and zeroing m_nShown together stops AddNewRows from pulling entries
        /// of an old run into the new list.
        /// </summary>
        private void ClearResult()
        {
            ResultTab.IsEnabled = false;
            UserListTabs.SelectedItem = ConditionTab;
            m_result = null;
            m_userList = null;
            m_nShown = 0;
            m_rows.Clear();
            AccountsGrid.ItemsSource = null;
            ShowSheet(null);
            UpdateButtons();
        }

        /// <summary>
        /// Parses, clamps and writes the value back into the box. For example, "abc" gives the
        /// default, "0" gives 1, and 2000000 gives 1000000. Text with group separators such as
        /// "1,000" fails to parse and falls back to the default.
        /// </summary>
        private static int ReadNumber(TextBox box, int nDefault, int nMin, int nMax)
        {
            int n;
            if (!int.TryParse(box.Text.Trim(), out n))
            {
                n = nDefault;
            }
            n = Math.Max(nMin, Math.Min(nMax, n));
            box.Text = n.ToString();
            return n;
        }

        /// <summary>画面の入力から検索の条件を作る。</summary>
        private UserListSettings MakeSettings()
        {
            UserListSettings settings = new UserListSettings();
            settings.IsDomain = DomainRadio.IsChecked == true;
            settings.ServerNameFixed = m_strServerName_Fixed;
            settings.DomainOrMachineName = PlaceNameBox.Text;
            settings.SearchWord = SearchWordBox.Text;
            settings.FilterOU = FilterOUBox.Text;
            settings.SearchByAccount = AccountKeyRadio.IsChecked == true;
            settings.Group = GroupCheck.IsChecked == true;
            settings.User = UserCheck.IsChecked == true;
            settings.Other = OtherCheck.IsChecked == true;
            settings.WellKnown = WellKnownCheck.IsChecked == true;
            // A checked but disabled box, as in local mode, is not passed on.
            settings.IsContainComputer = ComputerCheck.IsChecked == true && ComputerCheck.IsEnabled;
            settings.DisplayPath = PathCheck.IsChecked == true;
            settings.DisplayDetail = DetailCheck.IsChecked == true;
            settings.UserMatrix = MatrixCheck.IsChecked == true;
            // An empty or invalid box gives 500 rows, and the value is kept within 1 to 1,000,000.
            settings.MaxRow = ReadNumber(MaxRowBox, 500, 1, 1000000);
            settings.LicencePassed = Licence.IsLicensed();
            return settings;
        }

        /// <summary>
        /// Thin async handler; the work is in SearchAsync, which catches errors from the run
        /// itself.
        /// </summary>
        private async void OnSearch(object sender, RoutedEventArgs e)
        {
            await SearchAsync();
        }

        private async Task SearchAsync()
        {
            // Ignores a second search while one is running.
            if (m_run.IsBusy)
            {
                return;
            }
            // Settings are read before ComputerCheck is disabled below, because MakeSettings
            // includes the computer option only while that box is enabled.
            UserListSettings settings = MakeSettings();
            ClearResult();
            m_strSearchedWord = SearchWordBox.Text;
            m_strSearchedPlace = PlaceNameBox.Text;
            FADEventLog.WriteEventLog(750,
                M(1205) + m_strSearchedWord + "(" + m_strSearchedPlace + ")", "");

            UserListRun userList = new UserListRun(settings);
            // Kept in a field so that AddNewRows, called from progress, can pull entries from this
            // run.
            m_userList = userList;
            CancellationToken token = m_run.Begin(true);
            UpdateButtons();
            ComputerCheck.IsEnabled = false;
            CancelButton.Focus();
            UserListStatusText.Text = M(1064) + " 0";

            // A Progress created on the UI thread posts ShowProgress back to the UI thread, so the
            // grid can be touched there.
            Progress<UserListProgress> progress = new Progress<UserListProgress>(ShowProgress);
            UserListResult result = null;
            Exception error = null;
            try
            {
                Task<UserListResult> task = userList.RunAsync(progress, token);
                m_run.SetTask(task);
                result = await task;
            }
            catch (Exception err)
            {
                FADLog.Error("UserListWindow", err);
                error = err;
            }
            finally
            {
                // In a finally block so the busy state is cleared even when the run throws.
                m_run.End();
            }
            // The window may have closed while the search was awaited; in that case no control is
            // updated.
            if (m_bClosed)
            {
                return;
            }
            ComputerCheck.IsEnabled = DomainRadio.IsChecked == true;
            // A Failed status is handled the same way as a thrown exception.
            if (error == null && result != null && result.Status == UserListStatus.Failed)
            {
                error = result.Error;
            }
            // Pulls entries added after the last progress report. It runs before the error branch,
            // so partial rows stay visible even on failure.
            AddNewRows();
            if (error != null)
            {
                m_result = null;
                UserListStatusText.Text = ErrorText.Of(error);
                UpdateButtons();
                Announce();
                MessageBox.Show(this, ErrorText.Of(error), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            m_result = result;
            // On cancel, the partial count is shown and the user is asked whether to sort. Sorting
            // on Yes sorts the run's data through userList.Sort and the shown rows through
            // ApplySort.
            if (result.Status == UserListStatus.Cancelled)
            {
                UserListStatusText.Text = M(440) + "　" + M(1064) + " " + result.Found.ToString("#,0", FADLanguages.DisplayCulture);
                UpdateButtons();
                Announce();
                if (MessageBox.Show(this,
                        M(439) + Environment.NewLine + M(1017),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    userList.Sort();
                    ApplySort(true);
                }
            }
            else
            {
                // The shown rows are sorted only when the run reports its data as sorted, so the
                // grid keeps the same order.
                ApplySort(result.IsSorted);
                UserListStatusText.Text = FoundText(result.Found, settings.MaxRow);
                UpdateButtons();
                Announce();
            }
            // The sheet is shown for cancelled results too; the result tab is enabled only when a
            // workbook exists.
            ShowSheet(result);
            if (result.Workbook != null)
            {
                ResultTab.IsEnabled = true;
                UserListTabs.SelectedItem = ResultTab;
            }
            if (result.Message != null)
            {
                MessageBox.Show(this, result.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ShowProgress(UserListProgress p)
        {
            // Progress reports are posted asynchronously and can arrive after End, so late ones
            // are dropped.
            if (!m_run.IsBusy)
            {
                return;
            }
            AddNewRows();
            string strText = M(1064) + " " + p.Found.ToString("#,0", FADLanguages.DisplayCulture) + "　　" + string.Format(M(10306), RunTexts.Elapsed(p.Elapsed));
            if (p.IsCancelRequested)
            {
                strText = M(10753) + Environment.NewLine + strText;
            }
            UserListStatusText.Text = strText;
        }

        private void AddNewRows()
        {
            if (m_userList == null)
            {
                return;
            }
            // Asks only for entries past the m_nShown already delivered, so each entry is added to
            // m_rows once.
            List<UserListEntry> entries = m_userList.EntriesFrom(m_nShown);
            if (entries.Count == 0)
            {
                return;
            }
            m_nShown += entries.Count;
            foreach (UserListEntry entry in entries)
            {
                m_rows.Add(new UserRow(entry));
            }
            // A new list instance is bound each time, because List<T> raises no change events and
            // rebinding makes the grid refresh.
            AccountsGrid.ItemsSource = new List<UserRow>(m_rows);
        }

        private void ApplySort(bool IsSorted)
        {
            if (IsSorted)
            {
                // Uses the same UserListEntry.Compare order for the shown rows.
                m_rows.Sort(delegate(UserRow a, UserRow b)
                    { return UserListEntry.Compare(a.Entry, b.Entry); });
                AccountsGrid.ItemsSource = new List<UserRow>(m_rows);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (m_result == null || m_result.Workbook == null || m_run.IsBusy)
            {
                return;
            }
            // A workbook over the Excel limit can only be saved as TSV; the user is told first and
            // the filter offers only that type.
            bool bTsv = m_result.Workbook.IsOverExcelLimit;
            if (bTsv)
            {
                MessageBox.Show(this, M(10366), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            SaveFileDialog dialog = new SaveFileDialog();
            // The suggested name carries a timestamp, so repeated saves do not suggest the same
            // name.
            dialog.FileName = "UserList_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (bTsv ? ".tsv" : ".xlsx");
            dialog.Filter = bTsv ? M(10364) : M(2012) + "|" + M(10364);
            dialog.Title = M(2013);
            dialog.OverwritePrompt = true;
            dialog.AddExtension = true;
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            string path = dialog.FileName;
            Cursor = Cursors.Wait;
            try
            {
                AuthorityListRun.Save(m_result.Workbook, m_result.SheetLock, path);
                string strAccountSearch = M(1203) + Path.GetDirectoryName(path) + "\r\n" + M(1204) + Path.GetFileName(path);
                FADEventLog.WriteEventLog(740, strAccountSearch, "");
                UserListStatusText.Text = M(2014) + path + M(2015) + M(2016);
                Announce();
            }
            catch (Exception err)
            {
                FADLog.Error("UserListWindow.Save", err);
                MessageBox.Show(this, ErrorText.Of(err), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reset in a finally block so the wait cursor never sticks after a failure.
                Cursor = null;
            }
        }

        /// <summary>一時ファイルに保存して Excel で開く。</summary>
        private void OnOpenExcel(object sender, RoutedEventArgs e)
        {
            if (m_result == null || m_result.Workbook == null || m_run.IsBusy)
            {
                return;
            }
            // A workbook over the Excel limit is not opened; it has to be saved instead.
            if (m_result.Workbook.IsOverExcelLimit)
            {
                MessageBox.Show(this, M(10365), Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Cursor = Cursors.Wait;
            try
            {
                // Writes the workbook to a file named with the UserList prefix and returns its
                // path.
                string strPath = AuthorityListRun.WriteForOpen(m_result.Workbook, m_result.SheetLock, FILE_PREFIX);
                try
                {
                    Process.Start(new ProcessStartInfo(strPath) { UseShellExecute = true });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // When the shell cannot start the file, its path is shown so the user can open
                    // it by hand. The event log below is still written in that case.
                    MessageBox.Show(this, M(10362) + strPath, Title,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                FADEventLog.WriteEventLog(760, m_strSearchedWord + "(" + m_strSearchedPlace + ")", "");
            }
            catch (Exception err)
            {
                FADLog.Error("UserListWindow.OpenExcel", err);
                MessageBox.Show(this, ErrorText.Of(err), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Cursor = null;
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Only requests the cancel; the run ends on its own and SearchAsync then shows the
            // Cancelled branch.
            m_run.RequestCancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            m_run.HandleKey(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Lets the runner handle closing while a search may still be running, passing message
            // 10754.
            m_run.HandleClosing(e, 10754);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before the base call so a search resuming after its await sees the window as
            // closed.
            m_bClosed = true;
            base.OnClosed(e);
        }

        private void Announce()
        {
            WindowHelpers.Announce(UserListStatusText);
        }

        /// <summary>一覧の1行。</summary>
        public sealed class UserRow
        {
            /// <summary>
            /// Read-only row for the grid: each column binds to a property forwarding to the entry,
            /// and Entry is kept for sorting and counting kinds.
            /// </summary>
            internal UserRow(UserListEntry entry) { Entry = entry; }

            /// <summary>元の項目 (並べ替えにも使う)</summary>
            internal UserListEntry Entry { get; private set; }

            public string GroupOrUser { get { return Entry.GroupOrUser; } }
            public string Account { get { return Entry.Account; } }
            public string Name { get { return Entry.Name; } }
            public string Description { get { return Entry.Description; } }
            public string Path { get { return Entry.Path; } }
            public string Disabled { get { return Entry.Disabled; } }
            public string LastLogon { get { return Entry.LastLogon; } }
        }
    }
}
