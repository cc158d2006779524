/*
 * Writes a workbook model as an xlsx package, a zip of XML parts. A save to a path goes through a
 * temporary file that replaces the target only once it is complete. The stream overload writes
 * every worksheet first, filling a shared string table and a map of derived date styles. The
 * string and style parts come after the sheets because cell writing adds to both. The workbook
 * part, relationships, document properties and content types follow. Sheet numbers, relationship
 * ids and part names must agree across these parts, since each is built from the sheet's position
 * in the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// A native xlsx writer: the workbook model is written straight into the
    /// parts of the package.
    /// </summary>
    public static class XlsxWriter
    {
        /// <summary>
        /// Namespaces of the main spreadsheet schema, of r:id attributes and of package
        /// relationship parts.
        /// </summary>
        private const string NS_MAIN = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NS_REL = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NS_PKG_REL = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>Writes the workbook to <paramref name="strPath"/>.</summary>
        public static void Write(XWorkbook workbook, string strPath)
        {
            // The package is built beside the target so that a failed save never leaves a
            // truncated file at strPath.
            string strTemporary = strPath + ".tmp";
            try
            {
                // FileMode.Create truncates a temporary file left by an earlier failed save.
                using (FileStream file = new FileStream(strTemporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Write(workbook, file);
                }
            }
            catch
            {
                // A failed delete is ignored so that the original exception, not the cleanup one,
                // reaches the caller.
                try { File.Delete(strTemporary); }
                catch (Exception) { /* leave the half-written file, the caller reports it */ }
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }

            // Replace, not delete-then-move: the old file stays whole until the new
            // one is complete. Only a first save falls back to a move.
            if (File.Exists(strPath))
                File.Replace(strTemporary, strPath, null);
            else
                File.Move(strTemporary, strPath);
        }

        /// <summary>Date cells without a date style take this format.</summary>
        private const string DATE_FORMAT = "yyyy/mm/dd h:mm";

        /// <summary>
        /// Writes the package into a stream that the caller still owns; the stream stays open
        /// afterwards.
        /// </summary>
        public static void Write(XWorkbook workbook, Stream stream)
        {
            // The check runs before any zip entry is created, so an oversized workbook leaves the
            // stream untouched.
            if (workbook.IsOverExcelLimit)
                throw new InvalidOperationException("The workbook has more than " + 1048576 + " rows. Save it as tsv (XTextWriter).");

            // A package needs at least one sheet, so an empty model gains a Sheet1 here, and that
            // sheet stays in the workbook after the save.
            if (workbook.Sheets.Count == 0)
                workbook.AddSheet("Sheet1");

            // The shared string table spans all sheets; equal strings share one index.
            Dictionary<string, int> sharedIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            // The list position of a string is its shared-string index; sharedIndex maps each
            // string back to that position.
            List<string> sharedStrings = new List<string>();
            // Maps a cell's base style id to the style derived from it with DATE_FORMAT, so that
            // each base style is derived at most once per save.
            Dictionary<int, int> dateStyles = new Dictionary<int, int>();

            // The third argument leaves the stream open once the archive is disposed; the zip's
            // central directory is written on that dispose.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                for (int nSheet = 0; nSheet < workbook.Sheets.Count; nSheet++)
                {
                    // When ActiveSheet is not one of the sheets, no sheet is marked as the
                    // selected tab.
                    XSheet active = workbook.ActiveSheet ?? workbook.Sheets[0];
                    WriteSheet(zip, "xl/worksheets/sheet" + (nSheet + 1) + ".xml", workbook.Sheets[nSheet],
                        ReferenceEquals(workbook.Sheets[nSheet], active), sharedIndex, sharedStrings, dateStyles);
                }

                // Every string must be final before its index is written.
                WriteSharedStrings(zip, sharedStrings);
                // Styles come after every sheet because WriteCell may add derived date styles
                // while sheets are written.
                WriteBytes(zip, "xl/styles.xml", workbook.Styles.ToBytes());

                // The theme is written byte for byte as the workbook holds it.
                if (workbook.ThemeXml != null)
                    WriteBytes(zip, "xl/theme/theme1.xml", workbook.ThemeXml);

                // The workbook, its relationships and the content types all number the sheets from
                // 1 in list order, so they must all see the same sheet list.
                WriteWorkbook(zip, workbook);
                WriteWorkbookRels(zip, workbook);
                WriteDocProps(zip);
                WriteContentTypes(zip, workbook);
                WriteRootRels(zip);
            }
        }

        /// <summary>Custom property holding the version that saved the file.</summary>
        public const string CUSTOM_VERSION_NAME = "FAD Version";

        /// <summary>The product version with the build metadata after '+' dropped.</summary>
        internal static string ProductVersion()
        {
            // A null version becomes the empty string, which is then written as is.
            string strVersion = FADLogMasking.ProductVersion() ?? "";
            int nIdentifier = strVersion.IndexOf('+');
            // For example "2.4.1+abc123" gives "2.4.1"; a '+' at index 0, or no '+', leaves the
            // string whole.
            return nIdentifier > 0 ? strVersion.Substring(0, nIdentifier) : strVersion;
        }

        private static void WriteDocProps(ZipArchive zip)
        {
            string strVersion = ProductVersion();

            const string NS_APP = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
            const string NS_CUSTOM = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";

            // The application name and the version also go into the extended properties part.
            using (XmlWriter xml = CreateXml(zip, "docProps/app.xml"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("Properties", NS_APP);
                xml.WriteElementString("Application", NS_APP, "File Authority Designer " + strVersion);
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }

            using (XmlWriter xml = CreateXml(zip, "docProps/custom.xml"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("Properties", NS_CUSTOM);
                xml.WriteAttributeString("xmlns", "vt", null, "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes");
                xml.WriteStartElement("property", NS_CUSTOM);
                // The fixed fmtid is the standard format id for user-defined custom properties,
                // whose pid values start at 2.
                xml.WriteAttributeString("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}");
                xml.WriteAttributeString("pid", "2");
                xml.WriteAttributeString("name", CUSTOM_VERSION_NAME);
                xml.WriteElementString("lpwstr", "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes", strVersion);
                xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static XmlWriter CreateXml(ZipArchive zip, string strName)
        {
            // Fastest compression keeps the save quick on large sheets.
            ZipArchiveEntry entry = zip.CreateEntry(strName, CompressionLevel.Fastest);
            XmlWriterSettings settings = new XmlWriterSettings();
            // UTF-8 without a byte order mark.
            settings.Encoding = new UTF8Encoding(false);
            // Disposing the XmlWriter closes the entry stream too, which completes the zip entry.
            settings.CloseOutput = true;
            return XmlWriter.Create(entry.Open(), settings);
        }

        private static void WriteBytes(ZipArchive zip, string strName, byte[] bytes)
        {
            using (Stream stream = zip.CreateEntry(strName, CompressionLevel.Fastest).Open())
            {
                // The bytes are copied unchanged, with no XML parsing or rewriting.
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Writes one worksheet part in schema order: views, format, columns, cell data,
        /// autofilter, hyperlinks. IsActive marks the selected tab. The shared tables are passed in
        /// and filled across every sheet of the save.
        /// </summary>
        private static void WriteSheet(ZipArchive zip, string strName, XSheet sheet, bool IsActive,
            Dictionary<string, int> sharedIndex, List<string> sharedStrings, Dictionary<int, int> dateStyles)
        {
            XStyles styles = sheet.Workbook.Styles;
            using (XmlWriter xml = CreateXml(zip, strName))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("worksheet", NS_MAIN);
                xml.WriteAttributeString("xmlns", "r", null, NS_REL);

                // The active sheet is marked as the selected tab of its view.
                xml.WriteStartElement("sheetViews", NS_MAIN);
                xml.WriteStartElement("sheetView", NS_MAIN);
                // Only the active sheet gets tabSelected, so exactly one tab is selected when
                // ActiveSheet is in the list.
                if (IsActive)
                    xml.WriteAttributeString("tabSelected", "1");
                xml.WriteAttributeString("workbookViewId", "0");
                if (sheet.FreezeRows > 0 || sheet.FreezeColumns > 0)
                {
                    xml.WriteStartElement("pane", NS_MAIN);
                    if (sheet.FreezeColumns > 0)
                        xml.WriteAttributeString("xSplit", sheet.FreezeColumns.ToString(CultureInfo.InvariantCulture));
                    if (sheet.FreezeRows > 0)
                        xml.WriteAttributeString("ySplit", sheet.FreezeRows.ToString(CultureInfo.InvariantCulture));
                    // The freeze counts give the first scrolling cell: the row index equal to
                    // FreezeRows and the column index equal to FreezeColumns.
                    xml.WriteAttributeString("topLeftCell", XlsxRef.Cell(sheet.FreezeRows, sheet.FreezeColumns));
                    // The pane that scrolls: with both counts set it is bottomRight; with
                    // FreezeRows=2 and FreezeColumns=0 it is bottomLeft; with only columns frozen
                    // it is topRight.
                    string strActive = sheet.FreezeRows > 0 && sheet.FreezeColumns > 0 ? "bottomRight"
                        : sheet.FreezeRows > 0 ? "bottomLeft" : "topRight";
                    xml.WriteAttributeString("activePane", strActive);
                    xml.WriteAttributeString("state", "frozen");
                    xml.WriteEndElement();
                    xml.WriteStartElement("selection", NS_MAIN);
                    xml.WriteAttributeString("pane", strActive);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();

                // The sheet's default row height is written with the invariant culture, so it
                // keeps a '.' decimal point.
                xml.WriteStartElement("sheetFormatPr", NS_MAIN);
                xml.WriteAttributeString("defaultRowHeight", sheet.DefaultRowHeight.ToString(CultureInfo.InvariantCulture));
                xml.WriteEndElement();

                if (sheet.Columns.Count > 0)
                {
                    List<XColumn> columns = new List<XColumn>(sheet.Columns);
                    // The col elements must be in ascending order, so a sorted copy is taken and
                    // the model's own list is left in its order.
                    columns.Sort(delegate(XColumn a, XColumn b) { return a.Min.CompareTo(b.Min); });

                    xml.WriteStartElement("cols", NS_MAIN);
                    foreach (XColumn column in columns)
                    {
                        xml.WriteStartElement("col", NS_MAIN);
                        // Column indexes are 0-based in the model and 1-based in the file: Min 0
                        // and Max 2 are written as min 1 and max 3.
                        xml.WriteAttributeString("min", (column.Min + 1).ToString(CultureInfo.InvariantCulture));
                        xml.WriteAttributeString("max", (column.Max + 1).ToString(CultureInfo.InvariantCulture));
                        xml.WriteAttributeString("width", column.Width.ToString(CultureInfo.InvariantCulture));
                        if (column.Style >= 0)
                            xml.WriteAttributeString("style", column.Style.ToString(CultureInfo.InvariantCulture));
                        if (column.Hidden)
                            xml.WriteAttributeString("hidden", "1");
                        // Every col gets customWidth, so the model's width is used as is.
                        xml.WriteAttributeString("customWidth", "1");
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                // Cells without a style of their own fall back to the row's style,
                // then to the column's.
                int[] columnStyles = new int[16384];
                for (int nColumn = 0; nColumn < columnStyles.Length; nColumn++)
                    columnStyles[nColumn] = 0;
                // Where col ranges overlap, the later range in sheet.Columns wins; indexes past
                // the last column are skipped, and a negative style is stored as 0.
                foreach (XColumn column in sheet.Columns)
                    for (int nColumn = column.Min; nColumn <= column.Max && nColumn < columnStyles.Length; nColumn++)
                        columnStyles[nColumn] = Math.Max(column.Style, 0);

                xml.WriteStartElement("sheetData", NS_MAIN);
                for (int nRow = 0; nRow < sheet.RowCount; nRow++)
                {
                    XRow row = sheet.GetRow(nRow);
                    // A row with no cells, no height and no style adds nothing, so it is left out.
                    if (row == null || (row.Count == 0 && row.Height < 0 && row.Style < 0))
                        continue;

                    // The 1-based row reference never changes within a row.
                    string strReference = (nRow + 1).ToString(CultureInfo.InvariantCulture);
                    xml.WriteStartElement("row", NS_MAIN);
                    xml.WriteAttributeString("r", strReference);
                    // customFormat makes the row style apply to the row's empty cells as well.
                    if (row.Style >= 0)
                    {
                        xml.WriteAttributeString("s", row.Style.ToString(CultureInfo.InvariantCulture));
                        xml.WriteAttributeString("customFormat", "1");
                    }
                    if (row.Height >= 0)
                    {
                        xml.WriteAttributeString("ht", row.Height.ToString(CultureInfo.InvariantCulture));
                        xml.WriteAttributeString("customHeight", "1");
                    }

                    for (int nCell = 0; nCell < row.Count; nCell++)
                    {
                        int nColumn = row.ColumnAt(nCell);
                        int nStyle = row.StyleAt(nCell);
                        // For example, a cell with style -1 in a row with style 5 is written with
                        // 5; if the row style is also -1 and its column has style 3, it gets 3.
                        if (nStyle < 0)
                            nStyle = row.Style >= 0 ? row.Style : columnStyles[nColumn];
                        WriteCell(xml, strReference, nColumn, row.ValueAt(nCell), nStyle, styles,
                            sharedIndex, sharedStrings, dateStyles);
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();

                // After sheetData, in the schema's order.
                if (sheet.AutoFilter != null)
                {
                    xml.WriteStartElement("autoFilter", NS_MAIN);
                    // autoFilter comes after sheetData and before hyperlinks, as the schema orders
                    // them.
                    xml.WriteAttributeString("ref", sheet.AutoFilter.Address);
                    xml.WriteEndElement();
                }

                if (sheet.Hyperlinks.Count > 0)
                {
                    xml.WriteStartElement("hyperlinks", NS_MAIN);
                    foreach (XHyperlink link in sheet.Hyperlinks)
                    {
                        xml.WriteStartElement("hyperlink", NS_MAIN);
                        // The link uses a location within the workbook rather than an r:id, so no
                        // relationship part is needed for it; the location text is also shown as
                        // the display text.
                        xml.WriteAttributeString("ref", XlsxRef.Cell(link.Row, link.Column));
                        xml.WriteAttributeString("location", link.Location);
                        xml.WriteAttributeString("display", link.Location);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static string[] s_columnNames = null;

        // Style ids repeat on nearly every cell, so their text is cached; the
        // 100 000 bound caps the memory it may take.
        private static readonly Dictionary<int, string> s_numbers = new Dictionary<int, string>();

        private static string ColumnName(int nColumn)
        {
            // The array is shared by every save; two threads may both fill it, but a reader only
            // ever sees it when it is complete.
            string[] names = s_columnNames;
            if (names == null)
            {
                // All column names computed once: the cell reference is built for
                // every cell written. The array is published only when filled.
                names = new string[16384];
                for (int nIndex = 0; nIndex < names.Length; nIndex++)
                    names[nIndex] = XlsxRef.Column(nIndex);
                s_columnNames = names;
            }
            // nColumn must be in 0..16383, since there is no name past the last column.
            return names[nColumn];
        }

        private static string NumberText(int n)
        {
            // The cache is static and shared by every save, so it is read and filled under a lock.
            lock (s_numbers)
            {
                string str;
                if (s_numbers.TryGetValue(n, out str))
                    return str;
                str = n.ToString(CultureInfo.InvariantCulture);
                // When the cache is full, ids are still formatted but no longer stored.
                if (s_numbers.Count < 100000)
                    s_numbers[n] = str;
                return str;
            }
        }

        private static string DoubleText(double value)
        {
            // Whole numbers below 1e15 are written with no decimals, so 3.0 gives "3". Other
            // values use the round-trip "R" format, so 0.1 gives "0.1" and 1e15 gives "1E+15".
            if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
                return ((long)value).ToString(CultureInfo.InvariantCulture);
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void WriteCell(XmlWriter xml, string strRow, int nColumn, object value, int nStyle,
            XStyles styles, Dictionary<string, int> sharedIndex, List<string> sharedStrings, Dictionary<int, int> dateStyles)
        {
            // A date needs a date number format, or Excel shows the bare serial number.
            if (value is DateTime)
            {
                if (nStyle < 0 || !styles.IsDateFormat(nStyle))
                {
                    // A negative style is treated as base style 0 before the date format is
                    // derived.
                    int nSerial = Math.Max(nStyle, 0);
                    int dateStyle;
                    if (!dateStyles.TryGetValue(nSerial, out dateStyle))
                    {
                        // Derive adds a style to the workbook's styles, which are written only
                        // after all the sheets.
                        dateStyle = styles.Derive(nSerial, new XStyleChange { NumberFormat = DATE_FORMAT });
                        dateStyles.Add(nSerial, dateStyle);
                    }
                    nStyle = dateStyle;
                }
            }

            xml.WriteStartElement("c", NS_MAIN);
            xml.WriteStartAttribute("r");
            // The reference is the column name followed by the 1-based row, so column 2 in row
            // text "7" gives "C7".
            xml.WriteString(ColumnName(nColumn));
            xml.WriteString(strRow);
            xml.WriteEndAttribute();
            // Style 0 is the default, so it is left out of the cell.
            if (nStyle > 0)
                xml.WriteAttributeString("s", NumberText(nStyle));

            if (value != null)
            {
                if (value is string)
                {
                    string str = (string)value;
                    int index;
                    // The first time a string is seen, it gets the next index, in order of first
                    // use across all sheets.
                    if (!sharedIndex.TryGetValue(str, out index))
                    {
                        index = sharedStrings.Count;
                        sharedStrings.Add(str);
                        sharedIndex.Add(str, index);
                    }
                    xml.WriteAttributeString("t", "s");
                    xml.WriteElementString("v", NS_MAIN, index.ToString(CultureInfo.InvariantCulture));
                }
                else if (value is double)
                {
                    xml.WriteElementString("v", NS_MAIN, DoubleText((double)value));
                }
                else if (value is bool)
                {
                    xml.WriteAttributeString("t", "b");
                    xml.WriteElementString("v", NS_MAIN, ((bool)value) ? "1" : "0");
                }
                else if (value is DateTime)
                {
                    // A date is written as its OLE Automation serial, a day count with the time as
                    // a fraction.
                    xml.WriteElementString("v", NS_MAIN, DoubleText(((DateTime)value).ToOADate()));
                }
                else if (value is XFormula)
                {
                    // A formula with a string result and no cached value.
                    xml.WriteAttributeString("t", "str");
                    // Marked as a string result and written without a cached value, so whatever
                    // opens the file must calculate it.
                    xml.WriteElementString("f", NS_MAIN, ((XFormula)value).Text);
                }
            }
            xml.WriteEndElement();
        }

        private static void WriteSharedStrings(ZipArchive zip, List<string> sharedStrings)
        {
            using (XmlWriter xml = CreateXml(zip, "xl/sharedStrings.xml"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("sst", NS_MAIN);
                // Each entry is distinct, so the count and the unique count are the same number
                // here.
                xml.WriteAttributeString("count", sharedStrings.Count.ToString(CultureInfo.InvariantCulture));
                xml.WriteAttributeString("uniqueCount", sharedStrings.Count.ToString(CultureInfo.InvariantCulture));
                foreach (string str in sharedStrings)
                {
                    xml.WriteStartElement("si", NS_MAIN);
                    xml.WriteStartElement("t", NS_MAIN);
                    // Leading or trailing whitespace is kept only with xml:space="preserve";
                    // otherwise readers may trim it.
                    if (str.Length > 0 && (char.IsWhiteSpace(str[0]) || char.IsWhiteSpace(str[str.Length - 1])))
                        xml.WriteAttributeString("xml", "space", null, "preserve");
                    // Characters that XML 1.0 cannot hold would make XmlWriter throw, so they are
                    // dropped first.
                    xml.WriteString(RemoveInvalidXmlChars(str));
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        /// <summary>Valid XML 1.0 characters only: tabs, newlines and ordinary text.</summary>
        private static string RemoveInvalidXmlChars(string str)
        {
            // No builder is made until the first invalid character, so a clean string comes back
            // as the same instance.
            StringBuilder builder = null;
            for (int nIndex = 0; nIndex < str.Length; nIndex++)
            {
                char ch = str[nIndex];
                // Surrogate halves are let through one by one, so a valid pair stays as it was.
                bool IsValid = ch == '\t' || ch == '\n' || ch == '\r' ||
                               (ch >= ' ' && ch <= '\uD7FF') ||
                               (ch >= '\uE000' && ch <= '\uFFFD') ||
                               char.IsSurrogate(ch);
                if (!IsValid)
                {
                    // The builder starts with the valid prefix before the first invalid character;
                    // later valid characters are appended and invalid ones are skipped.
                    if (builder == null)
                        builder = new StringBuilder(str, 0, nIndex, str.Length);
                }
                else if (builder != null)
                {
                    builder.Append(ch);
                }
            }
            return builder == null ? str : builder.ToString();
        }

        private static void WriteWorkbook(ZipArchive zip, XWorkbook workbook)
        {
            using (XmlWriter xml = CreateXml(zip, "xl/workbook.xml"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("workbook", NS_MAIN);
                xml.WriteAttributeString("xmlns", "r", null, NS_REL);

                xml.WriteStartElement("bookViews", NS_MAIN);
                xml.WriteStartElement("workbookView", NS_MAIN);
                // The sheet the workbook opens on, as an index into the sheets.
                int nActive = workbook.ActiveSheet != null ? workbook.Sheets.IndexOf(workbook.ActiveSheet) : 0;
                // activeTab is written only for an index above 0; an ActiveSheet that is not in
                // the list gives -1, which also leaves it out.
                if (nActive > 0)
                    xml.WriteAttributeString("activeTab", nActive.ToString(CultureInfo.InvariantCulture));
                xml.WriteEndElement();
                xml.WriteEndElement();

                xml.WriteStartElement("sheets", NS_MAIN);
                for (int nSheet = 0; nSheet < workbook.Sheets.Count; nSheet++)
                {
                    xml.WriteStartElement("sheet", NS_MAIN);
                    xml.WriteAttributeString("name", workbook.Sheets[nSheet].Name);
                    xml.WriteAttributeString("sheetId", (nSheet + 1).ToString(CultureInfo.InvariantCulture));
                    // This id must match the sheet's relationship in workbook.xml.rels, where
                    // sheet n is "rId" + n.
                    xml.WriteAttributeString("id", NS_REL, "rId" + (nSheet + 1));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();

                // Every autofilter gets its hidden _FilterDatabase name.
                bool DefinedOpen = true;
                // DefinedOpen stays true until the first sheet with an autofilter opens
                // definedNames, so a workbook without filters writes no such element.
                for (int nSheet = 0; nSheet < workbook.Sheets.Count; nSheet++)
                {
                    XSheet sheet = workbook.Sheets[nSheet];
                    if (sheet.AutoFilter == null) continue;
                    if (DefinedOpen)
                    {
                        xml.WriteStartElement("definedNames", NS_MAIN);
                        DefinedOpen = false;
                    }
                    XRange range = sheet.AutoFilter;
                    xml.WriteStartElement("definedName", NS_MAIN);
                    xml.WriteAttributeString("name", "_xlnm._FilterDatabase");
                    xml.WriteAttributeString("localSheetId", nSheet.ToString(CultureInfo.InvariantCulture));
                    xml.WriteAttributeString("hidden", "1");
                    // A quote in the sheet name is doubled inside the quoted name, so Q'1 gives
                    // 'Q''1'! followed by the absolute range.
                    xml.WriteString("'" + sheet.Name.Replace("'", "''") + "'!" + AbsoluteRef(range));
                    xml.WriteEndElement();
                }
                // The element is closed only if it was opened.
                if (!DefinedOpen) xml.WriteEndElement();
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static string AbsoluteRef(XRange range)
        {
            // Rows are 0-based in the range and 1-based in the text: Row1 0 and Row2 9 become $1
            // and $10.
            return "$" + XlsxRef.Column(range.Column1) + "$" + (range.Row1 + 1)
                + ":$" + XlsxRef.Column(range.Column2) + "$" + (range.Row2 + 1);
        }

        private static void WriteWorkbookRels(ZipArchive zip, XWorkbook workbook)
        {
            using (XmlWriter xml = CreateXml(zip, "xl/_rels/workbook.xml.rels"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("Relationships", NS_PKG_REL);
                // Sheets take rId1 to rIdN, and then styles, shared strings and the theme follow.
                // With two sheets, styles is rId3, shared strings rId4 and the theme rId5.
                for (int nSheet = 1; nSheet <= workbook.Sheets.Count; nSheet++)
                    WriteRelationship(xml, "rId" + nSheet, NS_REL + "/worksheet", "worksheets/sheet" + nSheet + ".xml");
                int nRelationship = workbook.Sheets.Count;
                WriteRelationship(xml, "rId" + ++nRelationship, NS_REL + "/styles", "styles.xml");
                WriteRelationship(xml, "rId" + ++nRelationship, NS_REL + "/sharedStrings", "sharedStrings.xml");
                // The theme relationship is added only when the theme part was written, matching
                // the check in Write.
                if (workbook.ThemeXml != null)
                    WriteRelationship(xml, "rId" + ++nRelationship, NS_REL + "/theme", "theme/theme1.xml");
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static void WriteRootRels(ZipArchive zip)
        {
            // The package root points to the workbook and to the two property parts written by
            // WriteDocProps.
            const string NS_DOC_PROPS = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            using (XmlWriter xml = CreateXml(zip, "_rels/.rels"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("Relationships", NS_PKG_REL);
                WriteRelationship(xml, "rId1", NS_DOC_PROPS + "/officeDocument", "xl/workbook.xml");
                WriteRelationship(xml, "rId2", NS_DOC_PROPS + "/extended-properties", "docProps/app.xml");
                WriteRelationship(xml, "rId3", NS_DOC_PROPS + "/custom-properties", "docProps/custom.xml");
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static void WriteRelationship(XmlWriter xml, string strId, string strType, string strTarget)
        {
            xml.WriteStartElement("Relationship", NS_PKG_REL);
            xml.WriteAttributeString("Id", strId);
            xml.WriteAttributeString("Type", strType);
            xml.WriteAttributeString("Target", strTarget);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Every part written in Write needs a content type: parts ending in rels or xml get a
        /// default type, and the workbook, sheets, styles, strings, theme and properties each get
        /// an override.
        /// </summary>
        private static void WriteContentTypes(ZipArchive zip, XWorkbook workbook)
        {
            const string NS = "http://schemas.openxmlformats.org/package/2006/content-types";
            using (XmlWriter xml = CreateXml(zip, "[Content_Types].xml"))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("Types", NS);
                WriteDefault(xml, NS, "rels", "application/vnd.openxmlformats-package.relationships+xml");
                WriteDefault(xml, NS, "xml", "application/xml");
                WriteOverride(xml, NS, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                for (int nSheet = 1; nSheet <= workbook.Sheets.Count; nSheet++)
                    WriteOverride(xml, NS, "/xl/worksheets/sheet" + nSheet + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                WriteOverride(xml, NS, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
                WriteOverride(xml, NS, "/xl/sharedStrings.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
                // The override is listed only when the theme part exists, the same condition as in
                // Write and WriteWorkbookRels.
                if (workbook.ThemeXml != null)
                    WriteOverride(xml, NS, "/xl/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml");
                WriteOverride(xml, NS, "/docProps/app.xml", "application/vnd.openxmlformats-officedocument.extended-properties+xml");
                WriteOverride(xml, NS, "/docProps/custom.xml", "application/vnd.openxmlformats-officedocument.custom-properties+xml");
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        private static void WriteDefault(XmlWriter xml, string ns, string strExtension, string strType)
        {
            xml.WriteStartElement("Default", ns);
            xml.WriteAttributeString("Extension", strExtension);
            xml.WriteAttributeString("ContentType", strType);
            xml.WriteEndElement();
        }

        private static void WriteOverride(XmlWriter xml, string ns, string strPart, string strType)
        {
            xml.WriteStartElement("Override", ns);
            xml.WriteAttributeString("PartName", strPart);
            xml.WriteAttributeString("ContentType", strType);
            xml.WriteEndElement();
        }
    }
}
