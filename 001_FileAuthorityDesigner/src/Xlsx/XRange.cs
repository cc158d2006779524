/*
 * Addresses an inclusive rectangle of cells on a sheet and reads and writes values, formulas and
 * styles through that sheet. Value returns a single object for one cell and a two-dimensional
 * array otherwise. Writes either spread one value over every cell or copy a 2-D array position by
 * position. Styling properties fill an XStyleChange and pass it to ChangeStyle, which asks the
 * workbook styles for a derived style index per cell. XFont, XInterior and XBorder are thin
 * wrappers that route their setters to the same ChangeStyle.
 */
using System;
using System.Drawing;

namespace FileAuthorityDesigner.Xlsx {
    public sealed class XRange {
        /// <summary>
        /// Added to the width on write and subtracted on read, so ColumnWidth round-trips; e.g.
        /// setting 10 stores 10.8125.
        /// </summary>
        public const double COLUMN_WIDTH_PADDING = 0.8125;

        public readonly XSheet Sheet;
        public readonly int Row1;
        public readonly int Column1;
        public readonly int Row2;
        public readonly int Column2;

        public XRange(XSheet sheet, int nRow1, int nColumn1, int nRow2, int nColumn2) {
            Sheet = sheet;
            Row1 = nRow1;
            Column1 = nColumn1;
            Row2 = nRow2;
            Column2 = nColumn2;
        }

        public int Row {
            get { return Row1; }
        }

        public int Column {
            get { return Column1; }
        }

        public object Value {
            get {
                if (Row1 == Row2 && Column1 == Column2) {
                    return Sheet.GetValue(Row1, Column1);
                }
                // Only stored cells inside the column bounds are copied, found by walking each
                // row's sparse cells; every other slot stays null.
                object[,] result = new object[Row2 - Row1 + 1, Column2 - Column1 + 1];
                for (int nRow = Row1; nRow <= Row2; nRow++) {
                    XRow row = Sheet.GetRow(nRow);
                    if (row == null) {
                        continue;
                    }
                    for (int i = 0; i < row.Count; i++) {
                        int nColumn = row.ColumnAt(i);
                        if (Column1 <= nColumn && nColumn <= Column2) {
                            result[nRow - Row1, nColumn - Column1] = row.ValueAt(i);
                        }
                    }
                }
                return result;
            }
            set {
                Array array = value as Array;
                // Array indices are taken relative to the array's lower bounds. Range cells beyond
                // the array's size are written null, so a 2x2 array put into a 3x3 range clears
                // the last row and column.
                if (array != null && array.Rank == 2) {
                    int nRows = array.GetLength(0);
                    int nColumns = array.GetLength(1);
                    int nRowBase = array.GetLowerBound(0);
                    int nColumnBase = array.GetLowerBound(1);
                    for (int nRow = Row1; nRow <= Row2; nRow++) {
                        for (int nColumn = Column1; nColumn <= Column2; nColumn++) {
                            int i = nRow - Row1;
                            int k = nColumn - Column1;
                            Sheet.SetValue(nRow, nColumn, i < nRows && k < nColumns ? array.GetValue(nRowBase + i, nColumnBase + k) : null);
                        }
                    }
                } else {
                    for (int nRow = Row1; nRow <= Row2; nRow++) {
                        for (int nColumn = Column1; nColumn <= Column2; nColumn++) {
                            // The same object, including null, goes to every cell; null clears the
                            // values.
                            Sheet.SetValue(nRow, nColumn, value);
                        }
                    }
                }
            }
        }

        public int RowCount {
            get { return Row2 - Row1 + 1; }
        }

        public int ColumnCount {
            get { return Column2 - Column1 + 1; }
        }

        // number format of the range
        public string NumberFormat {
            set {
                ChangeStyle(new XStyleChange { NumberFormat = value });
            }
        }

        // the cell's formula text (with the leading '='), or its value if
        // it is not a formula
        public string Formula {
            get {
                object value = Value;
                // Non-formula values go through Convert.ToString, so an empty cell gives an empty
                // string.
                return value is XFormula ? value.ToString() : Convert.ToString(value);
            }
            set {
                // The XFormula constructor drops a leading '=', so "=A1" and "A1" store the same
                // formula.
                Value = new XFormula(value);
            }
        }

        // A1 reference of the range
        public string Address {
            get {
                string strAddress = XlsxRef.Cell(Row1, Column1);
                if (Row1 != Row2 || Column1 != Column2) {
                    // e.g. rows 0..2 and columns 0..1 give "A1:B3".
                    strAddress = strAddress + ":" + XlsxRef.Cell(Row2, Column2);
                }
                return strAddress;
            }
        }

