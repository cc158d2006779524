/*
 * Runs as a modal window that collects an account name, an input CSV path and a report path, then
 * runs EffectiveAccess.Create on a worker thread while showing staged progress. The shared
 * BackgroundRun in m_run carries the run state through every handler. CreateAsync begins a run,
 * registers the task with it and ends the run in a finally block, while Cancel, key presses and
 * window closing are routed through it. Progress reports come back through Progress<T> to
 * ShowProgress, which updates the status text and bar. After the task completes, the outcome is
 * shown as an error, a cancellation, or a row count with an offer to open the report.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Win32;

using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views;

/// <summary>
/// 実効アクセス表ビルダー画面。
/// </summary>
public partial class EffectiveAccessWindow : Window
{
    /// <summary>
    /// Run controller shared by all handlers; its IsBusy, IsCancelRequested and CloseAfterCancel
    /// flags decide how creation, progress display and closing behave.
    /// </summary>
    private readonly BackgroundRun m_run;

    private EffectiveAccessWindow()
    {
        InitializeComponent();

        m_run = new BackgroundRun(this, CloseButton);
        // On a cancel request the button is disabled so it cannot be pressed again, and the notice
        // is prepended so the previous status stays visible below it.
        m_run.CancelRequested += () =>
        {
            CancelButton.IsEnabled = false;
            EffectiveAccessStatusText.Text = M(FADDefine.MESSAGE_0010753_CANCEL_REQUESTED) + Environment.NewLine
                + EffectiveAccessStatusText.Text;
        };

        Title = M(FADDefine.MESSAGE_0010175_EFFECTIVE_ACCESS_BUILDER_TITLE);
        DescriptionText.Text = M(FADDefine.MESSAGE_0010184_EFFECTIVE_ACCESS_EXPLANATION);
        AccountLabel.Text = M(FADDefine.MESSAGE_0010188_EFFECTIVE_ACCESS_ACCOUNT);
        OutputLabel.Text = M(FADDefine.MESSAGE_0010189_EFFECTIVE_ACCESS_INPUT_CSV);
        ReportLabel.Text = M(FADDefine.MESSAGE_0010196_EFFECTIVE_ACCESS_REPORT);
        InheritedCheck.Content = M(FADDefine.MESSAGE_0010190_EFFECTIVE_ACCESS_INHERITED);

        OutputBrowseButton.Content = M(FADDefine.MESSAGE_0010159_BROWSE);
        ReportBrowseButton.Content = M(FADDefine.MESSAGE_0010159_BROWSE);
        CreateButton.Content = M(FADDefine.MESSAGE_0010158_CREATE);
        CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
        CancelButton.ToolTip = string.Format(M(FADDefine.MESSAGE_0010955_BUTTON_TOOLTIP),
            M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
        CloseButton.Content = M(FADDefine.MESSAGE_0010165_CLOSE);

        // The input boxes and the progress bar get the same texts as their visible labels as
        // accessible names for screen readers.
        AutomationProperties.SetName(AccountBox, M(FADDefine.MESSAGE_0010188_EFFECTIVE_ACCESS_ACCOUNT));
        ObjectPicker.SetupButton(AccountPickButton);
        AutomationProperties.SetName(OutputBox, M(FADDefine.MESSAGE_0010189_EFFECTIVE_ACCESS_INPUT_CSV));
        AutomationProperties.SetName(ReportBox, M(FADDefine.MESSAGE_0010196_EFFECTIVE_ACCESS_REPORT));
        AutomationProperties.SetName(RunProgress, M(FADDefine.MESSAGE_0010175_EFFECTIVE_ACCESS_BUILDER_TITLE));
    }

    private void OnPickAccount(object sender, RoutedEventArgs e)
    {
        ObjectPicker.PickInto(this, AccountBox, false);
    }

    /// <summary>
    /// 別ウインドウとして開く。
    /// </summary>
    public static void ShowFor(Window owner, string strAccount, string strOutput)
    {
        var window = new EffectiveAccessWindow();
        // Only a visible owner is assigned; otherwise the window opens without one.
        if (owner != null && owner.IsVisible) window.Owner = owner;

        window.AccountBox.Text = strAccount ?? "";
        // A preset output path is used only if the file exists, and only then is a default report
        // path derived from its folder.
        if (!string.IsNullOrEmpty(strOutput) && File.Exists(strOutput))
        {
            window.OutputBox.Text = strOutput;
            window.SetDefaultReport();
        }
        // Focus is deferred to Loaded because controls cannot take keyboard focus before the
        // window is shown; ShowDialog then blocks until the window closes.
        window.Loaded += (s, e) =>
        {
            window.AccountBox.Focus();
            window.AccountBox.SelectAll();
        };
        window.ShowDialog();
    }

    private static string M(int nId) => Messages.Message(nId);

    private void OnBrowseOutput(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        dialog.Filter = M(FADDefine.MESSAGE_0010164_NORMAL_INPUT_CSV);
        SetInitial(dialog, OutputBox.Text);
        if (dialog.ShowDialog(this) != true) return;

        OutputBox.Text = dialog.FileName;
        // A default report path is suggested only when the report box is blank, so a path the user
        // already entered is kept.
        if (ReportBox.Text.Trim() == "") SetDefaultReport();
    }

    private void OnBrowseReport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog();
        dialog.Filter = M(FADDefine.MESSAGE_0010164_NORMAL_INPUT_CSV);
        dialog.OverwritePrompt = true;
        SetInitial(dialog, ReportBox.Text);
        if (dialog.ShowDialog(this) == true) ReportBox.Text = dialog.FileName;
    }

    private static void SetInitial(FileDialog dialog, string strText)
    {
        WindowHelpers.SetInitial(dialog, strText);
    }

    private void SetDefaultReport()
    {
        try
        {
            // Backslashes become underscores so a domain-qualified account forms a valid file
            // name, e.g. "CORP\alice" gives EffectiveAccess_CORP_alice_yyyyMMdd_HHmmss.xlsx; an
            // empty account drops that middle part.
            string strAccount = AccountBox.Text.Trim().Replace('\\', '_');
            string strFile = "EffectiveAccess_" + (strAccount == "" ? "" : strAccount + "_")
                + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
            // The file goes in the input CSV's folder; if the path is invalid, the Path calls
            // throw an ArgumentException-derived error and the catch leaves the report box
            // unchanged.
            ReportBox.Text = Path.Combine(Path.GetDirectoryName(OutputBox.Text), strFile);
        }
        catch (ArgumentException)
        {
        }
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        // The async void is confined to this event handler; run failures are caught inside
        // CreateAsync.
        await CreateAsync();
    }

    private async Task CreateAsync()
    {
        // Prevents a second run from starting while one is still in progress.
        if (m_run.IsBusy) return;

        string strAccount = AccountBox.Text.Trim();
        string strOutput = AuthorityOutput.ToPathText(OutputBox.Text);
        string strReport = AuthorityOutput.ToPathText(ReportBox.Text);
        // All inputs are read on the UI thread up front, because the worker lambda must not touch
        // WPF controls.
        bool IsInherited = InheritedCheck.IsChecked == true;

        // The empty check applies to the ToPathText results, not to the raw box text.
        if (strAccount == "" || strOutput == "" || strReport == "")
        {
            MessageBox.Show(this, M(FADDefine.MESSAGE_0010192_EFFECTIVE_ACCESS_NEED_FILES), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Begin supplies the cancellation token passed to Create; the Progress<T> is created on
        // the UI thread, so ShowProgress runs there.
        var token = m_run.Begin(false);
        var progress = new Progress<EffectiveAccess.Progress>(ShowProgress);
        SetRunning(true);
        EffectiveAccessStatusText.Text = M(FADDefine.MESSAGE_0010748_SCAN_START);

        EffectiveAccess.Result result = null;
        Exception error = null;
        var watch = Stopwatch.StartNew();

        try
        {
            var task = Task.Run(() => EffectiveAccess.Create(strAccount, strOutput, strReport, IsInherited, progress, token));
            m_run.SetTask(task);
            result = await task;
        }
        catch (Exception e)
        {
            FADLog.Error(nameof(EffectiveAccessWindow), e);
            error = e;
        }
        finally
        {
            // End and SetRunning(false) run in finally, so the window leaves the busy state on
            // success, failure or cancellation alike.
            m_run.End();
            SetRunning(false);
        }

        // If a close was requested and confirmed during the run, the window closes now instead of
        // reporting the outcome.
        if (m_run.CloseAfterCancel)
        {
            Close();
            return;
        }

        string strTimer = string.Format(M(FADDefine.MESSAGE_0010306_ELAPSED), Core.RunTexts.Elapsed(watch.Elapsed));

        // The error was already logged above; it is shown both in the status text and in a warning
        // box.
        if (error != null)
        {
            EffectiveAccessStatusText.Text = error.Message;
            Announce();
            MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With no error captured, result is set here; a cancellation is reported only in the
        // status text, with the elapsed time and no dialog.
        if (result.IsCancelled)
        {
            EffectiveAccessStatusText.Text = M(FADDefine.MESSAGE_0010752_CANCELLED) + "\u3000" + strTimer;
            Announce();
            return;
        }

        // The row count uses group separators in the display culture, e.g. 12345 becomes "12,345"
        // in an English culture.
        string strMessage = M(FADDefine.MESSAGE_0010191_EFFECTIVE_ACCESS_DONE)
            + result.Rows.ToString("N0", FADLanguages.DisplayCulture);
        if (result.Warning != "") strMessage += Environment.NewLine + result.Warning;
        EffectiveAccessStatusText.Text = strMessage + "\u3000" + strTimer;
        Announce();
        WindowHelpers.AskOpen(this, strMessage, strReport, nameof(EffectiveAccessWindow) + ".Open");
    }

    private void SetRunning(bool IsRunning)
    {
        AccountBox.IsEnabled = !IsRunning;
        AccountPickButton.IsEnabled = !IsRunning;
        OutputBox.IsEnabled = !IsRunning;
        ReportBox.IsEnabled = !IsRunning;
        OutputBrowseButton.IsEnabled = !IsRunning;
        ReportBrowseButton.IsEnabled = !IsRunning;
        InheritedCheck.IsEnabled = !IsRunning;
        CreateButton.IsEnabled = !IsRunning;
        // Cancel is the only run control enabled while busy; focus moves to it because the focused
        // input has just been disabled.
        CancelButton.IsEnabled = IsRunning;

        RunProgress.Visibility = IsRunning ? Visibility.Visible : Visibility.Collapsed;
        // Each phase starts with an indeterminate bar; ShowProgress switches to a determinate bar
        // only for Matching reports with a known total.
        RunProgress.IsIndeterminate = true;
        if (IsRunning) CancelButton.Focus();
    }

    private void ShowProgress(EffectiveAccess.Progress p)
    {
        // Progress callbacks are posted asynchronously and can arrive after End, so late reports
        // are dropped and do not overwrite the final status.
        if (!m_run.IsBusy) return;

        string strText;
        switch (p.Stage)
        {
            case EffectiveAccess.Stage.Accounts:
                strText = Messages.Message(FADDefine.MESSAGE_0010748_SCAN_START);
                break;
            case EffectiveAccess.Stage.Reading:
                strText = Messages.Message(FADDefine.MESSAGE_0010749_EFFECTIVE_ACCESS_BUILD_MASK);
                break;
            case EffectiveAccess.Stage.Matching:
                strText = string.Format(Messages.Message(FADDefine.MESSAGE_0010750_EFFECTIVE_ACCESS_EVALUATE),
                    p.Done.ToString("#,0", FADLanguages.DisplayCulture), p.Total.ToString("#,0", FADLanguages.DisplayCulture));
                break;
            // The default branch covers every stage other than the three named ones.
            default:
                strText = Messages.Message(FADDefine.MESSAGE_0010751_EFFECTIVE_ACCESS_WRITE);
                break;
        }

        // Only Matching with a positive Total gives a determinate bar; Math.Min clamps Done, so
        // Done 105 with Total 100 shows a full bar instead of exceeding Maximum.
        if (p.Stage == EffectiveAccess.Stage.Matching && p.Total > 0)
        {
            RunProgress.IsIndeterminate = false;
            RunProgress.Maximum = p.Total;
            RunProgress.Value = Math.Min(p.Done, p.Total);
        }
        else
        {
            RunProgress.IsIndeterminate = true;
        }

        // Elapsed time comes first, then two ideographic spaces, then the stage text; a pending
        // cancel notice is kept on top, matching the CancelRequested handler.
        strText = string.Format(Messages.Message(FADDefine.MESSAGE_0010306_ELAPSED), Core.RunTexts.Elapsed(p.Elapsed)) + "\u3000\u3000" + strText;
        if (m_run.IsCancelRequested) strText = Messages.Message(FADDefine.MESSAGE_0010753_CANCEL_REQUESTED) + Environment.NewLine + strText;
        EffectiveAccessStatusText.Text = strText;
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
        // The confirmation message id is passed along so m_run can ask before closing during a
        // run, and can veto the close.
        m_run.HandleClosing(e, FADDefine.MESSAGE_0010754_CLOSE_AFTER_CANCEL_CONFIRM);
    }

    private void Announce()
    {
        WindowHelpers.Announce(EffectiveAccessStatusText);
    }
}
