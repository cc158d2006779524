/*
 * Builds a new sheet in the source workbook that inverts the source authority sheet: for each
 * account column it lists the source rows recorded for that account that hold a permission. The
 * dictionary maps a source column to the source rows to read. The account text comes from row 7 of
 * that column and is split at the first ';' into account and display name. Entries are sorted by
 * that raw text, ignoring case. Each output row copies the path, the type, the permission text and
 * the grant label, and ends with a link back to its source row. Output stops at nRowMax, which the
 * returned Result reports.
 */
using System;
using System.Collections.Generic;

namespace FileAuthorityDesigner.Core
{
    public static class ReverseLookupSheet
    {
        /// <summary>
        /// Fixed layout: title, truncation message, note, then headers at row 3, so data starts at
        /// row 4 and the No column shows nRow - ROW_HEADER (the first data row shows 1).
        /// </summary>
        private const int ROW_TITLE = 0;
        private const int ROW_MESSAGE = 1;
        private const int ROW_NOTE = 2;
        private const int ROW_HEADER = 3;

        /// <summary>
        /// Zero-based output columns. COL_COUNT must equal the length of both s_headerMessages and
        /// col_width, because both are indexed from 0 to COL_COUNT - 1.
        /// </summary>
        private const int COL_NO = 0;
        private const int COL_ACCOUNT = 1;
        private const int COL_DISPLAYNAME = 2;
        private const int COL_DEPARTMENT = 3;
        private const int COL_FULLPATH = 4;
        private const int COL_TYPE = 5;
        private const int COL_PERMISSION = 6;
        private const int COL_GRANT = 7;
        private const int COL_DENY = 8;
        private const int COL_FADROW = 9;
        private const int COL_COUNT = 10;

        /// <summary>
        /// Message ids for the header texts in COL_* order: entry i labels column i.
        /// </summary>
        private static readonly int[] s_headerMessages =
        {
            10095,
            10096,
            10097,
            10376,
            10098,
            10099,
            10100,
            10101,
            10102,
            10103,
        };

        private static readonly System.Drawing.Color HeaderBack = OutputColors.Header;

        /// <summary>
        /// Sheet is the new sheet, IsTruncated is set when the row limit cut output short, and
        /// RowMax echoes the limit passed in.
        /// </summary>
        public class Result
        {
            public Xlsx.XSheet Sheet;
            public bool IsTruncated;
            public int RowMax;
        }

