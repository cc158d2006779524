using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.History
{
    /// <summary>
    /// Reads the FADEventlog_*.tsv files in the log folder beside the executable and turns them
    /// into rows for display and Excel export.
    /// </summary>
    internal static class ChangeHistory
    {
        /// <summary>The index of 30 days in <c>PeriodDays</c>, the default.</summary>
        public const int DefaultPeriodIndex = 1;

        /// <summary>The period choices in days. 0 is all.</summary>
        public static readonly int[] PeriodDays = new int[] { 7, 30, 90, 365, 0 };

        // Labels in front of the machine name in the machine columns.
        private static readonly string[] s_machineLabels = new string[]
        {
            "操作先 : ", "Destination Machine : ", "操作元 : ", "Operation Machine : "
        };
        // Labels in front of the target path in the detail columns.
        private static readonly string[] s_pathLabels = new string[]
        {
            "パス : ", "Path : ", "路径 : ", "경로 :", "Pfad : ", "Ruta: ", "Đường dẫn :"
        };

        /// <summary>The event IDs shown in the history (§3.2).</summary>
        private static readonly HashSet<int> s_events = new HashSet<int>
        {
            110, 111, 120, 130, 140, 141, 260, 270, 280, 310, 320, 321, 330
        };

        /// <summary>
        /// Each failure event is also in s_events, so it passes Parse and is flagged there.
        /// </summary>
        private static readonly HashSet<int> s_failures = new HashSet<int> { 111, 141, 321 };

        public static string LogFolder
        {
            get
            {
                return Path.Combine(Ex1.Shared.AppEnvironment.ExecutableDirectory, "log");
            }
        }

        /// <summary>The notation of a period choice: "all" for 0, otherwise the number of days formatted into the message.</summary>
        public static string PeriodText(int nDays)
        {
            return nDays == 0 ? Msg(10560) : String.Format(Msg(10559), nDays);
        }

        public static string[] Headers()
        {
            return new string[]
            {
                Msg(10563), Msg(10564), Msg(10565), Msg(10566), Msg(10567), Msg(10568)
            };
        }

        /// <summary>
        /// Narrow by keyword, period and failure only. The keyword is matched against target, detail, user and operation.
        /// When nDays is 0, all is included; otherwise entries from "today.Date.AddDays(1 - nDays)" on.
        /// </summary>
        public static List<Entry> Filter(List<Entry> all, string strFilter, int nDays, bool IsFailureOnly, DateTime today)
        {
            // A blank or whitespace-only keyword matches everything.
            strFilter = (strFilter ?? "").Trim();
            // The floor is midnight nDays - 1 days before today, so today counts as the first day.
            // With 7, entries from six days ago at 00:00 on are kept.
            DateTime dtFloor = nDays == 0 ? DateTime.MinValue : today.Date.AddDays(1 - nDays);

            List<Entry> lsResult = new List<Entry>();
            // Input order is kept, so a newest-first list stays newest first.
            foreach (Entry entry in all)
            {
                if (entry.Time < dtFloor)
                {
                    continue;
                }
                if (IsFailureOnly && !entry.IsFailure)
                {
                    continue;
                }

                if (strFilter.Length > 0
                    && !Contains(entry.Target, strFilter)
                    && !Contains(entry.Detail, strFilter)
                    && !Contains(entry.User, strFilter)
                    && !Contains(entry.Operation, strFilter))
                {
                    continue;
                }

                lsResult.Add(entry);
            }

            return lsResult;
        }

        private static bool Contains(string strText, string strPart)
        {
            // A null field never matches.
            return strText != null && strText.IndexOf(strPart, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string SummaryText(int nShown, int nAll, int nFiles, IFormatProvider format = null)
        {
            // With no entries at all a separate message is used, whatever nShown and nFiles are.
            if (nAll == 0)
            {
                return Msg(10569);
            }

            // "#,0" adds group separators by the given format; null uses the current culture.
            return String.Format(
                Msg(10570),
                nShown.ToString("#,0", format), nAll.ToString("#,0", format), nFiles.ToString("#,0", format));
        }

        /// <summary>The notation of the date and time of a row.</summary>
        public static string TimeText(Entry entry, IFormatProvider format = null)
        {
            return SizeFormat.Date(entry.Time, "yyyy/MM/dd HH:mm:ss", "G", format);
        }

        /// <summary>
        /// The contents of the row in column order (date, user, operation type, target, remarks, machine name). Used for both display and Excel output.
        /// </summary>
        public static string[] RowTexts(Entry entry, IFormatProvider format = null)
        {
            return new string[]
            {
                TimeText(entry, format),
                entry.User,
                entry.Operation,
                entry.Target,
                entry.Detail,
                entry.Machine
            };
        }

        /// <summary>
        /// The body of the detailed display: a header line, the target, then the remarks with
        /// " / " turned into line breaks and "  |  " into blank lines.
        /// </summary>
        public static string DetailText(Entry entry, IFormatProvider format = null)
        {
            // Undoes the joining done in Parse: "a / b  |  c" shows a and b on separate lines,
            // then a blank line, then c.
            string strRest = entry.Detail
                .Replace("  |  ", "\r\n\r\n")
                .Replace(" / ", "\r\n");
            return TimeText(entry, format) + "  " + entry.User + "  " + entry.Operation + "\r\n"
                + entry.Target
                + (strRest.Length > 0 ? "\r\n\r\n" + strRest : "");
        }

        public static string DefaultFileName(DateTime now)
        {
            // Second resolution, so two exports within the same second get the same name.
            return "ChangeHistory_" + now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
        }

        /// <summary>
        /// Write the rows to xlsx: title in row 1, summary in row 2, header in row 4 and data below,
        /// with an auto filter and frozen panes at the header.
        /// </summary>
        public static void Save(List<Entry> rows, string strSummary, string strFile)
        {
            XWorkbook book = XWorkbook.New();
            XSheet sheet = book.Worksheets[0];
            sheet.Name = "ChangeHistory";

            // Cells are zero-based: [0, 0] is A1, and row index 3 is sheet row 4.
            sheet.Cells[0, 0].Value = Msg(10555);
            sheet.Cells[0, 0].Font.Bold = true;
            sheet.Cells[1, 0].Value = strSummary;

            string[] headers = Headers();
            for (int nCol = 0; nCol < headers.Length; nCol++)
            {
                XRange header = sheet.Cells[3, nCol];
                header.Value = headers[nCol];
                header.Font.Bold = true;
                header.Font.Color = System.Drawing.Color.White;
                header.Interior.Color = OutputColors.Header;
            }

            for (int nRow = 0; nRow < rows.Count; nRow++)
            {
                string[] texts = RowTexts(rows[nRow]);
                for (int nCol = 0; nCol < texts.Length; nCol++)
                {
                    // Data starts at index 4, directly below the header.
                    sheet.Cells[4 + nRow, nCol].Value = texts[nCol];
                }
            }

            // Column widths.
            int[] nWidths = new int[] { 20, 24, 30, 60, 70, 30 };
            // The widths follow the six columns of RowTexts.
            for (int nCol = 0; nCol < nWidths.Length; nCol++)
            {
                sheet.Cells[0, nCol].ColumnWidth = nWidths[nCol];
            }

            // Auto filter on the header row and freeze the panes below it.
            sheet.Cells[3, 0, Math.Max(3 + rows.Count, 4), 5].AutoFilter();
            // The filter above covers the header and every data row, and one empty row when there
            // is no data; e.g. 10 rows cover indices 3-13. Splitting at 4 keeps the title, summary
            // and header in view.
            sheet.WindowInfo.SplitRows = 4;
            sheet.WindowInfo.FreezePanes = true;
            book.SaveAs(strFile);
        }

        private static string Msg(int nMessage)
        {
            return Lib.Messages.Message(nMessage);
        }

        /// <summary>Removes a leading label from the text and trims the rest; returns the text as it is when no label matches.</summary>
        private static string StripLabel(string strText, string[] labels)
        {
            // Labels are compared without trailing spaces and the rest is trimmed, so "Path :
            // C:\a" and "Path :C:\a" both give "C:\a". The first matching label wins.
            foreach (string strLabel in labels)
            {
                if (strText.StartsWith(strLabel.TrimEnd(), StringComparison.Ordinal))
                {
                    return strText.Substring(strLabel.TrimEnd().Length).Trim();
                }
            }

            return strText;
        }

        /// <summary>
        /// Read the event log files and return one entry per shown event, newest first.
        /// nFiles receives the number of log files read.
        /// </summary>
        public static List<Entry> Load(out int nFiles)
        {
            List<Entry> lsResult = new List<Entry>();
            nFiles = 0;
            // A missing log folder gives an empty list and nFiles 0.
            if (!Directory.Exists(LogFolder))
            {
                return lsResult;
            }

            foreach (string strFile in Directory.GetFiles(LogFolder, "FADEventlog_*.tsv"))
            {
                // Counted even when reading fails, since ReadLines then yields no lines.
                nFiles++;
                foreach (string strLine in ReadLines(strFile))
                {
                    Entry entry = Parse(strLine);
                    if (entry != null)
                    {
                        lsResult.Add(entry);
                    }
                }
            }

            // Newest first. List.Sort is not stable, so entries with the same second may come in
            // any order.
            lsResult.Sort(delegate (Entry a, Entry b) { return b.Time.CompareTo(a.Time); });
            return lsResult;
        }

        // FADEventlog_*.tsv is read as UTF-8 (a BOM is honoured).
        // The file is opened with full sharing so a log still being written can be read; a failure is logged and yields no lines.
        private static IEnumerable<string> ReadLines(string strFile)
        {
            // All lines are collected first, so the file is closed before parsing starts.
            List<string> lsResult = new List<string>();
            try
            {
                using (FileStream str = new FileStream(strFile, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader stream = new StreamReader(str, Encoding.UTF8, true))
                {
                    string strLine;
                    while ((strLine = stream.ReadLine()) != null)
                    {
                        lsResult.Add(strLine);
                    }
                }
            }
            catch (Exception e)
            {
                FADLog.Error("ChangeHistory.ReadLines; " + strFile, e);
            }

            return lsResult;
        }

        internal static Entry Parse(string strLine)
        {
            string[] parts = strLine.Split('\t');
            // Column 6 is read below. Lines with fewer than 8 tab-separated columns are dropped.
            if (parts.Length < 8)
            {
                return null;
            }

            int nEvent;
            // Column 2 is the event ID. Events outside s_events are dropped before the time is
            // parsed.
            if (!int.TryParse(parts[2], out nEvent) || !s_events.Contains(nEvent))
            {
                return null;
            }

            DateTime dtAt;
            // The time must match exactly in the invariant culture, otherwise the line is dropped.
            if (!DateTime.TryParseExact(
                    parts[0], "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtAt))
            {
                return null;
            }

            Entry entry = new Entry();
            entry.Time = dtAt;
            entry.User = parts[1];
            entry.EventId = nEvent;
            entry.Operation = parts[4];
            entry.IsFailure = s_failures.Contains(nEvent);

            // Column 6 (destination machine) when it has a value, otherwise column 5 (operating machine).
            entry.Machine = StripLabel(parts[6].Trim().Length > 0 ? parts[6] : parts[5], s_machineLabels);
            // "PC01 (C:\x)" becomes "PC01". A match at index 0 is left as it is.
            int nParen = entry.Machine.IndexOf(" (", StringComparison.Ordinal);   // "MachineName (path)"
            if (nParen > 0)
            {
                entry.Machine = entry.Machine.Substring(0, nParen);
            }

            // Columns from the 9th on hold the details. A line of dashes separates groups and becomes "|".
            List<string> todo = new List<string>();
            // Target stays "" when no labelled path is found.
            entry.Target = "";
            for (int nAt = 8; nAt < parts.Length; nAt++)
            {
                string strText = parts[nAt].Trim();
                if (strText.Length == 0)
                {
                    continue;
                }

                if (strText.Trim('-').Length == 0)      // "-", "--" ... is a group separator
                {
                    // A separator is never first and never doubled; a trailing one is removed
                    // below.
                    if (todo.Count > 0 && todo[todo.Count - 1] != "|")
                    {
                        todo.Add("|");
                    }
                    continue;
                }

                string strKind = StripLabel(strText, s_pathLabels);
                // Only the first labelled path becomes Target. Later ones stay in the details with
                // their label.
                if (entry.Target.Length == 0 && strKind != strText)
                {
                    // The first labelled path becomes the target.
                    entry.Target = strKind.Trim();
                    continue;
                }

                todo.Add(strText);
            }
            if (todo.Count > 0 && todo[todo.Count - 1] == "|")
            {
                todo.RemoveAt(todo.Count - 1);
            }
            // Example: ["a", "|", "b"] joins to "a / | / b" and becomes "a  |  b", which
            // DetailText splits again.
            entry.Detail = string.Join(" / ", todo.ToArray()).Replace(" / | / ", "  |  ");

            return entry;
        }

        public sealed class Entry
        {
            public DateTime Time;
            public string User;
            public int EventId;
            public string Operation;
            public string Target;
            public string Detail;
            public string Machine;
            public bool IsFailure;
        }
    }
}
