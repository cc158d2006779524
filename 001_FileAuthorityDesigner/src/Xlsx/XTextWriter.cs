using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// Writes the active sheet as tab-separated text, the form that AuthorityOutput.ReadText
    /// reads back: one line per row, empty cells as empty fields, and a value holding a tab, a
    /// line break or a quote in double quotes with its quotes doubled.
    /// </summary>
    internal static class XTextWriter
    {
        private static readonly char[] s_quoted = new char[] { '\t', '\r', '\n', '"' };

        /// <summary>Unicode text is UTF-16 with a byte order mark, the rest UTF-8 with one.</summary>
        public static void Write(XWorkbook workbook, string strPath, bool IsUnicode)
        {
            XSheet sheet = workbook.ActiveSheet ?? workbook.Sheets[0];
            using (StreamWriter writer = new StreamWriter(strPath, false, IsUnicode ? Encoding.Unicode : new UTF8Encoding(true)))
            {
                for (int nRow = 0; nRow < sheet.RowCount; nRow++)
                {
                    XRow row = sheet.GetRow(nRow);
                    int nColumn = 0;
                    for (int i = 0; row != null && i < row.Count; i++)
                    {
                        // Cells that hold only a style write nothing.
                        object value = row.ValueAt(i);
                        if (value == null) continue;
                        for (; nColumn < row.ColumnAt(i); nColumn++)
                            writer.Write('\t');
                        // Dates and numbers as the current culture shows them, which is how
                        // AuthorityOutput parses the date back.
                        string strText = Convert.ToString(value, CultureInfo.CurrentCulture);
                        if (strText.IndexOfAny(s_quoted) >= 0)
                            strText = "\"" + strText.Replace("\"", "\"\"") + "\"";
                        writer.Write(strText);
                    }
                    writer.Write("\r\n");
                }
            }
        }
    }
}
