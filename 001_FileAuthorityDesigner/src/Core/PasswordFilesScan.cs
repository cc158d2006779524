/*
 * Walks a folder tree looking for files that PasswordDetector treats as targets, checks each one
 * for password protection, and formats the results as text or as an xlsx workbook. Walk runs on a
 * worker thread, adding items under a lock and bumping counters with Interlocked. Meanwhile
 * another thread can poll ItemCount and ItemsFrom to pick up new rows, and ProgressText to show
 * the counts. Afterwards, Filter picks the rows to show, and MakeWorkbook and SummaryText report
 * them using the same count text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.PasswordCheck;
using FileAuthorityDesigner.Xlsx;
using static FileAuthorityDesigner.Lib.Messages;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// One checked file. Size stays 0 and Modified stays DateTime.MinValue when the file's details
    /// could not be read. Note is a message number or 0.
    /// </summary>
    internal sealed class PasswordFileItem
    {
        public string Path;
        public PasswordDetector.Result Result;
        public int Note;
        public string Error;
        public long Size;
        public DateTime Modified;
    }

    /// <summary>指定フォルダ配下の暗号化ファイル走査（非同期・中断可）。</summary>
    internal sealed class PasswordFilesScan
    {
        /// <summary>
        /// Shared between the walking thread and readers, so every access goes through
        /// lock(m_items).
        /// </summary>
        private readonly List<PasswordFileItem> m_items = new List<PasswordFileItem>();
        private int                   m_nChecked;
        private int                   m_nProtected;
        private int                   m_nUnreadable;
        private int                   m_nDirError;

        /// <summary>
        /// Row 3 of the output sheet is left blank, the header is row 4 and the details start at
        /// row 5.
        /// </summary>
        private const int HEADER = 4;  // 0:見出し 1:フォルダと日時 2:件数 4:ヘッダ行 5〜:明細

        // クラウド上にしか実体の無いファイルを示す属性（開くと取得が始まる）
        private const FileAttributes RecallOnOpen       = (FileAttributes)0x00040000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        private static string Msg(int n)
        {
            return Messages.Message(n);
        }

        public int Checked     { get { return m_nChecked; } }
        public int Protected   { get { return m_nProtected; } }
        public int Unreadable  { get { return m_nUnreadable; } }
        public int DirError    { get { return m_nDirError; } }
        public int ItemCount   { get { lock (m_items) return m_items.Count; } }

        /// <summary>
        /// Returns a copy of the items from nStart on, so a poller can pass the count it already
        /// holds and get only the new rows. An nStart at or past the end gives an empty list.
        /// </summary>
        public List<PasswordFileItem> ItemsFrom(int nStart)
        {
            lock (m_items)
            {
                if (nStart >= m_items.Count)
                    return new List<PasswordFileItem>();
                return m_items.GetRange(nStart, m_items.Count - nStart);
            }
        }

        public void Add(PasswordFileItem item)
        {
            // Every added item counts as checked. Any result other than Protected or NotProtected,
            // such as BadFile, counts as unreadable.
            Interlocked.Increment(ref m_nChecked);
            if (item.Result == PasswordDetector.Result.Protected)
                Interlocked.Increment(ref m_nProtected);
            else if (item.Result != PasswordDetector.Result.NotProtected)
                Interlocked.Increment(ref m_nUnreadable);   // 「開けなかった」群

            lock (m_items)
                m_items.Add(item);
        }

        public void Walk(string strRoot, Func<bool> IsCancel)
        {
            // 再帰を避けてスタックで回す。
            // ファイル・フォルダは名前順に並べ、フォルダは降順に積んで昇順に取り出す。
            var stack = new Stack<string>();
            stack.Push(strRoot);
            // Cancellation is checked before each folder and before each file, so a cancel takes
            // effect after at most one file check.
            while (stack.Count > 0 && !IsCancel())
            {
                string strDir = stack.Pop();
                string[] files, dirs;
                try
                {
                    // Both listings share one try, so a folder that cannot be listed is skipped as
                    // a whole, files and subfolders alike, and counted once in DirError.
                    files = Directory.GetFiles(strDir);
                    dirs  = Directory.GetDirectories(strDir);
                }
                catch (Exception)     // アクセス拒否・消失等は読み飛ばす
                {
                    Interlocked.Increment(ref m_nDirError);
                    continue;
                }

                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                // All of a folder's own files are checked before any of its subfolders, which
                // gives a depth-first walk in name order.
                foreach (string strFile in files)
                {
                    if (IsCancel()) return;

                    if (!PasswordDetector.IsTarget(strFile))
                        continue;

                    var item = new PasswordFileItem { Path = strFile };
                    try
                    {
                        // When the file details cannot be read, the file is still checked, with
                        // Size 0 and Modified unset.
                        var info = new FileInfo(strFile);
                        item.Size     = info.Length;
                        item.Modified = info.LastWriteTime;
                        // Such placeholder files are skipped without being counted as checked.
                        if ((info.Attributes & (FileAttributes.Offline
                                | RecallOnOpen
                                | RecallOnDataAccess)) != 0)
                            continue;   // 手元に実体の無いファイルは拾わない
                    }
                    catch (Exception) { }

                    item.Result = PasswordDetector.Check(strFile, out item.Note, out item.Error);
                    Add(item);
                }

                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                // Example: subfolders B, A and C sort to A, B, C and are pushed C, B, A, so A is
                // popped and walked first.
                for (int nI = dirs.Length - 1; nI >= 0; nI--)  // 名前の降順でスタックへ積む
                {
                    try
                    {
                        // ジャンクション・シンボリックリンクは先へ降りない（無限ループしない）
                        if ((File.GetAttributes(dirs[nI]) & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch (Exception)
                    {
                        // A subfolder whose attributes cannot be read is not entered and is
                        // counted as a folder error.
                        Interlocked.Increment(ref m_nDirError);
                        continue;
                    }
                    stack.Push(dirs[nI]);
                }
            }
        }

        // ---- 出力 ----

        public static bool IsShown(PasswordFileItem item, bool IsOnlyProtected)
        {
            // With IsOnlyProtected, only NotProtected rows are hidden, so unreadable and bad files
            // stay visible.
            return !IsOnlyProtected || item.Result != PasswordDetector.Result.NotProtected;
        }

        public static List<PasswordFileItem> Filter(IEnumerable<PasswordFileItem> items, bool IsOnlyProtected)
        {
            var shown = new List<PasswordFileItem>();
            foreach (PasswordFileItem item in items)
            {
                if (IsShown(item, IsOnlyProtected))
                    shown.Add(item);
            }
            return shown;
        }

        public static string ResultText(PasswordFileItem item)
        {
            switch (item.Result)
            {
                case PasswordDetector.Result.Protected:
                    return Msg(10414);
                case PasswordDetector.Result.NotProtected:
                    return Msg(10415);
                case PasswordDetector.Result.BadFile:
                    return Msg(10416);
                default:
                    return Msg(10417);
            }
        }

        public static string NoteText(PasswordFileItem item)
        {
            // A message number in Note takes precedence over the Error text; when neither is set,
            // the note is empty.
            return item.Note != 0 ? Msg(item.Note) : (item.Error ?? "");
        }

        public static string SizeText(PasswordFileItem item, IFormatProvider format = null)
        {
            // Example: 1234567 gives 1,234,567, with the grouping taken from the format provider,
            // or from the current culture when it is null.
            return item.Size.ToString("#,0", format);
        }

        /// <summary>
        /// 更新日時を「yyyy/MM/dd HH:mm」で渡す。未設定なら空。
        /// </summary>
        public static string ModifiedText(PasswordFileItem item, IFormatProvider format = null)
        {
            // DateTime.MinValue marks a date that could not be read, so it prints as empty.
            return item.Modified == DateTime.MinValue
                       ? ""
                       : SizeFormat.Date(item.Modified, "yyyy/MM/dd HH:mm", "g", format);
        }

        public string ProgressText(IFormatProvider format = null)
        {
            return string.Format(Msg(10423), m_nChecked.ToString("#,0", format),
                m_nProtected.ToString("#,0", format));
        }

        /// <summary>処理完了のメッセージ（件数と所要時間・読めなかったフォルダの数・中断の旨）。</summary>
        public string SummaryText(long lElapsed, bool IsCancelled, IFormatProvider format = null)
        {
            string strText = CountText(lElapsed, format);
            if (m_nDirError > 0)
                strText += string.Format(Msg(10425), m_nDirError.ToString("#,0", format));
            if (IsCancelled)
                strText += Msg(10426);
            return strText;
        }

        private string CountText(long lElapsed, IFormatProvider format = null)
        {
            // lElapsed is in milliseconds and is shown in seconds with one decimal, so 1500 gives
            // 1.5.
            return string.Format(Msg(10424), m_nChecked.ToString("#,0", format),
                m_nProtected.ToString("#,0", format), m_nUnreadable.ToString("#,0", format),
                (lElapsed / 1000.0).ToString("0.0", format));
        }

        public static string DefaultFileName(DateTime checkedAt)
        {
            // The check time is embedded down to the second, so the default name changes with each
            // check time.
            return "PasswordFiles_" + checkedAt.ToString("yyyyMMdd_HHmmss") + ".xlsx";
        }

        /// <summary>
        /// <paramref name="rows"/> は表示・ソート済みの一覧から呼出し側が選んで渡す。
        /// </summary>
        public XWorkbook MakeWorkbook(IList<PasswordFileItem> rows, string strFolder, DateTime checkedAt,
                                      long lElapsed)
        {
            XWorkbook xw = XWorkbook.New();
            XSheet sheet = xw.Sheets[0];
            sheet.Name = "PasswordFiles";
            // Rows 0 to 2 hold the title, the folder with the check time, and the counts.
            sheet.Cells[0, 0].Value = Msg(10405);
            sheet.Cells[0, 0].Font.Bold = true;
            sheet.Cells[1, 0].Value = strFolder;
            sheet.Cells[1, 1].Value = checkedAt;
            sheet.Cells[1, 1].NumberFormat = "yyyy/mm/dd hh:mm:ss";
            sheet.Cells[2, 0].Value = CountText(lElapsed);
            string[] arHeaders = { Msg(10395), Msg(10411), Msg(10412), Msg(10396), Msg(10413) };
            for (int nI = 0; nI < arHeaders.Length; nI++)
            {
                XRange range = sheet.Cells[HEADER, nI];   // 見出し行
                range.Value = arHeaders[nI];
                range.Font.Bold = true;
                range.Font.Color = System.Drawing.Color.White;
                range.Interior.Color = OutputColors.Header;
            }

            int nRow = HEADER + 1;
            foreach (PasswordFileItem item in rows)
            {
                sheet.Cells[nRow, 0].Value = item.Path;
                sheet.Cells[nRow, 1].Value = ResultText(item);
                sheet.Cells[nRow, 2].Value = NoteText(item);
                // Size is written as a number rather than text, so the sheet can sort and sum it.
                // The date cell stays empty when the date is unknown.
                sheet.Cells[nRow, 3].Value = (double)item.Size;
                if (item.Modified != DateTime.MinValue)
                {
                    sheet.Cells[nRow, 4].Value = item.Modified;
                    sheet.Cells[nRow, 4].NumberFormat = "yyyy/mm/dd hh:mm";
                }
                nRow++;
            }

            // Column widths are set through cells in row 0 and apply to the whole column.
            sheet.Cells[0, 0].ColumnWidth = 80;
            sheet.Cells[0, 1].ColumnWidth = 18;
            sheet.Cells[0, 2].ColumnWidth = 30;
            sheet.Cells[0, 3].ColumnWidth = 14;
            sheet.Cells[0, 4].ColumnWidth = 18;
            // Max keeps the ranges valid when there are no rows: nRow is then 5 and nRow - 1 is 4,
            // so row 5 is used as the end.
            sheet.Cells[HEADER + 1, 3, Math.Max(nRow - 1, HEADER + 1), 3].NumberFormat = "#,##0";
            sheet.Cells[HEADER, 0, Math.Max(nRow - 1, HEADER + 1), 4].AutoFilter();   // ヘッダ行にフィルタ
            // Rows 0 to 4, up to and including the header, stay frozen while the sheet scrolls.
            sheet.WindowInfo.SplitRows = HEADER + 1;
            sheet.WindowInfo.FreezePanes = true;
            return xw;
        }
    }
}
