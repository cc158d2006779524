using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// ファイル非改ざんチェック: フォルダ配下の全ファイルの SHA-256 を計算し、前回の結果と比べる。
    /// Scan runs on a worker thread while Rows, ProgressText and the counts are read elsewhere;
    /// the list and the counts change only under the list's lock.
    /// </summary>
    internal sealed class FileHashScan
    {
        /// <summary>
        /// Hashed: read, with no previous result to compare with. Vanished: listed, then gone
        /// before it was read. Skipped: an online-only file, not read. Unknown: could not be read.
        /// </summary>
        public enum State
        {
            Hashed,
            Unchanged,
            Changed,
            New,
            Deleted,
            Vanished,
            Skipped,
            Unknown
        }

        /// <summary>
        /// Modified equal to DateTime.MinValue means the date was not read. Hash is null when the
        /// file was not read.
        /// </summary>
        public sealed class Item
        {
            public string Path;
            public State State;
            public long Size;
            public DateTime Modified;
            public string Hash;
            /// <summary>Changed with the same date and size as before.</summary>
            public bool IsContentsOnly;

            public bool IsDeleted { get { return State == State.Deleted || State == State.Vanished; } }
        }

        /// <summary>A saved result: the folder, when it was checked and the files with a hash, by
        /// path.</summary>
        public sealed class Previous
        {
            public string Folder;
            public DateTime? CheckedAt;
            public readonly Dictionary<string, Item> Items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        }

        private const int HEADER = 4;  // 0:見出し 1:フォルダと日時 2:件数 4:ヘッダ行 5〜:明細

        // クラウド上にしか実体の無いファイルを示す属性（開くと取得が始まる）
        private const FileAttributes RecallOnOpen       = (FileAttributes)0x00040000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        private readonly List<Item> m_items = new List<Item>();
        private int m_nFiles;
        private long m_lBytes;
        private int m_nErrors;
        private int m_nSkipped;
        private Previous m_previous;
        private string m_strPreviousFile;
        private volatile bool m_IsCancel;

        /// <summary>The checked folder; null until Finish.</summary>
        public string Folder { get; private set; }
        public long ElapsedMs { get; private set; }
        public DateTime CheckedAt { get; private set; }
        public int FileCount { get { lock (m_items) return m_nFiles; } }
        public long Bytes { get { lock (m_items) return m_lBytes; } }
        public Previous PreviousResult { get { return m_previous; } }

        /// <summary>Polled by Scan before each folder and file.</summary>
        public bool IsCancel
        {
            get { return m_IsCancel; }
            set { m_IsCancel = value; }
        }

        private static string Msg(int n)
        {
            return Messages.Message(n);
        }

        /// <summary>
        /// /filehash: hashes the folder, compares with the previous result when one is given and
        /// writes the result to <paramref name="strHashPath"/>. Returns the number of changed,
        /// added and deleted files (0 without a previous result).
        /// </summary>
        public static int RunCommand(string strFolder, string strPrevious, bool IsQuick, string strHashPath,
                                     Action<FileHashScan> onScan, out string text, out int errors)
        {
            FileHashScan scan = new FileHashScan();
            if (strPrevious != null)
                scan.SetPrevious(ReadPrevious(strPrevious), strPrevious);
            // The caller shows the scan's progress from here on.
            if (onScan != null)
                onScan(scan);
            strFolder = Path.GetFullPath(strFolder);
            Stopwatch watch = Stopwatch.StartNew();
            scan.Scan(strFolder, IsQuick ? scan.PreviousResult : null);
            scan.Finish(strFolder, watch.ElapsedMilliseconds);
            OutputWorkbookFile.Write(scan.MakeWorkbook(), strHashPath);
            text = scan.SummaryText(null);
            lock (scan.m_items)
            {
                errors = scan.m_nErrors;
                int nHits = 0;
                foreach (Item item in scan.m_items)
                {
                    if (item.State == State.Changed || item.State == State.New || item.IsDeleted)
                        nHits++;
                }
                return scan.m_previous != null ? nHits : 0;
            }
        }

        /// <summary>
        /// Reads a result saved by MakeWorkbook, as xlsx or as text. Only rows with a hash are
        /// kept. Throws InvalidDataException when the file has no folder cell.
        /// </summary>
        public static Previous ReadPrevious(string strFile)
        {
            XWorkbook workbook = string.Equals(Path.GetExtension(strFile), ".xlsx", StringComparison.OrdinalIgnoreCase)
                ? XlsxReader.Read(strFile) : AuthorityOutput.ReadText(strFile);
            XSheet sheet = workbook.Sheets[0];
            Previous previous = new Previous();
            previous.Folder = sheet.GetValue(1, 0) as string;
            if (string.IsNullOrEmpty(previous.Folder))
                throw new InvalidDataException(strFile);
            previous.CheckedAt = ToDate(sheet.GetValue(1, 1));
            for (int nRow = HEADER + 1; nRow < sheet.RowCount; nRow++)
            {
                string strPath = sheet.GetValue(nRow, 0) as string;
                string strHash = sheet.GetValue(nRow, 4) as string;
                if (string.IsNullOrEmpty(strPath) || string.IsNullOrEmpty(strHash))
                    continue;
                Item item = new Item { Path = strPath, Hash = strHash };
                object size = sheet.GetValue(nRow, 2);
                long lSize;
                if (size is double)
                    item.Size = (long)(double)size;
                else if (long.TryParse(Convert.ToString(size), NumberStyles.Any, CultureInfo.CurrentCulture, out lSize))
                    item.Size = lSize;
                item.Modified = ToDate(sheet.GetValue(nRow, 3)) ?? DateTime.MinValue;
                previous.Items[strPath] = item;
            }
            return previous;
        }

        /// <summary>
        /// A date cell comes back from xlsx as an OLE Automation number and from text as the
        /// current culture's text.
        /// </summary>
        private static DateTime? ToDate(object value)
        {
            DateTime date;
            if (value is DateTime)
                return (DateTime)value;
            if (value is double)
                return DateTime.FromOADate((double)value);
            if (value is string && DateTime.TryParse((string)value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return date;
            return null;
        }

        /// <summary>Empties the list and the counts for a new scan.</summary>
        public void Reset()
        {
            lock (m_items)
            {
                m_items.Clear();
                m_nFiles = 0;
                m_lBytes = 0;
                m_nErrors = 0;
                m_nSkipped = 0;
            }
            Folder = null;
            ElapsedMs = 0;
            IsCancel = false;
        }

        /// <summary>
        /// Hashes every file under the folder. With <paramref name="quick"/>, a file whose date
        /// and size equal those in it keeps its hash from there and is not read.
        /// </summary>
        public void Scan(string strFolder, Previous quick)
        {
            CheckedAt = DateTime.Now;
            // 再帰を避けてスタックで回す。ファイル・フォルダは名前順。
            Stack<string> stack = new Stack<string>();
            stack.Push(strFolder);
            while (stack.Count > 0 && !IsCancel)
            {
                string strDir = stack.Pop();
                string[] files, dirs;
                try
                {
                    files = Directory.GetFiles(strDir);
                    dirs = Directory.GetDirectories(strDir);
                }
                catch (Exception)
                {
                    // A folder that cannot be listed is one row that could not be read.
                    Add(new Item { Path = strDir, State = State.Unknown });
                    continue;
                }

                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string strFile in files)
                {
                    if (IsCancel) return;
                    Add(HashFile(strFile, quick));
                }

                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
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
                        Add(new Item { Path = dirs[nI], State = State.Unknown });
                        continue;
                    }
                    stack.Push(dirs[nI]);
                }
            }
        }

        private static Item HashFile(string strFile, Previous quick)
        {
            Item item = new Item { Path = strFile };
            try
            {
                FileInfo info = new FileInfo(strFile);
                item.Size = info.Length;
                item.Modified = info.LastWriteTime;
                Item before;
                if (quick != null && quick.Items.TryGetValue(strFile, out before) && IsSameDateAndSize(before, item))
                {
                    item.Hash = before.Hash;
                }
                else if ((info.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0)
                {
                    item.State = State.Skipped;   // 手元に実体の無いファイルは読まない
                }
                else
                {
                    using (FileStream stream = new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (SHA256 sha = SHA256.Create())
                    {
                        item.Hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    }
                }
            }
            catch (FileNotFoundException)
            {
                item.State = State.Vanished;
            }
            catch (DirectoryNotFoundException)
            {
                item.State = State.Vanished;
            }
            catch (Exception)
            {
                item.State = State.Unknown;
            }
            return item;
        }

        /// <summary>
        /// Dates are compared to the second, the precision that a saved result keeps.
        /// </summary>
        private static bool IsSameDateAndSize(Item before, Item item)
        {
            return before.Size == item.Size && Math.Abs((before.Modified - item.Modified).Ticks) < TimeSpan.TicksPerSecond;
        }

        private void Add(Item item)
        {
            lock (m_items)
            {
                Compare(item);
                m_items.Add(item);
                m_nFiles++;
                m_lBytes += item.Size;
                if (item.State == State.Unknown)
                    m_nErrors++;
                else if (item.State == State.Skipped)
                    m_nSkipped++;
            }
        }

        /// <summary>Sets the state of a hashed file against the previous result.</summary>
        private void Compare(Item item)
        {
            if (item.Hash == null)
                return;
            Item before;
            item.IsContentsOnly = false;
            if (m_previous == null)
                item.State = State.Hashed;
            else if (!m_previous.Items.TryGetValue(item.Path, out before))
                item.State = State.New;
            else if (string.Equals(before.Hash, item.Hash, StringComparison.OrdinalIgnoreCase))
                item.State = State.Unchanged;
            else
            {
                item.State = State.Changed;
                item.IsContentsOnly = IsSameDateAndSize(before, item);
            }
        }

        /// <summary>
        /// Ends a scan: sets the folder and the time taken, and lists the files of the previous
        /// result that were not found (not after a cancel, which leaves files unvisited).
        /// </summary>
        public void Finish(string strFolder, long lElapsedMs)
        {
            Folder = strFolder;
            ElapsedMs = lElapsedMs;
            lock (m_items)
                AddDeleted();
        }

        private void AddDeleted()
        {
            m_items.RemoveAll(delegate(Item item) { return item.State == State.Deleted; });
            if (m_previous == null || IsCancel)
                return;
            HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Item item in m_items)
                found.Add(item.Path);
            foreach (Item before in m_previous.Items.Values)
            {
                if (!found.Contains(before.Path))
                    m_items.Add(new Item { Path = before.Path, State = State.Deleted, Size = before.Size, Modified = before.Modified });
            }
        }

        /// <summary>
        /// Sets the result to compare with (null: none). After a finished scan, the states and the
        /// deleted files are worked out again.
        /// </summary>
        public void SetPrevious(Previous previous, string strFile)
        {
            lock (m_items)
            {
                m_previous = previous;
                m_strPreviousFile = strFile;
                if (Folder == null)
                    return;
                foreach (Item item in m_items)
                    Compare(item);
                AddDeleted();
            }
        }

        /// <summary>
        /// A copy of the rows; only changes with the files that were not read when
        /// <paramref name="IsOnlyChanged"/>.
        /// </summary>
        public List<Item> Rows(bool IsOnlyChanged)
        {
            lock (m_items)
            {
                return m_items.FindAll(delegate(Item item) {
                    return !IsOnlyChanged || (item.State != State.Hashed && item.State != State.Unchanged);
                });
            }
        }

        public static string StateCellText(Item item, State state)
        {
            switch (state)
            {
                case State.Unchanged:
                    return Msg(10436);
                case State.Changed:
                    return Msg(item.IsContentsOnly ? 10438 : 10437);
                case State.New:
                    return Msg(10439);
                case State.Deleted:
                case State.Vanished:
                    return Msg(10440);
                case State.Skipped:
                    return Msg(10441);
                case State.Unknown:
                    return Msg(10417);
                default:
                    return "";
            }
        }

        /// <summary>
        /// 更新日時を「yyyy/MM/dd HH:mm」で渡す。未設定なら空。
        /// </summary>
        public static string ModifiedText(Item item, IFormatProvider format = null)
        {
            return item.Modified == DateTime.MinValue
                       ? ""
                       : SizeFormat.Date(item.Modified, "yyyy/MM/dd HH:mm", "g", format);
        }

        public string ProgressText(IFormatProvider format = null)
        {
            lock (m_items)
                return string.Format(Msg(10445), m_nFiles.ToString("#,0", format), SizeFormat.Text(m_lBytes, format));
        }

        /// <summary>
        /// The counts and the time taken, the stop when cancelled, and on a second line the
        /// comparison with the previous result.
        /// </summary>
        public string SummaryText(IFormatProvider format = null)
        {
            lock (m_items)
            {
                string strText = string.Format(Msg(10447), m_nFiles.ToString("#,0", format), SizeFormat.Text(m_lBytes, format),
                    (ElapsedMs / 1000.0).ToString("0.0", format), m_nErrors.ToString("#,0", format), m_nSkipped.ToString("#,0", format));
                if (IsCancel)
                    strText += Msg(10426);
                if (m_previous == null)
                    return strText;
                int[] counts = new int[5];  // changed, contents only, added, deleted, unchanged
                foreach (Item item in m_items)
                {
                    if (item.State == State.Changed)
                        counts[item.IsContentsOnly ? 1 : 0]++;
                    else if (item.State == State.New)
                        counts[2]++;
                    else if (item.IsDeleted)
                        counts[3]++;
                    else if (item.State == State.Unchanged)
                        counts[4]++;
                }
                return strText + "\r\n" + string.Format(Msg(10446), Path.GetFileName(m_strPreviousFile),
                    m_previous.CheckedAt.HasValue ? SizeFormat.Date(m_previous.CheckedAt.Value, "yyyy/MM/dd HH:mm", "g", format) : "-",
                    counts[0].ToString("#,0", format), counts[1].ToString("#,0", format), counts[2].ToString("#,0", format),
                    counts[3].ToString("#,0", format), counts[4].ToString("#,0", format));
            }
        }

        public string DefaultFileName()
        {
            return "FileHash_" + CheckedAt.ToString("yyyyMMdd_HHmmss") + ".xlsx";
        }

        /// <summary>
        /// The result as a workbook that ReadPrevious reads back: the folder and the check time in
        /// row 1, the rows from row 5 with the hash in column 4. Deleted files are listed without
        /// a hash.
        /// </summary>
        public XWorkbook MakeWorkbook()
        {
            XWorkbook xw = XWorkbook.New();
            XSheet sheet = xw.Sheets[0];
            sheet.Name = "FileHash";
            sheet.Cells[0, 0].Value = Msg(10430);
            sheet.Cells[0, 0].Font.Bold = true;
            sheet.Cells[1, 0].Value = Folder;
            sheet.Cells[1, 1].Value = CheckedAt;
            sheet.Cells[1, 1].NumberFormat = "yyyy/mm/dd hh:mm:ss";
            sheet.Cells[2, 0].Value = SummaryText();
            string[] arHeaders = { Msg(10395), Msg(10444), Msg(10396), Msg(10413), "SHA-256" };
            for (int nI = 0; nI < arHeaders.Length; nI++)
            {
                XRange range = sheet.Cells[HEADER, nI];   // 見出し行
                range.Value = arHeaders[nI];
                range.Font.Bold = true;
                range.Font.Color = System.Drawing.Color.White;
                range.Interior.Color = OutputColors.Header;
            }

            int nRow = HEADER + 1;
            foreach (Item item in Rows(false))
            {
                sheet.Cells[nRow, 0].Value = item.Path;
                sheet.Cells[nRow, 1].Value = StateCellText(item, item.State);
                sheet.Cells[nRow, 2].Value = (double)item.Size;
                if (item.Modified != DateTime.MinValue)
                {
                    sheet.Cells[nRow, 3].Value = item.Modified;
                    sheet.Cells[nRow, 3].NumberFormat = "yyyy/mm/dd hh:mm:ss";
                }
                sheet.Cells[nRow, 4].Value = item.Hash;
                nRow++;
            }

            sheet.Cells[0, 0].ColumnWidth = 80;
            sheet.Cells[0, 1].ColumnWidth = 18;
            sheet.Cells[0, 2].ColumnWidth = 14;
            sheet.Cells[0, 3].ColumnWidth = 18;
            sheet.Cells[0, 4].ColumnWidth = 66;
            sheet.Cells[HEADER + 1, 2, Math.Max(nRow - 1, HEADER + 1), 2].NumberFormat = "#,##0";
            sheet.Cells[HEADER, 0, Math.Max(nRow - 1, HEADER + 1), 4].AutoFilter();   // ヘッダ行にフィルタ
            sheet.WindowInfo.SplitRows = HEADER + 1;
            sheet.WindowInfo.FreezePanes = true;
            return xw;
        }
    }
}
