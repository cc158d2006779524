using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using Microsoft.Win32;
using IOPath = System.IO.Path;

using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Views;

/// <summary>権限一覧の作成画面。作成したシートはグリッド上で編集・保存できる。</summary>
public partial class ListWindow : Window
{
	/// <summary>
	/// Free-edition limit of the last run, used for the result text.
	/// </summary>
	private bool m_bLastRunLimited;

	private const string FILE_PREFIX = "FileList";

	// 一覧画面は単一インスタンス
	private static ListWindow? s_open;

	/// <summary>最後に保存した xlsx 一覧のパス。</summary>
	public static string? LastSavedList { get; private set; }

	/// <summary>
	/// True only while the single open list window has a busy run; false when no window is open.
	/// </summary>
	public static bool IsRunning => s_open != null && s_open.m_run.IsBusy;

	public static void AskCloseRunning()
	{
		if (s_open != null)
		{
			s_open.Activate();
			// Looked up again inside the queued action because the Closed handler may already have
			// cleared s_open by then. The window is activated first so it is in front when it
			// closes.
			s_open.Dispatcher.BeginInvoke(new Action(() => { if (s_open != null) s_open.Close(); }));
		}
	}

	private readonly BackgroundRun m_run;
	private AuthorityListResult? m_result;
	private string m_strRunTargetText = "";  // 直近の作成対象パス（イベントログ用）
	private const int STATUS_INTERVAL_MILLISECONDS = 1000;  // 進捗の経過時刻を約 1 秒ごとに更新
	private readonly System.Diagnostics.Stopwatch m_statusWatch = new();
	private AuthorityListStage m_lastStatusStage;  // 直近に経過時刻を表示した段階
	private bool m_bLastStatusCancel;              // 直近の表示に「中断中」が付いていたか
	private readonly ListSheetEditor m_editor;  // 表示中シート上のセル直接編集
	private readonly XSheetView m_sheet;
	private ZoomBar? m_zoomBar;

	private static string CloseConfirmText => M(10978);

	private ListWindow()
	{
		InitializeComponent();
		m_run = new BackgroundRun(this);
		m_run.CancelRequested += () =>
		{
			ListStatusText.Text = M(10979);
			Announce();
			UpdateEnabled();
		};
		SetTexts();
		LoadSettings(AuthorityListSettings.FromConfig(FADConfig.fadConval));
		UpdateEnabled();
		ListStatusText.Text = string.Format(M(10980), M(401));

		// 保存済みの位置がなければ作業領域の 9 割
		if (!LayoutSettings.Restore(this, LayoutSettings.Current.ListWindowRect))
		{
			// Never smaller than the window's minimum size.
			Width = Math.Max(MinWidth, SystemParameters.WorkArea.Width * 0.9);
			Height = Math.Max(MinHeight, SystemParameters.WorkArea.Height * 0.9);
		}

		// シートのビューと拡大率バー
		m_sheet = new XSheetView();
		string? strSheetFont = WindowTheme.FontFamilyFor(FADLanguages.Current.Culture);
		m_sheet.Font = new System.Drawing.Font(
			(strSheetFont ?? "Yu Gothic UI").Split(',')[0].Trim(), 9f);
		SheetHost.Child = m_sheet;

		// Keep this range equal to the 50–200 clamp in the ZoomChanged handler below.
		m_zoomBar = new ZoomBar(50, 200);
		ZoomBarHost.Child = m_zoomBar;
		int nInitZoom = LayoutSettings.Current.ListZoom;
		m_sheet.SetZoom(nInitZoom / 100f);
		m_zoomBar.Show(nInitZoom);
		ZoomButtonText.Text = nInitZoom + "%";
		m_zoomBar.Changed += n => m_sheet.SetZoom(n / 100f);
		// A zoom outside 50–200% is pushed back with SetZoom, which raises this event again with
		// the clamped value. The bar, button text and settings are only updated on that in-range
		// pass. For example, 230% becomes SetZoom(2.0). Settings are written only when the
		// percentage actually differs.
		m_sheet.ZoomChanged += (s, args) =>
		{
			int nPercent = (int)Math.Round(m_sheet.Zoom * 100f);
			if (nPercent < 50 || nPercent > 200)
			{
				m_sheet.SetZoom(Math.Max(50, Math.Min(200, nPercent)) / 100f);
				return;
			}
			m_zoomBar.Show(nPercent);
			ZoomButtonText.Text = nPercent + "%";
			if (nPercent != LayoutSettings.Current.ListZoom)
			{
				LayoutSettings.Current.ListZoom = nPercent;
				LayoutSettings.Current.Save();
			}
		};
		// シート上の F11 も全画面切り替えにする
		m_sheet.KeyDown += (s, args) =>
		{
			if (args.KeyCode == System.Windows.Forms.Keys.F11)
			{
				args.Handled = true;
				ToggleFullWindow();
			}
		};

		// セル直接編集
		m_editor = new ListSheetEditor(this, m_sheet, UpdateEditButton);
		m_sheet.SelectionChanged += (s, args) =>
			Dispatcher.BeginInvoke(new Action(UpdateEditButton));
		EditCellButton.Content = AccessKeyText.ToWpf(M(11066), FADLanguages.Current.Code);
		EditCellButton.ToolTip = M(11069);
		EditHintText.Text = M(11068);
		UpdateEditButton();
	}

