/*
 * Runs a removal job and its undo on a background task, with the UI thread showing progress,
 * status text, errors and button state. RemoveAsync runs the supplied work and keeps a non-null
 * result in Removed. UndoAsync replays that result's undo file through UndoRun.Apply. Both use the
 * shared BackgroundRun in the same order: Begin, SetTask, await, then End, followed by the button
 * refresh. CanUndo and UndoAsync make the same checks, so the undo button and the undo action
 * agree.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace FileAuthorityDesigner.Wpf.Views {
    /// <summary>
    /// 削除と「元に戻す」の流れ（Lib の Remove）
    /// 取り消し可能とは 記録がちゃんとできていて 失敗なく記録できていること
    /// </summary>
    internal sealed class RemoveFlow {
        private readonly Window m_window;
        private readonly BackgroundRun m_run;
        private readonly ProgressBar m_bar;
        private readonly TextBlock m_status;
        private readonly TextBlock m_path;
        private readonly WpfButton m_cancelButton;
        private readonly Action m_updateButtons;

        private readonly string m_strLogName;
        /// <summary>
        /// True only while an undo is running, so ShowProgress can pick undo wording instead of
        /// removal wording.
        /// </summary>
        private bool m_bUndoing;

        /// <summary>削除記録（一回取り直すまで では undo もできない）</summary>
        public FadRunResult Removed { get; private set; }

        public RemoveFlow(Window window, BackgroundRun run, ProgressBar bar, TextBlock status,
            TextBlock path, WpfButton cancelButton, Action updateButtons, string strLogName) {
            m_window = window;
            m_run = run;
            m_bar = bar;
            m_status = status;
            m_path = path;
            m_cancelButton = cancelButton;
            m_updateButtons = updateButtons;
            m_strLogName = strLogName;

            // On a cancel request, the cancel button is disabled so it cannot be pressed twice.
            // Unless the run is read-only, a message is added above the current status text.
            m_run.CancelRequested += () => {
                m_cancelButton.IsEnabled = false;
                if (!m_run.IsReadOnly) {
                    m_status.Text = Messages.Message(10726)
                         + Environment.NewLine + m_status.Text;
                }
            };
        }

        // ---------- 削除 ----------
        // 削除記録（一回取り直すまで では 元に戻すこともできない）
        public void Reset() {
            Removed = null;
        }

        /// <summary>
        /// 再削除か 元に戻す は 削除記録があり・記録ファイルも揃っている？
        /// </summary>
        public bool CanUndo {
            get {
                // Undo needs an idle runner, a stored result, a path to its undo file, and that
                // file still on disk.
                if (m_run.IsBusy) return false;
                if (Removed == null) return false;
                if (Removed.UndoFile == null) return false;
                return File.Exists(Removed.UndoFile);
            }
        }

        // work は作業本体（Lib の Remove を UI から呼べる形に まとめたもの）
        public async Task<FadRunResult> RemoveAsync(
            Func<IProgress<FadProgress>, CancellationToken, FadRunResult> work) {
            CancellationToken token = m_run.Begin(false);
            m_bUndoing = false;
            // The progress object is created here on the UI thread, so each report runs
            // ShowProgress on the UI thread while the work runs on the pool.
            IProgress<FadProgress> progress = new Progress<FadProgress>(ShowProgress);

            Task<FadRunResult> task = Task.Run(() => work(progress, token));
            m_run.SetTask(task);

            // The bar stays indeterminate until a report arrives with a positive Total.
            m_bar.IsIndeterminate = true;
            m_status.Text = Messages.Message(10241);
            m_updateButtons();
            m_cancelButton.Focus();

            FadRunResult run = null;
            try {
                run = await task;
            } catch (Exception ex) {
                // A thrown error is logged and shown, and run stays null, so Removed keeps its
                // earlier value.
                FADLog.Error(m_strLogName + ".Remove",ex);
                WpfMessageBox.Show(m_window, ex.Message, m_window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // End comes before the refresh so the buttons are redrawn in the idle state.
            m_run.End();
            m_updateButtons();
            if (run != null) {
                Removed = run;   // 一回取り直すまで 同じものは 消せないし 元に戻せもしない
            }
            return run;
        }

        // undo = 削除を 元に戻す（.fadundo を再生し 削除されていた項目の ACL を戻す）
        public async Task<FadRunResult> UndoAsync() {
            FadRunResult removed = Removed;
            // Returns null without asking when undo isn't possible, for the same reasons CanUndo
            // gives false.
            if (m_run.IsBusy || removed == null || removed.UndoFile == null || !File.Exists(removed.UndoFile)) {
                return null;
            }
            // The question shows how many items the removal wrote, formatted with group separators
            // in the display culture. The default answer is No.
            if (WpfMessageBox.Show(m_window,
                    string.Format(Messages.Message(10736), removed.Written.ToString("N0", FADLanguages.DisplayCulture)),   // 元に戻す
                    m_window.Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes) {
                return null;
            }

            // The path is copied first because UndoFile may be set to null below while the task
            // still uses it.
            string strUndoFile = removed.UndoFile;
            CancellationToken token = m_run.Begin(false);
            m_bUndoing = true;
            IProgress<FadProgress> progress = new Progress<FadProgress>(ShowProgress);

            Task<FadRunResult> task = Task.Run(() => UndoRun.Apply(strUndoFile, progress, token));
            m_run.SetTask(task);

            m_bar.IsIndeterminate = true;
            m_updateButtons();
            m_cancelButton.Focus();

            FadRunResult run = null;
            try {
                run = await task;
            } catch (Exception ex) {
                FADLog.Error(m_strLogName + ".Undo",ex);
                WpfMessageBox.Show(m_window, ex.Message, m_window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            m_bUndoing = false;
            // 戻せた分がなくなった記録は 使い終わり（取消となった残りは 記録がのこる）
            if (run != null && !run.IsCancelled && run.Failures.Count == 0) {
                removed.UndoFile = null;
            }

            m_run.End();
            m_updateButtons();
            return run;
        }

        // 進捗表示
        private void ShowProgress(FadProgress p) {
            // Reports that are still queued after End are ignored.
            if (!m_run.IsBusy) return;
            if (p.Total > 0) {
                m_bar.IsIndeterminate = false;
                m_bar.Maximum = p.Total;
                // Done is clamped to Total. For example, Done 120 with Total 100 sets the bar to
                // 100.
                m_bar.Value = Math.Min(p.Done, p.Total);
            }
            m_status.Text = RunTexts.RemoveProgress(p, m_bUndoing, m_run.IsCancelRequested);
            // A null current path is shown as empty text.
            m_path.Text = LongPath.RemovePrefix(p.CurrentPath ?? "");
        }
    }
}
