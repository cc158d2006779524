/*
 * Converts between a list of ACEs and the one-line text kept in a permission cell, and rewrites
 * such cells in a sheet. Format folds the ACEs through Rows and ExplorerView.Group, then renders
 * each folded row with RowText. TryParseSegment reverses one segment of that text. It tries the
 * wording of each loaded language from AllNames in turn and hands it to ParseWith, which falls
 * back on SymbolRights for special permissions. RewriteFadSheet parses every non-blank authority
 * cell with PermissionCell.Parse and writes back Format's output when it differs.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core;

internal static class ExplorerCellText
{
    private const string SEPARATOR = "; ";

    // シートの列と行（権限セルの書き換えで使う）
    private const int COL_FIRST_AUTHORITY = 57;
    /// <summary>
    /// A column is an authority column when it is at or right of COL_FIRST_AUTHORITY and its cell
    /// on this row is not blank.
    /// </summary>
    private const int ROW_AUTHORITY_HEADER = 7;
    private const int ROW_FIRST_VALUE = 8;
    private const int COL_PATH = 42;
    private const int COL_IS_DIRECTORY = 43;
    /// <summary>
    /// A row is a directory only when its COL_IS_DIRECTORY cell, trimmed, equals this text exactly,
    /// case included.
    /// </summary>
    private const string IS_DIRECTORY = "F";

    /// <summary>
    ///     アクセスの選択肢の権限（SYNCHRONIZE を除く。ParseWith の Access と同じ順）
    /// </summary>
    private static readonly uint[] s_accessRights =
    {
        0x1F01FF, // フルコントロール
        0x301BF,  // 変更
        0x200A9,  // 読み取りと実行
        0x20089,  // 読み取り
        0x116,    // 書き込み
        0x201BF,  // 読み取りと実行、書き込み
        0x2019F,  // 読み取り、書き込み
    };

    /// <summary>
    ///     ACL行列を、権限セル用の文字列へ整形する（Explorer表示の折りたたみを通す）
    /// </summary>
    public static string Format(List<CellAce> aces, bool isDirectory)
    {
        // An empty ACE list gives no rows and so an empty string, which RewriteFadSheet treats as
        // nothing to write.
        var parts = new List<string>();

        foreach (var row in Rows(aces, isDirectory))
        {
            parts.Add(RowText(row, isDirectory));
        }
        return string.Join(SEPARATOR, parts.ToArray());
    }

    /// <summary>
    ///     ACL行列を、Explorer と同じに折りたたんで和集合の行へ開く（フォルダー用の値を AppliesToIndex に持つ）
    /// </summary>
    public static List<ExplorerView.Row> Rows(IEnumerable<CellAce> aces, bool isDirectory)
    {
        // Every ACE gets an empty account, so all ACEs of one cell fold together; only allow/deny,
        // inherited/explicit and no-propagate put them in separate groups.
        var list = new List<ExplorerView.Ace>();

        foreach (var ace in aces)
        {
            // Files, and directory ACEs with a negative ApplyOnto, keep no inheritance flags,
            // which ExplorerView.ToBits reads as APPLY_THIS alone, applies-to index 0.
            var inheritance = InheritanceFlags.None;
            var propagation = PropagationFlags.None;
            if (isDirectory && ace.ApplyOnto >= 0)
            {
                var spec = ItemApplyOntoSpec.ToFileSystemType(
                    (ItemApplyOntoType)ace.ApplyOnto, ace.IsNoPI);
                inheritance = spec.Item1;
                propagation = spec.Item2;
            }
            list.Add(new ExplorerView.Ace
            {
                Account = "",
                IsDeny = ace.IsDeny,
                IsInherited = ace.IsInherited,
                Rights = (FileSystemRights)ace.Rights,
                Inheritance = inheritance,
                Propagation = propagation,
            });
        }
        // The two FindAll calls put explicit rows first and inherited rows last, and each part
        // keeps Group's order.
        var folded = ExplorerView.Group(list, isDirectory);
        var rows = folded.FindAll(r => !r.IsInherited);
        rows.AddRange(folded.FindAll(r => r.IsInherited));
        return rows;
    }

    private static string RowText(ExplorerView.Row row, bool IsDirectory)
    {
        string access;
        // Rights that match none of the seven access choices are written as symbols inside the
        // special-permission message. ParseWith finds them again through the text that comes
        // before {0}.
        if (ExplorerView.AccessIndexOf(row.Rights) == ExplorerView.SPECIAL_INDEX)
        {
            access = string.Format(Messages.Message((int)MessageId.SPECIAL_PERMISSION),
                SymbolsOf(PermissionCell.Normalize((uint)row.Rights)));
        }
        else
        {
            access = ExplorerView.AccessText(row);
        }

        var strText = (row.IsDeny ? Messages.Message((int)MessageId.DENY) + ": " : "") + access;
        // The suffix is left out at AppliesToIndex 1, the value that ToIndex gives for this
        // folder, subfolders and files, when there is no no-propagate. This matches ParseWith,
        // which assumes index 1 for a directory segment that has no suffix. Files never get a
        // suffix.
        if (IsDirectory && (row.AppliesToIndex != ExplorerView.APPLY_THIS || row.IsNoPI))
        {
            strText += " (" + ExplorerView.AppliesToText(row) + ")";
        }
        // TryParseSegment turns these brackets back into IsInherited.
        return row.IsInherited ? "[" + strText + "]" : strText;
    }

    /// <summary>
    ///     権限の記号列（"+" を除く）
    /// </summary>
    private static string SymbolsOf(uint rights) =>
        PermissionCell.Format(new CellAce { Rights = rights, ApplyOnto = -1 })
            .Replace("+", "");

    /// <summary>
    ///     権限セルの文字列を 1 件の ACE に戻す（解析できない場合は false）
    /// </summary>
    public static bool TryParseSegment(string strSegment, bool isDirectory, out CellAce ace)
    {
        ace = null;
        var strText = (strSegment ?? "").Trim();
        if (strText.Length == 0)
        {
            return false;
        }
        var isInherited = false;
        // A segment counts as inherited only when it both starts with "[" and ends with "]"; a
        // lone bracket stays part of the text.
        if (strText.StartsWith("[", StringComparison.Ordinal) && strText.EndsWith("]", StringComparison.Ordinal))
        {
            isInherited = true;
            strText = strText.Substring(1, strText.Length - 2).Trim();
        }

        // 現在の言語を先に、取り込み済みの全言語の表現で試す
        foreach (var names in AllNames())
        {
            // The first language whose wording parses wins. AllNames yields the current language
            // first, so its reading takes precedence when wordings overlap.
            var parsed = ParseWith(names, strText, isDirectory);
            if (parsed != null)
            {
                parsed.IsInherited = isInherited;
                ace = parsed;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    ///     1言語の表現から ACE を解析する
    /// </summary>
    private static CellAce ParseWith(Names names, string strText, bool IsDirectory)
    {
        var isDeny = false;
        foreach (var denyPrefix in new[] { names.Deny + ": ", names.Deny + ":", names.Deny + "：" })
        {
            if (strText.StartsWith(denyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                isDeny = true;
                // The prefix is removed and the rest trimmed, so "X:Y" and "X: Y" parse the same
                // way.
                strText = strText.Substring(denyPrefix.Length).Trim();
                break;
            }
        }

        // With no recognized suffix, a directory ACE gets applies-to index 1, the case RowText
        // leaves unsuffixed. A file ACE gets -1, meaning no applies-to.
        var crApplyOnto = IsDirectory ? 1 : -1;
        var isNoPI = false;
        if (IsDirectory && strText.EndsWith(")", StringComparison.Ordinal))
        {
            // どれにも該当しなければ括弧は権限の記号。接尾辞は互いの部分文字列へ一致するので最長で決める
            var matchLength = -1;
            // Indexes 0 to 6 match the range ExplorerView.ToIndex produces, and each index is
            // tried with and without the no-propagate text.
            for (var i = 0; i < Math.Min(7, names.AppliesTo.Length); i++)
            {
                foreach (var noPI in new[] { false, true })
                {
                    var suffix = " (" + names.AppliesTo[i] + (noPI ? names.NoPI : "") + ")";
                    // The strict > keeps the longest matching suffix; on equal lengths the earlier
                    // index stays.
                    if (suffix.Length > matchLength &&
                        strText.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        matchLength = suffix.Length;
                        crApplyOnto = i;
                        isNoPI = noPI;
                    }
                }
            }
            // matchLength starts at -1 and any real suffix has at least " ()", so a positive value
            // means a match was found.
            if (matchLength > 0)
            {
                strText = strText.Substring(0, strText.Length - matchLength).Trim();
            }
        }

        // Rights are tried in order: a whole access name, then the list-folder name, then the
        // special-permission prefix followed by symbols. If all three leave 0, this language is
        // rejected.
        var rights = 0u;
        // The comparison covers the whole remaining text, ignoring case, so a combined name such
        // as entry 5 matches only an exact equal; names.Access follows the order of
        // s_accessRights.
        for (var i = 0; i < names.Access.Length; i++)
        {
            if (string.Equals(strText, names.Access[i], StringComparison.OrdinalIgnoreCase))
            {
                rights = s_accessRights[i];
                break;
            }
        }
        if (rights == 0 && string.Equals(strText, names.ListFolder, StringComparison.OrdinalIgnoreCase))
        {
            rights = s_accessRights[2]; // 読み取りと実行と同じ権限
        }
        // KeepPrefix is empty when the language's special-permission text lacks {0} or starts with
        // it, and then this path is skipped.
        if (rights == 0 && names.KeepPrefix.Length > 0 &&
            strText.StartsWith(names.KeepPrefix, StringComparison.OrdinalIgnoreCase))
        {
            rights = SymbolRights(strText.Substring(names.KeepPrefix.Length));
        }
        if (rights == 0)
        {
            return null;
        }
        rights = PermissionCell.Normalize(rights);
        return new CellAce
        {
            Rights = rights,
            RawRights = rights,
            IsDeny = isDeny,
            ApplyOnto = crApplyOnto,
            IsNoPI = isNoPI && IsDirectory,
            IsFromName = true,
        };
    }

    /// <summary>
    ///     記号列から権限（生権限）を得る。1つに解けない場合は 0
    /// </summary>
    private static uint SymbolRights(string strSymbols)
    {
        // Undoes SymbolsOf. The regex splits only on commas outside parentheses: a comma followed
        // by ")" with no "(" in between is kept. Each piece then gets "+" after its leading
        // letters, so "Ab(x,y)" stays whole and becomes "Ab+(x,y)".
        var list = new List<string>();
        foreach (var part in Regex.Split(strSymbols.Trim(), ",(?![^(]*\\))"))
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            list.Add(Regex.Replace(trimmed, "^([A-Za-z]+)", "$1+"));
        }
        if (list.Count == 0)
        {
            return 0;
        }
        // The pieces must parse into exactly one allow, non-inherited ACE. Anything else,
        // including a failed parse, returns 0, so ParseWith rejects the segment.
        var parsed = PermissionCell.Parse(string.Join(",", list.ToArray()), false, out _);
        return parsed == null || parsed.Count != 1 || parsed[0].IsDeny || parsed[0].IsInherited
            ? 0
            : parsed[0].RawRights;
    }

    /// <summary>
    /// Holds the wording of one language, as compared by ParseWith; every field defaults to empty.
    /// </summary>
    private sealed class Names
    {
        public string Deny = "";
        public string[] Access = new string[0];
        public string ListFolder = "";
        public string KeepPrefix = "";
        public string[] AppliesTo = new string[0];
        public string NoPI = "";
    }

    /// <summary>
    ///     現在の言語（先頭）に取り込み済みの他言語を続け、共通の文言は重複を外して列挙する
    /// </summary>
    private static IEnumerable<Names> AllNames()
    {
        var strings = Messages.StringTable;
        var arrays = Messages.ArrayTable;
        // Without both message tables no language is yielded, and TryParseSegment fails for every
        // segment.
        if (strings == null || arrays == null)
        {
            yield break;
        }

        // The current LCID goes first, and each other language in the string table follows once. A
        // language missing from either table is skipped below.
        var langs = new List<Messages.ENUM_LCID> { Messages.LCID };
        foreach (var lang in strings.Keys)
        {
            if (!langs.Contains(lang))
            {
                langs.Add(lang);
            }
        }

        foreach (var lang in langs)
        {
            Dictionary<int, string> strPerLang;
            Dictionary<int, string[]> arrPerLang;
            if (!strings.TryGetValue(lang, out strPerLang) || !arrays.TryGetValue(lang, out arrPerLang))
            {
                continue;
            }
            // A missing message id reads as empty text.
            Func<int, string> get = nId => strPerLang.TryGetValue(nId, out var v) ? v : "";
            var sep = lang == Messages.ENUM_LCID.JAPANESE ? "、" : ", "; // ExplorerView.Join と同じ形
            var names = new Names
            {
                Deny = get((int)MessageId.DENY),
                Access = new[]
                {
                    get((int)MessageId.COL_FULL_CONTROL),
                    get((int)MessageId.COL_MODIFY),
                    get((int)MessageId.COL_READ_AND_EXECUTE),
                    get((int)MessageId.COL_READ),
                    get((int)MessageId.COL_WRITE),
                    get((int)MessageId.COL_READ_AND_EXECUTE) + sep + get((int)MessageId.COL_WRITE),
                    get((int)MessageId.COL_READ) + sep + get((int)MessageId.COL_WRITE),
                },
                ListFolder = get((int)MessageId.COL_LIST_FOLDER),
                // 特殊権限の文言の {0} より前を接頭辞とする
                KeepPrefix = get((int)MessageId.SPECIAL_PERMISSION) is var sp &&
                             sp.IndexOf("{0}", StringComparison.Ordinal) is var pos && pos > 0
                    ? sp.Substring(0, pos)
                    : "",
                AppliesTo = arrPerLang.TryGetValue((int)MessageId.APPLY_ADDRESSES, out var applies) &&
                            applies != null
                    ? applies
                    : new string[0],
                NoPI = get((int)MessageId.APPLY_NOPI),
            };
            yield return names;
        }
    }

    /// <summary>
    ///     凡例シートの使用範囲の下に、権限セルの書き方の注記を足す
    /// </summary>
    public static void AddLegendNote(XWorkbook workbook)
    {
        if (workbook == null)
        {
            return;
        }
        // If the workbook is null or has no sheet with the legend name of the current language,
        // nothing changes.
        var legend = workbook.Sheets.Find(sh =>
            sh.Name == Messages.Message((int)MessageId.LEGEND_SHEET));
        if (legend == null)
        {
            return;
        }
        var range = legend.UsedRange;
        // The note goes in column 0, leaving one blank row below the used range. A range that
        // starts at row 0 with 10 rows ends at row 9, so the note lands on row 11.
        var r = range.Row + range.RowCount + 1;
        legend.Cells[r, 0].Value = Messages.Message((int)MessageId.NOTE_CELL_FORMAT);
    }

    /// <summary>
    ///     シートの権限セルを、いまの書き方へそろえる（権限セルだけ。値の解釈は変えない）
    /// </summary>
    public static int RewriteFadSheet(XSheet ws)
    {
        var rewritten = 0;
        var used = ws.UsedRange;
        // The bounds are inclusive: Column 0 with ColumnCount 60 gives lastCol 59, so columns 57
        // to 59 are checked.
        var lastRow = used.Row + used.RowCount - 1;
        var lastCol = used.Column + used.ColumnCount - 1;
        if (lastCol < COL_FIRST_AUTHORITY)
        {
            return 0; // 権限列がない
        }
        var aceColumns = new List<int>();
        for (var c = COL_FIRST_AUTHORITY; c <= lastCol; c++)
        {
            if (Convert.ToString(ws.Cells[ROW_AUTHORITY_HEADER, c].Value ?? "").Trim().Length > 0)
            {
                aceColumns.Add(c);
            }
        }
        for (var r = ROW_FIRST_VALUE; r <= lastRow; r++)
        {
            // Rows with a blank path cell are skipped, whatever their authority cells hold.
            if (Convert.ToString(ws.Cells[r, COL_PATH].Value ?? "").Trim().Length == 0)
            {
                continue;
            }
            var isDirectory = Convert.ToString(ws.Cells[r, COL_IS_DIRECTORY].Value ?? "").Trim() ==
                              IS_DIRECTORY;
            foreach (var col in aceColumns)
            {
                var text = Convert.ToString(ws.Cells[r, col].Value ?? "");
                if (text.Trim().Length == 0)
                {
                    continue;
                }
                // A cell that PermissionCell.Parse rejects with null is left as it is.
                List<CellAce> aces = PermissionCell.Parse(text, isDirectory, out _);
                if (aces == null)
                {
                    continue;
                }
                var normalized = Format(aces, isDirectory);
                // Only cells whose text actually changes are written and counted in the returned
                // total.
                if (normalized.Length > 0 && normalized != text)
                {
                    ws.Cells[r, col].Value = normalized;
                    rewritten++;
                }
            }
        }
        return rewritten;
    }
}
