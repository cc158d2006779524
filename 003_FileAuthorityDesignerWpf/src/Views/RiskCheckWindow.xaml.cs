/*
 * Runs a permission risk check as a modal dialog. ShowFor builds the window, may prefill the list
 * path and a timestamped report path, then blocks in ShowDialog. CreateAsync reads both boxes on
 * the UI thread and runs RiskCheck.Create on a thread-pool task. One BackgroundRun instance tracks
 * the busy state and the cancel token, and receives the cancel button, key presses and window
 * closing. Progress reports return through Progress<T>, so ShowProgress updates the bar and status
 * text on the UI thread, and SetRunning locks the inputs for the length of a run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>権限リスク検査のダイアログ。</summary>
    public partial class RiskCheckWindow : Window
    {
        /// <summary>
        /// Shared run state, created once in the constructor. CreateAsync, ShowProgress, the cancel
        /// button, key handling and closing all consult it, so they agree on whether a check is in
        /// progress.
        /// </summary>
        private readonly BackgroundRun m_run;

        /// <summary>既定の報告先（入力欄が空のとき）。</summary>
        internal static string DefaultReportPath(string strOutput)
        {
            // The report goes beside the list file. GetFullPath resolves a relative input against
            // the current directory and throws on text that is not a path. For example,
            // C:\work\list.xlsx gives C:\work\RiskCheck_yyyyMMdd_HHmmss.xlsx, filled with the
            // current local time.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(strOutput)),
                "RiskCheck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
        }

        /// <summary>
        /// Private so the dialog is opened only through ShowFor. Every visible text and accessible
        /// name comes from the message table.
        /// </summary>
        private RiskCheckWindow()
        {
            InitializeComponent();
            m_run = new BackgroundRun(this, new Button[] { CloseButton });
            // Disables Cancel at once so it cannot be pressed twice, and prepends a line to the
            // status. ShowProgress prepends the same line while IsCancelRequested holds, so later
            // progress updates keep it.
            m_run.CancelRequested += () =>
            {
                CancelButton.IsEnabled = false;
                RiskCheckStatusText.Text = M(10753) + System.Environment.NewLine + RiskCheckStatusText.Text;
            };
            Title = M(10531);
            DescriptionText.Text = M(10532);
            OutputLabel.Text = M(10189);
            ReportLabel.Text = M(10196);
            // A wrapping TextBlock lets a long label break across lines. Because the content is no
            // longer a plain string, the accessible name is set separately on the next line.
            AllCheck.Content = new TextBlock { Text = M(10534), TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetName(AllCheck, M(10534));
            OutputBrowseButton.Content = M(10159);
            ReportBrowseButton.Content = M(10159);
            CreateButton.Content = M(10158);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
            CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
            CloseButton.Content = M(10165);
            AutomationProperties.SetName(OutputBox, M(10189));
            AutomationProperties.SetName(ReportBox, M(10196));
            AutomationProperties.SetName(RunProgress, M(10531));
        }

        /// <summary>一覧が存在すれば出力先・報告先に入れて開く。存在しなければ作成できる状態で開く。</summary>
        public static void ShowFor(Window owner, string strOutput)
        {
            RiskCheckWindow window = new RiskCheckWindow();
            // Only a visible owner is attached, since WPF rejects an Owner that has not been
            // shown.
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            // Prefill happens only when the given list file exists; otherwise both boxes start
            // empty.
            if (!string.IsNullOrEmpty(strOutput) && File.Exists(strOutput))
            {
                window.OutputBox.Text = strOutput;
                window.ReportBox.Text = DefaultReportPath(strOutput);
            }
            // Focus is set on Loaded because controls cannot take focus before the window is
            // shown.
            window.Loaded += (s, e) => window.OutputBox.Focus();
            window.ShowDialog();
        }

        private static string M(int nId)
        {
            return FileAuthorityDesigner.Lib.Messages.Message(nId);
        }

        private void OnBrowseOutput(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = M(10164);
            SetInitial(dialog, OutputBox.Text);
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            OutputBox.Text = dialog.FileName;
            // Fills the report path only when it is blank, so a path the user chose or typed
            // survives a change of input file.
            if (ReportBox.Text.Trim() == "")
            {
                ReportBox.Text = DefaultReportPath(dialog.FileName);
            }
        }

        private void OnBrowseReport(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = M(10164);
            dialog.OverwritePrompt = true;
            SetInitial(dialog, ReportBox.Text);
            if (dialog.ShowDialog(this) == true)
            {
                ReportBox.Text = dialog.FileName;
            }
        }

        private static void SetInitial(Microsoft.Win32.FileDialog dialog, string strText)
        {
            FileAuthorityDesigner.Wpf.Services.WindowHelpers.SetInitial(dialog, strText);
        }

        /// <summary>
        /// Event handlers must return void, so the awaited work lives in CreateAsync.
        /// </summary>
        private async void OnCreate(object sender, RoutedEventArgs e)
        {
            await CreateAsync();
        }

        /// <summary>解析を始め、工程・経過時間を出す。同一画面で二重に始めない。</summary>
        /// <remarks>
        /// 解析そのものは Core（RiskCheck.Create）。本面は要求・進捗の受渡しと表示だけを担う。
        /// 入力欄と工程の表示はすべて UI スレッドで行い、非同期処理から直接操作しない。
        /// </remarks>
        private async Task CreateAsync()
        {
            // Stops a second click or key press from starting another run while one is active.
            if (m_run.IsBusy)
            {
                return;
            }
            // Both boxes are read here on the UI thread, so the background task sees only these
            // captured strings.
            string strOutput = AuthorityOutput.ToPathText(OutputBox.Text);
            string strReport = AuthorityOutput.ToPathText(ReportBox.Text);
            bool IsAll = AllCheck.IsChecked == true;
            if (strOutput == "")
            {
                MessageBox.Show(this, M(10551), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (strReport == "")
            {
                // DefaultReportPath can throw for input text that is not a valid path; the message
                // is shown and no run starts.
                try
                {
                    strReport = DefaultReportPath(strOutput);
                    ReportBox.Text = strReport;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            CancellationToken token = m_run.Begin(false);
            // Created on the UI thread, so Progress<T> posts each report back to that thread and
            // ShowProgress can touch controls directly.
            Progress<EffectiveAccess.Progress> progress = new Progress<EffectiveAccess.Progress>(ShowProgress);
            SetRunning(true);
            RiskCheckStatusText.Text = M(10749);
            RiskCheck.Result result = null;
            Exception error = null;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Task<RiskCheck.Result> task = Task.Run(() => RiskCheck.Create(
                    strOutput, strReport, IsAll, progress, token));
                m_run.SetTask(task);
                result = await task;
            }
            catch (Exception exc)
            {
                // Any failure, including one thrown inside the background task, is logged and kept
                // for display after the UI is restored.
                FADLog.Error("RiskCheckWindow", exc);
                error = exc;
            }
            finally
            {
                // Runs even on failure, so the dialog is never left locked in the running state.
                m_run.End();
                SetRunning(false);
            }
            // When BackgroundRun asks to close after a cancel, the window closes without showing
            // any result.
            if (m_run.CloseAfterCancel)
            {
                Close();
                return;
            }
            string strElapsed = string.Format(M(10306), RunTexts.Elapsed(watch.Elapsed));
            if (error != null)
            {
                RiskCheckStatusText.Text = error.Message;
                Announce();
                MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A cancelled run returns a result rather than throwing, so it is distinguished here
            // from a failure.
            if (result.IsCancelled)
            {
                RiskCheckStatusText.Text = M(10752) + "\u3000" + strElapsed;
                Announce();
                return;
            }
            // Zero rows gets its own message instead of the summary; the summary uses the display
            // culture.
            string strLine = result.Rows == 0
                ? M(10546)
                : RiskCheck.SummaryText(result, FADLanguages.DisplayCulture);
            RiskCheckStatusText.Text = strLine + "\u3000" + strElapsed;
            Announce();
            // Only a completed, uncancelled run reaches this line, so only then is the user
            // offered the report.
            FileAuthorityDesigner.Wpf.Services.WindowHelpers.AskOpen(this, strLine, strReport, "RiskCheckWindow.Open");
        }

        /// <summary>
        /// Locks every input while a run is active and enables only Cancel. Hidden keeps the bar's
        /// space so the layout does not shift. The bar starts indeterminate until ShowProgress
        /// learns a total.
        /// </summary>
        private void SetRunning(bool IsRunning)
        {
            OutputBox.IsEnabled = !IsRunning;
            ReportBox.IsEnabled = !IsRunning;
            OutputBrowseButton.IsEnabled = !IsRunning;
            ReportBrowseButton.IsEnabled = !IsRunning;
            AllCheck.IsEnabled = !IsRunning;
            CreateButton.IsEnabled = !IsRunning;
            CancelButton.IsEnabled = IsRunning;
            RunProgress.Visibility = IsRunning ? Visibility.Visible : Visibility.Hidden;
            RunProgress.IsIndeterminate = true;
            if (IsRunning)
            {
                CancelButton.Focus();
            }
        }

        /// <summary>検出工程は件数が分からないため不定。検査工程は総数が分かるため件数に合わせて進める。</summary>
        private void ShowProgress(EffectiveAccess.Progress p)
        {
            // Progress<T> posts reports asynchronously, so some can arrive after End. They are
            // dropped once the run is no longer busy, so they cannot overwrite the final status.
            if (!m_run.IsBusy)
            {
                return;
            }
            string strStage;
            if (p.Stage == EffectiveAccess.Stage.Reading)
            {
                strStage = M(10749);
            }
            else if (p.Stage == EffectiveAccess.Stage.Matching)
            {
                // Counts use a group separator; in a comma culture, Done 12345 and Total 67890
                // show as 12,345 and 67,890.
                strStage = string.Format(M(10755), p.Done.ToString("#,0", FADLanguages.DisplayCulture), p.Total.ToString("#,0", FADLanguages.DisplayCulture));
            }
            else
            {
                strStage = M(10751);
            }
            // A determinate bar needs a known total, so with Total 0 it stays indeterminate. Value
            // is clamped so Done above Total cannot pass Maximum.
            if (p.Stage == EffectiveAccess.Stage.Matching && p.Total > 0)
            {
                RunProgress.IsIndeterminate = false;
                RunProgress.Maximum = p.Total;
                RunProgress.Value = System.Math.Min(p.Done, p.Total);
            }
            else
            {
                RunProgress.IsIndeterminate = true;
            }
            string strLine = string.Format(M(10306), RunTexts.Elapsed(p.Elapsed)) + "\u3000\u3000" + strStage;
            if (m_run.IsCancelRequested)
            {
                strLine = M(10753) + System.Environment.NewLine + strLine;
            }
            RiskCheckStatusText.Text = strLine;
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

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_run.HandleClosing(e, 10754);
        }

        private void Announce()
        {
            FileAuthorityDesigner.Wpf.Services.WindowHelpers.Announce(RiskCheckStatusText);
        }
    }
}
