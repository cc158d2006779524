/*
 * Holds one worksheet: rows indexed by row number, with null for rows never created, plus column
 * definitions as inclusive ranges, hyperlinks, freeze counts and an auto-filter range. SetValue
 * normalizes values to string, double, bool, DateTime or XFormula, with strings interned by the
 * workbook, before storing them in the sparse XRow. Style lookups fall back from cell to row to
 * column. XRange objects from the indexers, Cells and UsedRange read and write through these
 * methods. InsertColumns shifts cells, column definitions, filter, freeze and hyperlinks together,
 * while the sort methods reorder the values and styles of a block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FileAuthorityDesigner.Xlsx {
    // a column definition: a width applying to the inclusive range [Min, Max]
    public class XColumn {
        public int Min;
        public int Max;
        public double Width;
        public int Style; // -1 = unstyled
        public bool Hidden; // column is not displayed
    }

    public class XSheet {
        public const int MAX_ROWS = 1048576;                // format limit
        /// <summary>
        /// GetOrAddRow accepts row numbers up to this bound, well past the MAX_ROWS format limit.
        /// </summary>
        public const int MAX_ROWS_IN_MEMORY = 100000000;    // memory bound for purely tabular sheets
        public const int MAX_COLUMNS = 16384;

        public readonly XWorkbook Workbook;
        public string Name;
        public double DefaultRowHeight = 13.5; // sheet default from sheetFormatPr
        public readonly List<XColumn> Columns = new List<XColumn>();
        /// <summary>
        /// Indexed by row number; entries stay null for rows never written, and the list only grows
        /// as far as the highest row added.
        /// </summary>
        private readonly List<XRow> m_rows = new List<XRow>();
        public int FreezeRows; // rows above the freeze point
        public int FreezeColumns; // columns left of the freeze point
        public XRange AutoFilter; // filtered header range, or null
        private XWindowInfo m_windowInfo;

        public readonly List<XHyperlink> Hyperlinks = new List<XHyperlink>();

        internal XSheet(XWorkbook workbook, string strName) {
            Workbook = workbook;
            Name = strName;
        }

        /// <summary>
        /// The list length, which includes null or empty trailing rows, not the number of used
        /// rows.
        /// </summary>
        public int RowCount {
            get { return m_rows.Count; }
        }

        // the last row holding any data (values or row styles), or -1 if the
        // sheet is blank
        public int LastUsedRow {
            get {
                for (int nRow = m_rows.Count - 1; nRow >= 0; nRow--) {
                    XRow row = m_rows[nRow];
                    // A styled row counts as used even without cells; e.g. if only row 7 has a
                    // style, the result is 7.
                    if (row != null && (row.Count > 0 || row.Style >= 0)) {
                        return nRow;
                    }
                }
                return -1;
            }
        }

        public XRow GetRow(int nRow) {
            // Rows past the end of the list give null instead of growing it, so reads never
            // allocate.
            return nRow < m_rows.Count ? m_rows[nRow] : null;
        }

        public XRow GetOrAddRow(int nRow) {
            if (nRow < 0 || nRow >= MAX_ROWS_IN_MEMORY) {
                throw new ArgumentOutOfRangeException("nRow", nRow, "row");
            }
            // Pads with nulls so the list index equals the row number; writing row 1000 of an
            // empty sheet adds 1001 entries, and only the last holds a row.
            while (m_rows.Count <= nRow) {
                m_rows.Add(null);
            }
            XRow row = m_rows[nRow];
            if (row == null) {
                row = new XRow();
                m_rows[nRow] = row;
            }
            return row;
        }

        public object GetValue(int nRow, int nColumn) {
            XRow row = GetRow(nRow);
            return row != null ? row.GetValue(nColumn) : null;
        }

        public void SetValue(int nRow, int nColumn, object value) {
            CheckColumn(nColumn);
            // A null write only clears an existing cell and never creates a row.
            if (value == null) {
                XRow row = GetRow(nRow);
                if (row != null) {
                    row.SetValue(nColumn, null);
                }
                return;
            }
            object normalized = Normalize(value);
            string strText = normalized as string;
            if (strText != null) {
                // Interning lets repeated strings share one instance across cells.
                normalized = Workbook.Intern(strText);
            }
            GetOrAddRow(nRow).SetValue(nColumn, normalized);
        }

        // effective style of a cell (-1: none); a column style covers cells
        // without their own style and rows without any
        public int GetStyle(int nRow, int nColumn) {
            XRow row = GetRow(nRow);
            int nStyle = row != null ? row.GetStyle(nColumn) : -1;
            if (nStyle >= 0) {
                return nStyle;
            }
            if (row != null && row.Style >= 0) {
                return row.Style;
            }
            XColumn column = FindColumn(nColumn);
            // Falls back to style 0 when no cell, row or column style applies, so unstyled cells
            // yield 0 here.
            return column != null && column.Style >= 0 ? column.Style : 0;
        }

        public void SetStyle(int nRow, int nColumn, int nStyle) {
            CheckColumn(nColumn);
            GetOrAddRow(nRow).SetStyle(nColumn, nStyle);
        }

        public XRange Cells {
            // ClearContents on this range is bounded by the stored rows, but ChangeStyle would
            // visit every one of its cells.
            get { return new XRange(this, 0, 0, MAX_ROWS_IN_MEMORY - 1, XSheet.MAX_COLUMNS - 1); }
        }

        // bounding box of all values (degenerates to A1 on an empty sheet)
        public XRange UsedRange {
            get {
                // The corner stays at A1 wherever the data starts, and only the bottom-right
                // corner is computed. Any stored cell counts, including style-only cells, so data
                // only in C5 gives A1:C5.
                int nRow1 = 0, nColumn1 = 0, nRow2 = 0, nColumn2 = 0;
                for (int nRow = 0; nRow < m_rows.Count; nRow++) {
                    XRow row = m_rows[nRow];
                    if (row == null || row.Count == 0) {
                        continue;
                    }
                    nRow2 = nRow;
                    // The last stored cell is the rightmost one because cells are kept sorted.
                    nColumn2 = Math.Max(nColumn2, row.ColumnAt(row.Count - 1));
                }
                return new XRange(this, nRow1, nColumn1, nRow2, nColumn2);
            }
        }

        public XRange this[int nRow, int nColumn] {
            get { return new XRange(this, nRow, nColumn, nRow, nColumn); }
        }

        public XRange this[int nRow1, int nColumn1, int nRow2, int nColumn2] {
            get { return new XRange(this, nRow1, nColumn1, nRow2, nColumn2); }
        }

        public XColumn FindColumn(int nColumn) {
            // Linear scan; returns the first definition in list order that covers the column.
            foreach (XColumn column in Columns) {
                if (column.Min <= nColumn && nColumn <= column.Max) {
                    return column;
                }
            }
            return null;
        }

        // shifts content of columns >= nColumn nCount columns to the right; a
        // column definition covering nColumn-1 is extended over the new
        // columns
        public void InsertColumns(int nColumn, int nCount) {
            if (nColumn < 0 || nCount <= 0) {
                return;
            }
            // Looked up before shifting, because the definition covering nColumn - 1 may be split
            // below.
            XColumn pred = nColumn > 0 ? FindColumn(nColumn - 1) : null;
            foreach (XRow row in m_rows) {
                if (row != null) {
                    row.ShiftColumns(nColumn, nCount, MAX_COLUMNS - 1);
                }
            }
            List<XColumn> shifted = new List<XColumn>();
            foreach (XColumn column in Columns) {
                if (column.Max < nColumn) {
                    shifted.Add(column);
                    continue;
                }
                // A definition straddling nColumn is split: the part left of it stays, and the
                // rest moves right; e.g. [2,6] with 2 columns inserted at 4 becomes [2,3] and
                // [6,8].
                if (column.Min < nColumn) {
                    shifted.Add(new XColumn { Min = column.Min, Max = nColumn - 1, Width = column.Width, Style = column.Style, Hidden = column.Hidden });
                    column.Min = nColumn;
                }
                column.Min += nCount;
                // Clamped at the last column; a definition pushed wholly past it is dropped.
                column.Max = Math.Min(column.Max + nCount, MAX_COLUMNS - 1);
                if (column.Min <= column.Max) {
                    shifted.Add(column);
                }
            }
            if (pred != null) {
                // The new columns copy the width and style of the column just left of them but are
                // never hidden.
                shifted.Add(new XColumn { Min = nColumn, Max = nColumn + nCount - 1, Width = pred.Width, Style = pred.Style, Hidden = false });
            }
            // Sorted by Min so definitions stay in column order.
            shifted.Sort((XColumn a, XColumn b) => a.Min.CompareTo(b.Min));
            Columns.Clear();
            Columns.AddRange(shifted);
            if (AutoFilter != null) {
                // Each edge moves on its own, so a filter spanning nColumn widens by nCount.
                AutoFilter = new XRange(this, AutoFilter.Row1, AutoFilter.Column1 >= nColumn ? AutoFilter.Column1 + nCount : AutoFilter.Column1,
                    AutoFilter.Row2, AutoFilter.Column2 >= nColumn ? AutoFilter.Column2 + nCount : AutoFilter.Column2);
            }
            // Strict comparison: inserting exactly at the freeze column leaves the frozen count
            // unchanged.
            if (FreezeColumns > nColumn) {
                FreezeColumns += nCount;
            }
            foreach (XHyperlink link in Hyperlinks) {
                if (link.Column >= nColumn) {
                    link.Column += nCount;
                }
            }
        }

        // empties a row; the row object stays valid and values write again
        public void ClearRow(int nRow) {
            XRow row = GetRow(nRow);
            if (row != null) {
                row.Clear();
            }
        }

        // sets the width of a column span, cutting existing column definitions
        // at the span borders
        public void SetColumnWidth(int nColumn1, int nColumn2, double width) {
            for (int nColumn = nColumn1; nColumn <= nColumn2; nColumn++) {
                XColumn column = FindColumn(nColumn);
                // A one-column definition is updated in place; otherwise the covering definition
                // is cut into up to three pieces.
                if (column != null && column.Min == nColumn && column.Max == nColumn) {
                    column.Width = width;
                    continue;
                }
                int nStyle = -1;
                bool fHidden = false;
                if (column != null) {
                    nStyle = column.Style;
                    fHidden = column.Hidden;
                    // e.g. definition [0,9] with column 3 set gives [0,2], [4,9] and a new [3,3]
                    // that keeps the old style and hidden flag; new pieces are appended, so the
                    // list is no longer sorted by Min.
                    Columns.Remove(column);
                    if (column.Min < nColumn) {
                        Columns.Add(new XColumn { Min = column.Min, Max = nColumn - 1, Width = column.Width, Style = column.Style, Hidden = column.Hidden });
                    }
                    if (nColumn < column.Max) {
                        Columns.Add(new XColumn { Min = nColumn + 1, Max = column.Max, Width = column.Width, Style = column.Style, Hidden = column.Hidden });
                    }
                }
                Columns.Add(new XColumn { Min = nColumn, Max = nColumn, Width = width, Style = nStyle, Hidden = fHidden });
            }
        }

        public void ClearContents(int nRow1, int nColumn1, int nRow2, int nColumn2) {
            // Stops at the stored rows, so a huge range costs only the rows present; styles are
            // left in place.
            for (int nRow = nRow1; nRow <= nRow2 && nRow < m_rows.Count; nRow++) {
                XRow row = m_rows[nRow];
                if (row != null) {
                    row.ClearValues(nColumn1, nColumn2);
                }
            }
            // Hyperlinks anchored inside the cleared block are removed too.
            Hyperlinks.RemoveAll(delegate(XHyperlink h) {
                return nRow1 <= h.Row && h.Row <= nRow2 && nColumn1 <= h.Column && h.Column <= nColumn2;
            });
        }

        public void AddHyperlink(int nRow, int nColumn, string strLocation) {
            // Keeps at most one hyperlink per cell by replacing any existing one.
            Hyperlinks.RemoveAll(delegate(XHyperlink h) { return h.Row == nRow && h.Column == nColumn; });
            Hyperlinks.Add(new XHyperlink { Row = nRow, Column = nColumn, Location = strLocation });
            // Gives the cell blue underlined text so it reads as a link.
            this[nRow, nColumn].ChangeStyle(new XStyleChange { FontColor = Color.FromArgb(255, 0, 0, 255), Underline = true });
        }

        public XWindowInfo WindowInfo {
            get {
                // Created on first use and then reused, so split and freeze settings persist
                // between calls.
                if (m_windowInfo == null) {
                    m_windowInfo = new XWindowInfo(this);
                }
                return m_windowInfo;
            }
        }

        public void Select() {
            Workbook.ActiveSheet = this;
        }

        // sorts the columns [nColumn1, nColumn2] of the rows [nRow1, nRow2] by
        // the given key rows, verbatim over all columns (values and styles)
        public void SortColumns(int nRow1, int nColumn1, int nRow2, int nColumn2, params int[] nKeyRows) {
            int nCount = nColumn2 - nColumn1 + 1;
            if (nCount <= 1) {
                return;
            }
            // Key rows are offsets from nRow1. order[i] is the source column slot for target slot
            // i, computed before any row is rewritten.
            int[] order = SortOrder(nCount, delegate(int i, int k) { return GetValue(nRow1 + nKeyRows[k], nColumn1 + i); }, nKeyRows.Length);
            // Rows never created are skipped, so nothing is stored for them.
            for (int nRow = nRow1; nRow <= nRow2 && nRow < m_rows.Count; nRow++) {
                XRow row = m_rows[nRow];
                if (row == null) {
                    continue;
                }
                // Each row is copied out first, because Set overwrites the columns still to be
                // read.
                object[] values = new object[nCount];
                int[] styles = new int[nCount];
                for (int i = 0; i < nCount; i++) {
                    values[i] = row.GetValue(nColumn1 + i);
                    styles[i] = row.GetStyle(nColumn1 + i);
                }
                for (int i = 0; i < nCount; i++) {
                    row.Set(nColumn1 + i, values[order[i]], styles[order[i]]);
                }
            }
        }

        // sorts the rows [nRow1, nRow2] of the columns [nColumn1, nColumn2] by
        // the given key columns, verbatim over all columns (values and styles)
        public void SortRows(int nRow1, int nColumn1, int nRow2, int nColumn2, params int[] nKeyColumns) {
            int nRows = nRow2 - nRow1 + 1;
            if (nRows <= 1) {
                return;
            }
            // Key columns are offsets from nColumn1, so key 0 sorts by the block's first column.
            int[] order = SortOrder(nRows, delegate(int i, int k) { return GetValue(nRow1 + i, nColumn1 + nKeyColumns[k]); }, nKeyColumns.Length);
            int nCount = nColumn2 - nColumn1 + 1;
            object[,] values = new object[nRows, nCount];
            int[,] styles = new int[nRows, nCount];
            // The whole block is copied first because the target rows overlap the source rows.
            for (int i = 0; i < nRows; i++) {
                XRow row = GetRow(nRow1 + i);
                for (int nColumn = 0; nColumn < nCount; nColumn++) {
                    values[i, nColumn] = row != null ? row.GetValue(nColumn1 + nColumn) : null;
                    styles[i, nColumn] = row != null ? row.GetStyle(nColumn1 + nColumn) : -1;
                }
            }
            for (int i = 0; i < nRows; i++) {
                int nSource = order[i];
                // Target rows are created even when the content moved into them is empty.
                XRow row = GetOrAddRow(nRow1 + i);
                for (int nColumn = 0; nColumn < nCount; nColumn++) {
                    row.Set(nColumn1 + nColumn, values[nSource, nColumn], styles[nSource, nColumn]);
                }
            }
        }

        // keys: value of key k for slot i
        private static int[] SortOrder(int nCount, Func<int, int, object> key, int nKeys) {
            int[] order = new int[nCount];
            for (int i = 0; i < nCount; i++) {
                order[i] = i;
            }
            Array.Sort(order, delegate(int a, int b) {
                for (int k = 0; k < nKeys; k++) {
                    int c = CompareForSort(key(a, k), key(b, k));
                    if (c != 0) {
                        return c;
                    }
                }
                // Ties fall back to the original position, so equal keys keep their order even
                // though Array.Sort is not stable.
                return a.CompareTo(b);
            });
            return order;
        }

        // Excel sort order: numbers/dates < strings (case insensitive) < booleans;
        // empty values sort last
        public static int CompareForSort(object a, object b) {
            bool fEmpty1 = a == null || (a is string && ((string)a).Length == 0);
            bool fEmpty2 = b == null || (b is string && ((string)b).Length == 0);
            if (fEmpty1 || fEmpty2) {
                // Two empties compare equal; an empty value sorts after any non-empty one.
                return fEmpty1 == fEmpty2 ? 0 : (fEmpty1 ? 1 : -1);
            }
            int rank1 = SortRank(a);
            int rank2 = SortRank(b);
            // Values of different kinds are ordered by rank before their content is compared.
            if (rank1 != rank2) {
                return rank1.CompareTo(rank2);
            }
            switch (rank1) {
                // Dates compare as OLE Automation numbers, so they interleave with doubles.
                case 0: return ToNumber(a).CompareTo(ToNumber(b));
                // Strings and any other non-number, non-bool values such as XFormula compare as
                // text in the current culture.
                case 1: return System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(
                    Convert.ToString(a), Convert.ToString(b), System.Globalization.CompareOptions.IgnoreCase);
                default: return ((bool)a).CompareTo((bool)b);
            }
        }

        private static int SortRank(object value) {
            if (value is double || value is DateTime) {
                return 0;
            }
            return value is bool ? 2 : 1;
        }

        private static double ToNumber(object value) {
            // Only doubles and DateTimes reach here, because both rank 0.
            return value is DateTime ? ((DateTime)value).ToOADate() : (double)value;
        }

        private static void CheckColumn(int nColumn) {
            if (nColumn < 0 || nColumn >= MAX_COLUMNS) {
                throw new ArgumentOutOfRangeException("nColumn", nColumn, "column");
            }
        }

        private static object Normalize(object value) {
            // Types the sheet stores directly pass through unchanged.
            if (value is string || value is double || value is bool || value is DateTime || value is XFormula) {
                return value;
            }
            if (value is int || value is long || value is short || value is byte
                    || value is float || value is decimal || value is uint || value is ulong) {
                // Other numeric types become double, so an int 5 and a double 5.0 are stored
                // alike.
                return Convert.ToDouble(value);
            }
            // Anything else, such as a char or an enum, is stored as its ToString text.
            return value.ToString();
        }
    }
}