	/// 編集ボタンの表示と有効状態を更新する
	private void UpdateEditButton()
	{
		EditApplyButton.Content = m_editor.ButtonText;
		EditCellButton.IsEnabled = m_editor.CanApply && m_editor.CanEditActiveCell && !m_run.IsBusy;
		EditApplyButton.IsEnabled = m_editor.CanApply && !m_run.IsBusy;
		AutomationProperties.SetName(EditApplyButton, m_editor.ButtonText);
	}

	/// "FAD" シートの BB4 にある未完了マーク（"Incomplete:" で始まる文字列）を返す。なければ空文字
	private static string IncompleteMarkOf(AuthorityListResult result)
	{
		if (result == null || result.Workbook == null)
			return "";
		// With no SheetLock a fresh object is locked, so the read then runs without excluding
		// other users of the workbook.
		object sync = result.SheetLock ?? new object();
		lock (sync)
			foreach (XSheet sheet in result.Workbook.Worksheets)
				if (sheet.Name == "FAD")
				{
					// Row 4, column 54; BB is 2×26+2 = 54.
					object? v = sheet.Cells[4, 54].Value;     // BB4
					string strMark = v == null ? "" : v.ToString()!.Trim();
					// Only the first sheet named "FAD" is read. Case-sensitive prefix match.
					return strMark.StartsWith("Incomplete:", StringComparison.Ordinal) ? strMark : "";
				}
		return "";
	}

	/// <summary>選択中のセルの編集を開始する。</summary>
	private void OnEditCell(object sender, RoutedEventArgs e) => m_sheet.RequestEditActiveCell();

	private void OnEditApply(object sender, RoutedEventArgs e) => m_editor.CheckAndApply();

	/// <summary>作成結果のシートを表示する。null はシートなし状態（作成開始時などの戻しに使う）</summary>
	private void ShowSheet(AuthorityListResult? result)
	{
		if (result == null || result.Workbook == null)
		{
			m_sheet.SetWorkbook(null);
			m_editor.SetWorkbook(null, null, "");
			SheetTab.IsEnabled = false;
			ListTabs.SelectedItem = ConditionTab;
			return;
		}
		// The lock is assigned before the workbook so it is already in place when the view
		// receives the workbook.
		m_sheet.SyncRoot = result.SheetLock;
		m_sheet.SetWorkbook(result.Workbook);
		m_editor.SetWorkbook(result.Workbook, result.SheetLock, IncompleteMarkOf(result));
		SheetTab.IsEnabled = true;
		ListTabs.SelectedItem = SheetTab;
		// タブの切り替え後にシートへフォーカスを移す
		Dispatcher.BeginInvoke(new Action(() => m_sheet.Focus()),
			System.Windows.Threading.DispatcherPriority.Input);
	}

	/// <summary>主画面から開く。既に開いていたら前面へ。処理中でなければ対象パスを差し替える。</summary>
	public static void ShowFor(Window? owner, string strPath)
	{
		if (s_open == null)
		{
			s_open = new ListWindow();
			if (owner != null && owner.IsVisible)
				s_open.Owner = owner;
			// Clearing the static lets the next ShowFor build a new window.
			s_open.Closed += (s, e) => s_open = null;
			s_open.TargetBox.Text = strPath ?? "";
			s_open.Show();
			return;
		}
		// The target is left alone while a run is busy or when the new path is empty.
		if (!s_open.m_run.IsBusy && !string.IsNullOrEmpty(strPath))
			s_open.TargetBox.Text = strPath;
		if (s_open.WindowState == WindowState.Minimized)
			s_open.WindowState = WindowState.Normal;
		s_open.Activate();
	}

