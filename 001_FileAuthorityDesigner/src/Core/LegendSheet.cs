/*
 * Copies the symbol legend from a fixed block of the function-name sheet into a new sheet that is
 * placed right after it. Write creates and positions the sheet, then lays out three sections, each
 * after a blank row: the pairs that TemplateLegend collects, the sentences that ApplyOntoLines
 * splits out of a message, and a closing message. TemplateLegend and ApplyOntoLines are public and
 * only read their input, so they can be used on their own.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// テンプレートシートに書かれている凡例（記号と意味の対応表）を、
    /// 機能名シートの次に別シートとして書き出す。
    /// </summary>
    public static class LegendSheet
    {
        /// <summary>
        /// Rows and columns are 0-based, and row 1 is left blank between the title and the first
        /// legend entry.
        /// </summary>
        private const int ROW_TITLE = 0;
        private const int ROW_FIRST = 2;
        private const int COL_SYMBOL  = 0;
        private const int COL_MEANING = 1;

        private const int TEMPLATE_ROWS = 3;

        /// <summary>
        /// TEMPLATE_END_COLUMN is exclusive, so columns 56 to 116 are read as symbols, while a
        /// meaning may still come from column 117.
        /// </summary>
        private const int TEMPLATE_FIRST_COLUMN = 56;

        private const int TEMPLATE_END_COLUMN = 117;

        /// <param name="fadSheet">機能名シート（名前と順序の基準）</param>
        public static XSheet Write(XSheet fadSheet)
        {
            XWorkbook wb = fadSheet.Workbook;

            string name = Messages.Message(11160);
            var sheet = wb.AddSheet(XlsxTemplate.FixSheetName(wb, name));
            // AddSheet puts the new sheet at the end of the list, so it is taken out and inserted
            // at the index just after the function-name sheet.
            wb.Sheets.Remove(sheet);  // 追加したシートを外して入れ直す
            int idx = wb.Sheets.IndexOf(fadSheet);
            wb.Sheets.Insert(idx + 1, sheet);  // 機能名シートの次

            // 記号列と意味列の幅
            sheet.Columns.Add(new XColumn { Min = 0, Max = 0, Width = 14.0, Style = -1 });
            sheet.Columns.Add(new XColumn { Min = 1, Max = 1, Width = 110.0, Style = -1 });

            sheet.Cells[ROW_TITLE, 0].Value = name;
            sheet.Cells[ROW_TITLE, 0].Font.Bold = true;

            int row = ROW_FIRST;
            foreach (var kv in TemplateLegend(fadSheet))
            {
                // Example: the entries Group A (null), ○ read and Group B (null) land on rows 2, 3
                // and 5, and row 4 is left blank before the second heading. The first heading gets
                // no blank row because row is still ROW_FIRST.
                if (kv.Value == null)
                {
                    if (row > ROW_FIRST)
                        row++;
                    sheet.Cells[row, COL_SYMBOL].Value = kv.Key;  // グループ見出しは太字、前に空行
                    sheet.Cells[row, COL_SYMBOL].Font.Bold = true;
                }
                else
                {
                    sheet.Cells[row, COL_SYMBOL].Value  = kv.Key;
                    sheet.Cells[row, COL_MEANING].Value = kv.Value;
                }
                row++;
            }

            // One blank row comes first, then one row per sentence of the description, then
            // another blank row and the closing message.
            row++;
            foreach (string line in ApplyOntoLines(Messages.Message(11147)))
            {
                sheet.Cells[row, COL_SYMBOL].Value = line;
                row++;
            }

            row++;
            sheet.Cells[row, COL_SYMBOL].Value = Messages.Message(11200);
            return sheet;
        }

        /// <summary>
        /// テンプレートシートの右側区画から、記号と意味の組を書かれた順に集める。
        /// 意味の無い記号はグループ見出しとして値を null にする。
        /// </summary>
        public static List<KeyValuePair<string, string>> TemplateLegend(XSheet fadSheet)
        {
            var rows = new List<KeyValuePair<string, string>>();
            // Holds the cells already taken as meanings, keyed by row in the high 32 bits and
            // column in the low 32 bits; cells are visited column by column, top to bottom.
            var used = new HashSet<long>();
            for (int nColumn = TEMPLATE_FIRST_COLUMN; nColumn < TEMPLATE_END_COLUMN; nColumn++)
            {
                for (int nRow = 0; nRow < TEMPLATE_ROWS; nRow++)
                {
                    long key = ((long)nRow << 32) | (uint)nColumn;
                    if (used.Contains(key))
                        continue;  // 意味として読んだセルは記号として読まない

                    string symbol = Text(fadSheet, nRow, nColumn);
                    if (symbol.Length == 0)
                        continue;

                    // Example: row 0 has ○ in column 56 and read in column 57, so the pair is
                    // added and that cell in column 57 is marked and not taken as a symbol later.
                    // With column 57 empty, ○ becomes a heading with a null meaning.
                    string meaning = Text(fadSheet, nRow, nColumn + 1);
                    if (meaning.Length > 0)
                    {
                        rows.Add(new KeyValuePair<string, string>(symbol, meaning));
                        used.Add(((long)nRow << 32) | (uint)(nColumn + 1));
                    }
                    else
                        rows.Add(new KeyValuePair<string, string>(symbol, null));
                }
            }
            return rows;
        }

        /// <summary>適用先の自動判別説明文を「。」「/」「.」などの区切りで行に分ける。</summary>
        public static List<string> ApplyOntoLines(string strText)
        {
            var lines = new List<string>();
            // Split points are a slash with whitespace on both sides (removed), the point just
            // after 。 or ． (the mark stays on its line), whitespace after a period (the period
            // stays), and the gap between a colon and a following "0 ". Example: "A. B / C" gives
            // "A.", "B" and "C". Null input gives an empty list, and pieces that trim to nothing
            // are dropped.
            string[] vDevides = Regex.Split(
                strText ?? "", @"\s/\s|(?<=[。．])|(?<=\.)\s+|(?<=[:：])\s*(?=0\s)");
            foreach (string vLine in vDevides)
            {
                string strLine = vLine.Trim();
                if (strLine.Length > 0)
                    lines.Add(strLine);
            }
            return lines;
        }

        private static string Text(XSheet sheet, int nRow, int nColumn)
        {
            // An empty cell gives "" rather than null, so callers can test Length without a null
            // check.
            return Convert.ToString(sheet.Cells[nRow, nColumn].Value ?? "").Trim();
        }
    }
}
