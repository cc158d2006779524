/*
 * Reads the path of an exported CSV, collects account conditions from the window, runs
 * UnusedAccount.Analyze on a background task and shows the matched accounts and their ACE lines in
 * two grids. The analysis sits in m_plan, and m_Removed switches both grids from preview mode to
 * post-removal result mode. m_Check is a counter that lets an analysis which finishes after a
 * newer one has started be thrown away. Checks share one BackgroundRun with RemoveFlow's removal
 * and undo, so busy state, cancelling and closing after a cancel are handled in one place. Views
 * are refreshed in the order ShowPlan, ShowRows, ShowSummary, and UpdateButtons sets which
 * controls are enabled from m_run, m_plan and m_Removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Wpf.Services;
using IOPath = System.IO.Path;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// 未使用アカウント掃除の Wpf ウィンドウ。
    /// 出力CSVを条件と手入力のアカウントで調べ、対象になったアカウントとそのACEを一覧にする。
    /// 確認のうえでACEを除去し、Excelの報告を書き、除去を元に戻せる。
    /// 実行計画は UnusedAccount（Core）が作る。こちらは表示・確認・報告・除去だけを担う。
    /// </summary>
    public partial class UnusedAccountWindow : Window
    {
        /// <summary>
        /// Prefix for log entries; each call site appends its own suffix such as ".Check" or
        /// ".RemoveReport".
        /// </summary>
        private const string LOG_NAME = "UnusedAccountWindow";

        /// <summary>調べた結果。</summary>
        private UnusedAccount.Plan        m_plan;
        /// <summary>調査のたびに上がる番号。古い調査の結果は反映しない。</summary>
        private int                       m_Check;
        /// <summary>除去した明細。nullは未除去、非nullは除去済み。</summary>
        private List<UnusedAccount.Item>  m_Removed;
        /// <summary>除去の結果の数。</summary>
        private UnusedAccount.Result      m_RemoveResult;

        /// <summary>調査と除去の実行・取消を調停する。</summary>
        private readonly BackgroundRun m_run;
        /// <summary>除去と元に戻すの実行を受け持つ。</summary>
        private readonly RemoveFlow m_flow;

        /// <summary>
        /// Private, so the window is only created through ShowFor. All labels, column headers and
        /// accessibility names come from message IDs through M, so the text follows the display
        /// language.
        /// </summary>
        private UnusedAccountWindow()
        {
            InitializeComponent();

            WindowHelpers.KeepInWorkArea(this);
            m_run  = new BackgroundRun(this, new Button[] { CloseButton });
            // m_flow is built after m_run because it takes m_run, and it is given UpdateButtons so
            // it can refresh the buttons during removal and undo.
            m_flow = new RemoveFlow(this, m_run, RunProgress, UnusedAccountStatusText, PathText, CancelButton, UpdateButtons, LOG_NAME);

            Title                       = M(10343);
            DescriptionText.Text        = M(10344);
            OutputLabel.Text            = M(10189);
            BrowseButton.Content        = M(10159);
            CheckButton.Content         = M(10228);
            DisabledCheck.Content       = M(10345);
            DaysLabel.Text              = M(10346);
            OUCheck.Content             = M(10347);
            ManualLabel.Text            = M(10348);
            ManualBox.ToolTip           = M(10349);
            NoteText.Text               = M(10354);
            ItemsLabel.Text             = M(10353);
            SaveButton.Content          = M(10230);
            RemoveRulesButton.Content   = M(10229);
            UndoButton.Content           = M(10728);
            CancelButton.Content        = M(FADDefine.MESSAGE_0000000402_CANCEL);
            // The tooltip puts the cancel label and the key name "Esc" into the format message
            // 10955.
            CancelButton.ToolTip        = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            CloseButton.Content         = M(10165);

            SelectedColumn.Header       = M(10329);
            AccountColumn.Header        = M(10330);
            DisplayNameColumn.Header    = M(10331);
            ReasonColumn.Header         = M(10332);
            LastLogonColumn.Header      = M(10333);
            CreatedColumn.Header        = M(10334);
            RulesColumn.Header          = M(10132);
            OwnersColumn.Header         = M(10133);
            NoteColumn.Header           = M(10335);

            RemoveColumn.Header         = M(10234);
            ItemAccountColumn.Header    = M(10330);
            PathColumn.Header           = M(10098);
            TypeColumn.Header           = M(10099);
            TargetColumn.Header         = M(10142);
            PermissionColumn.Header     = M(10100);
            GrantColumn.Header          = M(10101);
            DenyColumn.Header           = M(10102);
            // Headers are fitted only after every header text is set, so widths follow the
            // translated text.
            WindowHelpers.FitHeaders(this, AccountsGrid);
            WindowHelpers.FitHeaders(this, ItemsGrid);

            AutomationProperties.SetName(OutputBox, M(10189));
            AutomationProperties.SetName(DaysBox, M(10346));
            AutomationProperties.SetName(OUBox, M(10347));
            AutomationProperties.SetName(ManualBox, M(10348));
            ObjectPicker.SetupButton(ManualPickButton);
            AutomationProperties.SetName(RunProgress, M(10343));
            // With no plan yet, ShowPlan leaves both grids empty, and ShowSummary returns before
            // touching the summary text.
            ShowPlan();
        }

        /// <summary>オーナーを前面に出して未使用アカウントを開く。</summary>
        public static void ShowFor(Window owner, string strOutput)
        {
            UnusedAccountWindow win = new UnusedAccountWindow();
            // The owner is set only when it is visible, so a hidden or null owner still gives a
            // free-standing dialog.
            if (owner != null && owner.IsVisible)
            {
                win.Owner = owner;
            }
            // The CSV path is filled in only when the file exists; otherwise the box stays empty
            // for the user to fill.
            if (!string.IsNullOrEmpty(strOutput) && File.Exists(strOutput))
            {
                win.OutputBox.Text = strOutput;
            }
            // Focus is moved once the window has loaded, when the box can take it.
            win.Loaded += (s, e) =>
            {
                win.OutputBox.Focus();
            };
            // Modal: ShowFor returns only after this window has closed.
            win.ShowDialog();
        }

        /// <summary>メッセージIDの文言を返す。</summary>
        private static string M(int nId)
        {
            return FileAuthorityDesigner.Lib.Messages.Message(nId);
        }

        // ----- 一覧の作成 -----

        private void ShowPlan()
        {
            // Rows wrap the plan's Account objects. Once a removal has happened, CanSelect is
            // false, so the selection can no longer change.
            List<AccountRow> rows = new List<AccountRow>();
            if (m_plan != null)
            {
                foreach (UnusedAccount.Account a in m_plan.Accounts)
                {
                    rows.Add(new AccountRow(a, m_Removed == null));
                }
            }
            AccountsGrid.ItemsSource = rows;

            // The ACE grid and the summary are rebuilt together with the account grid, so all
            // three show the same plan state.
            ShowRows();
            ShowSummary();
        }

        /// <summary>対象になったアカウントが持つACEを並べる。</summary>
        private void ShowRows()
        {
            // The lines come from one of three sources: none when there is no plan, the removed
            // lines after a removal, or else every plan item whose account is currently selected.
            List<UnusedAccount.Item> items;
            if (m_plan == null)
            {
                items = new List<UnusedAccount.Item>();
            }
            else if (m_Removed != null)
            {
                items = m_Removed;
            }
            else
            {
                items = m_plan.Items.FindAll(delegate(UnusedAccount.Item it) { return it.Account.Selected; });
            }

            List<Row> rows = new List<Row>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                UnusedAccount.Item it = items[i];
                Row row           = new Row();
                // Numbering is 1-based and follows the list order, so it is renumbered whenever
                // the selection changes.
                row.No            = i + 1;
                // 除去済みは結果の列に各明細の結果を出す。
                row.Remove        = m_Removed != null ? it.Result : (m_plan.IsRemovable(it) ? "○" : "");
                row.Account       = it.Account.Name;
                row.FullPath      = it.Entry.FullPath;
                // The message ID is chosen by IsDirectory, and the Target line below is chosen the
                // same way by IsOwner.
                row.Type          = M(it.Entry.IsDirectory ? 10104 : 10105);
                row.Target        = M(it.IsOwner ? 10133 : 10132);
                row.Permission    = it.Permission;
                row.Grant         = it.Grant;
                row.Deny          = it.Deny ? "○" : "";

                rows.Add(row);
            }
            // After a removal the column shows each line's result, so its header changes and the
            // headers are fitted again for the new text.
            RemoveColumn.Header = M(m_Removed != null ? 10207 : 10234);
            WindowHelpers.FitHeaders(this, ItemsGrid);
            ItemsGrid.ItemsSource = rows;
        }

        /// <summary>調べた結果と実行計画の数を見せる。</summary>
        private void ShowSummary()
        {
            // After a removal the summary is left alone, so the removal summary that OnRemove
            // writes is not overwritten by later ShowPlan calls.
            if (m_plan == null || m_Removed != null)
            {
                return;
            }

            // Counts are formatted "N0" in the display culture, for example 1234 becomes "1,234"
            // in an English culture. When no account matched, message 10351 is used instead.
            string strSummary = m_plan.Accounts.Count > 0
                ? string.Format(M(10350), m_plan.Accounts.Count.ToString("N0", FADLanguages.DisplayCulture), m_plan.SelectedAccounts.ToString("N0", FADLanguages.DisplayCulture), m_plan.RemovableRules.ToString("N0", FADLanguages.DisplayCulture), m_plan.RemovablePaths.ToString("N0", FADLanguages.DisplayCulture))
                : M(10351);

            // Manual names that were not found are added on a new line, joined with ", ".
            if (m_plan.NotFound.Count > 0)
            {
                strSummary = strSummary + Environment.NewLine + M(10337) + string.Join(", ", m_plan.NotFound.ToArray());
            }

            SummaryText.Text = strSummary;
        }

        /// <summary>
        /// Fired when an account's check box changes. Because AccountRow.Selected writes through to
        /// the shared Account, the item list is rebuilt from the new flags. After a removal this
        /// does nothing.
        /// </summary>
        private void OnAccountSelected(object sender, RoutedEventArgs e)
        {
            if (m_Removed != null)
            {
                return;
            }

            ShowRows();
            ShowSummary();
            UpdateButtons();
        }

        /// <summary>実行途中かを表示とボタンに反映する。</summary>
        private void UpdateButtons()
        {
            // Removal is offered only while idle, with a plan, before any removal, and when at
            // least one rule can be removed. Save stays available after a removal, with a
            // different label.
            bool fBusy = m_run.IsBusy;

            SaveButton.Content          = M(m_Removed != null ? 10231 : 10230);
            SaveButton.IsEnabled        = !fBusy && m_plan != null;
            RemoveRulesButton.IsEnabled = !fBusy && m_plan != null && m_Removed == null && m_plan.RemovableRules > 0;

            OutputBox.IsEnabled         = !fBusy;
            BrowseButton.IsEnabled      = !fBusy;
            CheckButton.IsEnabled       = !fBusy;
            ConditionsPanel.IsEnabled   = !fBusy;
            ManualBox.IsEnabled         = !fBusy;
            ManualPickButton.IsEnabled  = !fBusy;
            // The days and OU boxes follow their check boxes, not the busy state, like
            // OnConditionChanged.
            DaysBox.IsEnabled           = NoLogonCheck.IsChecked == true;
            OUBox.IsEnabled             = OUCheck.IsChecked == true;
            AccountsGrid.IsEnabled      = !fBusy;
            CancelButton.IsEnabled      = m_run.CanCancel;
            // Undo is shown only while RemoveFlow reports something to undo.
            UndoButton.Visibility       = m_flow.CanUndo ? Visibility.Visible : Visibility.Collapsed;
            RunProgress.Visibility      = fBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----- 条件 -----

        private void OnConditionChanged(object sender, RoutedEventArgs e)
        {
            // 初期化中はコントロールがまだ無いので呼ばれても何もしない。
            if (DaysBox != null && OUBox != null)
            {
                DaysBox.IsEnabled = NoLogonCheck.IsChecked == true;
                OUBox.IsEnabled   = OUCheck.IsChecked == true;
            }
        }

        /// <summary>
        /// The dialog starts from the current path text. If it is cancelled, the box keeps its old
        /// value.
        /// </summary>
        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = M(10164);
            WindowHelpers.SetInitial(dlg, OutputBox.Text);
            if (dlg.ShowDialog(this) == true)
            {
                OutputBox.Text = dlg.FileName;
            }
        }

        private void OnPickManual(object sender, RoutedEventArgs e)
        {
            ObjectPicker.PickInto(this, ManualBox, true);
        }

        /// <summary>画面の条件を UnusedAccount.Conditions に集める。</summary>
        private UnusedAccount.Conditions GetConditions()
        {
            // Besides building the conditions, this writes the clamped day count back into
            // DaysBox, so the screen shows the value that is actually used.
            UnusedAccount.Conditions c = new UnusedAccount.Conditions();
            c.Disabled = DisabledCheck.IsChecked == true;
            c.NoLogon  = NoLogonCheck.IsChecked == true;
            int nDays;
            if (!int.TryParse(DaysBox.Text.Trim(), out nDays))
            {
                nDays = 180;
            }
            // Non-numeric text becomes 180, and the value is then limited to 1 to 9999. For
            // example, "0" gives 1, "abc" gives 180 and "20000" gives 9999.
            nDays      = Math.Max(1, Math.Min(9999, nDays));
            DaysBox.Text = nDays.ToString();
            c.Days     = nDays;
            // When the OU box is unchecked, the OU condition is an empty string, which OnCheck
            // treats as no OU condition.
            c.OU       = OUCheck.IsChecked == true ? OUBox.Text.Trim() : "";

            // 手入力はカンマ・セミコロン・改行で区切る。
            foreach (string s in ManualBox.Text.Split(new char[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting on '\n' leaves a trailing '\r' from CRLF input, and Trim removes it.
                // Blank pieces are skipped. Duplicates are not removed here.
                if (s.Trim() != "")
                {
                    c.Manual.Add(s.Trim());
                }
            }
            return c;
        }

        // ----- 調査・保存・除去 -----

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            // Ignored while a check, removal or undo is running.
            if (m_run.IsBusy)
            {
                return;
            }

            // An empty result from ToPathText stops the check with an information message.
            string strOutput = AuthorityOutput.ToPathText(OutputBox.Text);
            if (strOutput == "")
            {
                MessageBox.Show(this, M(10223), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UnusedAccount.Conditions cond = GetConditions();
            // At least one condition is needed: disabled, no logon, an OU, or one or more manual
            // names.
            if (!cond.Disabled && !cond.NoLogon && cond.OU == "" && cond.Manual.Count == 0)
            {
                MessageBox.Show(this, M(10355), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Earlier results, removal state and undo state are cleared and the grids emptied
            // before the new analysis starts, so nothing from an old plan can be saved or removed.
            m_plan         = null;
            m_Removed      = null;
            m_RemoveResult = null;
            m_flow.Reset();
            ShowPlan();

            // The check number is captured before the await and compared afterwards, so a result
            // that arrives after a newer check began is treated as cancelled.
            int nCheck                  = ++m_Check;
            CancellationToken token     = m_run.Begin(true);
            // Analyze receives no token; the cancellation token only reaches WaitOrAbandon below.
            Task<UnusedAccount.Plan> run = Task.Run<UnusedAccount.Plan>(delegate() { return UnusedAccount.Analyze(strOutput, cond); });
            m_run.SetTask(run);
            RunProgress.IsIndeterminate = true;
            SummaryText.Text            = M(10240);
            UnusedAccountStatusText.Text = "";
            PathText.Text                = "";
            UpdateButtons();

            bool fCancelled = false;
            try
            {
                if (await BackgroundRun.WaitOrAbandon(run, token, "UnusedAccountWindow.Check") && nCheck == m_Check)
                {
                    // The task has already finished here. Awaiting it gives the plan, or rethrows
                    // its exception into the catch below.
                    m_plan = await run;
                }
                else
                {
                    fCancelled = true;
                }
            }
            catch (Exception exc)
            {
                FADLog.Error(LOG_NAME + ".Check", exc);
                MessageBox.Show(this, exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // End comes before UpdateButtons so the buttons see the idle state. ShowPlan runs
                // last. On cancel m_plan is null, so ShowSummary returns early and message 440
                // stays visible.
                m_run.End();
                UpdateButtons();
                SummaryText.Text = fCancelled ? M(440) : "";
                ShowPlan();
            }
            // Handles a close that was asked for while the check was running.
            if (m_run.CloseAfterCancel)
            {
                Close();
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            // Nothing is saved while busy or before an analysis exists.
            if (m_run.IsBusy || m_plan == null)
            {
                return;
            }

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter           = M(10164);
            dlg.OverwritePrompt  = true;
            WindowHelpers.SetInitial(dlg, DefaultReportPath());
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            string strReport = dlg.FileName;

            // 画面のとおりに書く。除去前は選んだアカウントの明細、除去後は除去した明細。
            UnusedAccount.Plan plan              = m_plan;
            // The report holds the same lines as the ACE grid: the removed lines after a removal,
            // otherwise the lines of the selected accounts. Values are copied to locals before the
            // background write starts.
            List<UnusedAccount.Item> items       = m_Removed ?? m_plan.Items.FindAll(delegate(UnusedAccount.Item it) { return it.Account.Selected; });
            bool fRemoved                        = m_Removed != null;
            // Before any removal, an empty Result is passed so the writer always gets a non-null
            // count object.
            UnusedAccount.Result result          = m_RemoveResult ?? new UnusedAccount.Result();

            UnusedAccountStatusText.Text = M(10160);
            try
            {
                // The file is written off the UI thread. On success the user is asked whether to
                // open it.
                await Task.Run(delegate() { UnusedAccount.Write(plan, plan.Accounts, items, fRemoved, result, strReport); });
                UnusedAccountStatusText.Text = "";
                WindowHelpers.AskOpen(this, M(10242) + Environment.NewLine + strReport, strReport, LOG_NAME + ".Open");
            }
            catch (Exception ex)
            {
                FADLog.Error(LOG_NAME + ".Save", ex);
                UnusedAccountStatusText.Text = "";
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>報告の既定名。CSVと同じ場所に置く。</summary>
        private string DefaultReportPath()
        {
            // The name is "UnusedAccounts_" or "UnusedAccounts_Removed_", followed by the local
            // time as yyyyMMdd_HHmmss and ".xlsx".
            string strName = (m_Removed != null ? "UnusedAccounts_Removed_" : "UnusedAccounts_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
            try
            {
                // The report goes next to the CSV. If the path cannot be resolved, only the bare
                // file name is returned.
                return IOPath.Combine(IOPath.GetDirectoryName(IOPath.GetFullPath(m_plan.Output.FilePath)), strName);
            }
            catch (Exception)
            {
                return strName;
            }
        }

        private async void OnRemove(object sender, RoutedEventArgs e)
        {
            // Removal runs at most once per plan; a second attempt needs a new check.
            if (m_run.IsBusy || m_plan == null || m_Removed != null)
            {
                return;
            }

            if (!Licence.CheckOrNotify(LicensedOperation.ManageUnusedAccount, this))
            {
                return;
            }

            // 除去できる明細のアカウント数・経路数・ACE数を見せて確認する。
            UnusedAccount.Plan plan = m_plan;
            // Distinct accounts among the removable lines only. For example, five removable lines
            // belonging to three accounts give a count of 3, even if more accounts are selected.
            HashSet<UnusedAccount.Account> accounts = new HashSet<UnusedAccount.Account>();
            foreach (UnusedAccount.Item it in plan.RemovableItems())
            {
                accounts.Add(it.Account);
            }
            if (!RemoveConfirmWindow.Ask(this, string.Format(M(10759), accounts.Count.ToString("N0", FADLanguages.DisplayCulture), plan.RemovablePaths.ToString("N0", FADLanguages.DisplayCulture), plan.RemovableRules.ToString("N0", FADLanguages.DisplayCulture))))
            {
                return;
            }

            // 進捗つきの実行と中止は RemoveFlow が受け持つ。
            UnusedAccount.Result counts        = null;
            List<UnusedAccount.Item> done      = null;
            // The delegate runs inside RemoveFlow and fills counts and done through out
            // parameters. A null result means there is nothing to show, and the window state is
            // left unchanged.
            FadRunResult run = await m_flow.RemoveAsync(delegate(IProgress<FadProgress> progress, CancellationToken token)
            {
                return UnusedAccount.Remove(plan, progress, token, out counts, out done);
            });
            if (run == null)
            {
                return;
            }
            // Setting m_Removed puts the window in post-removal mode: the grids show the removed
            // lines, selections are locked and the summary is no longer recomputed.
            m_RemoveResult = counts;
            m_Removed      = done;

            // 除去の結果をExcelの報告に書く。
            string strReport = DefaultReportPath();
            try
            {
                UnusedAccount.Result result = counts;
                List<UnusedAccount.Item> removed = done;
                await Task.Run(delegate() { UnusedAccount.Write(plan, plan.Accounts, removed, true, result, strReport); });
            }
            catch (Exception ex)
            {
                FADLog.Error(LOG_NAME + ".RemoveReport", ex);
                strReport = null;
            }
            string strSummary = RunTexts.RemoveSummary(run, counts.Removed, counts.Errors, strReport);
            // ShowPlan runs before the summary is set. ShowSummary now returns early, so the
            // removal summary stays in place.
            ShowPlan();
            SummaryText.Text            = strSummary;
            UnusedAccountStatusText.Text = RunTexts.ElapsedLine(run.Elapsed);
            PathText.Text                = "";
            UpdateButtons();
            WindowHelpers.Announce(SummaryText);

            // 取消のあとに閉じる指示があれば閉じる。
            if (m_run.CloseAfterCancel)
            {
                // The removal has already been recorded and reported before this close.
                Close();
                return;
            }
            if (strReport != null)
            {
                WindowHelpers.AskOpen(this, M(10244) + Environment.NewLine + strSummary, strReport, LOG_NAME + ".Open");
            }
            else
            {
                MessageBox.Show(this, strSummary, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>除去を元に戻す。</summary>
        private async void OnUndo(object sender, RoutedEventArgs e)
        {
            // A null result means nothing to show. m_plan and m_Removed are left as they are, so
            // the grids keep showing the removed lines.
            FadRunResult run = await m_flow.UndoAsync();
            if (run == null)
            {
                return;
            }
            SummaryText.Text             = RunTexts.UndoSummary(run);
            UnusedAccountStatusText.Text = RunTexts.ElapsedLine(run.Elapsed);
            PathText.Text                = "";
            WindowHelpers.Announce(SummaryText);

            if (m_run.CloseAfterCancel)
            {
                Close();
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Only sends the request to BackgroundRun; the running step ends and cleans up through
            // its own path.
            m_run.RequestCancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are passed to BackgroundRun before the focused control gets them.
            m_run.HandleKey(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // BackgroundRun decides whether closing is allowed while work is running, using
            // message 10731.
            m_run.HandleClosing(e, 10731);
        }

        /// <summary>アカウント一覧の１行。</summary>
        public sealed class AccountRow
        {
            /// <summary>
            /// Grid wrapper around a plan Account. Selected writes straight to that shared object,
            /// and ShowRows and OnSave read the flag from there.
            /// </summary>
            private readonly UnusedAccount.Account m_account;

            internal AccountRow(UnusedAccount.Account account, bool canSelect)
            {
                m_account = account;
                CanSelect = canSelect;
            }

            public bool Selected
            {
                get { return m_account.Selected; }
                set { m_account.Selected = value; }
            }

            public bool CanSelect { get; private set; }

            public string Name
            {
                get { return m_account.Name; }
            }

            public string DisplayName
            {
                get { return m_account.DisplayName; }
            }

            public string Reason
            {
                // Worked out on every read from the wrapped account, not stored in the row.
                get { return UnusedAccount.ReasonText(m_account); }
            }

            public string LastLogon
            {
                get { return UnusedAccount.LastLogonText(m_account, FADLanguages.DisplayCulture); }
            }

            public string Created
            {
                get
                {
                    // An account with no creation date shows an empty cell. Otherwise the date
                    // uses the culture's short date pattern.
                    if (!m_account.Created.HasValue)
                    {
                        return "";
                    }
                    return m_account.Created.Value.ToString("d", FADLanguages.DisplayCulture);
                }
            }

            public int Rules
            {
                get { return m_account.Rules; }
            }

            public int Owners
            {
                get { return m_account.Owners; }
            }

            public string OU
            {
                get { return m_account.OU; }
            }

            public string Note
            {
                get { return m_account.Note; }
            }
        }

        /// <summary>ACE一覧の１行。</summary>
        public sealed class Row
        {
            /// <summary>
            /// Plain display row filled by ShowRows. Remove holds "○" or "" before a removal, and
            /// each line's result text after one.
            /// </summary>
            public int No { get; set; }
            public string Remove { get; set; }
            public string Account { get; set; }
            public string FullPath { get; set; }
            public string Type { get; set; }
            public string Target { get; set; }
            public string Permission { get; set; }
            public string Grant { get; set; }
            public string Deny { get; set; }
        }
    }
}
