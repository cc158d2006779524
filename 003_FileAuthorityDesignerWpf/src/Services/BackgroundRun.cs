/*
 * Tracks one background run started from a window: its cancellation source, its task, whether it
 * is read-only, and the window's Cancel buttons. Callers call Begin, then SetTask with the started
 * task, then End when it finishes; IsBusy depends only on the stored task. During the run, Cancel
 * buttons may lose IsCancel so Escape goes through HandleKey, and HandleClosing turns a close into
 * a cancel request or a confirmation prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 窓の裏で走る処理の実行状態・中止要求・Esc/閉じる操作の扱いをまとめる。
    internal sealed class BackgroundRun
    {
        readonly Window m_window;

        CancellationTokenSource m_cancel;
        Task m_task;
        readonly Button[] m_cancelButtons;

        public BackgroundRun(Window window, params Button[] cancelButtons)
        {
            m_window = window;
            m_cancelButtons = cancelButtons ?? new Button[0];
        }

        public bool IsBusy
        {
            get { return m_task != null; }
        }

        public bool IsReadOnly { get; private set; }

        public bool IsCancelRequested
        {
            get { return m_cancel != null && m_cancel.IsCancellationRequested; }
        }

        public bool CanCancel
        {
            get { return IsBusy && m_cancel != null && ! m_cancel.IsCancellationRequested; }
        }

        public bool CloseAfterCancel { get; private set; }

        public event Action CancelRequested;

        public CancellationToken Begin(bool isReadOnly)
        {
            return Begin(new CancellationTokenSource(), isReadOnly);
        }
        public CancellationToken Begin(CancellationTokenSource cancel, bool isReadOnly)
        {
            // From here the source belongs to this object, and End disposes it.
            m_cancel = cancel;
            IsReadOnly = isReadOnly;
            HoldCancelButtons();
            return m_cancel.Token;
        }

        public void SetTask(Task task)
        {
            m_task = task;
        }

        public void End()
        {
            m_task = null;
            IsReadOnly = false;
            ReleaseCancelButtons();
            if (m_cancel != null)
            {
                m_cancel.Dispose();
                m_cancel = null;
            }
        }

        // 実行中はキャンセルボタンの IsCancel を外して退避する。
        void HoldCancelButtons()
        {
            // Skips when buttons are already held, because a second pass would find IsCancel
            // already false and overwrite the saved list with an empty one; it also skips when the
            // rule lets Cancel close a busy window.
            if (m_heldButtons != null || Core.RunKeyRule.CancelButtonMayClose(IsBusy: true))
                return;

            var strHeld = new List<Button>();
            foreach (var b in m_cancelButtons)
            {
                if (b != null && b.IsCancel)
                {
                    b.IsCancel = false;
                    strHeld.Add(b);
                }
            }
            m_heldButtons = strHeld.ToArray();
        }

        void ReleaseCancelButtons()
        {
            if (m_heldButtons == null)
                return;

            foreach (var b in m_heldButtons)
                b.IsCancel = Core.RunKeyRule.CancelButtonMayClose(IsBusy: false);
            m_heldButtons = null;
        }
        Button[] m_heldButtons;

        public void RequestCancel()
        {
            if (m_cancel == null || m_cancel.IsCancellationRequested)
                return;

            m_cancel.Cancel();
            CancelRequested?.Invoke();
        }

        // 戻り値 false = 中止要求で待つのをやめた（処理の失敗は後からログに残す）。
        public static async Task<bool> WaitOrAbandon(Task task, CancellationToken token, string strLogName)
        {
            // Task.Delay with -1 never ends by itself, so it completes only when the token is
            // cancelled; whichever task finishes first decides the result.
            if (await Task.WhenAny(task, Task.Delay(-1, token)) == task)
                return true;

            // The abandoned task keeps running, and if it later faults, its exception is logged
            // under the given name so the fault is observed.
            task.ContinueWith(
                t => FADLog.Error(strLogName + " (after cancel)", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }

        public void HandleKey(KeyEventArgs e)
        {
            var nAction = Core.RunKeyRule.OnKey(e.Key == Key.Escape, IsBusy);
            if (nAction == Core.RunKeyAction.None)
                return;

            e.Handled = true;
            if (nAction == Core.RunKeyAction.RequestCancel)
                RequestCancel();
            else
                m_window.Close();
        }

        public void HandleClosing(CancelEventArgs e, int nConfirmMessage)
        {
            HandleClosing(e, FileAuthorityDesigner.Lib.Messages.Message(nConfirmMessage));
        }

        public void HandleClosing(CancelEventArgs e, string strConfirm)
        {
            // An idle window closes normally; a read-only run is only cancelled, and the close
            // goes ahead.
            if (! IsBusy)
                return;

            if (IsReadOnly)
            {
                RequestCancel();
                return;
            }

            // Otherwise the close is refused; once the user has agreed, further closes are just
            // refused while the cancel completes.
            e.Cancel = true;
            if (CloseAfterCancel)
                return;

            // The prompt defaults to No, and only Yes marks the window to close after the cancel.
            if (MessageBox.Show(m_window, strConfirm, m_window.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                CloseAfterCancel = true;
                RequestCancel();
            }
        }
    }
}
