/*
 * Lets the user edit permission cells on the "FAD" sheet of a built workbook shown in an
 * XSheetView, then writes the workbook to a temporary xlsx and passes the edited cells to
 * ExcelApplyWindow. SetWorkbook must run first: until it binds a workbook containing that sheet,
 * m_IsReady is false and edits, tooltips and applying are refused. Every cell read and write
 * happens under the sync root supplied with the workbook. Each edit is recorded in m_edited
 * against a key built from the row's path and subject. The changed callback fires after rebinding
 * and after each edit so the owner can refresh ButtonText.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Wpf;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// Edits a permission cell in the built workbook and writes the changed cells back into the
    /// output Excel file.
    /// </summary>
    internal sealed class ListSheetEditor
    {
        /// <summary>
        /// Edit requests from the view go to view_CellEditRequested, and the tooltip appears only
        /// over permission cells. "F2" is only the shortcut text shown on the menu item. The item's
        /// Enabled state is recomputed each time the cell menu opens.
        /// </summary>
        public ListSheetEditor(Window owner, XSheetView view, Action changed)
        {
            m_owner = owner;
            m_view = view;
            m_changed = changed;
            m_view.CellEditRequested += view_CellEditRequested;
            m_view.CellToolTip = (sheet, nRow, nColumn) =>
                IsPermissionCell(sheet, nRow, nColumn) ? Msg(11065) : null;

            // Adds Edit Permissions to the data area's context menu.
            ToolStripMenuItem edit = new ToolStripMenuItem(Msg(11067), null, (s, e) => m_view.RequestEditActiveCell());
            edit.ShortcutKeyDisplayString = "F2";
            m_view.CellMenuExtraItems = new ToolStripItem[] { edit };
            m_view.CellMenuOpening += (s, e) => edit.Enabled = CanEditActiveCell;
        }

        /// <summary>True when the active cell is a permission cell and so can be edited.</summary>
        public bool CanEditActiveCell
        {
            get
            {
                int nRow, nColumn;
                return m_view.TryGetActiveCell(out nRow, out nColumn) && IsPermissionCell(m_view.ActiveSheet, nRow, nColumn);
            }
        }

        /// <summary>
        /// A permission cell is at or past row 8 and column 57, with a subject name in row 7 of its
        /// column, a path in column 41 and a subject type in column 42 of its row. For example,
        /// cell (10, 57) qualifies only if (7, 57), (10, 41) and (10, 42) are all non-empty. This
        /// mirrors the early exits in view_CellEditRequested, without the incomplete-row check.
        /// </summary>
        private bool IsPermissionCell(XSheet sheet, int nRow, int nColumn)
        {
            if (!m_IsReady || sheet == null || sheet.Name != FadName || nRow < FadFirstRow || nColumn < FadFirstColumn)
                return false;

            lock (m_syncRoot)
                return Text(sheet.Cells[7, nColumn].Value) != "" &&
                    AuthorityOutput.ToPathText(sheet.Cells[nRow, 41].Value) != "" &&
                    Text(sheet.Cells[nRow, 42].Value) != "";
        }

        /// <summary>Rebinds the editor to a rebuilt workbook.</summary>
        public void SetWorkbook(XWorkbook workbook, object syncRoot, string strIncompleteMark)
        {
            // A null syncRoot falls back to a private lock object. Edit marks are cleared because
            // their row and column keys point into the previous workbook, and the callback lets
            // the button text reset.
            m_workbook = workbook;
            m_syncRoot = syncRoot ?? new object();
            m_strIncompleteMark = strIncompleteMark ?? "";
            m_IsReady = workbook != null && FadSheet(workbook) != null;
            m_edited.Clear();
            if (m_changed != null)
                m_changed();
        }

        public bool CanApply
        {
            get { return m_IsReady; }
        }

        /// <summary>Button label, including the number of marked cells once edited.</summary>
        public string ButtonText
        {
            get
            {
                // With 3 edited cells the label is Msg(10605) formatted with 3. Editing the same
                // cell again replaces its entry, so it still counts once.
                return m_edited.Count == 0 ? Msg(10590) : string.Format(Msg(10605), m_edited.Count);
            }
        }

        /// <summary>
        /// Matches the first sheet whose name equals "FAD" exactly, using case-sensitive
        /// comparison.
        /// </summary>
        private static XSheet FadSheet(XWorkbook workbook)
        {
            if (workbook == null)
                return null;

            foreach (XSheet sheet in workbook.Worksheets)
            {
                if (sheet.Name == FadName)
                    return sheet;
            }
            return null;
        }

        /// <summary>Cell text, trimmed, for both string and numeric cells.</summary>
        private static string Text(object value)
        {
            // ToString lets numeric cell values be compared as text.
            return value == null ? "" : value.ToString().Trim();
        }

        private static string Msg(int n)
        {
            return FileAuthorityDesigner.Lib.Messages.Message(n);
        }

        /// <summary>
        /// Owner handle for the Edit Permissions dialog.
        /// </summary>
        private IWin32Window OwnerHandle()
        {
            // PermissionEditForm is a Windows Forms dialog, so the WPF owner's window handle is
            // wrapped as an IWin32Window to make the form modal over it.
            return new OwnerWindow(new System.Windows.Interop.WindowInteropHelper(m_owner).Handle);
        }

        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Edit in the data area: opens the shared Edit Permissions form on the active cell.
        /// Only the active cell's permission value is replaced and the cell is marked as edited.
        /// </summary>
        private void view_CellEditRequested(object sender, XCellEventArgs e)
        {
            // Same bounds as IsPermissionCell; requests outside them are ignored.
            if (!m_IsReady || e.Sheet == null || e.Sheet.Name != FadName || e.Row < FadFirstRow || e.Column < FadFirstColumn)
                return;

            string subjectName, pathText, subjectType, basicCode, currentText;
            bool incomplete = false;
            // All values are read under one lock so they come from the same workbook state. The
            // incomplete-row check runs only when SetWorkbook received a non-empty mark.
            lock (m_syncRoot)
            {
                subjectName = Text(e.Sheet.Cells[7, e.Column].Value);
                pathText = AuthorityOutput.ToPathText(e.Sheet.Cells[e.Row, 41].Value);
                subjectType = Text(e.Sheet.Cells[e.Row, 42].Value);
                basicCode = Text(e.Sheet.Cells[e.Row, 43].Value);
                currentText = Text(e.Sheet.Cells[e.Row, e.Column].Value);
                // If the row has no real basic authority, editing its permission column cells is refused.
                if (m_strIncompleteMark != "")
                    incomplete = IsRowWithoutAuthority(e.Sheet, e.Row);
            }
            if (subjectName == "" || pathText == "" || subjectType == "")
                return;

            if (incomplete)
            {
                System.Windows.MessageBox.Show(m_owner, Msg(11011),
                    Msg(10592), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // "User1;Description" - the Edit Permissions form lists the plain name
            int nSep = subjectName.IndexOf(';');
            string displayName = subjectName;
            if (nSep >= 0)
            {
                string desc = subjectName.Substring(nSep + 1).Trim();
                displayName = subjectName.Substring(0, nSep) + (desc.Length > 0 ? "（" + desc + "）" : "");
            }

            PermissionEditForm form;
            try
            {
                // An ArgumentException from the form's constructor is shown as an information
                // message and nothing is edited.
                form = new PermissionEditForm(pathText, basicCode == "F", displayName, currentText);
            }
            catch (ArgumentException ex)
            {
                System.Windows.MessageBox.Show(m_owner, ex.Message, Msg(10592), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            form.Text = string.Format(Msg(11064), pathText, displayName);
            using (form)
            {
                if (form.ShowDialog(OwnerHandle()) != System.Windows.Forms.DialogResult.OK)
                    return;
                // Cancelling, or confirming unchanged text, leaves the cell unmarked.
                if (form.CellText == currentText)
                    return;

                lock (m_syncRoot)
                {
                    XRange cell = e.Sheet.Cells[e.Row, e.Column];
                    // Empty text clears the cell by storing null, and the fill colour makes the
                    // edit visible in the view.
                    cell.Value = form.CellText.Length == 0 ? null : form.CellText;
                    cell.Interior.Color = EditedColor;
                }
            }

            // The map key packs the row above the low 20 bits and the column into them. Row 10,
            // column 57 gives (10 << 20) | 57 = 10485817. Columns up to FadLastColumn fit easily
            // in 20 bits. The stored value uses the subject name without its description.
            string basicText = nSep >= 0 ? subjectName.Substring(0, nSep) : subjectName;
            m_edited[((long)e.Row << 20) | (uint)e.Column] = ExcelApplyPlan.CellKey(pathText, basicText);
            m_view.RefreshView();
            if (m_changed != null)
                m_changed();
        }

        /// <summary>
        /// True when the row's basic authority cells are empty.
        /// </summary>
        private static bool IsRowWithoutAuthority(XSheet sheet, int nRow)
        {
            // The basic authority code decides whether the row counts as having an authority.
            if (Text(sheet.Cells[nRow, 56].Value) != "")
                return false;
            for (int nCol = FadFirstColumn; nCol <= FadLastColumn; nCol++)
            {
                if (Text(sheet.Cells[7, nCol].Value) == "")
                    break;
                if (Text(sheet.Cells[nRow, nCol].Value) != "")
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Writes the edited workbook to a task file and hands it to the Excel apply window with
        /// the edited cells. The main window refreshes only in the Excel apply window's success case.
        /// </summary>
        public void CheckAndApply()
        {
            // The field is copied once so a SetWorkbook call during this method cannot switch the
            // workbook midway.
            XWorkbook workbook = m_workbook;
            if (FadSheet(workbook) == null)
                return;

            if (m_edited.Count == 0)
            {
                System.Windows.MessageBox.Show(m_owner, Msg(11008), Msg(11099), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (workbook.IsOverExcelLimit)
            {
                System.Windows.MessageBox.Show(m_owner, Msg(10606),
                    Msg(11099), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string path;
            System.Windows.Input.Cursor oldCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            bool lockTaken = false;
            try
            {
                // Before saving, task files under the temp folder's "FAD" directory are deleted
                // when their last write time is more than seven days old. A file that cannot be
                // deleted is skipped.
                string directory = Path.Combine(Path.GetTempPath(), "FAD");
                Directory.CreateDirectory(directory);

                // Task files older than a week are removed.
                foreach (string old in Directory.GetFiles(directory, "OutputEdit_*.xlsx"))
                {
                    try
                    {
                        if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-7))
                            File.Delete(old);
                    }
                    catch (Exception)
                    {
                        // Locked by a running Excel apply window - retry on the next save.
                    }
                }

                path = Path.Combine(directory, "OutputEdit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
                // The lock is held only around the write. Monitor.Enter with lockTaken ensures the
                // finally block releases it only if it was acquired, and the wait cursor is
                // restored on both success and failure.
                Monitor.Enter(m_syncRoot, ref lockTaken);
                XlsxWriter.Write(workbook, path);
            }
            catch (Exception ex)
            {
                FADLog.Error("ListSheetEditor.Write", ex);
                System.Windows.MessageBox.Show(m_owner, ex.Message,
                    Msg(11099), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(m_syncRoot);
                System.Windows.Input.Mouse.OverrideCursor = oldCursor;
            }

            // Cells that share the same path and subject collapse into one key, compared
            // case-insensitively.
            var keys = new HashSet<string>(m_edited.Values, StringComparer.OrdinalIgnoreCase);
            // Only a true result from the apply window triggers the message and the main window
            // refresh. The edit marks stay in place; only SetWorkbook clears them.
            if (ExcelApplyWindow.ShowForEdited(m_owner, path, keys))
            {
                System.Windows.MessageBox.Show(m_owner,
                    Msg(10607),
                    Msg(11099), MessageBoxButton.OK, MessageBoxImage.Information);
                if (System.Windows.Application.Current.MainWindow is MainWindow main)
                    main.RefreshAfterApply();
            }
        }

        private readonly Window m_owner;
        private readonly XSheetView m_view;
        private readonly Action m_changed;

        private XWorkbook m_workbook;
        private object m_syncRoot = new object();
        /// <summary>
        /// Maps each edited cell's packed row and column to its ExcelApplyPlan cell key.
        /// </summary>
        private readonly Dictionary<long, string> m_edited = new Dictionary<long, string>();
        private bool m_IsReady;
        private string m_strIncompleteMark = "";

        private const string FadName = "FAD";
        private const int FadFirstRow = 8;
        private const int FadFirstColumn = 57;
        /// <summary>
        /// Upper bound for the permission-column scan in IsRowWithoutAuthority.
        /// </summary>
        private const int FadLastColumn = 10057;
        private static readonly Color EditedColor = Color.FromArgb(255, 242, 204);
    }
}
