/*
 * Runs "set child inheritance" on one folder in a modal progress window and reports the result,
 * with an optional undo afterwards. In start mode, Run opens the window and a background count of
 * folders and files runs until the user presses Start; OnStart then stops the count and runs
 * TreeReplaceChildren.Apply. In apply mode, RunApplyAsync starts the caller's work at once and
 * waits up to the grace period. It opens the window only if the work is still running, or if it
 * finished having written items with failures. Apply and undo both go through TrackAsync, which
 * hands the task to m_run and turns a thrown error into a failure result. m_applyResult, m_bUndone
 * and m_strSummary are the state the static entry points read back after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// 「子の継承を設定」の進捗ウィンドウ。
    /// 開くと要素数を数え始め、開始で反映し、完了後は任意で元に戻せる。
    /// </summary>
    public partial class ReplaceChildWindow : Window
    {
        /// <summary>すぐ終わる場合は専用ウィンドウなしで済ませる猶予時間。</summary>
        private const int APPLY_WINDOW_DELAY_MILLISECONDS = 500;

        /// <summary>
        /// Length in seconds of the sliding window Rate averages over. Times four, it also gives
        /// the minimum Done count (20) before a remaining-time estimate is shown.
        /// </summary>
        private const int SPEED_WINDOW_SECONDS = 5;

        /// <summary>
        /// True when the window was created by RunApplyAsync to track work that is already running.
        /// False when it was opened by Run and waits for Start.
        /// </summary>
        private readonly bool m_bApplyMode;
        /// <summary>
        /// Set once an undo has run, whatever its outcome, and reported back through
        /// TreeRunOutcome.Undone.
        /// </summary>
        private bool m_bUndone;
        /// <summary>
        /// Target folder with LongPath's prefix removed. It is used both for display and as the
        /// path handed to counting and Apply.
        /// </summary>
        private readonly string m_strPath;

        /// <summary>
        /// Cancels the background count. It stays null in apply mode, because counting is never
        /// started there.
        /// </summary>
        private CancellationTokenSource m_countCancel;
        /// <summary>
        /// Written by the counting thread and read by the UI thread. All access goes through
        /// Interlocked, so 64-bit reads are never torn.
        /// </summary>
        private long m_nCountFolders;
        private long m_nCountFiles;
        /// <summary>
        /// True only when the count ran to the end without cancellation or exception. Only then is
        /// CountTotal used as a real total.
        /// </summary>
        private bool m_bCountDone;
        /// <summary>
        /// Refreshes CountText every 150 ms while counting runs, so the counting thread never
        /// touches controls itself.
        /// </summary>
        private readonly DispatcherTimer m_countTimer;

        // --- 進捗・取消 ---
        private readonly BackgroundRun m_run;
        /// <summary>
        /// Chooses the undo wording in ShowProgress. It is set at the start of every TrackAsync
        /// call.
        /// </summary>
        private bool m_bUndoing;

        /// <summary>直前の反映の結果（取り消しに使う）。</summary>
        private FadRunResult m_applyResult;

        /// <summary>
        /// The most recent finished run, apply or undo. OnSaveFailures exports its failures.
        /// </summary>
        private FadRunResult m_lastResult;
        /// <summary>
        /// One-line summary returned to the caller. It stays null unless something was written or
        /// an undo ran.
        /// </summary>
        private string m_strSummary;

        /// <summary>
        /// Only Run and RunApplyAsync construct this window. IsApply selects between the two modes
        /// for all later display decisions.
        /// </summary>
        private ReplaceChildWindow(string strPath, bool IsApply)
        {
            InitializeComponent();
            m_run = new BackgroundRun(this, CancelButton);
            // When cancel is requested, the Cancel button is disabled at once and the status shows
            // the cancelling message, so it cannot be pressed twice.
            m_run.CancelRequested += () =>
            {
                CancelButton.IsEnabled = false;
                ReplaceChildStatusText.Text = M(10726);
            };
            m_bApplyMode = IsApply;
            // A null path becomes an empty string, so later display and path calls never receive
            // null.
            m_strPath = LongPath.RemovePrefix(strPath ?? "");

            string strTitle = IsApply ? M(10302) : M(11110);
            Title = strTitle;
            HeadingText.Text = strTitle;
            TargetText.Text = m_strPath;
            BodyText.Text = M(11043);
            NoteText.Text = IsApply ? M(10720) : M(11044);
            WindowsTermText.Text = M(11045);
            StartButton.Content = M(11110);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            CloseButton.Content = M(1037);
            UndoButton.Content = M(10728);
            SaveFailuresButton.Content = M(10729);
            AutomationProperties.SetName(RunProgress, strTitle);

            // Background priority keeps count refreshes below input and rendering work.
            m_countTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = System.TimeSpan.FromMilliseconds(150),
            };
            m_countTimer.Tick += (s, e) => ShowCount();
            if (IsApply)
            {
                // 反映は「開始する」を待たず直ちに進める。数えない。
                BodyText.Visibility = Visibility.Collapsed;
                WindowsTermText.Visibility = Visibility.Collapsed;
                CountText.Visibility = Visibility.Collapsed;
                StartButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The count starts as soon as the window is built, so a total is available to show
                // in the Counting stage after Start.
                StartCount();
            }
        }

        /// <summary>
        /// Pairs of (elapsed seconds, Done) from recent progress reports, oldest first. Rate trims
        /// them to the sliding window.
        /// </summary>
        private readonly Queue<KeyValuePair<double, long>> m_samples = new Queue<KeyValuePair<double, long>>();

        /// <summary>
        /// 「子の継承を設定」を水面下で実行する。ほとんどはすぐ終わるので、
        /// 猶予内に終わって問題がなければウィンドウを一度も見せない。
        /// 時間がかかるか、<b>反映しようとして失敗した</b>ときは進捗ウィンドウを開いて終わりまで待つ。
        /// </summary>
        internal static async System.Threading.Tasks.Task<TreeRunOutcome> RunApplyAsync(
            Window owner, string strPath,
            System.Func<System.IProgress<FadProgress>, System.Threading.CancellationToken, FadRunResult> work)
        {
            // The work starts before any window exists, so a quick run never creates UI.
            var cts = new System.Threading.CancellationTokenSource();
            var relay = new ProgressRelay();
            // Progress<T> posts each report to the synchronization context captured here. The
            // relay therefore runs on the calling UI thread and keeps the last report even while
            // no window exists.
            var progress = new Progress<FadProgress>(relay.Report);
            System.Threading.CancellationToken token = cts.Token;
            var task = System.Threading.Tasks.Task.Run(() => work(progress, token));

            // Whichever finishes first, the work or the 500 ms delay, ends this wait. The delay
            // does not cancel the work.
            await System.Threading.Tasks.Task.WhenAny(
                task, System.Threading.Tasks.Task.Delay(APPLY_WINDOW_DELAY_MILLISECONDS));

            FadRunResult result;
            if (task.IsCompleted)
            {
                result = await task;
                // A fast run returns without a window when it wrote nothing or had no failures.
                // Example: Written 12 with 0 failures returns directly, while Written 12 with 3
                // failures falls through and shows the window.
                if (result.Written == 0 || result.Failures.Count == 0)
                {
                    cts.Dispose();
                    return new TreeRunOutcome { Result = result };
                }
            }

            // 時間がかかるとき・失敗したときは、進捗ウィンドウを見せる。
            var window = new ReplaceChildWindow(strPath, true);
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            // Tracking starts only after the window has loaded, so its controls exist when the
            // first progress is drawn. ShowDialog blocks until the window closes, while tracking
            // continues on the UI thread.
            window.Loaded += async (s, e) =>
                await window.TrackApplyAsync(task, cts, relay);
            window.ShowDialog();

            // This takes the apply result the window stored from the same task, so the outcome
            // carries the apply result even when an undo ran afterwards or the work threw.
            result = window.m_applyResult ?? await task;
            return new TreeRunOutcome
            {
                Result = result,
                Undone = window.m_bUndone,
                Summary = window.m_strSummary,
            };
        }

        private async System.Threading.Tasks.Task TrackApplyAsync(
            System.Threading.Tasks.Task<FadRunResult> task,
            System.Threading.CancellationTokenSource cts, ProgressRelay relay)
        {
            // From here on, relay reports go straight to the display. The started callback redraws
            // the report that arrived before the window existed.
            relay.Target = ShowProgress;
            FadRunResult result = await TrackAsync(task, cts, false, () =>
            {
                if (relay.Last != null)
                {
                    ShowProgress(relay.Last);
                }
            });
            // Detaching the target stops later reports from reaching a window that has finished
            // tracking.
            relay.Target = null;
            m_applyResult = result;
            if (result.Written > 0)
            {
                // The summary exists only when something was written, so a run that wrote nothing
                // leaves the caller's summary null.
                m_strSummary = SummaryLine(result);
            }
            ShowApplyResult(result);
        }

        /// <summary>「子の継承を設定」のウィンドウを開き、閉じるまで待つ。</summary>
        /// <param name="owner">親ウィンドウ。</param>
        /// <param name="strPath">対象のフォルダ。</param>
        /// <returns>結果の要約。何も書き込んでいなければ null。</returns>
        public static string Run(Window owner, string strPath)
        {
            // Start mode: the user sees the count and must press Start. Closing before that leaves
            // m_strSummary null.
            var window = new ReplaceChildWindow(strPath, false);
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            window.ShowDialog();
            return window.m_strSummary;
        }

        /// <summary>
        /// Looks up a localized message by numeric id through Messages.
        /// </summary>
        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        private void StartCount()
        {
            m_countCancel = new CancellationTokenSource();
            CancellationToken token = m_countCancel.Token;
            string strPath = m_strPath;
            ShowCount();
            m_countTimer.Start();
            // CountBelow runs on the thread pool and reports running totals through the callback.
            // The callback only stores them; the timer draws them.
            System.Threading.Tasks.Task.Run(() =>
                TreeReplaceChildren.CountBelow(strPath, token, (folders, files) =>
                {
                    System.Threading.Interlocked.Exchange(ref m_nCountFolders, folders);
                    System.Threading.Interlocked.Exchange(ref m_nCountFiles, files);
                })
            ).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    FADLog.Error("ReplaceChildWindow.Count", t.Exception);
                }
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // A cancelled or failed count keeps the "still counting" wording instead of
                    // showing partial numbers as a final total.
                    m_bCountDone = !token.IsCancellationRequested && t.Exception == null;
                    m_countTimer.Stop();
                    ShowCount();
                }));
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Cancels the count and stops refreshing. It can be called more than once, for example by
        /// OnStart and then OnClosing.
        /// </summary>
        private void StopCount()
        {
            if (m_countCancel != null)
            {
                m_countCancel.Cancel();
            }
            m_countTimer.Stop();
        }

        /// <summary>
        /// Folders plus files, read atomically. It is only meaningful once m_bCountDone is true.
        /// </summary>
        private long CountTotal
        {
            get
            {
                return System.Threading.Interlocked.Read(ref m_nCountFolders)
                    + System.Threading.Interlocked.Read(ref m_nCountFiles);
            }
        }

        private void ShowCount()
        {
            long folders = System.Threading.Interlocked.Read(ref m_nCountFolders);
            long files = System.Threading.Interlocked.Read(ref m_nCountFiles);
            // A finished count shows the total together with folder and file counts. While
            // counting, only the running total is shown.
            CountText.Text = m_bCountDone
                ? string.Format(M(10718),
                    (folders + files).ToString("#,0", FADLanguages.DisplayCulture),
                    folders.ToString("#,0", FADLanguages.DisplayCulture),
                    files.ToString("#,0", FADLanguages.DisplayCulture))
                : string.Format(M(10719),
                    (folders + files).ToString("#,0", FADLanguages.DisplayCulture));
        }

        // -------------------------------------------------------------- 反映
        private async void OnStart(object sender, RoutedEventArgs e)
        {
            // Guards against a second Start while a run is active.
            if (m_run.IsBusy)
            {
                return;
            }
            // Counting stops before applying, so the two tree walks do not run at the same time.
            // Counts already gathered stay usable for the Counting stage.
            StopCount();
            string strPath = m_strPath;
            FadRunResult result = await RunAsync(false,
                (progress, token) => TreeReplaceChildren.Apply(strPath, progress, token));
            // Stored so that OnUndo can find the undo file and the static entry points can read
            // the result.
            m_applyResult = result;
            if (result.Written > 0)
            {
                m_strSummary = SummaryLine(result);
            }
            ShowApplyResult(result);
        }

        private async void OnUndo(object sender, RoutedEventArgs e)
        {
            FadRunResult applied = m_applyResult;
            // Undo needs a finished apply whose undo file still exists on disk. Otherwise the
            // click is ignored.
            if (m_run.IsBusy || applied == null || applied.UndoFile == null
                || !File.Exists(applied.UndoFile))
            {
                return;
            }
            // The confirmation defaults to No and names how many items will be reverted.
            if (MessageBox.Show(this,
                    string.Format(M(10736),
                        applied.Written.ToString("#,0", FADLanguages.DisplayCulture)),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            string strUndoFile = applied.UndoFile;
            FadRunResult result = await RunAsync(true,
                (progress, token) => UndoRun.Apply(strUndoFile, progress, token));
            m_bUndone = true;
            // The undo file is forgotten only after a complete, uncancelled undo. After a
            // cancelled or partial undo, ShowUndoResult keeps the Undo button so the user can
            // retry.
            if (!result.IsCancelled && result.Failures.Count == 0)
            {
                applied.UndoFile = null;
            }
            // After an undo, the caller's summary always describes the undo rather than the apply.
            m_strSummary = (result.IsCancelled
                    ? M(10714)
                    : M(10701))
                + "　" + M(10707)
                + result.Written.ToString("#,0", FADLanguages.DisplayCulture);
            ShowUndoResult(result);
        }

        /// <summary>
        /// Runs work on the thread pool with progress going straight to ShowProgress, then tracks
        /// it like any other run.
        /// </summary>
        private System.Threading.Tasks.Task<FadRunResult> RunAsync(
            bool IsUndo, System.Func<IProgress<FadProgress>, System.Threading.CancellationToken, FadRunResult> work)
        {
            var cts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = cts.Token;
            var progress = new Progress<FadProgress>(ShowProgress);
            var task = System.Threading.Tasks.Task.Run(() => work(progress, token));
            return TrackAsync(task, cts, IsUndo, null);
        }

        private async System.Threading.Tasks.Task<FadRunResult> TrackAsync(
            System.Threading.Tasks.Task<FadRunResult> task, System.Threading.CancellationTokenSource cts,
            bool IsUndo, System.Action started)
        {
            // Set before the run begins so the first progress report already uses the undo or
            // apply wording.
            m_bUndoing = IsUndo;
            m_run.Begin(cts, false);
            // Clearing samples stops an undo's rate from mixing with elapsed times left over from
            // the apply.
            m_samples.Clear();
            m_run.SetTask(task);
            SetRunning(true);
            if (started != null)
            {
                started();
            }
            FadRunResult result;
            try
            {
                result = await task;
            }
            catch (System.Exception exception)
            {
                FADLog.Error("ReplaceChildWindow.Run", exception);
                result = new FadRunResult { RootPath = m_strPath };
                result.AddFailure(m_strPath, exception.Message);
            }
            finally
            {
                // m_run.End runs in finally, whether the work returned a result or threw.
                m_run.End();
            }

            m_lastResult = result;
            SetRunning(false);
            // When m_run reports that it should close after cancelling, the window closes once the
            // result has been stored.
            if (m_run.CloseAfterCancel)
            {
                Close();
            }
            return result;
        }

        /// <summary>
        /// Start, body and count are hidden in both states, because after any run the window only
        /// shows progress or results. Undo and Save buttons are hidden here and are re-shown by the
        /// result methods.
        /// </summary>
        private void SetRunning(bool IsRunning)
        {
            StartButton.Visibility = Visibility.Collapsed;
            BodyText.Visibility = Visibility.Collapsed;
            CountText.Visibility = Visibility.Collapsed;
            RunProgress.Visibility = IsRunning ? Visibility.Visible : Visibility.Collapsed;
            ReplaceChildStatusText.Visibility = IsRunning ? Visibility.Visible : Visibility.Collapsed;
            PathText.Visibility = ReplaceChildStatusText.Visibility;
            CancelButton.Visibility = IsRunning ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.IsEnabled = IsRunning;
            CancelButton.IsDefault = false;
            CloseButton.Visibility = IsRunning ? Visibility.Collapsed : Visibility.Visible;
            // Once idle, Close is both the default and the cancel button, so Enter or Esc closes
            // the window.
            CloseButton.IsCancel = !IsRunning;
            CloseButton.IsDefault = !IsRunning;
            UndoButton.Visibility = Visibility.Collapsed;
            SaveFailuresButton.Visibility = Visibility.Collapsed;
            if (IsRunning)
            {
                ResultText.Visibility = Visibility.Collapsed;
                // The bar stays indeterminate until a report with a positive total arrives.
                RunProgress.IsIndeterminate = true;
                ReplaceChildStatusText.Text = "";
                PathText.Text = "";
                CancelButton.Focus();
            }
            else
            {
                CloseButton.Focus();
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // With nothing running, Cancel simply closes the window. Otherwise it asks m_run to
            // cancel and the window stays open.
            if (!m_run.IsBusy)
            {
                Close();
                return;
            }
            m_run.RequestCancel();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            m_run.HandleKey(e);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            StopCount();
            // Counting stops first, then the closing event is passed to m_run together with
            // message id 10731.
            m_run.HandleClosing(e, 10731);
        }

        // -------------------------------------------------------------- 表示
        private void ShowProgress(FadProgress p)
        {
            // Progress<T> delivers reports asynchronously, so one can arrive after the run has
            // ended. It is dropped here so it cannot overwrite the result display.
            if (!m_run.IsBusy)
            {
                return;
            }
            bool IsCanceling = m_run.IsCancelRequested;
            string strStatus;
            if (p.Stage == FadStage.Counting)
            {
                // In the Counting stage, -1 means the pre-count is unknown. That is always the
                // case in apply mode, where no count runs, and it shows "?" with an indeterminate
                // bar.
                long nTotal = m_bCountDone ? CountTotal : -1;
                strStatus = string.Format(M(10721),
                    p.Counted.ToString("#,0", FADLanguages.DisplayCulture),
                    nTotal >= 0 ? nTotal.ToString("#,0", FADLanguages.DisplayCulture) : "?");
                SetBar(p.Counted, nTotal);
            }
            else
            {
                // Apply mode has its own wording that omits the total when it is unknown. Start
                // mode and undo show "?" instead.
                if (m_bApplyMode && !m_bUndoing)
                {
                    strStatus = p.Total >= 0
                        ? string.Format(M(10738),
                            p.Done.ToString("#,0", FADLanguages.DisplayCulture),
                            p.Total.ToString("#,0", FADLanguages.DisplayCulture))
                        : string.Format(M(10739),
                            p.Done.ToString("#,0", FADLanguages.DisplayCulture));
                }
                else
                {
                    strStatus = string.Format(m_bUndoing ? M(10723) : M(10722),
                        p.Done.ToString("#,0", FADLanguages.DisplayCulture),
                        p.Total >= 0 ? p.Total.ToString("#,0", FADLanguages.DisplayCulture) : "?");
                }
                SetBar(p.Done, p.Total);
                double dRate = Rate(p);
                if (dRate > 0)
                {
                    strStatus += string.Format(M(10725),
                        dRate.ToString("#,0", FADLanguages.DisplayCulture));
                    // The estimate divides remaining items by the current rate. Example: Total
                    // 1000, Done 500, 100 per second gives 5 seconds. It is skipped below 20 items
                    // done and while cancelling.
                    if (p.Total >= 0 && p.Done >= SPEED_WINDOW_SECONDS * 4
                        && !IsCanceling)
                    {
                        double dRemain = (p.Total - p.Done) / dRate;
                        strStatus += RunTexts.Remaining(dRemain);
                    }
                }
                if (p.Failed > 0)
                {
                    strStatus += string.Format(M(10724),
                        p.Failed.ToString("#,0", FADLanguages.DisplayCulture));
                }
            }
            // Elapsed time always leads the status line. The cancelling notice, when present, goes
            // on its own line above.
            strStatus = string.Format(M(10306), Elapsed(p.Elapsed))
                + "\u3000\u3000" + strStatus;
            if (IsCanceling)
            {
                strStatus = M(10726) + System.Environment.NewLine + strStatus;
            }
            ReplaceChildStatusText.Text = strStatus;
            PathText.Text = LongPath.RemovePrefix(p.CurrentPath ?? "");
        }

        /// <summary>
        /// A positive total makes the bar determinate, with done clamped to the total. A total of
        /// zero or less leaves it indeterminate.
        /// </summary>
        private void SetBar(long done, long total)
        {
            if (total > 0)
            {
                RunProgress.IsIndeterminate = false;
                RunProgress.Maximum = total;
                RunProgress.Value = System.Math.Min(done, total);
            }
            else
            {
                RunProgress.IsIndeterminate = true;
            }
        }

        /// <summary>
        /// Computes items per second over the last five seconds of reports. Example: samples (0 s,
        /// 0), (2 s, 100), (6 s, 500) at 6 s drop the first sample, because it is 6 s old, giving
        /// (500 − 100) / (6 − 2) = 100.
        /// </summary>
        private double Rate(FadProgress p)
        {
            double dElapsed = p.Elapsed.TotalSeconds;
            m_samples.Enqueue(new KeyValuePair<double, long>(dElapsed, p.Done));
            // The newest sample is never removed, so Peek always has an item.
            while (m_samples.Count > 1 && dElapsed - m_samples.Peek().Key > SPEED_WINDOW_SECONDS)
            {
                m_samples.Dequeue();
            }
            var oldest = m_samples.Peek();
            double dSeconds = dElapsed - oldest.Key;
            // Spans shorter than half a second return 0, and the caller then shows no rate. This
            // covers the first report, where the span is zero.
            return dSeconds >= 0.5 ? (p.Done - oldest.Value) / dSeconds : 0;
        }

        private static string Elapsed(System.TimeSpan elapsed)
        {
            return RunTexts.Elapsed(elapsed);
        }

        /// <summary>
        /// Builds the result text for an apply. The cancelled, failure-free and failed cases each
        /// choose a heading first, then shared lines for counts, last path, failures, non-undoable
        /// items, elapsed time and the undo file are added.
        /// </summary>
        private void ShowApplyResult(FadRunResult result)
        {
            var lines = new List<string>();
            if (result.IsCancelled)
            {
                // A cancelled run that wrote nothing gets one combined message. One that wrote
                // items picks the protected-on-cancel message when items were protected, otherwise
                // a mode-specific message.
                lines.Add(result.Written > 0
                    ? (result.ProtectedOnCancel > 0
                        ? M(10700)
                        : m_bApplyMode ? M(10741) : M(10727))
                    : M(440) + " " + M(10735));
                if (result.ProtectedOnCancel > 0)
                {
                    lines.Add(M(10713)
                        + result.ProtectedOnCancel.ToString("#,0", FADLanguages.DisplayCulture));
                }
                if (m_bApplyMode && result.Written > 0)
                {
                    lines.Add(M(10742));
                }
            }
            else if (result.Failures.Count == 0)
            {
                lines.Add(m_bApplyMode ? M(1091) : M(1051));
            }
            else
            {
                lines.Add(m_bApplyMode
                    ? string.Format(M(10740),
                        result.Failed.ToString("#,0", FADLanguages.DisplayCulture))
                    : M(1050)
                        + string.Format(M(10733),
                            result.Failed.ToString("#,0", FADLanguages.DisplayCulture)));
            }
            // The written count is shown whenever something was written or the run was cancelled,
            // even when it is zero. The not-written count is appended only when it is positive.
            if (result.Written > 0 || result.IsCancelled)
            {
                lines.Add(M(10703)
                    + result.Written.ToString("#,0", FADLanguages.DisplayCulture)
                    + (result.NotWritten > 0
                        ? "　　" + M(10704)
                            + result.NotWritten.ToString("#,0", FADLanguages.DisplayCulture)
                        : ""));
            }
            if (result.IsCancelled && result.LastPath != null)
            {
                lines.Add(M(10705)
                    + LongPath.RemovePrefix(result.LastPath));
            }
            if (result.IsCancelled && result.Failures.Count > 0)
            {
                lines.Add(string.Format(M(10733),
                    result.Failed.ToString("#,0", FADLanguages.DisplayCulture)));
            }
            if (result.Failures.Count > 0)
            {
                lines.Add(FirstFailure(result));
            }
            if (result.NotUndoable > 0)
            {
                lines.Add(M(10734)
                    + result.NotUndoable.ToString("#,0", FADLanguages.DisplayCulture));
            }
            lines.Add(string.Format(M(10306), Elapsed(result.Elapsed)));
            if (result.UndoFile != null)
            {
                lines.Add(M(10706) + result.UndoFile);
            }
            ShowResult(lines, result);
            // Undo is offered only when something was written and the undo file is still on disk.
            UndoButton.Visibility = result.Written > 0
                    && result.UndoFile != null && File.Exists(result.UndoFile)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowUndoResult(FadRunResult result)
        {
            var lines = new List<string>();
            // The heading depends on whether the undo was cancelled, had failures, or completed.
            lines.Add(result.IsCancelled
                ? M(10714)
                : (result.Failures.Count > 0
                    ? M(10702)
                    : M(10701)));
            lines.Add(M(10707)
                + result.Written.ToString("#,0", FADLanguages.DisplayCulture)
                + (result.Failed > 0
                    ? "　　" + M(10708)
                        + result.Failed.ToString("#,0", FADLanguages.DisplayCulture)
                    : "")
                + (result.IsCancelled && result.NotWritten >= 0
                    ? "　　" + M(10715)
                        + result.NotWritten.ToString("#,0", FADLanguages.DisplayCulture)
                    : ""));
            if (result.IsCancelled && result.LastPath != null)
            {
                lines.Add(M(10716)
                    + LongPath.RemovePrefix(result.LastPath));
            }
            if (result.Failures.Count > 0)
            {
                lines.Add(FirstFailure(result));
            }
            lines.Add(string.Format(M(10306), Elapsed(result.Elapsed)));
            ShowResult(lines, result);
            // Checks the apply result, not this undo result. The button returns only when OnUndo
            // kept the undo file because the undo was incomplete.
            UndoButton.Visibility = m_applyResult != null && m_applyResult.UndoFile != null
                    && File.Exists(m_applyResult.UndoFile)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows only the first failure, with an ellipsis when there are more. Callers check first
        /// that Failures is not empty.
        /// </summary>
        private static string FirstFailure(FadRunResult result)
        {
            var failure = result.Failures[0];
            return LongPath.RemovePrefix(failure.Key ?? "") + "　" + failure.Value
                + (result.Failures.Count > 1 ? "　…" : "");
        }

        private void ShowResult(List<string> lines, FadRunResult result)
        {
            ResultText.Text = string.Join(System.Environment.NewLine, lines);
            ResultText.Visibility = Visibility.Visible;
            SaveFailuresButton.Visibility = result.Failures.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Announces the result text through WindowHelpers once it is visible.
            WindowHelpers.Announce(ResultText);
        }

        /// <summary>反映の結果を一行にまとめる。</summary>
        private string SummaryLine(FadRunResult result)
        {
            return (m_bApplyMode
                    ? (result.IsCancelled ? M(10741)
                        : result.Failures.Count == 0 ? M(1091)
                        : string.Format(M(10740),
                            result.Failed.ToString("#,0", FADLanguages.DisplayCulture)))
                    : (result.IsCancelled ? M(10727)
                        : result.Failures.Count == 0 ? M(1051)
                        : M(1050)
                            + string.Format(M(10733),
                                result.Failed.ToString("#,0", FADLanguages.DisplayCulture))))
                + "　" + M(10703)
                + result.Written.ToString("#,0", FADLanguages.DisplayCulture);
        }

        private void OnSaveFailures(object sender, RoutedEventArgs e)
        {
            // Exports the failures of the last run, whether it was an apply or an undo.
            FadRunResult result = m_lastResult;
            if (result == null || result.Failures.Count == 0)
            {
                return;
            }
            var dialog = new SaveFileDialog
            {
                FileName = "FAD_Failures_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt",
                Filter = M(10730),
                OverwritePrompt = true,
                AddExtension = true,
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                var text = new StringBuilder();
                // Writes a header row, then one tab-separated row of path and message per failure,
                // with CRLF line ends. UTF8Encoding(true) writes a byte-order mark.
                text.Append(M(10737))
                    .Append("\r\n");
                foreach (var failure in result.Failures)
                {
                    text.Append(Cell(LongPath.RemovePrefix(failure.Key ?? "")))
                        .Append('\t').Append(Cell(failure.Value)).Append("\r\n");
                }
                File.WriteAllText(dialog.FileName, text.ToString(),
                    new UTF8Encoding(true));
            }
            catch (System.Exception exception)
            {
                FADLog.Error("ReplaceChildWindow.SaveFailures", exception);
                MessageBox.Show(this, ErrorText.Of(exception, false), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns tabs and line breaks into spaces, so each failure stays on one row with exactly
        /// two columns. Null becomes an empty string.
        /// </summary>
        private static string Cell(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>進捗を受け取って最後の値を覚え、宛先があれば画面へ渡す。</summary>
        private sealed class ProgressRelay
        {
            /// <summary>
            /// Latest report received, kept so a window that opens late can show it straight away.
            /// </summary>
            public FadProgress Last;
            /// <summary>
            /// Display callback. It is null until tracking starts and null again after it ends, and
            /// reports are still recorded in Last meanwhile.
            /// </summary>
            public System.Action<FadProgress> Target;

            public void Report(FadProgress p)
            {
                Last = p;
                if (Target != null)
                {
                    Target(p);
                }
            }
        }
    }
}
