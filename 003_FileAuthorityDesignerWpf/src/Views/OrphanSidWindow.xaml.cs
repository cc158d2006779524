/*
 * Lists the access entries and owners in a chosen sheet file that belong to accounts that no
 * longer exist, and lets the user save them as a workbook, remove the removable ones, and undo
 * that removal. OnCheck clears all earlier state and runs OrphanSid.Analyze on a worker task
 * through m_run, which tracks busy state and cancellation. OnRemove hands the rewrite to m_flow
 * and then writes a report on its own. The fields m_plan, m_removedItems and m_removeResult are
 * shared state: ShowRows, UpdateButtons and DefaultReportPath read them to decide what the grid,
 * buttons and default file name show.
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
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfDataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVisibility = System.Windows.Visibility;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>存在しない アカウントによる ACE の チェック・除去</summary>
    public partial class OrphanSidWindow : Window
    {
        /// <summary>処理のログに使う名前。</summary>
        private const string LOG_NAME = "OrphanSidWindow";

        /// <summary>
        /// Null until a check finishes with a result; saving, removing and the removable-only
        /// filter all need it to be non-null.
        /// </summary>
        private OrphanSid.Plan m_plan;
        /// <summary>
        /// A non-null value marks the state after a removal: the grid lists these items with their
        /// results, and removal and the filter are disabled. Only OnCheck sets it back to null.
        /// </summary>
        private List<OrphanSid.Item> m_removedItems;
        /// <summary>
        /// Counts from the last removal; OnSave uses an empty Result in its place while it is null.
        /// </summary>
        private OrphanSid.Result m_removeResult;
        /// <summary>
        /// Counts the checks started. A check applies its plan only if the number it took at start
        /// still equals this value, so an older check that finishes late is discarded.
        /// </summary>
        private int m_nCheck;
        /// <summary>
        /// Holds the busy state, the cancellation token, Esc handling and the closing guard for
        /// every background run; the close button is handed to it with the window.
        /// </summary>
        private readonly FileAuthorityDesigner.Wpf.Services.BackgroundRun m_run;
        /// <summary>
        /// Runs removal and undo on the same m_run, drives the progress bar, status text, path text
        /// and cancel button, and calls UpdateButtons back.
        /// </summary>
        private readonly RemoveFlow m_flow;

        //================================================================
        //# コンストラクタ
        //  # 画面を開いた直後はファイルを読まず、データ グリッドも空のまま始める。
        //================================================================
        private OrphanSidWindow()
        {
            InitializeComponent();

            // Must be created before m_flow, which takes it as an argument.
            m_run = new FileAuthorityDesigner.Wpf.Services.BackgroundRun(this,
                new System.Windows.Controls.Button[] { CloseButton });
            m_flow = new RemoveFlow(this, m_run, RunProgress, OrphanSidStatusText, PathText, CancelButton,
                UpdateButtons, LOG_NAME);

            // All captions come from the message catalog in the display language, so the layout
            // carries no fixed text.
            Title = M(FADDefine.MESSAGE_0000010216_ORPHAN_SID_WINDOW_TITLE);
            DescriptionText.Text = M(FADDefine.MESSAGE_0000010227_ORPHAN_SID_INTRO);
            OutputLabel.Text = M(FADDefine.MESSAGE_0000010189_BUTTON_CHECK_REPORT_FILE_LABEL);
            BrowseButton.Content = M(FADDefine.MESSAGE_0000010159_BUTTON_REPORT_BROWSE);
            CheckButton.Content = M(FADDefine.MESSAGE_0000010228_BUTTON_ORPHAN_SID_CHECK);
            RemovableOnlyCheck.Content = M(FADDefine.MESSAGE_0000010232_ORPHAN_SID_REMOVABLE_ONLY);
            SaveButton.Content = M(FADDefine.MESSAGE_0000010230_BUTTON_ORPHAN_SID_REPORT);
            RemoveRulesButton.Content = M(FADDefine.MESSAGE_0000010229_BUTTON_ORPHAN_SID_REMOVE);
            UndoButton.Content = M(FADDefine.MESSAGE_0000010728_BUTTON_ROLLBACK);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            // The tooltip is built from the cancel caption and the key name "Esc";
            // OnPreviewKeyDown passes key presses to m_run.
            CancelButton.ToolTip = string.Format(M(FADDefine.MESSAGE_0000010955_CANCEL_TOOLTIP),
                M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            CloseButton.Content = M(FADDefine.MESSAGE_0000010165_BUTTON_CLOSE);
            RemoveColumn.Header = M(FADDefine.MESSAGE_0000010234_ORPHAN_SID_REMOVE_COLUMN);
            StatusColumn.Header = M(FADDefine.MESSAGE_0000010206_ORPHAN_SID_COLUMN_STATUS);
            PathColumn.Header = M(FADDefine.MESSAGE_0000010098_PATH_COLUMN_FULL_PATH);
            TypeColumn.Header = M(FADDefine.MESSAGE_0000010099_PATH_COLUMN_TYPE);
            TargetColumn.Header = M(FADDefine.MESSAGE_0000010142_ORPHAN_SID_TARGET_COLUMN);
            PermissionColumn.Header = M(FADDefine.MESSAGE_0000010100_PATH_COLUMN_PERMISSION);
            GrantColumn.Header = M(FADDefine.MESSAGE_0000010101_PERMISSION_COLUMN_GRANT);
            DenyColumn.Header = M(FADDefine.MESSAGE_0000010102_PERMISSION_COLUMN_DENY);
            // Called after every column header text is set, so it works on the final captions.
            WindowHelpers.FitHeaders(this, ItemsGrid);
            // These controls get accessible names from the label text and window title.
            AutomationProperties.SetName(OutputBox, M(FADDefine.MESSAGE_0000010189_BUTTON_CHECK_REPORT_FILE_LABEL));
            AutomationProperties.SetName(RunProgress, M(FADDefine.MESSAGE_0000010216_ORPHAN_SID_WINDOW_TITLE));
        }

        /// <summary>
        /// 親画面から、出力欄を埋めて開く。
        /// </summary>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="strOutput">シートファイルへのパス</param>
        public static void ShowFor(Window owner, string strOutput)
        {
            OrphanSidWindow window = new OrphanSidWindow();
            // An owner that is not visible is ignored and the dialog opens without one.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            // The path is filled in only if the file exists; otherwise the box starts empty.
            if (!string.IsNullOrEmpty(strOutput) && File.Exists(strOutput))
            {
                window.OutputBox.Text = strOutput;
            }
            // 表示されたら出力欄にフォーカスを置く。
            window.Loaded += (s, e) => window.OutputBox.Focus();
            // Modal, so ShowFor returns only after the window closes.
            window.ShowDialog();
        }

        /// <summary>表示言語のメッセージを返す。</summary>
        private static string M(int nId)
        {
            return FileAuthorityDesigner.Lib.Messages.Message(nId);
        }

        /// <summary>
        /// DataGrid に出す行のデータ。
        /// </summary>
        public sealed class Row
        {
            /// <summary>
            /// One-based position within the current view, not within the whole plan.
            /// </summary>
            public int No { get; set; }
            public string Remove { get; set; }
            public string Status { get; set; }
            public string FullPath { get; set; }
            public string Type { get; set; }
            public string Target { get; set; }
            public string Permission { get; set; }
            public string Grant { get; set; }
            public string Deny { get; set; }
            public string Sid { get; set; }
        }

        /// <summary>
        /// 検査結果を DataGrid に出す。
        /// </summary>
        private void ShowRows()
        {
            // Chooses the view: no plan gives an empty list; after removal the removed items are
            // shown whatever the checkbox says; otherwise the checkbox chooses between the
            // removable subset and all items.
            List<OrphanSid.Item> view;
            if (m_plan == null)
            {
                view = new List<OrphanSid.Item>();
            }
            else if (m_removedItems != null)
            {
                view = m_removedItems;
            }
            else if (RemovableOnlyCheck.IsChecked == true)
            {
                view = OrphanSid.RemovableItems(m_plan);
            }
            else
            {
                view = m_plan.Items;
            }

            List<Row> rows = new List<Row>(view.Count);
            for (int n = 0; n < view.Count; n++)
            {
                OrphanSid.Item item = view[n];
                // Before removal the Remove cell shows a mark for removable items; after removal
                // it holds each item's Result text.
                rows.Add(new Row
                {
                    No = n + 1,
                    // 除去した後は、各行の結果を出す。
                    Remove = m_removedItems != null ? item.Result : (m_plan.IsRemovable(item) ? "○" : ""),
                    Status = OrphanSid.StatusText(m_plan, item),
                    FullPath = item.Entry.FullPath,
                    Type = M(item.Entry.IsDirectory ? FADDefine.MESSAGE_0000010104_FOLDER_TYPE_FOLDER : FADDefine.MESSAGE_0000010105_FOLDER_TYPE_FILE),
                    Target = M(item.IsOwner ? FADDefine.MESSAGE_0000010133_ORPHAN_SID_AREA_OWNER : FADDefine.MESSAGE_0000010132_ORPHAN_SID_AREA_ACL),
                    Permission = item.Permission,
                    Grant = item.Grant,
                    Deny = item.Deny ? "○" : "",
                    Sid = item.Sid
                });
            }
            // The first column changes between the removal caption and the result caption, so the
            // headers are fitted again.
            RemoveColumn.Header = M(m_removedItems != null ? FADDefine.MESSAGE_0000010207_ORPHAN_SID_COLUMN_RESULT : FADDefine.MESSAGE_0000010234_ORPHAN_SID_REMOVE_COLUMN);
            WindowHelpers.FitHeaders(this, ItemsGrid);
            ItemsGrid.ItemsSource = rows;
        }

        /// <summary>検査・除去の実行中には他の操作を止める。</summary>
        private void UpdateButtons()
        {
            // With a plan of 5 items and RemovableRules 0, Save stays enabled but Remove stays
            // disabled. Remove and the filter also stay off once m_removedItems is set.
            bool busy = m_run.IsBusy;
            SaveButton.Content = M(m_removedItems != null
                ? FADDefine.MESSAGE_0000010231_BUTTON_ORPHAN_SID_REPORT_REMOVED
                : FADDefine.MESSAGE_0000010230_BUTTON_ORPHAN_SID_REPORT);
            SaveButton.IsEnabled = !busy && m_plan != null;
            RemoveRulesButton.IsEnabled = !busy && m_plan != null && m_removedItems == null
                && m_plan.RemovableRules > 0;
            RemovableOnlyCheck.IsEnabled = !busy && m_plan != null && m_removedItems == null;
            OutputBox.IsEnabled = !busy;
            BrowseButton.IsEnabled = !busy;
            CheckButton.IsEnabled = !busy;
            // Follows CanCancel, not the busy flag.
            CancelButton.IsEnabled = m_run.CanCancel;
            // Not tied to busy here; it depends only on whether m_flow has something to undo.
            UndoButton.Visibility = m_flow.CanUndo ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            RunProgress.Visibility = busy ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        }

        /// <summary>
        /// チェックボックスが変わったら、除去できるものだけの表示に切り替える。
        /// </summary>
        private void OnRemovableOnlyChanged(object sender, WpfRoutedEventArgs e)
        {
            ShowRows();
        }

        //================================================================
        //# 参照ボタン
        //================================================================
        private void OnBrowse(object sender, WpfRoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = M(FADDefine.MESSAGE_0000010164_DIALOG_FILTER);
            // The dialog starts from the file or folder currently typed in the box.
            WindowHelpers.SetInitial(dlg, OutputBox.Text);
            if (dlg.ShowDialog(this) == true)
            {
                OutputBox.Text = dlg.FileName;
            }
        }

        //================================================================
        //# 検査
        //  # ファイルを読むので、別スレッドで動かし、中止できるようにする。
        //================================================================
        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            // A second click while a run is active does nothing.
            if (m_run.IsBusy)
            {
                return;
            }
            // The box text is normalized first; an empty result stops with an information message
            // and leaves the earlier state as it was.
            string strOutput = AuthorityOutput.ToPathText(OutputBox.Text);
            if (strOutput == "")
            {
                WpfMessageBox.Show(this, M(FADDefine.MESSAGE_0000010223_ERROR_NO_NEWER_OUTPUT),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Earlier results, removal state and the flow's undo data are cleared before the run,
            // so the grid is empty while the check runs.
            m_plan = null;
            m_removedItems = null;
            m_removeResult = null;
            m_flow.Reset();
            ShowRows();

            // For example, check 3 started here and finishing while m_nCheck is already 4 leaves
            // m_plan as it is.
            int nCheck = ++m_nCheck;
            CancellationToken token = m_run.Begin(true);
            // The file is read on a worker thread; the task is also given to m_run.
            var task = Task.Run(() => OrphanSid.Analyze(strOutput));
            m_run.SetTask(task);
            RunProgress.IsIndeterminate = true;
            SummaryText.Text = M(FADDefine.MESSAGE_0000010240_ORPHAN_SID_CHECKING);
            OrphanSidStatusText.Text = "";
            PathText.Text = "";
            UpdateButtons();
            string strSummary = "";
            try
            {
                // If the wait returns false or a newer check has started, m_plan stays null and
                // the summary gets the fixed message from the else branch.
                if (await BackgroundRun.WaitOrAbandon(task, token, "OrphanSidWindow.Check") && nCheck == m_nCheck)
                {
                    m_plan = await task;
                    // Counts are formatted with "N0" in the display culture; the summary reports
                    // the items, removable rules and removable paths.
                    strSummary = m_plan.Items.Count == 0
                        ? M(FADDefine.MESSAGE_0000010208_ORPHAN_SID_NONE)
                        : string.Format(M(FADDefine.MESSAGE_0000010233_ORPHAN_SID_SUMMARY),
                            m_plan.Items.Count.ToString("N0", FADLanguages.DisplayCulture),
                            m_plan.RemovableRules.ToString("N0", FADLanguages.DisplayCulture),
                            m_plan.RemovablePaths.ToString("N0", FADLanguages.DisplayCulture));
                }
                else
                {
                    strSummary = M(FADDefine.MESSAGE_0000000440_CLOSE);
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("OrphanSidWindow.Check", ex);
                WpfMessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // End must come before UpdateButtons so that busy is false when the buttons are
                // enabled again; ShowRows then fills the grid from the final state.
                m_run.End();
                UpdateButtons();
                SummaryText.Text = strSummary;
                ShowRows();
            }
            // A close asked for during the run is carried out here, after the cleanup.
            if (m_run.CloseAfterCancel)
            {
                Close();
            }
        }

        //================================================================
        //# 出力ボタン
        //  # いま表示している内容を出力する。除去した後は、何が外れたかの記録になる。
        //  # 出力名の既定値は、入力ファイルと同じフォルダーの日時付きの名前にする。
        //================================================================
        private async void OnSave(object sender, RoutedEventArgs e)
        {
            // Saving needs a finished check and no active run.
            if (m_run.IsBusy || m_plan == null)
            {
                return;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = M(FADDefine.MESSAGE_0000010164_DIALOG_FILTER);
            dlg.OverwritePrompt = true;
            WindowHelpers.SetInitial(dlg, DefaultReportPath());
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            string strReport = dlg.FileName;
            // The fields are copied into locals before the worker starts, so the write uses the
            // values from this moment.
            OrphanSid.Plan plan = m_plan;
            // After removal the report covers the removed items. Before removal it covers all plan
            // items, even when the removable-only filter is on.
            List<OrphanSid.Item> items = m_removedItems ?? m_plan.Items;
            bool bIsRemoved = m_removedItems != null;
            // Before any removal an empty Result is passed as the counts.
            OrphanSid.Result result = m_removeResult ?? new OrphanSid.Result();
            OrphanSidStatusText.Text = M(FADDefine.MESSAGE_0000010160_BUTTON_REPORT);
            try
            {
                // The workbook is written on a worker thread; this path does not go through m_run
                // and gets no cancel token.
                await Task.Run(() => OrphanSid.Write(plan, items, bIsRemoved, result, strReport));
                OrphanSidStatusText.Text = "";
                // 出力し終わったら、そのことと場所を知らせて、開くかどうかを確認する。
                WindowHelpers.AskOpen(this,
                    M(FADDefine.MESSAGE_0000010242_ORPHAN_SID_REPORT_SAVED) + Environment.NewLine + strReport,
                    strReport, "OrphanSidWindow.Open");
            }
            catch (Exception ex)
            {
                FADLog.Error("OrphanSidWindow.Save", ex);
                OrphanSidStatusText.Text = "";
                WpfMessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary> レポートの既定の出力候補。除去前と後で、同じ入力でも保存先がぶつからないようにする。</summary>
        private string DefaultReportPath()
        {
            // The name is "DeletedAccounts_" or "DeletedAccounts_Removed_" followed by the current
            // time as yyyyMMdd_HHmmss and ".xlsx"; the second-level time and the prefix keep the
            // two reports apart.
            string strFile = (m_removedItems != null ? "DeletedAccounts_Removed_" : "DeletedAccounts_")
                + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
            try
            {
                // Placed in the folder of the plan's output file. If resolving that path throws,
                // only the bare file name is returned.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                    System.IO.Path.GetFullPath(m_plan.Output.FilePath)), strFile);
            }
            catch (Exception)
            {
                return strFile;
            }
        }

        //================================================================
        //# 除去ボタン
        //  # ACL と所有者を書き換えるので、確認を挟む。対象は先に数えてから聞く。
        //================================================================
        private async void OnRemove(object sender, RoutedEventArgs e)
        {
            // One removal per check: a new check is needed before removing again.
            if (m_run.IsBusy || m_plan == null || m_removedItems != null)
            {
                return;
            }
            // Removal needs the licence for writing and rollback; when it is not granted, the user
            // is notified and nothing is changed.
            if (!Licence.CheckOrNotify(LicensedOperation.WriteAndRollback, this))
            {
                return;
            }
            // The confirmation shows the removable path count first, then the rule count, both
            // from the plan already analyzed.
            if (!RemoveConfirmWindow.Ask(this,
                string.Format(M(FADDefine.MESSAGE_0000010756_ORPHAN_SID_REMOVE_CONFIRM),
                    m_plan.RemovablePaths.ToString("N0", FADLanguages.DisplayCulture),
                    m_plan.RemovableRules.ToString("N0", FADLanguages.DisplayCulture))))
            {
                return;
            }
            // Kept in a local so the lambda uses this plan even if m_plan changes later.
            OrphanSid.Plan plan = m_plan;
            OrphanSid.Result counts = null;
            List<OrphanSid.Item> done = null;
            // counts and done are locals captured by the lambda and passed as out, so their values
            // after the await are whatever Remove left in them.
            FileAuthorityDesigner.Core.FadRunResult run = await m_flow.RemoveAsync((progress, token) =>
                OrphanSid.Remove(plan, progress, token, out counts, out done));
            // A null run leaves the window in its state before removal: no counts, no removed
            // items, no report.
            if (run == null)
            {
                return;
            }
            // Setting these fields switches the window to its post-removal state for ShowRows,
            // UpdateButtons and DefaultReportPath.
            m_removeResult = counts;
            m_removedItems = done;

            // 除去が終わってから、何をどう抜いたかをレポートにする。
            string strReport = DefaultReportPath();
            try
            {
                // Copied into locals for the worker lambda, as in OnSave.
                List<OrphanSid.Item> removed = done;
                OrphanSid.Result result = counts;
                await Task.Run(() => OrphanSid.Write(plan, removed, true, result, strReport));
            }
            catch (Exception ex)
            {
                // 抜けた経過のレポートが取れなくても、除去自体は済んでいる。
                FADLog.Error("OrphanSidWindow.RemoveReport", ex);
                // A null path tells RemoveSummary and the closing message below that no report was
                // written.
                strReport = null;
            }

            string strSummary = RunTexts.RemoveSummary(run, counts.Removed, counts.Errors, strReport);
            SummaryText.Text = strSummary;
            OrphanSidStatusText.Text = RunTexts.ElapsedLine(run.Elapsed);
            PathText.Text = "";
            // Runs after m_removedItems is set, so Remove and the filter turn off and Save shows
            // the post-removal caption.
            UpdateButtons();
            ShowRows();
            WindowHelpers.Announce(SummaryText);
            // A close asked for during removal is carried out here, so the final dialog is not
            // shown.
            if (m_run.CloseAfterCancel)
            {
                Close();
                return;
            }
            // With a report, the user is asked whether to open it; without one, the summary is
            // shown as a warning.
            if (strReport != null)
            {
                WindowHelpers.AskOpen(this,
                    M(FADDefine.MESSAGE_0000010244_ORPHAN_SID_RULES_REMOVED) + Environment.NewLine + strSummary,
                    strReport, "OrphanSidWindow.Open");
            }
            else
            {
                WpfMessageBox.Show(this, strSummary, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 直前の除去を取り消す。
        /// </summary>
        private async void OnUndo(object sender, RoutedEventArgs e)
        {
            // The flow runs the undo and returns null when nothing is carried out; the grid and
            // the removal state are not changed here.
            FileAuthorityDesigner.Core.FadRunResult run = await m_flow.UndoAsync();
            if (run == null)
            {
                return;
            }
            SummaryText.Text = RunTexts.UndoSummary(run);
            OrphanSidStatusText.Text = RunTexts.ElapsedLine(run.Elapsed);
            PathText.Text = "";
            WindowHelpers.Announce(SummaryText);
            // A close asked for during the undo is carried out once it ends.
            if (m_run.CloseAfterCancel)
            {
                Close();
            }
        }

        /// <summary>処理を止める。</summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // This only asks for cancellation; the running work sees it through the token from
            // m_run.
            m_run.RequestCancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //================================================================
        //# キー操作・終了時の後始末
        //================================================================
        private void OnPreviewKeyDown(object sender, WpfKeyEventArgs e)
        {
            // Every key press is passed to m_run first, including the Esc shortcut named in the
            // cancel tooltip.
            m_run.HandleKey(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // m_run decides how closing is handled, given the message id for this window.
            m_run.HandleClosing(e, FADDefine.MESSAGE_0000010731_ORPHAN_SID_COLSING);
        }
    }
}