	/// <summary>画面の外観を適用する</summary>
	private void OnSourceInitialized(object? sender, EventArgs e)
	{
		FileAuthorityDesigner.Wpf.Services.WindowTheme.Apply(this);
		FileAuthorityDesigner.Wpf.Services.WindowTheme.UseOpaqueBackground(this);
		// ロード後とアクティブ化のたびに背景を掛け直す
		Loaded += (s, args) => FileAuthorityDesigner.Wpf.Services.WindowTheme.UseOpaqueBackground(this);
		Activated += (s, args) => FileAuthorityDesigner.Wpf.Services.WindowTheme.UseOpaqueBackground(this);
	}

	private static string M(int nId) => Messages.Message(nId);

	private void SetTexts()
	{
		Title = M(10974) + " - " + M(10788);
		TargetLabel.Text = M(10975) + ":";
		AutomationProperties.SetName(TargetBox, M(10975));
		BrowseButton.Content = M(10584);
		BrowseButton.ToolTip = M(10976);
		AutomationProperties.SetName(RunProgress, M(10977));
		FullWindowButton.ToolTip = M(11024);
		AutomationProperties.SetName(FullWindowButton, M(11024));
		// Null on the first call, made from the constructor before the zoom bar is built, so the
		// bar is skipped there.
		if (m_zoomBar != null)
			m_zoomBar.SetTexts();

		ConditionTab.Header = M(11023);
		SheetTab.Header = M(10);
		RangeGroup.Header = M(10298);
		ColumnsGroup.Header = M(10299);
		SheetsGroup.Header = M(10300);
		TreeLevelLabel.Text = M(413);
		KeepLevelLabel.Text = M(10294);

		SetCheck(FileCheck, 405, 10464);
		SetCheck(InheritedCheck, 10293, 10297);
		SetCheck(TreeCheck, 406, 10465);
		SetCheck(TimeStampCheck, 407, 10466);
		SetCheck(SizeCheck, 408, 10467);
		SetCheck(AuthorityCheck, 409, 10468);
		SetCheck(SortCheck, 410, 10469);
		SetCheck(PasswordCheck, 10449, 10450);
		SetCheck(ReverseCheck, FADDefine.MESSAGE_0000010090_ReverseLookup, 10470);
		SetCheck(ReverseInheritedCheck, FADDefine.MESSAGE_0000010110_ReverseLookupInherited, 10471);
		SetCheck(ShareCheck, 412, 10472);
		SetCheck(MatrixCheck, 411, 10473);
		SetCheck(HiddenCheck, 11187, 11188);
		SetCheck(ExplorerOrderCheck, 11185, 11186);
		SetCheck(ExplorerSheetCheck, 11189, 11171);
		SetCheck(ExplorerNamesCheck, 11201, 11202);
		TreeLevelLabel.ToolTip = TreeLevelBox.ToolTip = M(10474);
		KeepLevelBox.ToolTip = M(10297);
		AutomationProperties.SetName(TreeLevelBox, M(413));
		AutomationProperties.SetName(KeepLevelBox, M(10294));

		MakeButton.Content = M(401);
		MakeButton.ToolTip = KeyHint(M(401), "Ctrl+E");
		CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
		CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
		SaveButton.Content = M(403) + "...";
		SaveButton.ToolTip = KeyHint(M(2013), "Ctrl+Shift+S");
		AutomationProperties.SetName(SaveButton, M(403));
		OpenButton.Content = M(404);
		OpenButton.ToolTip = KeyHint(M(404), "Ctrl+O");
	}

	/// <summary>ボタンの表示文と操作キーの案内</summary>
	private static string KeyHint(string strText, string strKey) =>
		string.Format(M(10955), strText, strKey);

	/// <summary>チェックの文面・補足文・読み上げ用の名と補足を設定する。</summary>
	private static void SetCheck(CheckBox check, int nText, int nTip)
	{
		check.Content = new TextBlock { Text = M(nText) };
		check.ToolTip = new TextBlock
		{
			Text = M(nTip),
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 420,
		};
		AutomationProperties.SetName(check, M(nText));
		AutomationProperties.SetHelpText(check, M(nTip));
	}

