/*
 * Shows saved CSV outputs grouped by target. The user can open an output, compare it with the row
 * after it, or compare two chosen rows, and can also edit the keep count and the root folder.
 * ShowFor creates the window, and on Loaded it calls LoadTargets, which fills TargetBox from
 * OutputHistory.Targets and then calls LoadItems to fill HistoryList for the selected target. A
 * comparison runs AuditDiff.Create on a worker task under m_run, whose IsBusy also drives which
 * buttons are enabled. Changing the folder reloads the targets only when the effective root folder
 * really changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using FileAuthorityDesigner;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.History;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using Ex1.Shared;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// 保存済みCSVの一覧だけを管理画面に任せ、比較はAuditDiffの共通処理を使う。
    /// </summary>
    public partial class OutputHistoryWindow : Window
    {
        private OutputHistoryWindow()
        {
            this.InitializeComponent();
            m_run = new BackgroundRun(this, new Button[] { this.CloseButton });
            // When cancel is requested, the Cancel button is disabled so the request cannot be
            // repeated. A notice is put in front of the status text, so the earlier status stays
            // visible below it.
            m_run.CancelRequested += delegate
            {
                this.CancelButton.IsEnabled = false;
                this.OutputHistoryStatusText.Text = M(10753) + Environment.NewLine + this.OutputHistoryStatusText.Text;
            };
            this.Title = M(11117);
            this.DescriptionText.Text = M(10572);
            this.TargetLabel.Text = M(10573);
            this.TimeColumn.Header = M(10574);
            this.SizeColumn.Header = M(10575);
            this.FileColumn.Header = M(10576);
            this.OpenButton.Content = M(10577);
            this.ComparePreviousButton.Content = M(10578);
            this.CompareSelectedButton.Content = M(10579);
            this.OpenFolderButton.Content = M(10580);
            this.SettingsGroup.Header = M(10589);
            this.KeepLabel.Text = M(10581);
            this.KeepNoteText.Text = M(10582);
            this.FolderLabel.Text = M(10583);
            this.BrowseButton.Content = M(10584);
            this.CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            this.CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            this.CloseButton.Content = M(10165);
            // Accessible names come from NameOf, so label punctuation is not read out. The list
            // and the progress bar share one name.
            AutomationProperties.SetName(this.TargetBox, NameOf(10573));
            AutomationProperties.SetName(this.HistoryList, M(10571));
            AutomationProperties.SetName(this.KeepBox, NameOf(10581));
            AutomationProperties.SetName(this.FolderBox, NameOf(10583));
            AutomationProperties.SetName(this.RunProgress, M(10571));
            // The value is capped at 999 to match the 0 to 999 range that OnKeepLostFocus accepts;
            // for example, a stored Keep of 1500 shows as 999.
            this.KeepBox.Text = Math.Min(999, OutputHistory.Keep).ToString();
            this.FolderBox.Text = OutputHistory.RootFolder;
        }

        /// <summary>
        /// strTarget が与えられた場合、表示直後からその対象のリストを表示する。
        /// </summary>
        public static void ShowFor(Window owner, string strTarget)
        {
            OutputHistoryWindow window = new OutputHistoryWindow();
            // An owner is set only if it is visible, because WPF rejects an Owner window that has
            // never been shown.
            if (owner != null && owner.IsVisible) {
                window.Owner = owner;
            }
            // Loading waits for Loaded so the list exists and can take focus. ShowDialog blocks
            // until the window closes.
            window.Loaded += delegate
            {
                window.LoadTargets(strTarget);
                window.HistoryList.Focus();
            };
            window.ShowDialog();
        }

        /// <summary>
        /// 画面固有の文言は既存のメッセージ定義に追加したものだけを使う。
        /// </summary>
        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        /// <summary>
        /// Strips trailing colons (ASCII or full-width) and spaces from a label text, so the label
        /// can serve as a control name.
        /// </summary>
        private static string NameOf(int nId)
        {
            return M(nId).TrimEnd(new char[] { ':', '：', ' ' });
        }

        /// <summary>
        /// 対象ごとの履歴名を読み直す。読み込み中は選択変更による再読込をしない。
        /// </summary>
        private void LoadTargets(string strSelect)
        {
            // m_bLoading keeps OnTargetChanged from calling LoadItems while ItemsSource and
            // SelectedIndex are set here. LoadItems runs once at the end instead.
            this.m_bLoading = true;
            try {
                this.m_targets = OutputHistory.Targets();
                List<string> listTarget = new List<string>();
                int nSelect = 0;
                // The requested path loses its long-path prefix, and both sides lose trailing
                // backslashes before a case-insensitive compare. For example, a prefixed path
                // ending in a backslash still matches the plain stored path.
                string strNormalized = strSelect == null ? null : LongPath.RemovePrefix(strSelect).TrimEnd('\\');
                // With no match or a null strSelect, nSelect stays 0, so the first target is
                // selected. If several targets match, the last one wins.
                for (int i = 0; i < this.m_targets.Count; i++) {
                    OutputHistory.Target target = this.m_targets[i];
                    listTarget.Add(string.Format(M(10588), target.Path, target.Count.ToString("N0", FADLanguages.DisplayCulture), SizeFormat.Date(target.Latest, "yyyy/MM/dd HH:mm", "g", FADLanguages.DisplayCulture)));
                    if (strNormalized != null && string.Equals(target.Path.TrimEnd('\\'), strNormalized, StringComparison.OrdinalIgnoreCase)) {
                        nSelect = i;
                    }
                }
                this.TargetBox.ItemsSource = listTarget;
                // Index -1 leaves nothing selected when there are no targets.
                this.TargetBox.SelectedIndex = this.m_targets.Count > 0 ? nSelect : -1;
            } catch (Exception ex) {
                FADLog.Error("OutputHistoryWindow.LoadTargets", ex);
                this.m_targets = new List<OutputHistory.Target>();
                this.TargetBox.ItemsSource = null;
            } finally {
                this.m_bLoading = false;
            }
            // This runs after the flag is reset, including after a failed load.
            this.LoadItems();
        }

        private OutputHistory.Target CurrentTarget
        {
            get
            {
                // The bounds check against m_targets turns a stale or missing selection into null
                // instead of an exception.
                if (this.TargetBox.SelectedIndex < 0 || this.TargetBox.SelectedIndex >= this.m_targets.Count) {
                    return null;
                }
                return this.m_targets[this.TargetBox.SelectedIndex];
            }
        }

        private void OnTargetChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.m_bLoading) {
                this.LoadItems();
            }
        }

        private void LoadItems()
        {
            List<Row> result = new List<Row>();
            try {
                OutputHistory.Target target = this.CurrentTarget;
                // With no target, an empty list is used. If listing throws partway, the rows
                // already built are still shown.
                foreach (OutputHistory.Item item in target == null ? new List<OutputHistory.Item>() : OutputHistory.List(target.Folder)) {
                    result.Add(new Row {
                        Item = item,
                        Time = SizeFormat.Date(item.Time, "yyyy/MM/dd HH:mm:ss", "G", FADLanguages.DisplayCulture),
                        Size = SizeFormat.Text(item.Size, FADLanguages.DisplayCulture),
                        FileName = System.IO.Path.GetFileName(item.File)
                    });
                }
            } catch (Exception ex) {
                FADLog.Error("OutputHistoryWindow.LoadItems", ex);
            }
            this.m_rows = result;
            this.HistoryList.ItemsSource = this.m_rows;
            if (this.m_rows.Count > 0) {
                // Selecting the first row lets Open and Compare previous work straight away.
                this.HistoryList.SelectedIndex = 0;
            }
            // Status text appears only when there are no targets. Otherwise it is cleared, which
            // also wipes any earlier comparison summary.
            this.OutputHistoryStatusText.Text = this.m_targets.Count == 0 ? M(10585) : "";
            this.UpdateButtons();
        }

        private List<Row> SelectedRows()
        {
            List<Row> result = new List<Row>();
            // SelectedItems may not follow list order, which is why OnCompareSelected sorts the
            // pair by time itself.
            foreach (object selected in this.HistoryList.SelectedItems) {
                if (selected is Row) {
                    result.Add((Row)selected);
                }
            }
            return result;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Compare previous needs exactly one selected row with another row after it; for
            // example, with 3 rows, selecting index 2 disables it. Open folder ignores IsBusy and
            // needs only a target.
            bool bBusy = this.m_run.IsBusy;
            int nSelected = this.HistoryList.SelectedItems.Count;
            int nIndex = nSelected == 1 ? this.HistoryList.SelectedIndex : -1;
            this.OpenButton.IsEnabled = !bBusy && nSelected == 1;
            this.ComparePreviousButton.IsEnabled = !bBusy && nIndex >= 0 && nIndex + 1 < this.m_rows.Count;
            this.CompareSelectedButton.IsEnabled = !bBusy && nSelected == 2;
            this.OpenFolderButton.IsEnabled = this.CurrentTarget != null;
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            this.OpenSelected();
        }

        /// <summary>
        /// 履歴リストでダブルクリックによる開く。
        /// </summary>
        private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.OpenSelected();
        }

        /// <summary>
        /// 履歴リスト上で Enter キーを押すと「開く」アクションが発動する。
        /// </summary>
        private void OnListKeyDown(object sender, KeyEventArgs e)
        {
            // The key is marked handled so Enter does not travel on after opening.
            if (e.Key == Key.Enter) {
                this.OpenSelected();
                e.Handled = true;
            }
        }

        private void OpenSelected()
        {
            List<Row> selectedRows = this.SelectedRows();
            // Double-click and Enter bypass the button state, so the busy and single-selection
            // checks are repeated here.
            if (selectedRows.Count == 1 && !this.m_run.IsBusy) {
                WindowHelpers.OpenFile(this, selectedRows[0].Item.File, "OutputHistoryWindow.Open");
            }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            OutputHistory.Target target = this.CurrentTarget;
            if (target != null) {
                WindowHelpers.OpenFile(this, target.Folder, "OutputHistoryWindow.OpenFolder");
            }
        }

        private async void OnComparePrevious(object sender, RoutedEventArgs e)
        {
            // The same conditions as UpdateButtons are checked again. The row after the selection
            // is passed as the earlier output and the selected row as the later one.
            int selectedIndex = this.HistoryList.SelectedItems.Count == 1 ? this.HistoryList.SelectedIndex : -1;
            if (selectedIndex < 0 || selectedIndex + 1 >= this.m_rows.Count) {
                return;
            }
            await this.CompareAsync(this.m_rows[selectedIndex + 1].Item, this.m_rows[selectedIndex].Item);
        }

        private async void OnCompareSelected(object sender, RoutedEventArgs e)
        {
            List<Row> listRow = this.SelectedRows();
            if (listRow.Count != 2) {
                MessageBox.Show(this, M(10586), this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OutputHistory.Item first = listRow[0].Item;
            OutputHistory.Item second = listRow[1].Item;
            // Orders the pair so that the earlier Time becomes previous, with equal times ordered
            // by case-insensitive file name. For example, selecting the newer row first still
            // compares older to newer.
            if (first.Time > second.Time || (first.Time == second.Time && string.Compare(first.File, second.File, StringComparison.OrdinalIgnoreCase) > 0)) {
                OutputHistory.Item eTmp = first;
                first = second;
                second = eTmp;
            }
            await this.CompareAsync(first, second);
        }

        private async Task CompareAsync(OutputHistory.Item previous, OutputHistory.Item current)
        {
            OutputHistory.Target target = this.CurrentTarget;
            // Returns quietly when there is no target or a run is already going, which guards
            // against re-entry from the async handlers.
            if (target == null || this.m_run.IsBusy) {
                return;
            }
            // The token from Begin is passed to AuditDiff.Create so the comparison can see a
            // cancellation.
            System.Threading.CancellationToken cancellationToken = this.m_run.Begin(false);
            this.SetRunning(true);
            this.OutputHistoryStatusText.Text = M(10160);
            AuditDiff.Result result = null;
            string reportText = null;
            Exception error = null;
            Stopwatch watch = Stopwatch.StartNew();
            try {
                // The report path is worked out before the worker starts and kept in reportText,
                // so AskOpen can offer that file later.
                reportText = OutputHistory.ReportPath(target.Folder, previous, current);
                string path = reportText;
                // The comparison runs on a thread-pool task so the UI thread stays responsive. The
                // task is also handed to m_run.
                Task<AuditDiff.Result> task = Task.Run(() => AuditDiff.Create(previous.File, current.File, path, false, cancellationToken));
                this.m_run.SetTask(task);
                result = await task;
            } catch (Exception ex) {
                FADLog.Error("OutputHistoryWindow.Compare", ex);
                error = ex;
            } finally {
                // The finally block ends the run and restores the controls on every path before
                // any result is shown.
                this.m_run.End();
                this.SetRunning(false);

            }
            // When m_run reports CloseAfterCancel, the window closes and no result is shown.
            if (this.m_run.CloseAfterCancel) {
                this.Close();
                return;
            }
            string elapsed = string.Format(M(10306), RunTexts.Elapsed(watch.Elapsed));
            // A failure shows its message in the status text, announces it, and also shows it in a
            // warning box.
            if (error != null) {
                this.OutputHistoryStatusText.Text = error.Message;
                WindowHelpers.Announce(this.OutputHistoryStatusText);
                MessageBox.Show(this, error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A cancelled run shows the cancel status with the elapsed time and offers no report.
            if (result.IsCancelled) {
                this.OutputHistoryStatusText.Text = M(10752) + "　" + elapsed;
                WindowHelpers.Announce(this.OutputHistoryStatusText);
                return;
            }
            // On success, the summary plus elapsed time goes to the status, and the user is asked
            // whether to open the report file.
            string summary = AuditDiffWindow.ResultText(result);
            this.OutputHistoryStatusText.Text = summary + "　" + elapsed;
            WindowHelpers.Announce(this.OutputHistoryStatusText);
            WindowHelpers.AskOpen(this, summary, reportText, "OutputHistoryWindow.Open");
        }

        private void SetRunning(bool IsRunning)
        {
            // Locks every input that could change the target, the rows or the settings during a
            // run. Hidden rather than Collapsed keeps the layout from shifting when progress
            // appears.
            this.HistoryList.IsEnabled = !IsRunning;
            this.TargetBox.IsEnabled = !IsRunning;
            this.KeepBox.IsEnabled = !IsRunning;
            this.FolderBox.IsEnabled = !IsRunning;
            this.BrowseButton.IsEnabled = !IsRunning;
            this.CancelButton.IsEnabled = IsRunning;
            this.RunProgress.Visibility = IsRunning ? Visibility.Visible : Visibility.Hidden;
            this.UpdateButtons();
            if (IsRunning) {
                this.CancelButton.Focus();
            }
        }

        /// <summary>
        /// 設定欄。保持数を範囲チェックしてから保存する。
        /// </summary>
        private void OnKeepLostFocus(object sender, RoutedEventArgs e)
        {
            int n;
            // Accepts only an invariant integer from 0 to 999 after trimming. For example, "1,000"
            // fails to parse and "-1" fails the range, so the user is told the range and the box
            // resets to the stored value.
            if (!int.TryParse(this.KeepBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) || n < 0 || n > 999) {
                MessageBox.Show(this, string.Format(M(10981), NameOf(10581), 0, 999), this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                this.KeepBox.Text = Math.Min(999, OutputHistory.Keep).ToString();
                return;
            }
            // Skips saving when the config is not loaded or the value is unchanged, so leaving the
            // box without edits writes nothing.
            if (FADConfig.fadConval == null || FADConfig.fadConval.OutputHistoryKeep == n) {
                return;
            }
            FADConfig.fadConval.OutputHistoryKeep = n;
            ConfigStore.Save(this);
        }

        private void OnFolderLostFocus(object sender, RoutedEventArgs e)
        {
            // Targets are reloaded only when the effective history root changed.
            if (this.SaveFolder()) {
                this.LoadTargets(null);
            }
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog();
            // The dialog starts in the typed folder only if that folder exists.
            if (Directory.Exists(this.FolderBox.Text.Trim())) {
                dialog.InitialDirectory = this.FolderBox.Text.Trim();
            }
            if (dialog.ShowDialog(this) != true) {
                return;
            }
            this.FolderBox.Text = dialog.FolderName;
            if (this.SaveFolder()) {
                this.LoadTargets(null);
            }
        }

        /// <summary>
        /// 保存先は既定値と同じなら空文字で保存し、設定ファイルにパスを残しすぎない。戻り値で、実際のフォルダーも変わったかを返す。
        /// </summary>
        private bool SaveFolder()
        {
            if (FADConfig.fadConval == null) {
                return false;
            }
            string strOldRoot = OutputHistory.RootFolder;
            // The typed text is normalized first, so the comparisons below work on path text.
            string normalized = AuthorityOutput.ToPathText(this.FolderBox.Text);
            string folder = System.IO.Path.Combine(AppEnvironment.ExecutableDirectory, "history");
            // A path equal to the history folder beside the executable is stored as "". For
            // example, typing exactly that folder saves an empty value.
            string value = string.Equals(normalized, folder, StringComparison.OrdinalIgnoreCase) ? "" : normalized;
            // An empty entry puts the default folder back in the box. In that case value is
            // already "", so it is saved as the default.
            if (normalized.Length == 0) {
                this.FolderBox.Text = folder;
            }
            // A stored null counts as "", so nothing is saved and false is returned when the value
            // did not change.
            if (string.Equals(FADConfig.fadConval.OutputHistoryFolder ?? "", value, StringComparison.Ordinal)) {
                return false;
            }
            FADConfig.fadConval.OutputHistoryFolder = value;
            ConfigStore.Save(this);
            // RootFolder is read again after saving. The result is true only if the root differs
            // case-insensitively from before, so a change that resolves to the same folder causes
            // no reload.
            return !string.Equals(strOldRoot, OutputHistory.RootFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.m_run.RequestCancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            this.m_run.HandleKey(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            this.m_run.HandleClosing(e, 10754);
        }
        private readonly BackgroundRun   m_run;
        private bool                     m_bLoading          = false;
        /// <summary>
        /// Built in the same order as the TargetBox items, so TargetBox.SelectedIndex indexes it
        /// directly.
        /// </summary>
        private List<OutputHistory.Target> m_targets = new List<OutputHistory.Target>();
        /// <summary>
        /// This is the HistoryList ItemsSource itself, so HistoryList.SelectedIndex indexes it
        /// directly.
        /// </summary>
        private List<Row>                m_rows = new List<Row>();

        /// <summary>
        /// Holds preformatted text for the list columns. Item keeps the underlying history entry
        /// for open and compare.
        /// </summary>
        public sealed class Row
        {
            internal OutputHistory.Item Item { get; set; }
            public string Time { get; set; }
            public string Size { get; set; }
            public string FileName { get; set; }
        }
    }
}
