/*
 * Runs a modal window that hashes the files under a chosen folder, compares them with an optional
 * earlier record, and lists each file's state. The scan runs as a thread-pool task inside
 * CheckAsync, while a 300 ms dispatcher timer redraws the grid and progress text from the shared
 * FileHashScan object. Reading a previous record and saving a workbook also run off the UI thread.
 * m_run tracks the scan and m_bFileBusy tracks record file reads and writes, and UpdateButtons
 * derives the controls' enabled state from both, so it must be called after either changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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
	/// ファイル非改ざんチェック画面
	/// </summary>
	public partial class FileHashWindow : Window
	{
		private const string LOG_NAME = "FileHashWindow";

		/// <summary>
		/// A single scan object is shared by the UI thread and the background scan task; its
		/// results, folder and cancel flag are read by both.
		/// </summary>
		private readonly FileHashScan m_scan = new FileHashScan();

		/// <summary>
		/// 走査中の進捗表示
		/// </summary>
		private readonly BackgroundRun m_run;

		/// <summary>
		/// ハッシュ記録ファイルの保存・読み込み中
		/// </summary>
		private bool m_bFileBusy = false;
		/// <summary>
		/// Set in OnClosed so that CheckAsync, resuming after its await, stops before touching the
		/// controls of a closed window.
		/// </summary>
		private bool m_bClosed = false;

		/// <summary>
		/// ファイル一覧の1行
		/// </summary>
		public sealed class FileRow
		{
			internal FileHashScan.Item Item { get; set; }
			public string Path { get; set; }
			public string State { get; set; }
			public string Tone { get; set; }
			public string Size { get; set; }
			public string Modified { get; set; }
			public string Hash { get; set; }
		}

		private FileHashWindow()
		{
			InitializeComponent();
			WindowHelpers.KeepInWorkArea(this);
			m_run = new BackgroundRun(this, new Button[] { CloseButton });
			// Cancelling only raises the scan's IsCancel flag; the await in CheckAsync still waits
			// for the scan task itself to return.
			m_run.CancelRequested += delegate () {
				m_scan.IsCancel = true;
				CancelButton.IsEnabled = false;
				FileHashStatusText.Text = M(10753);
			};
			Title = M(11122);
			DescriptionText.Text = M(10431);
			FolderLabel.Text = M(10407);
			PreviousLabel.Text = M(10432);
			CheckButton.Content = M(10380);
			CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
			CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
			PreviousClearButton.Content = M(10375);
			QuickCheck.Content = M(10435);
			OnlyChangedCheck.Content = M(10434);
			PathColumn.Header = M(10395);
			StateColumn.Header = M(10444);
			SizeColumn.Header = M(10384);
			ModifiedColumn.Header = M(10413);
			SaveButton.Content = M(10381);
			CloseButton.Content = M(10165);
			// ラベルと結び付いていない入力欄には、ラベルの文言を名前として付ける
			// 開く部品にも名前を付け、操作対象を名前で見分けられるようにする
			AutomationProperties.SetName(FolderBox, M(10407));
			AutomationProperties.SetName(BrowseButton, M(10407));
			AutomationProperties.SetName(PreviousBox, M(10432));
			AutomationProperties.SetName(PreviousBrowseButton, M(10432));
			AutomationProperties.SetName(FilesGrid, M(10430));
			AutomationProperties.SetName(RunProgress, M(10430));
			// Applies the initial enabled state before the window is shown.
			UpdateButtons();
		}

		/// <summary>
		/// 専用の Window をモーダルで開く
		/// </summary>
		public static void ShowFor(Window owner, string strFolder)
		{
			FileHashWindow window = new FileHashWindow();
			// An owner that is not visible is not assigned, so in that case the dialog opens
			// without an owner.
			if (owner != null && owner.IsVisible)
			{
				window.Owner = owner;
			}
			if (!string.IsNullOrEmpty(strFolder))
			{
				window.FolderBox.Text = strFolder;
			}
			window.Loaded += delegate (object s, RoutedEventArgs e) {
				window.FolderBox.Focus();
			};
			window.ShowDialog();
		}

		private static string M(int nId)
		{
			return Messages.Message(nId);
		}

		private void UpdateButtons()
		{
			// Quick check and clearing need a loaded previous record, and saving needs
			// m_scan.Folder to be set. The cancel button follows m_run alone, so it stays usable
			// while the other controls are locked.
			bool bEnabled = !m_run.IsBusy && !m_bFileBusy;
			CheckButton.IsEnabled = bEnabled;
			FolderBox.IsEnabled = bEnabled;
			BrowseButton.IsEnabled = bEnabled;
			PreviousBrowseButton.IsEnabled = bEnabled;
			PreviousClearButton.IsEnabled = bEnabled && m_scan.PreviousResult != null;
			QuickCheck.IsEnabled = bEnabled && m_scan.PreviousResult != null;
			CancelButton.IsEnabled = m_run.CanCancel;
			SaveButton.IsEnabled = bEnabled && m_scan.Folder != null;
			RunProgress.Visibility = m_run.IsBusy ? Visibility.Visible : Visibility.Collapsed;
		}

		private void OnBrowse(object sender, RoutedEventArgs e)
		{
			OpenFolderDialog dlg = new OpenFolderDialog();
			dlg.Title = M(10407);
			if (Directory.Exists(FolderBox.Text.Trim()))
			{
				dlg.InitialDirectory = FolderBox.Text.Trim();
			}
			if (dlg.ShowDialog(this) == true)
			{
				FolderBox.Text = dlg.FolderName;
			}
		}

		/// <summary>
		/// 前回既知ハッシュ記録ファイルを開く
		/// </summary>
		private async void OnPreviousBrowse(object sender, RoutedEventArgs e)
		{
			// Ignores the click while a scan or another file operation is running, since both
			// would use m_scan.
			if (m_run.IsBusy || m_bFileBusy)
			{
				return;
			}
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = M(10393);
			if (dlg.ShowDialog(this) != true)
			{
				return;
			}
			string strFile = dlg.FileName;
			m_bFileBusy = true;
			UpdateButtons();
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// The record is read on a worker thread, and the await returns to the UI thread
				// before SetPrevious touches any controls.
				FileHashScan.Previous previous = await Task.Run(delegate () {
					return FileHashScan.ReadPrevious(strFile);
				});
				SetPrevious(previous, strFile);
				if (AuthorityOutput.ToPathText(FolderBox.Text).Length == 0
					&& !string.IsNullOrEmpty(previous.Folder))
				{
					// 対象フォルダが未入力なら、記録ファイルのフォルダを入れる
					FolderBox.Text = previous.Folder;
				}
			}
			catch (Exception ex)
			{
				FADLog.Error("FileHash.Previous", ex);
				MessageBox.Show(this, M(10448) + "\r\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			finally
			{
				// Always restores the cursor and unlocks the controls, whether the read succeeded
				// or threw.
				Mouse.OverrideCursor = null;
				m_bFileBusy = false;
				UpdateButtons();
			}
		}

		private void OnPreviousClear(object sender, RoutedEventArgs e)
		{
			SetPrevious(null, null);
		}

		private void SetPrevious(FileHashScan.Previous previous, string strFile)
		{
			m_scan.SetPrevious(previous, strFile);
			PreviousBox.Text = previous == null ? "" : strFile;
			// Without a previous record a quick check has nothing to compare against, so the
			// option is turned off.
			if (previous == null)
			{
				QuickCheck.IsChecked = false;
			}
			ShowRows();
			// The summary is refreshed only once m_scan holds a scanned folder.
			if (m_scan.Folder != null)
			{
				FileHashStatusText.Text = m_scan.SummaryText(FADLanguages.DisplayCulture);
			}
			UpdateButtons();
		}

		private async void OnCheck(object sender, RoutedEventArgs e)
		{
			await CheckAsync();
		}

		/// <summary>
		/// フォルダを走査して一覧を作る
		/// </summary>
		private async Task CheckAsync()
		{
			if (m_run.IsBusy || m_bFileBusy)
			{
				return;
			}
			string strFolder = AuthorityOutput.ToPathText(FolderBox.Text);
			if (strFolder.Length == 0 || !Directory.Exists(strFolder))
			{
				MessageBox.Show(this, M(10419), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// Normalises the folder to an absolute path, which is used both for the scan and for
			// Finish.
			strFolder = Path.GetFullPath(strFolder);
			// The grid is cleared before the scan. The quick option is captured here on the UI
			// thread because the worker must not read the check box.
			m_scan.Reset();
			FilesGrid.ItemsSource = null;
			FileHashScan.Previous quick = QuickCheck.IsChecked == true
				? m_scan.PreviousResult : null;

			m_run.Begin(true);
			UpdateButtons();
			CancelButton.Focus();
			FileHashStatusText.Text = m_scan.ProgressText(FADLanguages.DisplayCulture);
			Stopwatch watch = Stopwatch.StartNew();
			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromMilliseconds(300);
			// Ticks run on the UI thread, so each redraw is a snapshot of m_scan while Scan is
			// still filling it. Progress text stops updating after a cancel request so that the
			// cancel message stays visible.
			timer.Tick += delegate (object s, EventArgs ev) {
				ShowRows();
				if (!m_run.IsCancelRequested)
				{
					FileHashStatusText.Text = m_scan.ProgressText(FADLanguages.DisplayCulture);
				}
			};
			timer.Start();
			Task scan = Task.Run(delegate () {
				m_scan.Scan(strFolder, quick);
			});
			m_run.SetTask(scan);
			Exception exError = null;
			// Failures from the scan are caught rather than rethrown, so the timer is always
			// stopped and m_run always ended.
			try
			{
				await scan;
			}
			catch (Exception ex)
			{
				exError = ex;
			}
			timer.Stop();
			m_run.End();
			if (m_bClosed)
			{
				return;
			}
			// Finish runs even after an error or a cancel, so the rows found so far are kept and
			// listed.
			m_scan.Finish(strFolder, watch.ElapsedMilliseconds);
			ShowRows();
			if (exError != null)
			{
				// 途中までの一覧は残し、エラーを知らせる
				FADLog.Error("FileHashWindow.Check", exError);
				FileHashStatusText.Text = exError.Message;
				UpdateButtons();
				Announce();
				MessageBox.Show(this, exError.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			FileHashStatusText.Text = m_scan.SummaryText(FADLanguages.DisplayCulture);
			UpdateButtons();
			Announce();
			// For example, a quick check over 3 files totalling 1200 bytes that was cancelled
			// after 150 ms logs "FileHash: files=3 bytes=1200 150ms quick canceled".
			FADLog.Info("FileHash: files=" + m_scan.FileCount + " bytes=" + m_scan.Bytes
				+ " " + m_scan.ElapsedMs + "ms" + (quick != null ? " quick" : "")
				+ (m_scan.IsCancel ? " canceled" : ""));
		}

		/// <summary>
		/// 結果を一覧に表示する
		/// </summary>
		private void ShowRows()
		{
			// 選択行を覚えておき、更新後も同じファイルを指す
			object selected = FilesGrid.SelectedItem;
			string strPath = selected is FileRow ? ((FileRow)selected).Path : null;
			bool onlyChanged = OnlyChangedCheck.IsChecked == true;
			List<FileRow> rows = new List<FileRow>();
			FileRow restore = null;
			foreach (FileHashScan.Item one in m_scan.Rows(onlyChanged))
			{
				FileRow row = ToRow(one);
				// Only the first row whose path matches, ignoring case, is reselected. If that
				// file is no longer listed, for example after filtering to changed files only,
				// nothing is selected.
				if (strPath != null && restore == null
					&& string.Equals(row.Path, strPath, StringComparison.OrdinalIgnoreCase))
				{
					restore = row;
				}
				rows.Add(row);
			}
			// A new list is assigned on each call instead of updating rows in place, which is why
			// the selection has to be restored.
			FilesGrid.ItemsSource = rows;
			if (restore != null)
			{
				FilesGrid.SelectedItem = restore;
			}
		}

		private static FileRow ToRow(FileHashScan.Item item)
		{
			// Size uses the display culture's grouping, so 1234567 shows as 1,234,567 in cultures
			// that group digits with commas. A missing hash becomes an empty string.
			return new FileRow {
				Item = item,
				Path = item.Path,
				State = FileHashScan.StateCellText(item, item.State),
				Tone = ToneOf(item.State),
				Size = item.Size.ToString("#,0", FADLanguages.DisplayCulture),
				Modified = FileHashScan.ModifiedText(item, FADLanguages.DisplayCulture),
				Hash = item.Hash ?? ""
			};
		}

		/// <summary>
		/// 状態の色の印
		/// </summary>
		private static string ToneOf(FileHashScan.State state)
		{
			// Maps a state to a tone name for the row's colour; any state not listed here gets an
			// empty tone.
			switch (state)
			{
				case FileHashScan.State.Changed: return "Strong";
				case FileHashScan.State.Deleted:
				case FileHashScan.State.Vanished: return "Warn";
				case FileHashScan.State.New: return "Added";
				case FileHashScan.State.Skipped:
				case FileHashScan.State.Unknown: return "Muted";
				default: return "";
			}
		}

		private void OnOnlyChangedChanged(object sender, RoutedEventArgs e)
		{
			// FilesGrid can still be null if the check box raises this event while
			// InitializeComponent is loading the markup.
			if (m_scan == null || FilesGrid == null)
			{
				return;
			}
			ShowRows();
		}

		private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ShowInExplorer();
		}

		private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter && FilesGrid.SelectedItem != null)
			{
				ShowInExplorer();
				e.Handled = true;
			}
		}

		/// <summary>
		/// エクスプローラでファイルの場所を開く（別途起動。この Window は閉じない）
		/// </summary>
		private void ShowInExplorer()
		{
			FileRow row = FilesGrid.SelectedItem as FileRow;
			// Rows for deleted files are skipped because there is no file for Explorer to select.
			if (row == null || row.Item.IsDeleted)
			{
				return;
			}
			try
			{
				// The path is quoted so that a path containing spaces reaches Explorer as one
				// argument.
				Process.Start("explorer.exe", "/select,\"" + row.Path + "\"");
			}
			catch (Exception ex)
			{
				// 起動できない環境でも、画面は止めない
				FADLog.Error("FileHash.Explorer", ex);
			}
		}

		/// <summary>
		/// 記録ファイルを保存する
		/// </summary>
		private async void OnSave(object sender, RoutedEventArgs e)
		{
			// Saving needs a scanned folder and is refused while any other work is using m_scan.
			if (m_scan.Folder == null || m_run.IsBusy || m_bFileBusy)
			{
				return;
			}
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = M(10393);
			dlg.FileName = m_scan.DefaultFileName();
			dlg.OverwritePrompt = true;
			if (dlg.ShowDialog(this) != true)
			{
				return;
			}
			string strFile = dlg.FileName;
			m_bFileBusy = true;
			UpdateButtons();
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				// MakeWorkbook reads m_scan on the worker thread; the busy flag keeps a scan or
				// another file operation from starting meanwhile.
				await Task.Run(delegate () {
					// 走査結果からブックを作って書く
					OutputWorkbookFile.Write(m_scan.MakeWorkbook(), strFile);
				});
				FileHashStatusText.Text = M(10394) + strFile;
				Announce();
			}
			catch (Exception ex)
			{
				FADLog.Error("FileHash.Save", ex);
				MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				Mouse.OverrideCursor = null;
				m_bFileBusy = false;
				UpdateButtons();
			}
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
			// Closing is refused outright while a record file is being read or written; during a
			// scan the decision is left to m_run.
			if (m_bFileBusy)
			{
				// ファイルへの書き込み、読み込み中は閉じない
				e.Cancel = true;
				return;
			}
			m_run.HandleClosing(e, 10754);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Must be set before the code after the scan's await checks it.
			m_bClosed = true;
			base.OnClosed(e);
		}

		private void Announce()
		{
			WindowHelpers.Announce(FileHashStatusText);
		}
	}
}