        /// <summary>
        /// Build a reverse lookup sheet.
        /// </summary>
        /// <param name="departmentOf">Resolves a department for an account; NULL or an empty result gives a blank cell</param>
        public static Result Write(
            Xlsx.XSheet wsFAD,
            Dictionary<int, SortedSet<int>> dicReverseLookup,
            bool IsInherited,
            int nRowMax,
            Func<string, string> departmentOf = null)
        {
            Result result = new Result();
            result.RowMax = nRowMax;

            Xlsx.XSheet sheet = wsFAD.Workbook.AddSheet(Xlsx.XlsxTemplate.FixSheetName(
                wsFAD.Workbook, Lib.Messages.Message(10091)));
            result.Sheet = sheet;

            // Title and note, depending on inheritance
            sheet.Cells[ROW_TITLE, COL_NO].Value = Lib.Messages.Message(
                IsInherited ? 10111 : 10092);
            sheet.Cells[ROW_TITLE, COL_NO].Font.Bold = true;
            sheet.Cells[ROW_NOTE, COL_NO].Value = Lib.Messages.Message(
                IsInherited ? 10112 : 10109);

            // Headers
            for (int i = 0; i < COL_COUNT; i++)
            {
                Xlsx.XRange r = sheet.Cells[ROW_HEADER, i];
                r.Value = Lib.Messages.Message(s_headerMessages[i]);
                r.Font.Bold = true;
                r.Font.Color = System.Drawing.Color.White;
                r.Interior.Color = HeaderBack;
                r.HorizontalAlignment = Xlsx.XHAlign.Center;
            }

            // Sort by account (the cell value still carries the "account;name" form)
            List<KeyValuePair<string, int>> list =
                new List<KeyValuePair<string, int>>();
            // Collects (row-7 text, column) pairs; a column whose row-7 cell is null is dropped,
            // so none of its rows are listed.
            foreach (int nKey in dicReverseLookup.Keys)
            {
                object v = wsFAD.Cells[7, nKey].Value;
                if (v == null)
                {
                    continue;
                }
                list.Add(new KeyValuePair<string, int>(v.ToString(), nKey));
            }
            // Compares the whole "account;name" text ordinally, ignoring case, so "alice;X" sorts
            // before "Bob;Y"; List.Sort is unstable, so columns with equal text have no fixed
            // order.
            list.Sort(delegate (
                KeyValuePair<string, int> a,
                KeyValuePair<string, int> b)
            {
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });

            // Sheet name -> link to the authority cell from the last column
            string strSheetQuote = "'" + wsFAD.Name.Replace("'", "''").Replace("\"", "\"\"") + "'!";

            // nRow is both the next output row and the value tested against nRowMax, so the limit
            // counts sheet rows including the four top rows: nRowMax 10 allows rows 4 to 9, six
            // entries.
            int nRow = ROW_HEADER + 1;
            bool isTruncated = false;
            foreach (KeyValuePair<string, int> kv in list)
            {
                string account = kv.Key;
                string displayName = "";
                int nSplit = account.IndexOf(";");
                if (nSplit >= 0)
                {
                    displayName = account.Substring(nSplit + 1);
                    account = account.Substring(0, nSplit);
                }

                // Resolved lazily once per account and reused for all of its rows; a null lookup
                // is cached as "", so departmentOf is not called again for that account.
                string department = null;

                // The rows come from a SortedSet, so each account's entries follow ascending
                // source-row order.
                foreach (int nRowEntry in dicReverseLookup[kv.Value])
                {
                    // Permission text sits at (source row, account column); empty cells are
                    // skipped and use no row number.
                    object vPermission = wsFAD.Cells[nRowEntry, kv.Value].Value;
                    if (vPermission == null)
                    {
                        continue;
                    }
                    string strPermission = vPermission.ToString();
                    // The grant label is also compared with message 10107 below, so the filter
                    // relies on GrantText returning exactly that message text.
                    string grant = AuthorityText.GrantText(AuthorityText.GetGrant(strPermission));

                    // Without inheritance, a right that only reaches a child is not the folder's
                    if (!IsInherited && grant == Lib.Messages.Message(10107))
                    {
                        continue;
                    }

                    // Tested after the filters, so skipped entries never cause truncation; the
                    // break leaves only this loop, and the isTruncated check after it stops the
                    // outer loop.
                    if (nRow >= nRowMax)
                    {
                        isTruncated = true;
                        break;
                    }

                    object vType = wsFAD.Cells[nRowEntry, 43].Value;
                    // Source column 43 decides the type; only the exact text "F" counts as a
                    // directory, and anything else, including null, gets the other label.
                    bool IsDirectory = vType != null && vType.ToString() == "F";

                    sheet.Cells[nRow, COL_NO].Value = nRow - ROW_HEADER;
                    sheet.Cells[nRow, COL_ACCOUNT].Value = account;
                    sheet.Cells[nRow, COL_DISPLAYNAME].Value = displayName;
                    if (departmentOf != null)
                    {
                        if (department == null)
                        {
                            department = departmentOf(account) ?? "";
                        }
                        if (department.Length > 0)
                        {
                            sheet.Cells[nRow, COL_DEPARTMENT].Value = department;
                        }
                    }
                    // The full path is copied as the raw value of source column 41.
                    sheet.Cells[nRow, COL_FULLPATH].Value = wsFAD.Cells[nRowEntry, 41].Value;
                    sheet.Cells[nRow, COL_TYPE].Value = Lib.Messages.Message(IsDirectory ? 10104 : 10105);
                    sheet.Cells[nRow, COL_PERMISSION].Value = strPermission;
                    sheet.Cells[nRow, COL_GRANT].Value = grant;

                    // Denial
                    if (AuthorityText.HasDeny(strPermission))
                    {
                        // The deny mark is written only when HasDeny finds a denial; otherwise the
                        // cell stays empty.
                        sheet.Cells[nRow, COL_DENY].Value = "○";
                    }

                    // The link target gets nRowEntry + 1, turning the zero-based row index used
                    // with Cells into the row number of the link.
                    sheet.Cells[nRow, COL_FADROW].Value =
                        Xlsx.XFormula.RowLink(strSheetQuote, nRowEntry + 1);

                    nRow++;
                }

                if (isTruncated)
                {
                    break;
                }
            }

            // On truncation the message row shows the text followed by the limit, for example the
            // message plus "10", in red.
            if (isTruncated)
            {
                sheet.Cells[ROW_MESSAGE, COL_NO].Value =
                    Lib.Messages.Message(10093) + nRowMax.ToString();
                sheet.Cells[ROW_MESSAGE, COL_NO].Font.Color = System.Drawing.Color.Red;
                result.IsTruncated = true;
            }

            // Autofilter on the header row + data
            int nLastRow = Math.Max(nRow - 1, ROW_HEADER);
            // nLastRow = max(nRow - 1, ROW_HEADER) keeps the range valid with no data: nRow 4
            // gives 3, so the filter covers the header row alone.
            sheet.Cells[ROW_HEADER, COL_NO, nLastRow, COL_FADROW].AutoFilter();

            // Column widths
            int[] col_width =
            {
                7,
                25,
                18,
                16,
                60,
                10,
                14,
                16,
                8,
                10,
            };
            for (int i = 0; i < COL_COUNT; i++)
            {
                // Widths are set through each column's title-row cell, in COL_* order.
                sheet.Cells[ROW_TITLE, i].ColumnWidth = col_width[i];
            }

            // Data formatting is skipped when no data row exists, so no range ends above its start
            // row.
            if (nLastRow > ROW_HEADER)
            {
                // Centers Type through the link column first; the next statement then sets
                // Permission, which lies inside that range, back to left, so this order matters.
                sheet.Cells[ROW_HEADER + 1, COL_TYPE, nLastRow, COL_FADROW]
                    .HorizontalAlignment = Xlsx.XHAlign.Center;
                sheet.Cells[ROW_HEADER + 1, COL_PERMISSION, nLastRow, COL_PERMISSION]
                    .HorizontalAlignment = Xlsx.XHAlign.Left;

                Xlsx.XRange linkCol = sheet.Cells[ROW_HEADER + 1, COL_FADROW, nLastRow, COL_FADROW];
                linkCol.Font.Color = System.Drawing.Color.Blue;
                linkCol.Font.Underline = Xlsx.XUnderline.Single;
            }

            // Freeze the header
            sheet.WindowInfo.ScrollRow = 0;
            sheet.WindowInfo.ScrollColumn = 0;
            // ROW_HEADER + 1 = 4 frozen rows keeps the title, message, note and header rows
            // visible.
            sheet.WindowInfo.SplitRows = ROW_HEADER + 1;
            sheet.WindowInfo.FreezePanes = true;

            // Reselects the source sheet, so the new sheet is not the selected one when the method
            // returns.
            wsFAD.Select();

            return result;
        }
    }
}
