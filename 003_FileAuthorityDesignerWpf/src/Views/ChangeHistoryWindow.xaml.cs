/*
 * A modal WPF window that shows the change history. ShowFor creates the window and starts
 * LoadAsync once it has loaded; LoadAsync reads every entry on a background thread into m_all.
 * refreshRows applies the filter text, the chosen period and the failure-only box to m_all through
 * ChangeHistory.Filter. It fills the grid with Row objects and updates the status, the Save button
 * and the detail box. Filter changes redraw from m_all without rereading; only Reload reads the
 * history again. Save writes the filtered entries, and Enter or a double-click opens the selected
 * target in Explorer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Diagnostics;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.History;

namespace FileAuthorityDesigner.Wpf.Views;

/// <summary>
/// 変更履歴の閲覧窓。集計/件数制御/並び/CSV は FileAuthorityDesigner.History.ChangeHistory の実装を使う。
/// WPF固有はここに置く。
/// </summary>
public partial class ChangeHistoryWindow : Window
{
    /// <summary>
    /// Grid-bound view of one entry. The string properties hold the formatted column texts from
    /// ChangeHistory.RowTexts, and Entry keeps the source entry so the detail box can be built from
    /// it.
    /// </summary>
    public sealed class Row
    {
        internal FileAuthorityDesigner.History.ChangeHistory.Entry Entry { get; set; }
        public string Time { get; set; }
        public string User { get; set; }
        public string Operation { get; set; }
        public string Target { get; set; }
        public string Detail { get; set; }
        public string Machine { get; set; }
        public bool IsFailure { get; set; }
    }
    /// <summary>
    /// File count reported by the last ChangeHistory.Load, used in the summary text; it is reset to
    /// zero after a failed load.
    /// </summary>
    int m_nFiles;
    /// <summary>
    /// True while LoadAsync runs. It stops a second load from starting, and filter events wait for
    /// the single redraw at the end of the load.
    /// </summary>
    bool m_bLoading;
    /// <summary>
    /// All entries from the last load. The list is replaced as a whole and never edited in place.
    /// </summary>
    List<ChangeHistory.Entry> m_all = new List<ChangeHistory.Entry>();
    /// <summary>
    /// Entries that pass the current filters, in the order Filter returns them. The grid shows
    /// these entries, and Save writes them.
    /// </summary>
    List<ChangeHistory.Entry> m_shown = new List<ChangeHistory.Entry>();
    bool m_bInit = true;              // 初期化中（コンストラクタの SelectedIndex 代入で refreshRows を走らせない）

    private ChangeHistoryWindow()
    {
        InitializeComponent();
        WindowHelpers.KeepInWorkArea(this);

        Title = M(FADDefine.MESSAGE_0000011119_CAPTION_Dialog_ChangeHistory);
        DescriptionText.Text = string.Format(M(FADDefine.MESSAGE_0000010556_CHANGEHIST_DESCRIPTION_Dialog_ChangeHistory), ChangeHistory.LogFolder);
        FilterLabel.Text = M(FADDefine.MESSAGE_0000010557_LABEL_FILTER);
        PeriodLabel.Text = M(FADDefine.MESSAGE_0000010558_LABEL_PERIOD);
        // 表示文字列は PeriodDays と同並びで PeriodText から取る。
        var lstPeriod = new List<string>();
        foreach (int nPeriod in ChangeHistory.PeriodDays)
        {
            lstPeriod.Add(ChangeHistory.PeriodText(nPeriod));
        }
        PeriodBox.ItemsSource = lstPeriod;
        PeriodBox.SelectedIndex = 1;       // 既定 = PeriodDays[1]
        FailureCheck.Content = M(FADDefine.MESSAGE_0000010561_LABEL_FAILUREONLY);
        var lstHead = ChangeHistory.Headers();
        // The column order must match both the Headers list and the RowTexts array, indexes 0 to
        // 5. Headers must have at least six items or this loop throws.
        DataGridColumn[] arrColumn = { TimeColumn, UserColumn, OperationColumn, TargetColumn, DetailColumn, MachineColumn };
        for (int nLoop = 0; nLoop < arrColumn.Length; nLoop++)
        {
            arrColumn[nLoop].Header = lstHead[nLoop];
        }
        WindowHelpers.FitHeaders(this, HistoryGrid);
        ReloadButton.Content = M(FADDefine.MESSAGE_0000010562_LABEL_RELOAD);
        SaveButton.Content = M(FADDefine.MESSAGE_0000010381_LABEL_SAVETOFILE);
        CloseButton.Content = M(FADDefine.MESSAGE_0000010165_LABEL_CLOSE);

        // 視覚の無い利用者が「何の欄か」を聞けるよう、可視の文字から読み上げ名を引き継ぐ（WCAG 4.1.2）。
        AutomationProperties.SetName(FilterBox, NameOf(FADDefine.MESSAGE_0000010557_LABEL_FILTER));
        AutomationProperties.SetName(PeriodBox, NameOf(FADDefine.MESSAGE_0000010558_LABEL_PERIOD));
        AutomationProperties.SetName(HistoryGrid, M(FADDefine.MESSAGE_0000010555_GRIDLABEL_HistoryList));
        AutomationProperties.SetName(DetailBox, M(FADDefine.MESSAGE_0000010567_LABEL_EntryDetail));
        // Filter events redraw the grid only from this point on.
        m_bInit = false;
    }

    public static void ShowFor(Window owner)
    {
        var wnd = new ChangeHistoryWindow();
        // A hidden owner is not used, so in that case the dialog opens without an owner.
        if (owner != null && owner.IsVisible)
        {
            wnd.Owner = owner;
        }
        // The load starts after the window is shown, so the loading status is visible while it
        // runs. Focus goes to the filter box first.
        wnd.Loaded += async (s, e) => { wnd.FilterBox.Focus(); await wnd.LoadAsync(); };
        wnd.ShowDialog();
    }

    static string M(int nId) { return Messages.Message(nId); }

    /// <summary>
    /// Strips any trailing ASCII colon, full-width colon or space, e.g. "Filter: " becomes
    /// "Filter".
    /// </summary>
    static string NameOf(int nId) { return M(nId).TrimEnd(':', '：', ' '); }

    async Task LoadAsync()
    {
        // A call made while a load is already running returns at once.
        if (m_bLoading)
        {
            return;
        }
        m_bLoading = true;
        ReloadButton.IsEnabled = false;
        // Save stays disabled until refreshRows finds at least one row to write.
        SaveButton.IsEnabled = false;
        ChangeHistoryStatusText.Text = M(FADDefine.MESSAGE_0000010930_STATUS_ChangeHistoryLoad);
        try
        {
            // 1回読んだ全件を保持し、期間の変更・検索では再読込しない。読込は ChangeHistory.Load に任せる。
            int nFiles = 0;
            // Load runs off the UI thread. nFiles is captured by the lambda and copied to the
            // field after the await, back on the UI thread.
            m_all = await Task.Run(() =>
            {
                return ChangeHistory.Load(out nFiles);
            });
            m_nFiles = nFiles;
        }
        catch (Exception ex)
        {
            FADLog.Error("ChangeHistoryWindow.Load", ex);
            // On failure the window shows an empty history instead of the previous entries; the
            // error is only logged.
            m_all = new List<ChangeHistory.Entry>();
            m_nFiles = 0;
        }
        finally
        {
            m_bLoading = false;
            ReloadButton.IsEnabled = true;
        }
        // If the window closed during the load, nothing is drawn.
        if (!IsVisible)
        {
            return;
        }
        refreshRows();
        WindowHelpers.Announce(ChangeHistoryStatusText);
    }

    void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (m_bInit || m_bLoading)
        {
            return;   // 初期化中は描かない／読込中は完了後に1回だけ描く
        }
        refreshRows();   // 絞込・期間・失敗を読込済みの全件へ当てる
    }

    /// <summary>検索語・期間・失敗のみで絞り込む。m_all は読み直さない（利用者が「再読込」を押したときだけ
    /// 読み直す）。抽出と行文字列は ChangeHistory の実装を使う。</summary>
    void refreshRows()
    {
        // Math.Max turns a SelectedIndex of -1 (no selection) into index 0, the first period.
        int nPeriod = ChangeHistory.PeriodDays[Math.Max(0, PeriodBox.SelectedIndex)];
        m_shown = ChangeHistory.Filter(m_all, FilterBox.Text, nPeriod, FailureCheck.IsChecked == true, DateTime.Today);
        var cultureOs = FADLanguages.DisplayCulture;    // 表示は表示カルチャで整形する。
        var lstRow = new List<Row>(m_shown.Count);
        foreach (var entry in m_shown)
        {
            string[] arrText = ChangeHistory.RowTexts(entry, cultureOs);
            lstRow.Add(new Row
            {
                Entry = entry,
                Time = arrText[0],
                User = arrText[1],
                Operation = arrText[2],
                Target = arrText[3],
                Detail = arrText[4],
                Machine = arrText[5],
                IsFailure = entry.IsFailure
            });
        }
        HistoryGrid.ItemsSource = lstRow;
        // When nothing was loaded at all, emptyText replaces the summary. Otherwise the summary
        // reports the shown count, the total count and the file count.
        ChangeHistoryStatusText.Text = m_all.Count == 0 ? emptyText()
            : ChangeHistory.SummaryText(m_shown.Count, m_all.Count, m_nFiles, FADLanguages.DisplayCulture);
        // Saving is possible only when the filter leaves at least one entry.
        SaveButton.IsEnabled = m_shown.Count > 0;
        // The detail box follows whatever row is selected after the new items are set. With no
        // selection it is emptied.
        showDetail();   // 詳細欄を選択行に合わせる。
    }

    static string emptyText()
    {
        // Five message texts fill the format, in this order, so its placeholders must match that
        // count.
        string strFormat = M(FADDefine.MESSAGE_0000011000_FMT_ChangeHistoryEmpty);
        return string.Format(strFormat, M(FADDefine.MESSAGE_0000010776_OP_ExeRun), M(FADDefine.MESSAGE_0000010777_OP_ForceExit),
            M(FADDefine.MESSAGE_0000010782_OP_BackupRestore), M(FADDefine.MESSAGE_0000010784_OP_MobileRun), M(FADDefine.MESSAGE_0000010358_LABEL_Mobile));
    }

    void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        showDetail();
    }

    void showDetail()
    {
        var row = HistoryGrid.SelectedItem as Row;
        DetailBox.Text = row != null ? ChangeHistory.DetailText(row.Entry, FADLanguages.DisplayCulture) : "";
    }

    void OnReload(object sender, RoutedEventArgs e)
    {
        // The task is discarded because LoadAsync catches load errors itself.
        _ = LoadAsync();
    }

    void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenTarget();
    }

    void OpenTarget()
    {
        var row = HistoryGrid.SelectedItem as Row;
        string strTarget = row != null ? row.Target : null;
        if (string.IsNullOrEmpty(strTarget))
        {
            return;
        }
        // エクスプローラで開いて選択する。
        try
        {
            // Only an existing file or folder is opened; any other target does nothing.
            if (Directory.Exists(strTarget) || File.Exists(strTarget))
            {
                // /select, makes Explorer open the parent folder with the item selected. The
                // quotes keep paths with spaces intact.
                var processInfo = new ProcessStartInfo("explorer.exe", "/select,\"" + strTarget + "\"") { UseShellExecute = true };
                Process.Start(processInfo);
            }
        }
        catch (Exception ex)
        {
            FADLog.Error("ChangeHistoryWindow.Explorer", ex);
        }
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog();
        dlg.Filter = M(FADDefine.MESSAGE_0000010164_FILEDIALOG_CSV);
        dlg.FileName = ChangeHistory.DefaultFileName(DateTime.Now);
        dlg.OverwritePrompt = true;
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // CSV の中身は ChangeHistory.Save に任せる。
            ChangeHistory.Save(m_shown,
                ChangeHistory.SummaryText(m_shown.Count, m_all.Count, m_nFiles, null), dlg.FileName);
            ChangeHistoryStatusText.Text = M(FADDefine.MESSAGE_0000010394_STATUS_HistoryExported) + dlg.FileName;
            WindowHelpers.Announce(ChangeHistoryStatusText);
        }
        catch (Exception ex)
        {
            FADLog.Error("ChangeHistory.Save", ex);
            // Write errors are shown to the user as well as logged, and the status text is left as
            // it was.
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && HistoryGrid.IsKeyboardFocusWithin)
        {
            OpenTarget();
            // Marking the key handled stops the grid from also processing Enter.
            e.Handled = true;
        }
    }
}