	private void LoadSettings(AuthorityListSettings s)
	{
		TreeLevelBox.Text = s.TreeLevel.ToString();
		KeepLevelBox.Text = s.KeepLevel.ToString();
		FileCheck.IsChecked = s.OutputFile;
		InheritedCheck.IsChecked = s.OutputInherited;
		TreeCheck.IsChecked = s.OutputTree;
		TimeStampCheck.IsChecked = s.OutputTimeStamp;
		// Size is only offered with files, so it is forced off when files are off.
		SizeCheck.IsChecked = s.OutputSize && s.OutputFile;
		AuthorityCheck.IsChecked = s.OutputAuthority;
		SortCheck.IsChecked = s.AuthoritySort;
		PasswordCheck.IsChecked = s.CheckPassword;
		ReverseCheck.IsChecked = s.ReverseLookup;
		ReverseInheritedCheck.IsChecked = s.ReverseLookupInherited;
		ShareCheck.IsChecked = s.ShareFolder;
		MatrixCheck.IsChecked = s.UserMatrix;
		HiddenCheck.IsChecked = s.IncludeHidden;
		ExplorerOrderCheck.IsChecked = s.ExplorerOrder;
		ExplorerSheetCheck.IsChecked = s.ExplorerSheet;
		ExplorerNamesCheck.IsChecked = s.ExplorerNames;
	}

