/*
 * A modal window that takes two existing tree output files and a report path, then runs
 * AuditDiff.Create on a background task and shows the total and any warning. ShowFor builds the
 * window, fills in any given paths that exist, and shows it modally. OnCreate reads and checks the
 * inputs, locks the controls with SetRunning, and awaits the task using a cancellation token from
 * the shared BackgroundRun. It restores the controls in a finally block before reporting. The same
 * BackgroundRun also serves the Cancel button, key presses and window closing, so cancelling or
 * closing during a run goes through it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views;

/// <summary>2 つのツリー出力を突合せて報告を作るウィンドウ。</summary>
public partial class AuditDiffWindow : Window
{
	/// <summary>
	/// Run state shared by OnCreate, OnCancel, OnPreviewKeyDown and OnClosing; it is built with
	/// this window and the Close button.
	/// </summary>
	readonly BackgroundRun m_run;

	/// <summary>
	/// Private, so windows are created only through ShowFor.
	/// </summary>
	AuditDiffWindow()
	{
		InitializeComponent();
		m_run = new BackgroundRun(this, CloseButton);
		// On a cancel request, Cancel is disabled so it cannot be pressed twice, and a message
		// line is added above the existing status text, which is kept below it.
		m_run.CancelRequested += delegate
		{
			CancelButton.IsEnabled = false;
			AuditDiffStatusText.Text = M(10753) + Environment.NewLine + AuditDiffStatusText.Text;
		};
		Title = M(11118);
		DescriptionText.Text = M(10168);
		PreviousLabel.Text = M(10154);
		CurrentLabel.Text = M(10155);
		ReportLabel.Text = M(10156);
		InheritedCheck.Content = M(10157);
		PreviousBrowseButton.Content = M(10159);
		CurrentBrowseButton.Content = M(10159);
		ReportBrowseButton.Content = M(10159);
		CreateButton.Content = M(10158);
		CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
		CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
		CloseButton.Content = M(10165);
		AutomationProperties.SetName(PreviousBox, M(10154));
		AutomationProperties.SetName(CurrentBox, M(10155));
		AutomationProperties.SetName(ReportBox, M(10156));
		AutomationProperties.SetName(RunProgress, M(10123));
	}

	/// <summary>指定した 2 つのツリー出力ファイルを初期値にして表示する。</summary>
	public static void ShowFor(Window owner, string strPrevious, string strCurrent)
	{
		AuditDiffWindow window = new AuditDiffWindow();
		// Owner is set only when the given owner is visible; a null or hidden owner leaves this
		// window unowned.
		if (owner != null && owner.IsVisible)
		{
			window.Owner = owner;
		}
		// Empty paths or paths to missing files are ignored, so the box stays empty.
		if (!string.IsNullOrEmpty(strPrevious) && File.Exists(strPrevious))
		{
			window.PreviousBox.Text = strPrevious;
		}
		if (!string.IsNullOrEmpty(strCurrent) && File.Exists(strCurrent))
		{
			window.CurrentBox.Text = strCurrent;
			// The default report is derived only when the current file exists, because its folder
			// comes from that path.
			window.SetDefaultReport();
		}
		window.Loaded += delegate { window.PreviousBox.Focus(); };
		window.ShowDialog();
	}

	/// <summary>メッセージを取得する。</summary>
	static string M(int nId)
	{
		return Messages.Message(nId);
	}

	void OnBrowsePrevious(object sender, RoutedEventArgs e)
	{
		BrowseOpen(PreviousBox);
	}

	void OnBrowseCurrent(object sender, RoutedEventArgs e)
	{
		// Current が定まると Report の既定をそのフォルダに合わせる。Report を先に入力したのに
		// 既定値で上書きされるのを避け、未入力のときだけ作る。
		if (BrowseOpen(CurrentBox) && ReportBox.Text.Trim() == "")
		{
			SetDefaultReport();
		}
	}

	bool BrowseOpen(TextBox box)
	{
		OpenFileDialog dialog = new OpenFileDialog();
		dialog.Filter = M(10164);
		WindowHelpers.SetInitial(dialog, box.Text);
		// Returns false when the dialog is cancelled, so OnBrowseCurrent leaves Report alone.
		if (dialog.ShowDialog(this) != true)
		{
			return false;
		}
		box.Text = dialog.FileName;
		return true;
	}

	void OnBrowseReport(object sender, RoutedEventArgs e)
	{
		SaveFileDialog dialog = new SaveFileDialog();
		dialog.Filter = M(10164);
		dialog.OverwritePrompt = true;
		WindowHelpers.SetInitial(dialog, ReportBox.Text);
		if (dialog.ShowDialog(this) == true)
		{
			ReportBox.Text = dialog.FileName;
		}
	}

	/// <summary>既定の突合せ報告ファイル名。</summary>
	void SetDefaultReport()
	{
		try
		{
			// Builds a name such as AuditReport_yyyyMMdd_HHmmss.xlsx from local time, in the
			// current file's folder. If that path has no folder or is rejected, the
			// ArgumentException is caught and the box keeps its old text.
			ReportBox.Text = Path.Combine(Path.GetDirectoryName(CurrentBox.Text), "AuditReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
		}
		catch (ArgumentException)
		{
		}
	}

	async void OnCreate(object sender, RoutedEventArgs e)
	{
		// A second click while a run is active is ignored.
		if (m_run.IsBusy)
		{
			return;
		}

		// All inputs are read here on the UI thread, because the background delegate must not
		// touch controls.
		string strPrevious = AuthorityOutput.ToPathText(PreviousBox.Text);
		string strCurrent = AuthorityOutput.ToPathText(CurrentBox.Text);
		string strReport = AuthorityOutput.ToPathText(ReportBox.Text);
		bool IsInherited = InheritedCheck.IsChecked == true;

		// If any path is empty, an information message is shown and nothing starts.
		if (strPrevious == "" || strCurrent == "" || strReport == "")
		{
			MessageBox.Show(this, M(10163), Title, MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		// The token is passed into AuditDiff.Create so a cancel request reaches the background
		// work.
		CancellationToken ct = m_run.Begin(false);
		SetRunning(true);
		AuditDiffStatusText.Text = M(10160);
		AuditDiff.Result result = null;
		Exception error = null;
		Stopwatch watch = Stopwatch.StartNew();
		try
		{
			Task<AuditDiff.Result> task = Task.Run(delegate { return AuditDiff.Create(strPrevious, strCurrent, strReport, IsInherited, ct); });
			m_run.SetTask(task);
			// An exception from the task is rethrown by await, logged, and kept in error for
			// reporting below.
			result = await task;
		}
		catch (Exception exc)
		{
			FADLog.Error("AuditDiffWindow", exc);
			error = exc;
		}
		finally
		{
			// Runs on success, failure or cancellation, so the controls always come back.
			m_run.End();
			SetRunning(false);
		}

		// If closing was requested during the run, the window closes instead of showing results.
		if (m_run.CloseAfterCancel)
		{
			Close();
			return;
		}

		string strElapsed = string.Format(M(10306), Core.RunTexts.Elapsed(watch.Elapsed));
		// On failure, the message goes to the status and a warning box, and no report is offered
		// to open.
		if (error != null)
		{
			AuditDiffStatusText.Text = error.Message;
			WindowHelpers.Announce(AuditDiffStatusText);
			MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		// A cancelled run reports only cancellation and elapsed time.
		if (result.IsCancelled)
		{
			AuditDiffStatusText.Text = M(10752) + "　" + strElapsed;
			WindowHelpers.Announce(AuditDiffStatusText);
			return;
		}

		string strText = ResultText(result);
		AuditDiffStatusText.Text = strText + "　" + strElapsed;
		WindowHelpers.Announce(AuditDiffStatusText);
		// Only a completed run offers to open the report.
		WindowHelpers.AskOpen(this, strText, strReport, "AuditDiffWindow.Open");
	}

	/// <summary>実行結果文言を返す。</summary>
	internal static string ResultText(AuditDiff.Result result)
	{
		// For example, a Total of 12345 becomes "12,345" after the prefix in a culture that uses
		// comma separators; a non-empty warning goes on a new line.
		string strText = M(10161) + result.Total.ToString("N0", FADLanguages.DisplayCulture);
		if (result.Warning != "")
		{
			strText = strText + Environment.NewLine + result.Warning;
		}
		return strText;
	}

	/// <summary>状態に応じて操作の使用可否を切り替える。</summary>
	void SetRunning(bool IsRunning)
	{
		PreviousBox.IsEnabled = !IsRunning;
		CurrentBox.IsEnabled = !IsRunning;
		ReportBox.IsEnabled = !IsRunning;
		PreviousBrowseButton.IsEnabled = !IsRunning;
		CurrentBrowseButton.IsEnabled = !IsRunning;
		ReportBrowseButton.IsEnabled = !IsRunning;
		InheritedCheck.IsEnabled = !IsRunning;
		CreateButton.IsEnabled = !IsRunning;
		// Cancel is enabled exactly when everything else is disabled. Hidden, unlike Collapsed,
		// keeps the progress bar's space so the layout does not shift.
		CancelButton.IsEnabled = IsRunning;
		RunProgress.Visibility = IsRunning ? Visibility.Visible : Visibility.Hidden;
		if (IsRunning)
		{
			// Focus moves to Cancel because the control that had focus has just been disabled.
			CancelButton.Focus();
		}
	}

	/// <summary>キャンセルを要求する。</summary>
	void OnCancel(object sender, RoutedEventArgs e)
	{
		m_run.RequestCancel();
	}

	void OnClose(object sender, RoutedEventArgs e)
	{
		Close();
	}

	void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		m_run.HandleKey(e);
	}

	void OnClosing(object sender, CancelEventArgs e)
	{
		m_run.HandleClosing(e, 10754);
	}
}
