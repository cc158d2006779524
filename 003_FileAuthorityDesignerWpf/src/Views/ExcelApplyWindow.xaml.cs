/*
 * Reads a permission workbook, works out on a background task which permission changes it implies,
 * shows them as checkable rows, applies the checked ones, and can roll an apply back from its undo
 * file. The static Show methods build the window and run it modally. OnCheck fills m_plan, and
 * ShowRows wraps its items in Row objects whose checkboxes write straight back into those items
 * and refresh the buttons. OnApply runs the plan, writes a report and keeps the result in
 * m_applied, which OnUndo reads. Check, apply and undo all share m_run: each calls Begin, SetTask,
 * awaits, then End, and returns early if CloseAfterCancel is set before touching the grid.
 * Migration mode only adds source, target and account-map inputs that become ApplyOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Wpf.Services;
using Microsoft.Win32;
using static FileAuthorityDesigner.Wpf.Services.WindowHelpers;

namespace FileAuthorityDesigner.Wpf.Views;

public partial class ExcelApplyWindow : Window
{
    /// <summary>
    /// Holds the busy state, the cancellation token and close-while-running handling for all three
    /// background operations, so only one of them runs at a time.
    /// </summary>
    private readonly BackgroundRun m_run;

    //移送は同じ検査・差分表示・反映・取消に、元情報と移送先を指定する入力が加わるだけ。
    private readonly bool m_bMigration;
    //移送計画の行を範囲検査で絞るときはそのセル番地。通常の反映は null。
    private ICollection<string>? m_onlyCells;

    /// <summary>
    /// Result of the last successful check; null before any check and cleared at the start of each
    /// one, which keeps Save and Apply disabled until a new plan arrives.
    /// </summary>
    private ApplyPlan? m_plan;
    /// <summary>
    /// Set after any apply attempt, even a cancelled or failed one, so the same plan can never be
    /// applied twice and its rows stay locked; only a new check clears it. The Show methods return
    /// it.
    /// </summary>
    private bool m_bApplied;
    /// <summary>
    /// True only while the apply task runs; picks the cancel text shown in the status, apply rather
    /// than check.
    /// </summary>
    private bool m_bApplying;
    //取消の最中か。閉じるときの確認文を切り替える。
    private bool m_bUndoing;
    //反映の結果。取消情報の置き場（UndoFile）を持つ。
    private FadRunResult? m_applied;

    private ExcelApplyWindow(bool IsMigration)
    {
        InitializeComponent();
        m_bMigration = IsMigration;

        m_run = new BackgroundRun(this, CloseButton);
        // Cancel disables its button at once and puts a notice above the current status;
        // ShowProgress repeats the same prefix because each later report overwrites the text.
        m_run.CancelRequested += () =>
        {
            CancelButton.IsEnabled = false;
            ExcelApplyStatusText.Text = M(m_bApplying ? 10726 : 10753) + Environment.NewLine + ExcelApplyStatusText.Text;
        };

        Title = M(IsMigration ? 11120 : 11099);
        if (IsMigration)
        {
            MigrationPanel.Visibility = Visibility.Visible;
            SourceLabel.Text = M(10517);
            TargetLabel.Text = M(10518);
            TargetBrowseButton.Content = M(10159);
            MapLabel.Text = M(10519);
            InheritanceCheck.Content = M(10520);
            AutomationProperties.SetName(SourceBox, M(10517));
            AutomationProperties.SetName(TargetBox, M(10518));
            AutomationProperties.SetName(MapBox, M(10519));
        }
        DescriptionText.Text = M(IsMigration ? 10516 : 10495);
        FileLabel.Text = M(10496);
        BrowseButton.Content = M(10159);
        CheckButton.Content = M(11109);
        PathColumn.Header = M(10395);
        AccountColumn.Header = M(10476);
        KindColumn.Header = M(10477);
        BeforeColumn.Header = M(10478);
        AfterColumn.Header = M(IsMigration ? 10526 : 10479);
        ResultColumn.Header = M(10481);
        // Runs once every header has its text; ShowForEdited repeats it after replacing one
        // header.
        FitHeaders(this, ItemGrid);
        SaveButton.Content = M(10381);
        ApplyButton.Content = M(10498);
        UndoButton.Content = M(10728);
        CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);
        CancelButton.ToolTip = string.Format(M(10955), M(FADDefine.MESSAGE_0000000402_CANCEL), "Esc");
        CloseButton.Content = M(10165);
        AutomationProperties.SetName(FileBox, M(10496));
        AutomationProperties.SetName(ItemGrid, Title);
        AutomationProperties.SetName(RunProgress, Title);
        // No plan exists yet, so Save and Apply start disabled.
        UpdateButtons();
    }

    //表示しているファイルに反映する画面を開く。owner は親の画面。
    public static bool ShowFor(Window? owner, string strFile) => ShowFor(owner, strFile, false);

    //権限移送の画面を開く。
    public static bool ShowMigrationFor(Window? owner, string strFile) => ShowFor(owner, strFile, true);

    //範囲検査から、選んだ行だけを検査・反映する。
    //onlyCells は対象にするセル番地（列A）。
    public static bool ShowForEdited(Window? owner, string strFile, ICollection<string> onlyCells)
    {
        // Always normal mode with a cell filter; m_onlyCells must be set before Loaded fires,
        // because OnCheck reads it there.
        var window = new ExcelApplyWindow(false);
        window.m_onlyCells = onlyCells;
        window.AfterColumn.Header = M(10609);
        FitHeaders(window, window.ItemGrid);
        // The owner is used only when it is visible; a null or hidden owner leaves the dialog
        // unowned.
        if (owner?.IsVisible == true)
        {
            window.Owner = owner;
        }
        // Unlike ShowFor, the path is filled in without an existence check, and OnCheck reports a
        // missing file.
        window.FileBox.Text = strFile ?? "";
        //開いた直後に検査まで済ませて、内容を出す。
        window.Loaded += (s, e) => window.OnCheck(window, new RoutedEventArgs());
        // Blocks until the window closes, so the returned flag covers every apply attempted while
        // it was open.
        window.ShowDialog();
        return window.m_bApplied;
    }

    private static bool ShowFor(Window? owner, string strFile, bool IsMigration)
    {
        var window = new ExcelApplyWindow(IsMigration);
        if (owner?.IsVisible == true)
        {
            window.Owner = owner;
        }
        // A path that does not exist is dropped, leaving the box empty for the user to fill.
        if (!string.IsNullOrEmpty(strFile) && File.Exists(strFile))
        {
            window.FileBox.Text = strFile;
        }
        // Nothing runs on open here; the user must press Check.
        window.Loaded += (s, e) => window.FileBox.Focus();
        window.ShowDialog();
        return window.m_bApplied;
    }

    private static string M(int nId)
    {
        return Lib.Messages.Message(nId);
    }

    //件数は3桁区切り。
    private static string N(int n)
    {
        // For example 12345 becomes "12,345", using the group separator of the display culture.
        return n.ToString("#,0", FADLanguages.DisplayCulture);
    }

    private void UpdateButtons()
    {
        bool bBusy = m_run.IsBusy;
        //検査と反映の間はファイル・移送条件を変えさせない。
        FileBox.IsEnabled = !bBusy;
        MigrationPanel.IsEnabled = !bBusy;
        BrowseButton.IsEnabled = !bBusy;
        CheckButton.IsEnabled = !bBusy;
        // Save needs only a plan and works both before and after apply; the report it writes
        // follows m_bApplied.
        SaveButton.IsEnabled = !bBusy && m_plan != null;
        // Example: a plan whose three items are all Error gives SelectedCount 0, so Apply stays
        // disabled.
        ApplyButton.IsEnabled = !bBusy && m_plan != null && !m_bApplied && SelectedCount() > 0;
        //取消は反映済みで、取消情報ファイルがまだ在るあいだだけ使える。
        UndoButton.Visibility = !bBusy && m_applied?.UndoFile != null && File.Exists(m_applied.UndoFile) ? Visibility.Visible : Visibility.Collapsed;
        // Enabled only during a run and only until cancel is requested, so cancel cannot be sent
        // twice.
        CancelButton.IsEnabled = bBusy && !m_run.IsCancelRequested;
        ItemGrid.IsEnabled = !bBusy;
        // Hidden rather than Collapsed keeps the bar's space in the layout when idle.
        RunProgress.Visibility = bBusy ? Visibility.Visible : Visibility.Hidden;
    }

    //反映対象の件数（判定できない行は数えない）。
    private int SelectedCount()
    {
        int n = 0;
        if (m_plan != null)
        {
            foreach (var item in m_plan.Items)
            {
                // Error items are never counted, even if their flag is set, matching the getter in
                // Row.
                if (item.IsSelected && item.Kind != ApplyKind.Error)
                {
                    n++;
                }
            }
        }
        return n;
    }

    private void ShowRows()
    {
        // Rows are rebuilt from the plan on every call, and the lock state is read from m_bApplied
        // at that moment, so this must run after m_bApplied changes.
        var rows = new List<Row>();
        if (m_plan != null)
        {
            foreach (var item in m_plan.Items)
            {
                // UpdateButtons is the callback, so the Apply button follows each checkbox change.
                rows.Add(new Row(item, m_bApplied, UpdateButtons));
            }
        }
        ItemGrid.ItemsSource = rows;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        dialog.Filter = M(10164);
        SetInitial(dialog, FileBox.Text);
        if (dialog.ShowDialog(this) == true)
        {
            FileBox.Text = dialog.FileName;
        }
    }

    //差分の表の1行。反映後は選択を変えられない。
    public sealed class Row : INotifyPropertyChanged
    {
        private readonly ApplyItem m_item;
        private readonly Action? m_changed;
        internal Row(ApplyItem item, bool IsLocked, Action? changed)
        {
            m_item = item;
            m_changed = changed;
            // Fixed at construction: rows of an applied plan and error rows never become
            // checkable.
            CanSelect = !IsLocked && item.Kind != ApplyKind.Error;
            Kind = ExcelApplyPlan.KindText(item);
            // Kinds other than Add, Remove and Error get an empty tag.
            KindTone = item.Kind == ApplyKind.Add ? "Add" : item.Kind == ApplyKind.Remove ? "Remove" : item.Kind == ApplyKind.Error ? "Error" : "";
        }
        public bool IsSelected
        {
            // Error rows always read as unchecked.
            get => m_item.IsSelected && m_item.Kind != ApplyKind.Error;
            set
            {
                // Locked rows ignore writes, and writing the same value raises no notification and
                // no button refresh.
                if (!CanSelect || m_item.IsSelected == value)
                {
                    return;
                }
                m_item.IsSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                m_changed?.Invoke();
            }
        }
        public bool CanSelect { get; }
        public string Path => m_item.Path;
        public string Account => m_item.Account;
        public string Kind { get; }
        public string KindTone { get; }
        public string Before => m_item.BeforeText;
        public string After => m_item.AfterText;
        public string Result
        {
            // Error rows show their error text; other rows show the run result, or empty text
            // before apply.
            get => m_item.Kind == ApplyKind.Error ? m_item.Error! : (m_item.Result ?? "");
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    //検査（ブックの読込と差分の判定）は別スレッドで行う。中止ボタンで止められる。
    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        // A click during any run is ignored.
        if (m_run.IsBusy)
        {
            return;
        }
        string strFile = AuthorityOutput.ToPathText(FileBox.Text);
        // An empty or missing path stops here with a warning that shows the path.
        if (strFile.Length == 0 || !File.Exists(strFile))
        {
            MessageBox.Show(this, M(10488) + strFile, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        //移送は反映先とアカウントの割り当てを受け取る。
        ApplyOptions? options = m_bMigration ? MakeOptions(strFile) : null;
        if (m_bMigration && options == null)
        {
            return;
        }
        // The old plan and apply result are dropped before the run, so the grid empties and the
        // Undo button of an earlier apply is no longer offered in this window.
        m_plan = null;
        m_bApplied = false;
        m_applied = null;
        ShowRows();
        m_bApplying = false;
        var token = m_run.Begin(true);
        UpdateButtons();
        RunProgress.IsIndeterminate = true;
        // Starts at 0 of "?" until the first progress report gives a total.
        ExcelApplyStatusText.Text = string.Format(M(10502), "0", "?");
        // Created on the UI thread, so reports from the worker run their callback on the UI
        // thread.
        IProgress<int[]> progress = new Progress<int[]>(p => ShowProgress(10502, p));
        ApplyPlan? plan = null;
        Exception? error = null;
        try
        {
            var onlyCells = m_onlyCells; //ファイル全体（既定）または範囲検査で選んだセル
            // The builder polls cancellation through the callback and reports (done, total) pairs
            // packed into a two-element array.
            var task = Task.Run(() => ExcelApplyPlan.Build(strFile, options, onlyCells, () => token.IsCancellationRequested, (n, total) => progress.Report(new[] { n, total })));
            m_run.SetTask(task);
            plan = await task;
        }
        catch (Exception ex)
        {
            FADLog.Error("ExcelApply.Check", ex);
            error = ex;
        }
        // Read before End so a cancelled check is still marked in the summary.
        bool bCancelled = m_run.IsCancelRequested;
        m_run.End();
        //閉じながらの中止は、中止のあとに閉じる。
        if (m_run.CloseAfterCancel)
        {
            Close();
            return;
        }
        // On failure m_plan stays null, so Save and Apply remain disabled.
        if (error != null)
        {
            ExcelApplyStatusText.Text = "";
            UpdateButtons();
            MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        m_plan = plan;
        ShowRows();
        // A returned plan is assumed whenever no exception occurred; the summary gives rows,
        // accounts and differences.
        string strSummary = string.Format(M(10480), N(plan!.Rows), N(plan.Accounts), N(plan.Items.Count));
        // A check cancelled part-way still returns a plan; it is shown with a note appended.
        if (bCancelled)
        {
            strSummary += M(10426);
        }
        //計画の元になった出力の日時を添える。
        if (!string.IsNullOrEmpty(plan.OutputDate))
        {
            strSummary += Environment.NewLine + string.Format(M(10501), plan.OutputDate);
        }
        ExcelApplyStatusText.Text = strSummary;
        Announce(ExcelApplyStatusText);
        FADLog.Info("ExcelApply: check " + plan.Rows + " rows, " + plan.Items.Count + " differences");
        UpdateButtons();
    }

    //入力した移送元・移送先から、反映の条件を作る。サーバが違うときは、その対応を割り当てに足す。
    private ApplyOptions? MakeOptions(string strFile)
    {
        string strTarget = AuthorityOutput.ToPathText(TargetBox.Text);
        // The target must be an existing folder; it is checked before the source is filled in.
        if (strTarget.Length == 0 || !Directory.Exists(strTarget))
        {
            MessageBox.Show(this, M(10524) + strTarget, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        string strSource = AuthorityOutput.ToPathText(SourceBox.Text);
        if (strSource.Length == 0)
        {
            //移送元が空なら、ファイルに記録された元の位置から補う。
            try
            {
                strSource = AuthorityOutput.Load(strFile).Root;
                SourceBox.Text = strSource;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }
        var options = new ApplyOptions();
        options.SourceRoot = strSource;
        options.TargetRoot = strTarget;
        options.IsInheritance = InheritanceCheck.IsChecked == true;
        // The parsed map is a list of source-to-target account pairs; a later automatic server
        // pair is added to it.
        options.AccountMap = ApplyOptions.ParseMap(MapBox.Text);
        string strSourceServer = ServerOf(strSource);
        string strTargetServer = ServerOf(strTarget);
        // Example: source \\srvA\share and local target on machine PC1 give "srvA" and "PC1"; if
        // the map has no srvA key, srvA→PC1 is added and also written into MapBox so the user sees
        // it. A mapping the user already gave for the source server wins.
        if (strSourceServer != null && strTargetServer != null
            && !string.Equals(strSourceServer, strTargetServer, StringComparison.OrdinalIgnoreCase)
            && !options.AccountMap.Exists(p => string.Equals(p.Key, strSourceServer, StringComparison.OrdinalIgnoreCase)))
        {
            options.AccountMap.Add(new KeyValuePair<string, string>(strSourceServer, strTargetServer));
            // TrimEnd then Trim means that an empty box gets just the new line, with no leading
            // line break.
            MapBox.Text = (MapBox.Text.TrimEnd() + Environment.NewLine + strSourceServer + " → " + strTargetServer).Trim();
        }
        return options;
    }

    private static string ServerOf(string strPath)
    {
        // For "\\srv\share", IndexOf from 2 finds 5 and Substring(2, 3) gives "srv"; with no
        // further backslash the rest of the string is the server. Local paths count as this
        // machine.
        if (strPath.StartsWith(@"\\"))
        {
            int nIndex = strPath.IndexOf('\\', 2);
            return nIndex > 2 ? strPath.Substring(2, nIndex - 2) : strPath.Substring(2);
        }
        return Environment.MachineName;
    }

    private void OnBrowseTarget(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        // The old folder is offered as the start only if it still exists.
        if (Directory.Exists(TargetBox.Text.Trim()))
        {
            dialog.InitialDirectory = TargetBox.Text.Trim();
        }
        if (dialog.ShowDialog(this) == true)
        {
            TargetBox.Text = dialog.FolderName;
        }
    }

    private void ShowProgress(int nMessage, int[] p)
    {
        //終わったあとに届いた進捗は捨てる。
        if (!m_run.IsBusy)
        {
            return;
        }
        // The array is (done, total), as packed by the worker callbacks.
        int nDone = p[0];
        int nTotal = p[1];
        // A total of 0 keeps the bar indeterminate; Min caps the value, so 120 done of 100 shows a
        // full bar.
        if (nTotal > 0)
        {
            RunProgress.IsIndeterminate = false;
            RunProgress.Maximum = nTotal;
            RunProgress.Value = Math.Min(nDone, nTotal);
        }
        string strText = string.Format(M(nMessage), N(nDone), N(nTotal));
        if (m_run.IsCancelRequested)
        {
            strText = M(m_bApplying ? 10726 : 10753) + Environment.NewLine + strText;
        }
        ExcelApplyStatusText.Text = strText;
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        if (m_plan == null || m_run.IsBusy || m_bApplied)
        {
            return;
        }
        // Two licence gates must both pass before anything is counted or confirmed.
        if (!Licence.CheckOrNotify(LicensedOperation.EditResident, this))
        {
            return;
        }
        if (!Licence.IsEnterprise())
        {
            MessageBox.Show(this, M(10610), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int nSelected = SelectedCount();
        int nDeleting = ExcelApplyPlan.SelectedRemoveCount(m_plan);
        //権限を大量に消すときは、件数を見せてから始める。
        if (ExcelApplyPlan.IsManyRemovals(nDeleting, nSelected))
        {
            // No is the default button, so pressing Enter does not start a large removal.
            var choice = MessageBox.Show(this, string.Format(M(11010), N(nDeleting), N(nSelected)),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                return;
            }
        }
        // This second confirmation is always asked, whether or not the removal warning appeared.
        if (!RemoveConfirmWindow.Ask(this, string.Format(M(10499), N(nSelected)),
            M(10498).TrimEnd('.'), M(10554)))
        {
            return;
        }
        // The task closes over this local rather than the field.
        ApplyPlan plan = m_plan;
        // The path is fixed before the run, so its timestamp is the start of the apply.
        string? strReport = DefaultReportPath(true);
        m_bApplying = true;
        var token = m_run.Begin(false);
        UpdateButtons();
        RunProgress.IsIndeterminate = true;
        ExcelApplyStatusText.Text = M(10982);
        IProgress<int[]> progress = new Progress<int[]>(p => ShowProgress(10503, p));
        Exception? error = null;
        FadRunResult? run = null;
        try
        {
            var task = Task.Run(() => ExcelApplyRun.Run(plan, (n, total) => progress.Report(new[] { n, total }), token));
            m_run.SetTask(task);
            run = await task;
            // Set only when the task finishes; after an exception, Undo stays hidden.
            m_applied = run;
        }
        catch (Exception ex)
        {
            FADLog.Error("ExcelApply.Apply", ex);
            error = ex;
        }
        //中止を押していても、反映済みになった計画として扱う。
        m_bApplied = true;
        m_run.End();
        m_bApplying = false;
        int nApplied = 0;
        // The counts come from the items' IsApplied flags set during the run, so a cancelled run
        // counts only what was written.
        foreach (ApplyItem item in plan.Items)
        {
            if (item.IsApplied)
            {
                nApplied++;
            }
        }
        string? strResultText = null;
        if (error == null)
        {
            try
            {
                // A report that cannot be written becomes the error shown instead of the summary.
                OutputWorkbookFile.Write(ExcelApplyPlan.MakeReport(plan, true, m_bMigration), strReport!);
                // Example: 10 selected and 8 applied reports 8 done and 2 not done.
                strResultText = string.Format(M(10500), N(nApplied), N(nSelected - nApplied), strReport);
                if (run != null && run.NotUndoable > 0)
                {
                    //元に戻せない行の件数を添える。
                    strResultText += Environment.NewLine + M(10734) + N((int)run.NotUndoable);
                }
                // When nothing was applied, the first failure message explains why.
                if (run != null && nApplied == 0 && run.Failures.Count > 0)
                {
                    strResultText += Environment.NewLine + run.Failures[0].Value;
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("ExcelApply.Report", ex);
                error = ex;
            }
        }
        FADLog.Info("ExcelApply: applied " + nApplied + " / " + nSelected);
        // When closing, the report has already been written and only the UI refresh is skipped.
        if (m_run.CloseAfterCancel)
        {
            Close();
            return;
        }
        // Rows are rebuilt after m_bApplied is set, so they appear locked and show results.
        ShowRows();
        UpdateButtons();
        if (error != null)
        {
            ExcelApplyStatusText.Text = error.Message;
            MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ExcelApplyStatusText.Text = strResultText;
        Announce(ExcelApplyStatusText);
        AskOpen(this, strResultText!, strReport, "ExcelApply.Open");
    }

    //反映を取消情報ファイルから元に戻す。成功したら取消情報は使い終わりとする。
    private async void OnUndo(object sender, RoutedEventArgs e)
    {
        // A local copy keeps the same result through the awaits below.
        FadRunResult? applied = m_applied;
        if (m_run.IsBusy || applied == null || applied.UndoFile == null || !File.Exists(applied.UndoFile))
        {
            return;
        }
        // Written uses "N0" with the display culture, giving the same grouping as N.
        if (MessageBox.Show(this, string.Format(M(10736), applied.Written.ToString("N0", FADLanguages.DisplayCulture)),
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        string strUndoFile = applied.UndoFile;
        m_bUndoing = true;
        var token = m_run.Begin(false);
        UpdateButtons();
        RunProgress.IsIndeterminate = true;
        // Like ShowProgress, late reports after End are dropped.
        var progress = new Progress<FadProgress>(p =>
        {
            if (!m_run.IsBusy)
            {
                return;
            }
            if (p.Total > 0)
            {
                RunProgress.IsIndeterminate = false;
                RunProgress.Maximum = p.Total;
                RunProgress.Value = Math.Min(p.Done, p.Total);
            }
            ExcelApplyStatusText.Text = RunTexts.RemoveProgress(p, true, m_run.IsCancelRequested);
        });
        FadRunResult? result = null;
        try
        {
            var task = Task.Run(() => UndoRun.Apply(strUndoFile, progress, token));
            m_run.SetTask(task);
            result = await task;
        }
        catch (Exception ex)
        {
            FADLog.Error("ExcelApply.Undo", ex);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        m_run.End();
        m_bUndoing = false;
        if (m_run.CloseAfterCancel)
        {
            Close();
            return;
        }
        // After an exception result is null, and the undo file is kept; Undo stays visible while
        // that file exists.
        if (result != null)
        {
            // The undo file is released only after a complete, uncancelled undo with no failures;
            // otherwise the user can try again.
            if (!result.IsCancelled && result.Failures.Count == 0)
            {
                applied.UndoFile = null;
            }
            ExcelApplyStatusText.Text = RunTexts.UndoSummary(result);
            Announce(ExcelApplyStatusText);
        }
        UpdateButtons();
    }

    //報告ブックの既定の保存先。元のファイルと同じフォルダに置く。
    private string? DefaultReportPath(bool IsAfterApply)
    {
        // Gives names such as ExcelApply_yyyyMMdd_HHmmss.xlsx, or Migration_Applied_… after an
        // apply.
        string strName = (m_bMigration ? "Migration" : "ExcelApply") + (IsAfterApply ? "_Applied_" : "_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
        try
        {
            // Callers call this only while a plan exists. An invalid source path or a root folder
            // with no parent makes GetFullPath or Path.Combine throw, which leads to the fallback.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_plan!.SourceFile))!, strName);
        }
        catch (Exception) //元のファイルの位置からパスを作れないときは、ドキュメントに置く。
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), strName);
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (m_plan == null)
        {
            return;
        }
        var dialog = new SaveFileDialog();
        dialog.Filter = M(10393);
        // Only the file name is suggested; the folder is left to the dialog.
        dialog.FileName = Path.GetFileName(DefaultReportPath(m_bApplied)!);
        dialog.OverwritePrompt = true;
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The report reflects the current state, before or after apply.
            OutputWorkbookFile.Write(ExcelApplyPlan.MakeReport(m_plan, m_bApplied, m_bMigration), dialog.FileName);
            ExcelApplyStatusText.Text = M(10394) + dialog.FileName;
            Announce(ExcelApplyStatusText);
        }
        catch (Exception ex)
        {
            FADLog.Error("ExcelApply.Save", ex);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    //Space で、選んだ行のチェックをまとめて入れ替える。先頭の行がチェック済みならすべて外し、そうでなければすべて付ける。
    private void OnGridKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored after apply or during a run; the event then goes on unhandled.
        if (e.Key != Key.Space || m_bApplied || m_run.IsBusy)
        {
            return;
        }
        var rows = new List<Row>();
        foreach (object item in ItemGrid.SelectedItems)
        {
            if (item is Row row && row.CanSelect)
            {
                rows.Add(row);
            }
        }
        if (rows.Count == 0)
        {
            return;
        }
        // Example: three selected rows with the first checked all become unchecked, even rows that
        // were unchecked already. Each setter refreshes the buttons.
        bool bSelect = !rows[0].IsSelected;
        foreach (Row row in rows)
        {
            row.IsSelected = bSelect;
        }
        // Marked handled only when rows were toggled.
        e.Handled = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        m_run.RequestCancel();
        UpdateButtons();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        m_run.HandleKey(e);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        //反映の最中も取消の最中も、書いている最中には閉じない。
        m_run.HandleClosing(e, m_bUndoing ? 10731 : 11001);
    }
}
