/*
 * Scans the master file table of a local NTFS drive on a background task, shows folder sizes as an
 * expandable grid, saves the result as a workbook and compares it with a previously saved file.
 * ScanAsync runs MftScanner.Scan under BackgroundRun while a DispatcherTimer polls a volatile
 * progress counter. On success it stores the result, builds a DiskUsageTree and fills the grid
 * through ShowRows. Keyboard and mouse handlers call Toggle, which expands or collapses a tree row
 * and rebuilds the grid. Save and compare do their file work on the thread pool while m_bFileBusy
 * is set, and UpdateButtons is called after every change to the busy state or the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.DiskUsage;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using static FileAuthorityDesigner.Wpf.Services.WindowHelpers;
using Microsoft.Win32;

namespace FileAuthorityDesigner.Wpf.Views;

public partial class DiskUsageWindow : Window
{
	/// <summary>
	/// One grid row per entry of m_tree.Rows, holding text that is already formatted for display
	/// plus the bar ratio.
	/// </summary>
	public sealed class FolderRow
	{
		/// <summary>
		/// Holds the value taken from m_tree.Rows, which ShowRows uses as the index into the
		/// result's OnDisk, Total, Files and Dirs arrays.
		/// </summary>
		public int Frn { get; set; }
		public string Name { get; set; }
		public string OnDisk { get; set; }
		public string Size { get; set; }
		public string Percent { get; set; }
		public double Ratio { get; set; }
		public string Files { get; set; }
		public string Dirs { get; set; }
		public string Delta { get; set; }
	}

	private const string LOG_NAME = "DiskUsageWindow";

	private readonly BackgroundRun m_run;

	private MftScanner.Result m_result;

	private DiskUsageTree m_tree;

	/// <summary>
	/// Values read from a compared file, or null until a compare succeeds; each new scan resets it.
	/// Whether it is null decides if the summary includes m_strPreviousInfo.
	/// </summary>
	private Dictionary<string, long> m_previous;

	private string m_strPreviousInfo;

	/// <summary>
	/// The scan task writes this field from a worker thread and the timer reads it on the UI
	/// thread, hence volatile.
	/// </summary>
	private volatile int m_nProgress;

	/// <summary>
	/// True while a save or compare runs; it disables scanning and the file buttons and makes
	/// OnClosing refuse to close.
	/// </summary>
	private bool m_bFileBusy;

	/// <summary>
	/// Set in OnClosed so that a scan finishing after the window has closed returns without
	/// touching any controls.
	/// </summary>
	private bool m_bClosed;

	private DiskUsageWindow()
	{
		InitializeComponent();
		m_run = new BackgroundRun(this, CloseButton);
		// This handler only updates the buttons and status; the scan itself stops when its cancel
		// callback sees the token.
		m_run.CancelRequested += delegate
		{
			CancelButton.IsEnabled = false;
			DiskUsageStatusText.Text = M(10753);
		};
		base.Title = M(11121);
		DescriptionText.Text = M(10378);
		DriveLabel.Text = M(10379);
		ScanButton.Content = M(10380);
		CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
		CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
		SaveButton.Content = M(10381);
		CompareButton.Content = M(10382);
		CloseButton.Content = M(10165);
		NameColumn.Header = M(10383);
		OnDiskColumn.Header = M(10427);
		SizeColumn.Header = M(10384);
		FilesColumn.Header = M(10385);
		DirsColumn.Header = M(10386);
		DeltaColumn.Header = M(10387);
		WindowHelpers.FitHeaders(this, FolderGrid);
		AutomationProperties.SetName(DriveBox, M(10379));
		AutomationProperties.SetName(FolderGrid, M(10377));
		AutomationProperties.SetName(RunProgress, M(10377));
		// If no drive qualifies, the Scan button stays disabled because UpdateButtons checks
		// Items.Count.
		foreach (string item in LocalNtfsDrives())
		{
			DriveBox.Items.Add(item);
		}
		if (DriveBox.Items.Count > 0)
		{
			DriveBox.SelectedIndex = 0;
		}
		UpdateButtons();
	}

	public static void ShowFor(Window owner)
	{
		DiskUsageWindow diskUsageWindow = new DiskUsageWindow();
		if (owner != null && owner.IsVisible)
		{
			diskUsageWindow.Owner = owner;
		}
		diskUsageWindow.Loaded += delegate
		{
			diskUsageWindow.DriveBox.Focus();
		};
		diskUsageWindow.ShowDialog();
	}

	private static string M(int nId)
	{
		return Messages.Message(nId);
	}

	private static List<string> LocalNtfsDrives()
	{
		List<string> list = new List<string>();
		foreach (System.IO.DriveInfo driveInfo in System.IO.DriveInfo.GetDrives())
		{
			try
			{
				// IsReady and DriveFormat can throw for some drives; the catch skips that drive so
				// the rest are still listed.
				if (driveInfo.DriveType == System.IO.DriveType.Fixed && driveInfo.IsReady && driveInfo.DriveFormat == "NTFS")
				{
					// A root such as "C:\" is cut down to "C:".
					list.Add(driveInfo.Name.Substring(0, 2));
				}
			}
			catch (Exception ex)
			{
				_ = ex;
			}
		}
		return list;
	}

	private void UpdateButtons()
	{
		bool flag = !m_run.IsBusy && !m_bFileBusy;
		ScanButton.IsEnabled = flag && DriveBox.Items.Count > 0;
		DriveBox.IsEnabled = flag;
		// Cancel follows m_run.CanCancel and does not use the idle flag.
		CancelButton.IsEnabled = m_run.CanCancel;
		SaveButton.IsEnabled = flag && m_result != null;
		CompareButton.IsEnabled = flag && m_result != null;
		RunProgress.Visibility = (m_run.IsBusy ? Visibility.Visible : Visibility.Collapsed);
	}

	private async void OnScan(object sender, RoutedEventArgs e)
	{
		await ScanAsync();
	}

	private async System.Threading.Tasks.Task ScanAsync()
	{
		if (m_run.IsBusy || m_bFileBusy || DriveBox.SelectedItem == null)
		{
			return;
		}
		string strDrive = DriveBox.SelectedItem.ToString();
		// Earlier results are cleared before starting, so a failed or cancelled scan leaves Save
		// and Compare disabled. The Delta column is hidden because a comparison belongs to the old
		// result.
		m_result = null;
		m_tree = null;
		m_previous = null;
		m_strPreviousInfo = null;
		DeltaColumn.Visibility = Visibility.Collapsed;
		FolderGrid.ItemsSource = null;
		m_nProgress = 0;
		CancellationToken token = m_run.Begin(isReadOnly: true);
		RunProgress.Value = 0.0;
		UpdateButtons();
		CancelButton.Focus();
		DiskUsageStatusText.Text = string.Format(M(10388), strDrive, 0);
		// The progress callback only stores an int, so every UI update happens here on the
		// dispatcher thread, every 200 ms.
		System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(200.0)
		};
		timer.Tick += delegate
		{
			// Once cancel is requested, the status keeps the cancel message while the bar keeps
			// moving.
			if (!m_run.IsCancelRequested)
			{
				DiskUsageStatusText.Text = string.Format(M(10388), strDrive, m_nProgress);
			}
			RunProgress.Value = m_nProgress;
		};
		timer.Start();
		// Cancellation reaches the scanner as a function that it polls, not as the token itself.
		System.Threading.Tasks.Task<MftScanner.Result> task = System.Threading.Tasks.Task.Run(() => MftScanner.Scan(strDrive, delegate(int p)
		{
			m_nProgress = p;
		}, () => token.IsCancellationRequested));
		m_run.SetTask(task);
		Exception error = null;
		MftScanner.Result result = null;
		bool IsDone = false;
		try
		{
			// When WaitOrAbandon returns false, the task's result is never read and the run counts
			// as not finished.
			IsDone = await BackgroundRun.WaitOrAbandon(task, token, LOG_NAME + ".Scan");
			if (IsDone)
			{
				result = await task;
			}
		}
		catch (Exception e)
		{
			error = e;
		}
		finally
		{
			// This runs on success, error and abandonment alike, so the busy state is cleared
			// before the m_bClosed check.
			timer.Stop();
			m_run.End();
		}
		if (m_bClosed)
		{
			return;
		}
		// There are three outcomes: an error shows a message box, an unfinished or null result
		// only sets a status, and a full result fills the grid.
		if (error != null)
		{
			string text = DiskUsageReport.ErrorText(error);
			FADLog.Error("DiskUsage.Scan", error);
			DiskUsageStatusText.Text = text;
			UpdateButtons();
			Announce();
			MessageBox.Show(this, text, base.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}
		else if (!IsDone || result == null)
		{
			DiskUsageStatusText.Text = M(440);
			UpdateButtons();
			Announce();
		}
		else
		{
			m_result = result;
			FADLog.Info("DiskUsage: " + strDrive + " " + result.Elapsed.ToString() + "ms files=" + result.Files[5L].ToString() + " dirs=" + result.Dirs[5L].ToString());
			m_tree = new DiskUsageTree(result);
			ShowRows(0);
			UpdateSummary();
			UpdateButtons();
			Announce();
			FolderGrid.Focus();
		}
	}

	private void UpdateSummary()
	{
		if (m_result != null)
		{
			// The previous-file info is passed only while a comparison is loaded.
			DiskUsageStatusText.Text = DiskUsageReport.SummaryText(m_result, (m_previous != null) ? m_strPreviousInfo : null, FADLanguages.DisplayCulture);
		}
	}

	private void ShowRows(int nSelect)
	{
		// The whole list is rebuilt on each call.
		List<FolderRow> list = new List<FolderRow>(m_tree.Rows.Count);
		foreach (int row in m_tree.Rows)
		{
			FolderRow item = new FolderRow
			{
				Frn = row,
				Name = DiskUsageReport.NameText(m_result, row, m_tree.DepthOf(row), m_tree.IsExpanded(row)),
				OnDisk = DiskUsageReport.SizeText(m_result.OnDisk[row], FADLanguages.DisplayCulture),
				Size = DiskUsageReport.SizeText(m_result.Total[row], FADLanguages.DisplayCulture),
				Percent = DiskUsageReport.PercentText(m_result, row, FADLanguages.DisplayCulture),
				Ratio = DiskUsageReport.Ratio(m_result, row),
				Files = m_result.Files[row].ToString("#,0", FADLanguages.DisplayCulture),
				Dirs = m_result.Dirs[row].ToString("#,0", FADLanguages.DisplayCulture),
				Delta = DiskUsageReport.DeltaText(m_result, m_previous, row, FADLanguages.DisplayCulture)
			};
			list.Add(item);
		}
		FolderGrid.ItemsSource = list;
		if (list.Count > 0)
		{
			// nSelect is clamped into range; for example 7 with 5 rows becomes 4, and -1 becomes
			// 0.
			nSelect = Math.Max(0, Math.Min(nSelect, list.Count - 1));
			FolderGrid.SelectedIndex = nSelect;
			FolderGrid.ScrollIntoView(list[nSelect]);
		}
	}

	/// <summary>
	/// nRow is the grid index, which is also the position in m_tree.Rows. After toggling, the same
	/// index is selected and focused again.
	/// </summary>
	private void Toggle(int nRow)
	{
		if (m_tree != null && nRow >= 0 && nRow < m_tree.Rows.Count)
		{
			m_tree.Toggle(nRow);
			ShowRows(nRow);
			FocusRow(nRow);
		}
	}

	private void FocusRow(int nRow)
	{
		// Forces containers to be generated for the new ItemsSource; otherwise ContainerFromIndex
		// can return null and focus does not move.
		FolderGrid.UpdateLayout();
		if (FolderGrid.ItemContainerGenerator.ContainerFromIndex(nRow) is DataGridRow dataGridRow)
		{
			dataGridRow.Focus();
		}
	}

	private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (m_tree != null && FolderGrid.SelectedIndex >= 0)
		{
			int selectedIndex = FolderGrid.SelectedIndex;
			int num = m_tree.Rows[selectedIndex];
			bool flag = m_tree.IsExpanded(num);
			// Right expands a collapsed row, Left collapses an expanded one, and Enter or Space
			// toggle either way. Other keys, such as Right on an expanded row, go on to the grid.
			if ((e.Key == Key.Right && !flag) || (e.Key == Key.Left && flag) || e.Key == Key.Enter || e.Key == Key.Space)
			{
				Toggle(selectedIndex);
				e.Handled = true;
			}
		}
	}

	private void OnGridMouseUp(object sender, MouseButtonEventArgs e)
	{
		// A single click toggles only in the Name column. OnGridDoubleClick handles the other
		// columns, so a double click on Name does not toggle twice.
		if (FindParent<DataGridCell>(e.OriginalSource as DependencyObject) is DataGridCell { Column: var column } dataGridCell && column == NameColumn)
		{
			DataGridRow dataGridRow = FindParent<DataGridRow>(dataGridCell);
			if (dataGridRow != null)
			{
				Toggle(dataGridRow.GetIndex());
			}
		}
	}

	private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
	{
		if (FindParent<DataGridCell>(e.OriginalSource as DependencyObject) is DataGridCell { Column: var column } dataGridCell && column != NameColumn)
		{
			DataGridRow dataGridRow = FindParent<DataGridRow>(dataGridCell);
			if (dataGridRow != null)
			{
				Toggle(dataGridRow.GetIndex());
			}
		}
	}

	private async void OnSave(object sender, RoutedEventArgs e)
	{
		if (m_result == null || m_run.IsBusy || m_bFileBusy)
		{
			return;
		}
		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Filter = M(10393);
		saveFileDialog.FileName = DiskUsageReport.DefaultFileName(m_result);
		saveFileDialog.OverwritePrompt = true;
		if (!saveFileDialog.ShowDialog(this).GetValueOrDefault())
		{
			return;
		}
		string strFile = saveFileDialog.FileName;
		// The background write uses this local reference instead of reading the field from another
		// thread.
		MftScanner.Result result = m_result;
		m_bFileBusy = true;
		UpdateButtons();
		// The wait cursor and m_bFileBusy are reset in finally, even if writing fails.
		System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
		try
		{
			await System.Threading.Tasks.Task.Run(delegate
			{
				OutputWorkbookFile.Write(DiskUsageReport.MakeWorkbook(result), strFile);
			});
			DiskUsageStatusText.Text = M(10394) + strFile;
			Announce();
		}
		catch (Exception ex)
		{
			FADLog.Error("DiskUsage.Save", ex);
			MessageBox.Show(this, ex.Message, base.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
		}
		finally
		{
			System.Windows.Input.Mouse.OverrideCursor = null;
			m_bFileBusy = false;
			UpdateButtons();
		}
	}

	private async void OnCompare(object sender, RoutedEventArgs e)
	{
		if (m_result == null || m_run.IsBusy || m_bFileBusy)
		{
			return;
		}
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.Filter = M(10393);
		if (!openFileDialog.ShowDialog(this).GetValueOrDefault())
		{
			return;
		}
		string strFile = openFileDialog.FileName;
		m_bFileBusy = true;
		UpdateButtons();
		System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
		try
		{
			DateTime? scannedAt = null;
			// scannedAt is captured by the lambda, so after the await it holds whatever
			// ReadPrevious set through the out.
			Dictionary<string, long> dictionary = await System.Threading.Tasks.Task.Run(() => DiskUsageReport.ReadPrevious(strFile, out scannedAt));
			m_previous = dictionary;
			// scannedAt is read here, after the await, once ReadPrevious has filled it.
			m_strPreviousInfo = DiskUsageReport.PreviousInfo(m_result, dictionary, strFile, scannedAt, FADLanguages.DisplayCulture);
			DeltaColumn.Visibility = Visibility.Visible;
			// Keeps the current selection; with no selection (-1) the first row is chosen.
			ShowRows(Math.Max(0, FolderGrid.SelectedIndex));
			UpdateSummary();
			Announce();
		}
		catch (Exception ex)
		{
			FADLog.Error("DiskUsage.Compare", ex);
			MessageBox.Show(this, M(10399) + "\r\n" + ex.Message, base.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}
		finally
		{
			System.Windows.Input.Mouse.OverrideCursor = null;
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
		// Closing is refused during save or compare because their continuations still update this
		// window. Every other case is left to m_run.
		if (m_bFileBusy)
		{
			e.Cancel = true;
		}
		else
		{
			m_run.HandleClosing(e, 10754);
		}
	}

	protected override void OnClosed(EventArgs e)
	{
		// Set before the base call so a pending ScanAsync continuation sees the window as closed.
		m_bClosed = true;
		base.OnClosed(e);
	}

	private void Announce()
	{
		WindowHelpers.Announce(DiskUsageStatusText);
	}
}
