/*
 * Builds a sheet that lists the permissions of each entry in the workbook's FAD sheet, folded as
 * in Explorer's advanced security view. Write reads the entries through AuthorityOutput and turns
 * each entry's per-account cells into folded rows with RowsOf and ExplorerView.Group. It then
 * writes one line per row with path, account, type, access, inherited-from and applies-to. Writing
 * stops at a row limit, and the Result records the sheet, how many rows were written and whether
 * the list was cut short.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core;

/// <summary>
///     Explorer の詳細設定と同じに折りたたんだ権限を見るシート。
///     権限の折りたたみは ExplorerView にある
/// </summary>
public static class ExplorerSheet
{
    /// <summary>
    /// The note sits on row 0, headers on row 1 and data from row 2. The six columns follow the
    /// order of s_headerMessages and s_columnWidths.
    /// </summary>
    public const int ROW_NOTE = 0;
    public const int ROW_HEADER = 1;
    public const int ROW_DATA = 2;
    public const int COL_PATH = 0;
    public const int COL_ACCOUNT = 1;
    public const int COL_TYPE = 2;
    public const int COL_ACCESS = 3;
    public const int COL_INHERITEDFROM = 4;
    public const int COL_APPLIESTO = 5;

    public static string SheetName
    {
        get { return Messages.Message((int)MessageId.EXPLORER_SHEET); }
    }

    /// <summary>
    /// Each account's cell is parsed on its own and tagged with that account, so Group folds rules
    /// per account. Cells that PermissionCell.Parse rejects are skipped.
    /// </summary>
    internal static List<ExplorerView.Row> RowsOf(AuthorityOutput.Entry entry)
    {
        var list = new List<ExplorerView.Ace>();
        foreach (var pair in entry.Authorities)
        {
            var aces = PermissionCell.Parse(pair.Value, entry.IsDirectory, out _);
            if (aces == null)
            {
                continue;
            }
            foreach (var ace in aces)
            {
                var inheritance = InheritanceFlags.None;
                var propagation = PropagationFlags.None;
                // Files, and ACEs with a negative ApplyOnto, get no inheritance flags, which Group
                // reads as this object only.
                if (entry.IsDirectory && ace.ApplyOnto >= 0)
                {
                    var spec = ItemApplyOntoSpec.ToFileSystemType(
                        (ItemApplyOntoType)ace.ApplyOnto, ace.IsNoPI);
                    inheritance = spec.Item1;
                    propagation = spec.Item2;
                }
                list.Add(new ExplorerView.Ace
                {
                    Account = pair.Key,
                    IsDeny = ace.IsDeny,
                    IsInherited = ace.IsInherited,
                    Rights = (FileSystemRights)ace.Rights,
                    Inheritance = inheritance,
                    Propagation = propagation,
                });
            }
        }
        var rows = ExplorerView.Group(list, entry.IsDirectory);
        // 継承された行はまとめて末尾に置く
        var ordered = rows.FindAll(r => !r.IsInherited);
        ordered.AddRange(rows.FindAll(r => r.IsInherited));
        return ordered;
    }

    /// <summary>
    /// Header message ids in column order (path, group or user, type, access, inherited from,
    /// applies to).
    /// </summary>
    private static readonly int[] s_headerMessages = { 1087, 10263, 10262, 10251, 10250, 10600 };

    private static readonly double[] s_columnWidths = { 60, 30, 8, 24, 14, 34 };

    /// <summary>
    ///     ブックの FAD シートの権限を、折りたたんだ行で新しいシートに書く。nRowMax はシートの行番号の上限
    /// </summary>
    internal static Result Write(XWorkbook workbook, int nRowMax)
    {
        var output = AuthorityOutput.FromWorkbook(workbook, "");
        var result = new Result();
        var sheet = workbook.AddSheet(XlsxTemplate.FixSheetName(workbook, SheetName));
        result.Sheet = sheet;
        sheet.Cells[ROW_NOTE, COL_PATH].Value = Messages.Message(11171);
        for (var i = 0; i < s_headerMessages.Length; i++)
        {
            sheet.Cells[ROW_HEADER, i].Value = Messages.Message(s_headerMessages[i]);
            // Widths are set through the note row's cells, and index i sets the width of column i.
            sheet.Cells[ROW_NOTE, i].ColumnWidth = s_columnWidths[i];
        }
        ListSheetStyle.Header(sheet.Cells[ROW_HEADER, COL_PATH, ROW_HEADER, COL_APPLIESTO]);

        // 1089 holds Allow at 0 and Deny at 1.
        var types = Messages.MessageArray(1089);
        var nRow = ROW_DATA;
        foreach (var entry in output.Entries)
        {
            foreach (var row in RowsOf(entry))
            {
                // At nRowMax the row is not written: IsTruncated is set and both loops stop, so
                // the last data row is nRowMax - 1.
                if (nRow >= nRowMax)
                {
                    result.IsTruncated = true;
                    break;
                }
                sheet.Cells[nRow, COL_PATH].Value = entry.FullPath;
                sheet.Cells[nRow, COL_ACCOUNT].Value = row.Account;
                sheet.Cells[nRow, COL_TYPE].Value = types[row.IsDeny ? 1 : 0];
                sheet.Cells[nRow, COL_ACCESS].Value = ExplorerView.AccessText(row);
                // The FAD sheet does not name the parent a rule comes from, so an inherited row
                // says "Parent Object" and a direct one "None", as Explorer does.
                sheet.Cells[nRow, COL_INHERITEDFROM].Value = Messages.Message(row.IsInherited ? 10253 : 10252);
                sheet.Cells[nRow, COL_APPLIESTO].Value = ExplorerView.AppliesToText(row);
                nRow++;
            }
            if (result.IsTruncated)
            {
                break;
            }
        }
        // Stopping with nRow at 12 means rows 2 to 11 were written, so Rows is 10.
        result.Rows = nRow - ROW_DATA;
        ListSheetStyle.RowRule(sheet, ROW_DATA, nRow - 1, COL_PATH, COL_APPLIESTO);
        ListSheetStyle.AutoFilter(sheet, ROW_HEADER, nRow - 1, COL_PATH, COL_APPLIESTO);
        ListSheetStyle.FreezeBelow(sheet, ROW_HEADER);
        return result;
    }

    /// <summary>
    /// Sheet is the new sheet, Rows the number of data rows written, and IsTruncated whether the
    /// row limit cut the listing short.
    /// </summary>
    public sealed class Result
    {
        public XSheet Sheet;
        public int Rows;
        public bool IsTruncated;
    }
}
