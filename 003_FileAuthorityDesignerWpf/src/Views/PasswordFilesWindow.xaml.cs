/*
 * Shows a modal dialog that scans a chosen folder with PasswordFilesScan on a background task,
 * fills a grid with the items it finds while the scan runs, and can save the shown rows to a
 * workbook file. CheckAsync starts the walk on a pool thread, and a 300 ms DispatcherTimer on the
 * UI thread pulls new items with ItemsFrom(m_nShownFrom), so each item is taken only once.
 * m_nShownFrom counts items taken from the scan, not rows shown, and the filter checkbox resets it
 * to zero and rebuilds the grid. m_strFolder is set only when a check ends without an exception,
 * and Save needs it. m_bSaving and the busy state of m_run disable the inputs, and m_bSaving also
 * blocks closing while a save runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    public partial class PasswordFilesWindow : Window
    {
        private const string LOG_NAME = "PasswordFilesWindow";

        /// <summary>
        /// One grid row: the display strings for each column, plus the source item, so Save writes
        /// the underlying items rather than the formatted text.
        /// </summary>
        public sealed class FileRow
        {
            public string Path    { get; set; }
            public string Result  { get; set; }
            public string Note    { get; set; }
            public string Size    { get; set; }
            public string Modified { get; set; }

            internal PasswordFileItem Item { get; set; }
        }

        /// <summary>
        /// Bound to the grid in the constructor; it holds only the items that pass the current
        /// filter.
        /// </summary>
        private readonly ObservableCollection<FileRow> m_rows = new ObservableCollection<FileRow>();
        private readonly BackgroundRun                 m_run;

        private PasswordFilesScan m_scan;
        /// <summary>
        /// Number of scan items already taken, including filtered-out ones: if 10 were taken and 3
        /// hidden, the grid has 7 rows but this is 10, and the next call asks for ItemsFrom(10).
        /// </summary>
        private int               m_nShownFrom;
        /// <summary>
        /// Null until a check finishes without an exception, and cleared when each new check
        /// starts, so Save is only possible for a completed (possibly canceled) check.
        /// </summary>
        private string            m_strFolder;
        private DateTime          m_checkedAt;
        private long              m_lElapsed;
        private bool              m_bSaving;
        /// <summary>
        /// Set in OnClosed so CheckAsync, resuming after its await, stops before touching controls
        /// of a closed window.
        /// </summary>
        private bool              m_bClosed;

        private PasswordFilesWindow()
        {
            InitializeComponent();

            m_run = new BackgroundRun(this, new Button[] { CloseButton });
            // Runs when cancel is requested, before the worker has actually stopped, so Cancel is
            // disabled and the status shows the canceling message right away.
            m_run.CancelRequested += delegate
            {
                CancelButton.IsEnabled       = false;
                PasswordFilesStatusText.Text = M(10753);
            };

            Title                         = M(10405);
            DescriptionText.Text          = M(10406);
            FolderLabel.Text              = M(10407);
            CheckButton.Content           = M(10380);
            CancelButton.Content          = M(FADDefine.MESSAGE_0000000402_CANCEL);
            CancelButton.ToolTip          = string.Format(M(10955),
                                                          M(FADDefine.MESSAGE_0000000402_CANCEL),
                                                          "Esc");
            OnlyProtectedCheck.Content    = M(10409);
            PathColumn.Header             = M(10395);
            ResultColumn.Header           = M(10411);
            NoteColumn.Header             = M(10412);
            SizeColumn.Header             = M(10384);
            ModifiedColumn.Header         = M(10413);
            SaveButton.Content            = M(10381);
            CloseButton.Content           = M(10165);

            AutomationProperties.SetName(FolderBox,       M(10407));
            AutomationProperties.SetName(BrowseButton,    M(10407));
            AutomationProperties.SetName(FilesGrid,       M(10405));
            AutomationProperties.SetName(RunProgress,     M(10405));

            FilesGrid.ItemsSource = m_rows;

            // m_strFolder is still null here, so Save starts disabled.
            UpdateButtons();
        }

        /// <summary>The Password files window for a folder. The owner is used only
        /// while it is still visible.</summary>
        public static void ShowFor(Window owner, string strFolder)
        {
            PasswordFilesWindow window = new PasswordFilesWindow();
            if (owner != null && owner.IsVisible) {
                window.Owner = owner;
            }
            if (!string.IsNullOrEmpty(strFolder)) {
                window.FolderBox.Text = strFolder;
            }
            // Focus is set once the window is loaded, because ShowDialog blocks until the window
            // closes.
            window.Loaded += delegate { window.FolderBox.Focus(); };
            window.ShowDialog();
        }

        private static string M(int nId)
        {
            return Messages.Message(nId);
        }

        private void UpdateButtons()
        {
            bool enabled = !m_run.IsBusy && !m_bSaving;

            CheckButton.IsEnabled   = enabled;
            FolderBox.IsEnabled     = enabled;
            BrowseButton.IsEnabled  = enabled;
            CancelButton.IsEnabled  = m_run.CanCancel;
            // Save also needs a completed check, not only idle controls.
            SaveButton.IsEnabled    = enabled && m_strFolder != null;
            RunProgress.Visibility  = m_run.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog();
            dialog.Title = M(10407);
            // The trimmed text is used as the start folder only when it exists; otherwise the
            // dialog picks its own.
            if (Directory.Exists(FolderBox.Text.Trim())) {
                dialog.InitialDirectory = FolderBox.Text.Trim();
            }
            if (dialog.ShowDialog(this) == true) {
                FolderBox.Text = dialog.FolderName;
            }
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            await CheckAsync();
        }

        private async Task CheckAsync()
        {
            // Guard against starting a second check while a scan or a save is running.
            if (m_run.IsBusy || m_bSaving) {
                return;
            }
            string strFolder = AuthorityOutput.ToPathText(FolderBox.Text);
            // An empty or missing folder returns here, before any reset, so the previous results
            // and Save stay as they were.
            if (strFolder.Length == 0 || !Directory.Exists(strFolder)) {
                MessageBox.Show(this,
                                M(10419),
                                Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // All shown state is reset before the walk starts; with m_strFolder null, Save stays
            // disabled during the scan and after a failed one.
            PasswordFilesScan scan = new PasswordFilesScan();
            m_scan       = scan;
            m_nShownFrom = 0;
            m_rows.Clear();
            m_strFolder  = null;

            // The token is checked by the walk through the callback below, so a cancel request
            // stops it at its next check.
            System.Threading.CancellationToken token = m_run.Begin(true);
            UpdateButtons();
            CancelButton.Focus();

            PasswordFilesStatusText.Text = scan.ProgressText(FADLanguages.DisplayCulture);

            Stopwatch watch = Stopwatch.StartNew();
            // The timer ticks on the UI thread, so grid and status updates happen there while the
            // walk runs on a pool thread.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += delegate
            {
                AddNewRows();
                // After a cancel request the progress text is no longer written, so the canceling
                // message set by CancelRequested stays visible.
                if (!m_run.IsCancelRequested) {
                    PasswordFilesStatusText.Text = scan.ProgressText(FADLanguages.DisplayCulture);
                }
            };
            timer.Start();

            Task work = Task.Run(delegate
            {
                scan.Walk(strFolder, delegate { return token.IsCancellationRequested; });
            });
            m_run.SetTask(work);

            Exception error = null;
            bool      bCanceled;

            // The exception is captured here instead of escaping the async void OnCheck handler.
            try {
                await work;
            } catch (Exception e) {
                error = e;
            }
            bCanceled = m_run.IsCancelRequested;

            timer.Stop();
            m_run.End();
            m_lElapsed = watch.ElapsedMilliseconds;

            // The window was closed while the scan ran; nothing in it may be updated any more.
            if (m_bClosed) {
                return;
            }

            // Picks up items found after the last timer tick.
            AddNewRows();

            // On error m_strFolder stays null, so the partial rows remain visible but cannot be
            // saved.
            if (error != null) {
                FADLog.Error("PasswordFilesWindow.Check", error);
                PasswordFilesStatusText.Text = error.Message;
                UpdateButtons();
                Announce();
                MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A canceled walk still reaches here, so its partial results can be saved.
            m_strFolder = strFolder;
            m_checkedAt = DateTime.Now;
            // Writes one log line, for example "PasswordFiles: checked=120 protected=3
            // unreadable=1 850ms canceled".
            FADLog.Info("PasswordFiles: checked=" + scan.Checked +
                        " protected=" + scan.Protected +
                        " unreadable=" + scan.Unreadable + " " +
                        m_lElapsed + "ms" +
                        (bCanceled ? " canceled" : ""));
            PasswordFilesStatusText.Text = scan.SummaryText(m_lElapsed, bCanceled, FADLanguages.DisplayCulture);
            UpdateButtons();
            Announce();
        }

        private void AddNewRows()
        {
            if (m_scan == null) {
                return;
            }
            List<PasswordFileItem> items = m_scan.ItemsFrom(m_nShownFrom);
            // The count advances by every item taken, shown or not, so hidden items are not
            // fetched again.
            m_nShownFrom += items.Count;

            // The filter is read on each call, so rows added during a scan follow the checkbox
            // state at that moment.
            bool bOnlyProtected = OnlyProtectedCheck.IsChecked == true;
            foreach (PasswordFileItem item in items) {
                if (PasswordFilesScan.IsShown(item, bOnlyProtected)) {
                    m_rows.Add(ToRow(item));
                }
            }
        }

        private static FileRow ToRow(PasswordFileItem item)
        {
            FileRow row = new FileRow();
            row.Item     = item;
            row.Path     = item.Path;
            row.Result   = PasswordFilesScan.ResultText(item);
            row.Note     = PasswordFilesScan.NoteText(item);
            row.Size     = PasswordFilesScan.SizeText(item, FADLanguages.DisplayCulture);
            row.Modified = PasswordFilesScan.ModifiedText(item, FADLanguages.DisplayCulture);
            return row;
        }

        private void OnOnlyProtectedChanged(object sender, RoutedEventArgs e)
        {
            // Before the first check there is no scan to rebuild from.
            if (m_rows == null || m_scan == null) {
                return;
            }
            // Rebuilds from item 0 under the new filter; during a scan the timer then continues
            // from the new m_nShownFrom.
            m_rows.Clear();
            m_nShownFrom = 0;
            AddNewRows();
        }

        private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowInExplorer();
        }

        private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so the grid's own Enter handling does not also move the selection.
            if (e.Key == Key.Enter && FilesGrid.SelectedItem != null) {
                ShowInExplorer();
                e.Handled = true;
            }
        }

        private void ShowInExplorer()
        {
            FileRow row = FilesGrid.SelectedItem as FileRow;
            if (row == null) {
                return;
            }
            try {
                // "/select," with the quoted path opens Explorer with that file highlighted; a
                // failure is only logged.
                Process.Start("explorer.exe", "/select,\"" + row.Path + "\"");
            } catch (Exception e) {
                FADLog.Error("PasswordFiles.Explorer", e);
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            if (m_strFolder == null || m_run.IsBusy || m_bSaving) {
                return;
            }
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter     = M(10393);
            dialog.FileName   = PasswordFilesScan.DefaultFileName(m_checkedAt);
            dialog.OverwritePrompt = true;
            if (dialog.ShowDialog(this) != true) {
                return;
            }
            string strFile = dialog.FileName;

            // The rows and fields are copied on the UI thread, so the file holds exactly the
            // filtered rows shown at this moment and the worker never reads the bound collection
            // or the window's fields.
            List<PasswordFileItem> rows = new List<PasswordFileItem>(m_rows.Count);
            foreach (FileRow row in m_rows) {
                rows.Add(row.Item);
            }
            PasswordFilesScan scan      = m_scan;
            string            strFolder = m_strFolder;
            DateTime          checkedAt = m_checkedAt;
            long              lElapsed  = m_lElapsed;

            // While this is set, the inputs are disabled and OnClosing refuses to close the
            // window.
            m_bSaving = true;
            UpdateButtons();
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                await Task.Run(delegate
                {
                    OutputWorkbookFile.Write(scan.MakeWorkbook(rows, strFolder, checkedAt, lElapsed), strFile);
                });
                PasswordFilesStatusText.Text = M(10394) + strFile;
                Announce();
            } catch (Exception error) {
                FADLog.Error("PasswordFiles.Save", error);
                MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                Mouse.OverrideCursor = null;
                m_bSaving = false;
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
            if (m_bSaving) {
                // A running save must not lose its data — the user closes again
                // once it is done.
                e.Cancel = true;
                return;
            }
            // Outside a save, the closing decision is left to the background runner, given a
            // message id.
            m_run.HandleClosing(e, 10754);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Read by CheckAsync after its await to skip all further updates.
            m_bClosed = true;
            base.OnClosed(e);
        }

        private void Announce()
        {
            WindowHelpers.Announce(PasswordFilesStatusText);
        }
    }
}
