/*
 * A modal dialog that lists the batch-list rows for confirmation, runs the batch Apply on a worker
 * thread and can then undo it from the undo file that Apply produced. ShowFor builds the window,
 * and the constructor fills the grid once from CoreBatchList.Items. OnApply and OnUndo both go
 * through RunAsync, which hands the work to Task.Run and lets BackgroundRun track the busy and
 * cancel state. m_applied keeps the Apply result, so Apply runs at most once and Undo can find its
 * file; m_lastResult keeps the latest Apply or Undo result for saving failures. Button states are
 * derived from these fields, so UpdateButtons is called after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FileAuthorityDesigner;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using CoreBatchList = FileAuthorityDesigner.Core.BatchList;
using BatchItem = FileAuthorityDesigner.Core.BatchListItem;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>Batch-apply the open batch list. Apply and Undo run off the UI thread
    /// as a <see cref="BackgroundRun"/>.</summary>
    public partial class BatchApplyWindow : Window
    {
        /// <summary>
        /// Source prefix for error logging; RunAsync appends ".Apply" or ".Undo", and
        /// OnSaveFailures appends ".SaveFailures".
        /// </summary>
        private const string LOG_NAME = "BatchApplyWindow";

        /// <summary>true = Apply ran to the end (not cancelled), whether or not some rows failed.</summary>
        public bool IsCompleted { get; private set; }

        /// <summary>One batch-list row as shown in the confirmation grid.</summary>
        public sealed class ItemRow
        {
            public string Path { get; set; }
            /// <summary>
            /// Every cell is a display string built in the constructor, and an empty string means
            /// no value: for example, Added is blank when the count is 0.
            /// </summary>
            public string Inherit { get; set; }
            public string Added { get; set; }
            public string Removed { get; set; }
            public string Replace { get; set; }
        }

        private readonly BackgroundRun m_run;
        private readonly EditingRoot m_root;
        /// <summary>
        /// Captured once at construction; zero keeps Apply disabled and makes OnApply return at
        /// once.
        /// </summary>
        private readonly int m_nItems;
        private FadRunResult m_applied;     // result of the last Apply (for Undo)
        private FadRunResult m_lastResult;  // result of the last Apply/Undo (failure-list save)
        private bool m_bUndoing;            // the running job is Undo (for progress wording)
        /// <summary>
        /// Set in OnClosed; OnApply and OnUndo check it after their await, so a run that ends after
        /// the window closed leaves the controls untouched.
        /// </summary>
        private bool m_bClosed;

        private BatchApplyWindow(EditingRoot root, string strFile)
        {
            InitializeComponent();
            m_root = root;
            m_run = new BackgroundRun(this, CloseButton);
            m_run.CancelRequested += delegate
            {
                // Cancel is disabled once cancellation is requested, and the cancel message is put
                // above whatever status text is already shown.
                CancelButton.IsEnabled = false;
                BatchStatusText.Text = M(10726) + Environment.NewLine + BatchStatusText.Text;
            };

            Title = M(10761);
            DescriptionText.Text = M(10762); // the confirmation copy
            PathColumn.Header = M(1087);
            InheritColumn.Header = M(10744);
            AddColumn.Header = M(10763);
            RemoveColumn.Header = M(10764);
            ReplaceColumn.Header = M(10765);
            ApplyBatchButton.Content = M(10761);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            UndoButton.Content = M(10728);
            SaveFailuresButton.Content = M(10729);
            CloseButton.Content = M(10165);
            AutomationProperties.SetName(ItemsGrid, M(10760));
            AutomationProperties.SetName(RunProgress, M(10761));

            // The rows are built only here, so the grid shows the batch list as it was when the
            // window opened.
            List<BatchItem> items = CoreBatchList.Items(root);
            m_nItems = items.Count;
            var rows = new List<ItemRow>(items.Count);
            foreach (BatchItem it in items)
            {
                rows.Add(new ItemRow
                {
                    Path = it.Path,
                    Inherit = !it.Inherited.HasValue ? "" : M(it.Inherited.Value ? 10766 : 10767),
                    Added = it.Added > 0 ? it.Added.ToString("#,0", FADLanguages.DisplayCulture) : "",
                    Removed = it.Removed > 0 ? it.Removed.ToString("#,0", FADLanguages.DisplayCulture) : "",
                    Replace = it.IsReplace ? "○" : "",
                });
            }
            ItemsGrid.ItemsSource = rows;
            // The file name, without its folder, follows after a full-width space, and only when
            // strFile is not empty.
            SummaryText.Text = string.Format(M(10768), m_nItems.ToString("#,0", FADLanguages.DisplayCulture))
                + (string.IsNullOrEmpty(strFile) ? "" : "　" + Path.GetFileName(strFile));

            // Sets the initial state: Apply is enabled only when there are rows, and Undo and Save
            // failures stay hidden.
            UpdateButtons();
        }

        /// <summary>Shows the window modally. Returns whether the Apply ran to completion.</summary>
        public static bool ShowFor(Window owner, EditingRoot root, string strFile)
        {
            var w = new BatchApplyWindow(root, strFile);
            // A null or hidden owner is skipped, and the dialog then opens without one.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
            }
            w.Loaded += delegate { w.ApplyBatchButton.Focus(); };
            w.ShowDialog();
            // Read after ShowDialog returns, that is, after the window has closed.
            return w.IsCompleted;
        }

        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        private void UpdateButtons()
        {
            bool bBusy = m_run.IsBusy;
            // These are the same conditions that OnApply checks, so once any Apply result exists
            // (even a cancelled one), Apply stays disabled.
            ApplyBatchButton.IsEnabled = !bBusy && m_applied == null && m_nItems > 0;
            CancelButton.IsEnabled = m_run.CanCancel;
            // Undo shows only while the undo file still exists on disk; OnUndo sets UndoFile to
            // null after a full undo, which hides the button.
            UndoButton.Visibility = !bBusy && m_applied != null && m_applied.UndoFile != null && File.Exists(m_applied.UndoFile)
                ? Visibility.Visible : Visibility.Collapsed;
            SaveFailuresButton.Visibility = !bBusy && m_lastResult != null && m_lastResult.Failures.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            RunProgress.Visibility = bBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void OnApply(object sender, RoutedEventArgs e)
        {
            // The enable rules from UpdateButtons are checked again, so a click that arrives while
            // they do not hold does nothing.
            if (m_run.IsBusy || m_applied != null || m_nItems == 0)
            {
                return;
            }
            FADEventLog.WriteEventLog(310, "", "");
            // BatchApplyRun.Run fills this list on the worker thread, and it is read only after
            // the await.
            var log = new List<string>();
            EditingRoot root = m_root;
            FadRunResult result = await RunAsync(
                (IProgress<FadProgress> progress, CancellationToken token) => BatchApplyRun.Run(root, log, progress, token), false);
            // A null result means RunAsync caught an exception and has already shown it; m_applied
            // stays null, so Apply remains available.
            if (m_bClosed || result == null)
            {
                return;
            }
            m_applied = result;
            m_lastResult = result;
            var lines = new List<string>();
            // After a cancel, IsCompleted stays false; a negative NotWritten leaves that part out
            // of the count line.
            if (result.IsCancelled)
            {
                lines.Add(M(10741));
                lines.Add(M(10703) + result.Written.ToString("N0", FADLanguages.DisplayCulture) + (result.NotWritten >= 0 ? "　　" + M(10704) + result.NotWritten.ToString("N0", FADLanguages.DisplayCulture) : ""));
            }
            else
            {
                IsCompleted = true;
                // The message is chosen by whether the log has lines, not by result.Failed.
                lines.Add(log.Count == 0 ? M(1091) : M(1092)); // batch update complete / complete with failures
                lines.Add(M(10703) + result.Written.ToString("N0", FADLanguages.DisplayCulture) + (result.Failed > 0 ? "　　" + string.Format(M(10724), result.Failed.ToString("N0", FADLanguages.DisplayCulture)).Trim() : ""));
            }
            // Event 321 carries all the log lines joined with CRLF; event 320 is written only for
            // a run that had no log lines and was not cancelled.
            if (log.Count == 0)
            {
                if (!result.IsCancelled)
                {
                    FADEventLog.WriteEventLog(320, "", "");
                }
            }
            else
            {
                FADEventLog.WriteEventLog(321, string.Join("\r\n", log.ToArray()), "");
                // At most ten log lines are listed: with 25 lines, ten are shown and one more line
                // reports the remaining 15, naming the Save failures button.
                int nShown = Math.Min(log.Count, 10);
                for (int i = 0; i < nShown; i++)
                {
                    lines.Add(log[i]);
                }
                if (log.Count > nShown)
                {
                    lines.Add(string.Format(M(11180), (log.Count - nShown).ToString("N0", FADLanguages.DisplayCulture), M(10729)));
                }
            }
            if (result.NotUndoable > 0)
            {
                lines.Add(M(10734) + result.NotUndoable.ToString("N0", FADLanguages.DisplayCulture));
            }
            BatchStatusText.Text = string.Join(Environment.NewLine, lines.ToArray());
            PathText.Text = "";
            UpdateButtons();
            WindowHelpers.Announce(BatchStatusText);
        }

        private async void OnUndo(object sender, RoutedEventArgs e)
        {
            FadRunResult applied = m_applied;
            // These are the same conditions as the Undo button's visibility, checked again at
            // click time.
            if (m_run.IsBusy || applied == null || applied.UndoFile == null || !File.Exists(applied.UndoFile))
            {
                return;
            }
            // The question defaults to No, and any answer other than Yes leaves everything
            // unchanged.
            if (MessageBox.Show(this, string.Format(M(10736), applied.Written.ToString("N0", FADLanguages.DisplayCulture)),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            // The path is copied before the await so the lambda does not read applied.UndoFile
            // while it may change.
            string strUndoFile = applied.UndoFile;
            FadRunResult result = await RunAsync(
                (IProgress<FadProgress> progress, CancellationToken token) => UndoRun.Apply(strUndoFile, progress, token), true);
            if (m_bClosed || result == null)
            {
                return;
            }
            m_lastResult = result;
            // The undo file is dropped only after a full, uncancelled Undo; after a cancel or a
            // failure, Undo stays available for a retry. Apply stays disabled either way because
            // m_applied is still set.
            if (!result.IsCancelled && result.Failures.Count == 0)
            {
                applied.UndoFile = null; // the undo file is used
            }
            BatchStatusText.Text = RunTexts.UndoSummary(result);
            PathText.Text = "";
            UpdateButtons();
            WindowHelpers.Announce(BatchStatusText);
        }

        /// <summary>Runs <paramref name="work"/> off the UI thread with BackgroundRun managing
        /// the button states / progress. Returns null when the work failed.</summary>
        private async Task<FadRunResult> RunAsync(Func<IProgress<FadProgress>, CancellationToken, FadRunResult> work, bool IsUndo)
        {
            CancellationToken token = m_run.Begin(false);
            m_bUndoing = IsUndo;
            // Progress<T> is created on the UI thread, so ShowProgress callbacks are posted back
            // to it from the worker.
            var progress = new Progress<FadProgress>(ShowProgress);
            Task<FadRunResult> task = Task.Run(() => work(progress, token));
            m_run.SetTask(task);
            RunProgress.IsIndeterminate = true;
            BatchStatusText.Text = "";
            UpdateButtons();
            CancelButton.Focus();
            FadRunResult result = null;
            try
            {
                // An exception thrown by the work surfaces here, is logged and shown, and the
                // method then returns null.
                result = await task;
            }
            catch (Exception ex)
            {
                FADLog.Error(LOG_NAME + (IsUndo ? ".Undo" : ".Apply"), ex);
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // End always runs, even on failure, before UpdateButtons reads the busy state.
                m_run.End();
                m_bUndoing = false;
            }
            UpdateButtons();
            // When BackgroundRun reports CloseAfterCancel, the window closes here after End; the
            // caller then sees m_bClosed and skips its own update.
            if (m_run.CloseAfterCancel)
            {
                Close();
            }
            return result;
        }

        private void ShowProgress(FadProgress p)
        {
            // Reports posted before End can still arrive afterwards; they are ignored, so they
            // cannot overwrite the final summary.
            if (!m_run.IsBusy)
            {
                return;
            }
            // While counting, or while Total is 0, the bar stays indeterminate. Done is clamped so
            // Value never exceeds Maximum.
            if (p.Total > 0 && p.Stage != FadStage.Counting)
            {
                RunProgress.IsIndeterminate = false;
                RunProgress.Maximum = p.Total;
                // For example, Total 200 with Done 205 sets Value to 200.
                RunProgress.Value = Math.Min(p.Done, p.Total);
            }
            else
            {
                RunProgress.IsIndeterminate = true;
            }
            BatchStatusText.Text = RunTexts.BatchProgress(p, m_bUndoing, m_run.IsCancelRequested);
            // A null path shows as empty, with the long-path prefix removed.
            PathText.Text = LongPath.RemovePrefix(p.CurrentPath ?? "");
        }

        /// <summary>Save the Apply / Undo failure list to a tab-separated text file
        /// (FileName \t message).</summary>
        private void OnSaveFailures(object sender, RoutedEventArgs e)
        {
            FadRunResult result = m_lastResult;
            if (result == null || result.Failures.Count == 0)
            {
                return;
            }
            var dlg = new SaveFileDialog
            {
                FileName = "FAD_Failures_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt",
                Filter = M(10730),
                OverwritePrompt = true,
                AddExtension = true,
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                var sb = new StringBuilder();
                // A header line comes first, and every line ends with CRLF.
                sb.Append(M(10737)).Append("\r\n");
                foreach (KeyValuePair<string, string> row in result.Failures)
                {
                    // Each key is shown without its long-path prefix, and both cells are flattened
                    // by Cell so that every failure stays on one line with exactly one tab.
                    sb.Append(Cell(LongPath.RemovePrefix(row.Key ?? ""))).Append('\t').Append(Cell(row.Value)).Append("\r\n");
                }
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                FADLog.Error(LOG_NAME + ".SaveFailures", ex);
                MessageBox.Show(this, ErrorText.Of(ex), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string Cell(string s)
        {
            // Tabs and line breaks become spaces, so "a\tb\r\nc" becomes "a b  c"; null gives an
            // empty cell.
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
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
            m_run.HandleClosing(e, 10731);
        }

        protected override void OnClosed(EventArgs e)
        {
            // This is set before the base call, so any awaiting continuation that resumes later
            // sees the window as closed.
            m_bClosed = true;
            base.OnClosed(e);
        }
    }
}