        public void ChangeStyle(XStyleChange change) {
            XStyles styles = Sheet.Workbook.Styles;
            for (int nRow = Row1; nRow <= Row2; nRow++) {
                for (int nColumn = Column1; nColumn <= Column2; nColumn++) {
                    // Derives from the effective style (cell, then row, then column), so untouched
                    // facets keep their inherited value. Afterwards every cell in the range holds
                    // its own style, so EntireRow writes 16384 cells per row.
                    Sheet.SetStyle(nRow, nColumn, styles.Derive(Sheet.GetStyle(nRow, nColumn), change));
                }
            }
        }

        public bool Bold {
            get {
                // Reads only the top-left cell.
                return Sheet.Workbook.Styles.IsBold(Sheet.GetStyle(Row1, Column1));
            }
            set {
                ChangeStyle(new XStyleChange { Bold = value });
            }
        }

        // single-cell relative range (nRow/nColumn are relative to Row1/Column1)
        public XRange this[int nRow, int nColumn] {
            // Offsets are added to the range origin, so [0,0] is this range's top-left cell.
            get { return new XRange(Sheet, Row1 + nRow, Column1 + nColumn, Row1 + nRow, Column1 + nColumn); }
        }

        public XRange this[int nRow1, int nColumn1, int nRow2, int nColumn2] {
            get { return new XRange(Sheet, Row1 + nRow1, Column1 + nColumn1, Row1 + nRow2, Column1 + nColumn2); }
        }

        // range-wide styling facets
        public XFont Font {
            get { return new XFont(this); }
        }

        public XInterior Interior {
            get { return new XInterior(this); }
        }

        public XHAlign HorizontalAlignment {
            set {
                ChangeStyle(new XStyleChange { HorizontalAlignment = XStyleChange.AlignmentName(value) });
            }
        }

        // border of a range side
        public XBorder this[XBordersIndex index] {
            // XBorder keeps only the range; its setters change the bottom border whatever index is
            // passed.
            get { return new XBorder(this, index); }
        }

        public XBorders Borders {
            get { return new XBorders(this); }
        }

        // column width in characters (stored width minus the padding)
        public double ColumnWidth {
            get {
                XColumn column = Sheet.FindColumn(Column1);
                // Only the first column's definition is read; without one, 8.43 is returned.
                return column != null ? column.Width - COLUMN_WIDTH_PADDING : 8.43;
            }
            set {
                // Sets each column in the span, splitting any existing definitions at the span's
                // edges.
                Sheet.SetColumnWidth(Column1, Column2, value + COLUMN_WIDTH_PADDING);
            }
        }

        public XRange EntireRow {
            // Keeps this range's rows and spans columns 0 through MAX_COLUMNS - 1.
            get { return new XRange(Sheet, Row1, 0, Row2, XSheet.MAX_COLUMNS - 1); }
        }

        public void ClearContents() {
            Sheet.ClearContents(Row1, Column1, Row2, Column2);
        }

        public void AutoFilter() {
            // Stores this range object itself; InsertColumns later replaces it with a shifted
            // copy.
            Sheet.AutoFilter = this;
        }
    }

    // styling mapped onto the single retained font/fill over the whole range
    public sealed class XFont {
        private readonly XRange m_range;

        internal XFont(XRange range) {
            m_range = range;
        }

        public bool Bold {
            get { return m_range.Bold; }
            set { m_range.Bold = value; }
        }

        public Color Color {
            set { m_range.ChangeStyle(new XStyleChange { FontColor = value }); }
        }

        public double Size {
            set { m_range.ChangeStyle(new XStyleChange { FontSize = value }); }
        }

        public XUnderline Underline {
            // Any value other than Single turns underline off.
            set { m_range.ChangeStyle(new XStyleChange { Underline = value == XUnderline.Single }); }
        }
    }

    public sealed class XInterior {
        private readonly XRange m_range;

        internal XInterior(XRange range) {
            m_range = range;
        }

        public Color Color {
            set { m_range.ChangeStyle(new XStyleChange { FillColor = value }); }
        }
    }

    public sealed class XBorders {
        private readonly XRange m_range;

        internal XBorders(XRange range) {
            m_range = range;
        }

        public XBorder this[XBordersIndex index] {
            get { return new XBorder(m_range, index); }
        }
    }

    public sealed class XBorder {
        private readonly XRange m_range;

        internal XBorder(XRange range, XBordersIndex index) {
            m_range = range;
        }

        public XLineStyle LineStyle {
            // None writes an empty border string; every other line style writes "thin".
            set { m_range.ChangeStyle(new XStyleChange { BorderBottom = value == XLineStyle.None ? "" : "thin" }); }
        }

        public Color Color {
            set { m_range.ChangeStyle(new XStyleChange { BorderBottomColor = value }); }
        }

        public XBorderWeight Weight {
            set {
                // Thick and Medium map to their own names, and every other weight maps to "thin".
                m_range.ChangeStyle(new XStyleChange {
                    BorderBottom = value == XBorderWeight.Thick ? "thick" : value == XBorderWeight.Medium ? "medium" : "thin"
                });
            }
        }
    }
}