	private AuthorityListSettings? ReadSettings()
	{
		// Tree level must be 0–9999 and keep level 1–41. On the first bad box a message is shown,
		// the box is focused and null is returned. Keep level is not checked if tree level already
		// failed.
		if (!ReadNumber(TreeLevelBox, 0, 9999, out int nTreeLevel) || !ReadNumber(KeepLevelBox, 1, 41, out int nKeepLevel))
			return null;

		AuthorityListSettings s = new()
		{
			TargetPath = TargetBox.Text.Trim().Trim('"'),
			TreeLevel = nTreeLevel,
			KeepLevel = nKeepLevel,
			OutputFile = FileCheck.IsChecked == true,
			OutputInherited = InheritedCheck.IsChecked == true,
			OutputTree = TreeCheck.IsChecked == true,
			OutputTimeStamp = TimeStampCheck.IsChecked == true,
			OutputSize = SizeCheck.IsChecked == true,
			OutputAuthority = AuthorityCheck.IsChecked == true,
			AuthoritySort = SortCheck.IsChecked == true,
			CheckPassword = PasswordCheck.IsChecked == true,
			ReverseLookup = ReverseCheck.IsChecked == true,
			ReverseLookupInherited = ReverseInheritedCheck.IsChecked == true,
			ShareFolder = ShareCheck.IsChecked == true,
			UserMatrix = MatrixCheck.IsChecked == true,
			IncludeHidden = HiddenCheck.IsChecked == true,
			ExplorerOrder = ExplorerOrderCheck.IsChecked == true,
			ExplorerSheet = ExplorerSheetCheck.IsChecked == true,
			ExplorerNames = ExplorerNamesCheck.IsChecked == true,
			LicencePassed = Licence.IsLicensed(),
			ProductVersion = ProductVersion(),
		};
		// ドライブ名だけ（"C:"）のときはルートとして扱う
		if (s.TargetPath.Length == 2 && s.TargetPath[1] == ':')
			s.TargetPath += "\\";
		// 条件が変わったときだけ設定を保存する
		AuthorityListSettings before = AuthorityListSettings.FromConfig(FADConfig.fadConval);
		// Both sides are read back from config, so only values the config stores count as a
		// change. Settings are saved here even if the target folder later proves missing.
		AuthorityListSettings.ToConfig(s, FADConfig.fadConval);
		if (!AuthorityListSettings.SameConditions(before, AuthorityListSettings.FromConfig(FADConfig.fadConval)))
			ConfigStore.Save(this);
		// May be called from the run's worker. Dispatcher.Invoke shows the prompt on the UI thread
		// and blocks until the user answers.
		s.AskSortAfterCancel = () => Dispatcher.Invoke(() =>
			System.Windows.MessageBox.Show(this, M(439) + Environment.NewLine + M(1017), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
		return s;
	}

	private bool ReadNumber(TextBox box, int nMin, int nMax, out int nValue)
	{
		if (int.TryParse(box.Text.Trim(), out nValue) && nValue >= nMin && nValue <= nMax)
			return true;
		System.Windows.MessageBox.Show(this, string.Format(M(10981), AutomationProperties.GetName(box), nMin, nMax), Title, MessageBoxButton.OK, MessageBoxImage.Information);
		box.Focus();
		box.SelectAll();
		return false;
	}

	private static string ProductVersion()
	{
		Assembly assembly = typeof(ListWindow).Assembly;
		return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
			?? assembly.GetName().Version?.ToString()
			?? "";
	}

	private void OnOptionChanged(object sender, RoutedEventArgs e)
	{
		// Turning files off also clears size; turning them back on leaves size off.
		if (sender == FileCheck && FileCheck.IsChecked != true)
			SizeCheck.IsChecked = false;
		UpdateEnabled();
	}

	private void UpdateEnabled()
	{
		// Also reached from the constructor and from checkbox events in LoadSettings, before
		// m_editor is assigned.
		if (m_editor != null)
			UpdateEditButton();
		bool bBusy = m_run.IsBusy;
		bool bAuth = AuthorityCheck.IsChecked == true;
		TargetBox.IsEnabled = BrowseButton.IsEnabled = !bBusy;
		OptionsPanel.IsEnabled = !bBusy;
		SizeCheck.IsEnabled = FileCheck.IsChecked == true;
		SortCheck.IsEnabled = bAuth;
		MatrixCheck.IsEnabled = bAuth;
		ExplorerSheetCheck.IsEnabled = bAuth;
		ShareCheck.IsEnabled = bAuth;
		ReverseCheck.IsEnabled = bAuth;
		ReverseInheritedCheck.IsEnabled = bAuth && ReverseCheck.IsChecked == true;
		InheritedCheck.IsEnabled = bAuth;
		// Keep level only applies when authority is on and inherited output is off.
		KeepLevelBox.IsEnabled = KeepLevelLabel.IsEnabled = bAuth && InheritedCheck.IsChecked != true;
		KeepLevelLabel.Opacity = KeepLevelBox.IsEnabled ? 1.0 : 0.5;
		MakeButton.IsEnabled = !bBusy;
		CancelButton.IsEnabled = m_run.CanCancel;
		SaveButton.IsEnabled = !bBusy && m_result?.Workbook != null;
		OpenButton.IsEnabled = SaveButton.IsEnabled;
		RunProgress.Visibility = bBusy ? Visibility.Visible : Visibility.Hidden;
	}

	private void OnBrowse(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog dialog = new()
		{
			Title = M(10976),
		};
		if (Directory.Exists(TargetBox.Text.Trim()))
			dialog.InitialDirectory = TargetBox.Text.Trim();
		if (dialog.ShowDialog(this) == true)
			TargetBox.Text = dialog.FolderName;
	}

	private async void OnRun(object sender, RoutedEventArgs e)
	{
		await RunAsync();
	}

	private async Task RunAsync()
	{
		if (m_run.IsBusy)
			return;
		AuthorityListSettings? settings = ReadSettings();
		if (settings == null)
			return;
		if (string.IsNullOrEmpty(settings.TargetPath) || !Directory.Exists(settings.TargetPath))
		{
			System.Windows.MessageBox.Show(this, M(418), Title, MessageBoxButton.OK, MessageBoxImage.Information);
			TargetBox.Focus();
			return;
		}
		if (settings.OutputAuthority && !settings.LicencePassed)
			System.Windows.MessageBox.Show(this, LicensedOperations.NoticeText(), Title, MessageBoxButton.OK, MessageBoxImage.Information);
		// Recorded per run, so the result text reflects the licence at the time the run started.
		m_bLastRunLimited = settings.OutputAuthority && !settings.LicencePassed;
		m_result = null;
		ShowSheet(null);  // 前回の結果は作成が終わるまで隠す
		m_strRunTargetText = AuthorityListRun.TargetPathText(settings.TargetPath);
		m_statusWatch.Reset();
		// The busy state starts before the task exists. If starting the task throws, End() below
		// leaves it again.
		CancellationToken token = m_run.Begin(false);
		// Created on the UI thread, so ShowProgress is raised on the UI thread.
		Progress<AuthorityListProgress> progress = new(ShowProgress);
		RunProgress.IsIndeterminate = true;
		ListStatusText.Text = M(10982);
		PathText.Text = "";
		Task<AuthorityListResult> task;
		try
		{
			task = AuthorityListRun.RunAsync(settings, progress, token);
			m_run.SetTask(task);
		}
		catch (Exception ex)
		{
			m_run.End();
			FADLog.Error("ListWindow.RunAsync", ex);
			ListStatusText.Text = ex is InvalidOperationException ? M(10983) : ErrorText.Of(ex, false);
			UpdateEnabled();
			return;
		}
		UpdateEnabled();
		CancelButton.Focus();
		AuthorityListResult result = await task;
		m_run.End();
		ShowResult(result);
		UpdateEnabled();
		if (result.Status == AuthorityListStatus.Completed)
			SaveButton.Focus();
		// Set when a close was requested during the run and deferred until the run ended.
		if (m_run.CloseAfterCancel)
			Close();
	}

	private void OnCancel(object sender, RoutedEventArgs e)
	{
		m_run.RequestCancel();
	}

	/// <summary>進捗表示</summary>
	private void ShowProgress(AuthorityListProgress p)
	{
		// 終了後に届いた進捗は捨てる
		if (!m_run.IsBusy)
			return;
		string strElapsed = Elapsed(p.Elapsed);
		string strStatus = p.Stage switch
		{
			AuthorityListStage.StartRun => M(10982),
			AuthorityListStage.Accounts => string.Format(M(10984), p.PendingAccounts.ToString("#,0", FADLanguages.DisplayCulture))
				+ string.Format(M(10316), strElapsed, p.Visited.ToString("#,0", FADLanguages.DisplayCulture), p.Rows.ToString("#,0", FADLanguages.DisplayCulture)),
			AuthorityListStage.Finishing => M(10985),
			_ => WalkText(p, strElapsed),
		};
		if (p.IsCancelRequested)
			strStatus = M(10986) + strStatus;
		// 経過時刻は約 1 秒ごとに更新し、段階や中断状態の変化は即時に表示する
		if (p.Stage != m_lastStatusStage || !m_statusWatch.IsRunning
			|| m_statusWatch.ElapsedMilliseconds >= STATUS_INTERVAL_MILLISECONDS || p.IsCancelRequested != m_bLastStatusCancel)
		{
			ListStatusText.Text = strStatus;
			m_lastStatusStage = p.Stage;
			m_bLastStatusCancel = p.IsCancelRequested;
			m_statusWatch.Restart();
		}
		PathText.Text = p.CurrentPath;
		PathText.ToolTip = string.IsNullOrEmpty(p.CurrentPath) ? null : p.CurrentPath;
		// The bar is determinate only while walking with a known positive total.
		if (p.Stage == AuthorityListStage.Walking && p.Total > 0)
		{
			RunProgress.IsIndeterminate = false;
			RunProgress.Maximum = p.Total;
			// Clamped because Visited can exceed the total counted up front.
			RunProgress.Value = Math.Min(p.Visited, p.Total);
		}
		else
		{
			RunProgress.IsIndeterminate = true;
		}
	}

	/// <summary>探索中の状況文（経過時刻・件数・残り時間の目安）</summary>
	private string WalkText(AuthorityListProgress p, string strElapsed)
	{
		string strText;
		// A negative total means no count is known, so only the visited count is shown.
		if (p.Total < 0)
			strText = string.Format(M(10315), strElapsed, p.Visited.ToString("#,0", FADLanguages.DisplayCulture));
		else
		{
			strText = string.Format(M(10314), strElapsed, p.Visited.ToString("#,0", FADLanguages.DisplayCulture), p.Total.ToString("#,0", FADLanguages.DisplayCulture));
			// 20 件以上かつ 3 秒以上経過してから残り時間の目安を付ける
			if (p.Visited >= 20 && p.Elapsed.TotalSeconds >= 3.0)
			{
				// Linear estimate from the pace so far, e.g. 30 s for 100 of 400 gives 30×300/100
				// = 90 s. The 20-item minimum also keeps Visited above zero.
				double remaining = p.Elapsed.TotalSeconds * (p.Total - p.Visited) / p.Visited;
				strText += RunTexts.Remaining(remaining);
			}
		}
		return strText + CountsText(p.Omitted, p.Errors, p.Password);
	}

	/// <summary>省略・エラー・パスワード付きの件数表示</summary>
	private string CountsText(long nOmitted, long nErrors, long nPassword)
	{
		string strExtra = "";
		// Reads the current checkboxes. The options panel is disabled during a run, so they still
		// match the run's settings.
		if (InheritedCheck.IsChecked != true)
		{
			if (AuthorityCheck.IsChecked == true)
				strExtra += string.Format(M(10367), nOmitted.ToString("#,0", FADLanguages.DisplayCulture));
		}
		if (nErrors > 0)
			strExtra += string.Format(M(10368), nErrors.ToString("#,0", FADLanguages.DisplayCulture));
		if (PasswordCheck.IsChecked == true)
			strExtra += string.Format(M(10451), nPassword.ToString("#,0", FADLanguages.DisplayCulture));
		return strExtra;
	}

	private static string Elapsed(TimeSpan elapsed) => RunTexts.Elapsed(elapsed);

	private void ShowResult(AuthorityListResult result)
	{
		PathText.Text = "";
		PathText.ToolTip = null;
		string strExtra = CountsText(result.Omitted, result.Errors, result.Password);
		switch (result.Status)
		{
			case AuthorityListStatus.Completed:
				m_result = result;
				ListStatusText.Text = string.Format(M(10316), Elapsed(result.Elapsed), result.Visited.ToString("#,0", FADLanguages.DisplayCulture), result.Rows.ToString("#,0", FADLanguages.DisplayCulture)) + strExtra
					       + Environment.NewLine + string.Format(M(10987), M(403), M(404))
					       + (result.IsTruncated ? Environment.NewLine + M(436) + 99000000.ToString("#,0", FADLanguages.DisplayCulture) + ")" : "")
					       + (result.IsOverExcelLimit ? Environment.NewLine + M(10366) : "")
					       + (m_bLastRunLimited ? Environment.NewLine + AuthorityOutput.IncompleteText("Incomplete:Free") : "");
				ShowSheet(result);
				FlashIfInactive();
				break;
			case AuthorityListStatus.Cancelled:
				// 中断時もシートができていれば表示・保存できる
				bool bCanExport = result.Workbook != null;
				m_result = bCanExport ? result : null;
				ListStatusText.Text = M(440) + (bCanExport ? M(11022) : M(10988))
					+ Environment.NewLine + string.Format(M(10989), result.Visited.ToString("#,0", FADLanguages.DisplayCulture), result.Rows.ToString("#,0", FADLanguages.DisplayCulture), Elapsed(result.Elapsed))
					+ (string.IsNullOrEmpty(result.Message) ? "" : Environment.NewLine + result.Message);
				if (bCanExport)
					ShowSheet(result);
				break;
			default:
				m_result = null;
				ListStatusText.Text = M(10990) + Environment.NewLine + ErrorText.Of(result.Error, false);
				break;
		}
		Announce();
	}

	/// <summary>状況欄の文面変化を支援技術へ通知する</summary>
	private void Announce()
	{
		// The peer may not exist yet if nothing has queried the text block, so one is created.
		AutomationPeer? peer = UIElementAutomationPeer.FromElement(ListStatusText) ?? UIElementAutomationPeer.CreatePeerForElement(ListStatusText);
		peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
	}

	/// <summary>主画面が背面にあるうちに完了したとき、タスクバーで知らせる。主画面がアクティブになったら戻す</summary>
	private void FlashIfInactive()
	{
		if (!IsActive && Owner != null && !Owner.IsActive)
		{
			// Reuses any TaskbarItemInfo the owner already has. Paused at value 1 shows a full bar
			// in the paused colour until the owner is next activated. The handler then removes
			// itself.
			TaskbarItemInfo info = Owner.TaskbarItemInfo ?? new TaskbarItemInfo();
			Owner.TaskbarItemInfo = info;
			info.ProgressState = TaskbarItemProgressState.Paused;
			info.ProgressValue = 1;
			EventHandler? clear = null;
			clear = (s, e) =>
			{
				info.ProgressState = TaskbarItemProgressState.None;
				Owner.Activated -= clear;
			};
			Owner.Activated += clear;
		}
	}

	private void OnSave(object sender, RoutedEventArgs e)
	{
		Save();
	}

	private void Save()
	{
		if (m_result?.Workbook == null || m_run.IsBusy)
			return;
		// Over Excel's row limit only the TSV filter is offered.
		bool bTsv = m_result.IsOverExcelLimit;  // Excel の行数上限を超えるときは TSV で保存する
		if (bTsv)
			System.Windows.MessageBox.Show(this, M(10366), Title, MessageBoxButton.OK, MessageBoxImage.Information);
		SaveFileDialog dialog = new()
		{
			FileName = "FileList_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (bTsv ? ".tsv" : ".xlsx"),
			Filter = bTsv ? M(10364) : M(2012) + "|" + M(10364),
			Title = M(2013),
			OverwritePrompt = true,
			AddExtension = true,
		};
		if (dialog.ShowDialog(this) != true)
			return;
		string path = dialog.FileName;
		Cursor = System.Windows.Input.Cursors.Wait;
		try
		{
			AuthorityListRun.Save(m_result, path);
			// Only xlsx saves are remembered, so a TSV save leaves the previous path.
			if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
				LastSavedList = path;
			string strLog = M(1203) + IOPath.GetDirectoryName(path) + "\r\n" + M(1204) + IOPath.GetFileName(path);
			FADEventLog.WriteEventLog(710, strLog, "");
			ListStatusText.Text = M(2014) + path + M(2015) + M(2016);
		}
		catch (Exception ex)
		{
			FADLog.Error("ListWindow.Save", ex);
			System.Windows.MessageBox.Show(this, ErrorText.Of(ex, false), Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}
		finally
		{
			Cursor = null;
		}
	}

	private void OnOpenExcel(object sender, RoutedEventArgs e)
	{
		OpenExcel();
	}

	private void OpenExcel()
	{
		if (m_result?.Workbook == null || m_run.IsBusy)
			return;
		// Excel の行数上限を超えるときは開かず、保存を案内する
		if (m_result.IsOverExcelLimit)
		{
			System.Windows.MessageBox.Show(this, M(10365), Title, MessageBoxButton.OK, MessageBoxImage.Information);
			FADEventLog.WriteEventLog(730, m_strRunTargetText, "");
			return;
		}
		string? tempPath = null;
		Cursor = System.Windows.Input.Cursors.Wait;
		try
		{
			// 一時ファイルに書き出して既定のアプリで開く
			tempPath = AuthorityListRun.WriteForOpen(m_result, FILE_PREFIX);
			try
			{
				// UseShellExecute is needed to open a document in its associated application,
				// since .NET defaults it to false.
				Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// 開けるアプリがないときは書き出し先を知らせる
				System.Windows.MessageBox.Show(this, M(10362) + tempPath, Title, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			FADEventLog.WriteEventLog(730, m_strRunTargetText, "");
		}
		catch (Exception ex)
		{
			FADLog.Error("ListWindow.OpenExcel", ex);
			System.Windows.MessageBox.Show(this, ErrorText.Of(ex, false), Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}
		finally
		{
			Cursor = null;
		}
	}

	private void OnZoomButton(object sender, RoutedEventArgs e)
	{
		// Opens the zoom menu below the button on a left click.
		ZoomButton.ContextMenu.PlacementTarget = ZoomButton;
		ZoomButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		ZoomButton.ContextMenu.IsOpen = true;
	}

	private void OnZoomButtonMenuOpened(object sender, RoutedEventArgs e)
	{
		ZoomBar.FillMenu(ZoomButtonMenu.Items, (int)Math.Round(m_sheet.Zoom * 100f),
			n => m_sheet.SetZoom(n / 100f));
	}

	// ---- 全画面表示（F11）----
	private void ToggleFullWindow()
	{
		WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
	}

	private void OnFullWindow(object sender, RoutedEventArgs e) => ToggleFullWindow();

	/// <summary>最大化の状態に合わせてボタンのアイコンを切り替える</summary>
	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);
		FullWindowIcon.Text = WindowState == WindowState.Maximized ? "\uE73F" : "\uE740";
	}

	/// <summary>
	/// The Ctrl branches also fire with Shift held, so Ctrl+Shift+E runs and Ctrl+Shift+O opens.
	/// Ctrl+S without Shift does nothing.
	/// </summary>
	private async void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	{
		bool bCtrl = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) != 0;
		bool bCtrlShift = bCtrl && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0;
		if (e.Key == Key.Escape)
			m_run.HandleKey(e);
		else if (e.Key == Key.F11)
		{
			e.Handled = true;
			ToggleFullWindow();
		}
		else if (bCtrl && e.Key == Key.E)
		{
			e.Handled = true;
			await RunAsync();
		}
		else if (bCtrlShift && e.Key == Key.S)
		{
			e.Handled = true;
			Save();
		}
		else if (bCtrl && e.Key == Key.O)
		{
			e.Handled = true;
			OpenExcel();
		}
	}

	private void OnClosing(object? sender, CancelEventArgs e)
	{
		// Layout is saved only when the close is not cancelled.
		m_run.HandleClosing(e, CloseConfirmText);
		if (!e.Cancel)
		{
			LayoutSettings.Current.ListWindowRect = LayoutSettings.RectOf(this);
			LayoutSettings.Current.Save();
		}
	}
}
