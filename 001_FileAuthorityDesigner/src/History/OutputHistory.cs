/*
 * Keeps a rolling history of output workbooks, one folder per target path under a configurable
 * root. Save writes a timestamped workbook plus a target.txt naming the target, then prunes the
 * oldest files beyond the keep count. List parses the timestamps out of file names and orders them
 * newest first, and Targets and Prune both rely on that order. ReportPath names audit reports from
 * two history entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.StartCommand;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.History
{
    static class OutputHistory
    {
        public const int DefaultKeep = 12;
        const string TargetFile = "target.txt";
        const string ReportFolder = "reports";

        /// <summary>
        /// A configured folder wins; otherwise "history" next to the executable is used.
        /// </summary>
        public static string RootFolder
        {
            get
            {
                string path = FADConfig.fadConval == null ? null : FADConfig.fadConval.OutputHistoryFolder;
                if (!string.IsNullOrWhiteSpace(path)) {
                    return AuthorityOutput.ToPathText(path);
                }
                return Path.Combine(Ex1.Shared.AppEnvironment.ExecutableDirectory, "history");
            }
        }

        public static int Keep
        {
            // Negative configured values clamp to 0, and 0 turns saving off in Save.
            get { return FADConfig.fadConval == null ? DefaultKeep : Math.Max(0, FADConfig.fadConval.OutputHistoryKeep); }
        }

        /// <summary>
        /// Characters that are invalid in file names, and spaces, become '_', so "D:\My Data" gives
        /// the label "D__My_Data". Only the last 60 characters are kept. A hash of the lowercased
        /// full target is appended, so targets that differ only by case share a folder, while long
        /// paths whose truncated labels collide still get their own folders.
        /// </summary>
        public static string FolderFor(string strRoot, string strTarget)
        {
            string target = LongPath.RemovePrefix(strTarget ?? "").TrimEnd('\\');
            StringBuilder name = new StringBuilder();
            foreach (char ch in target) {
                name.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 || ch == ' ' ? '_' : ch);
            }

            string label = name.ToString().Trim('_');
            if (label.Length > 60) {
                label = label.Substring(label.Length - 60);
            }
            return Path.Combine(strRoot, label + "_" + Hash(target.ToLowerInvariant()));
        }

        /// <summary>
        /// Returns the first 4 bytes of the SHA-256 as 8 lowercase hex characters.
        /// </summary>
        static string Hash(string strText)
        {
            using (SHA256 sha = SHA256.Create()) {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(strText));
                return BitConverter.ToString(bytes, 0, 4).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns null without writing anything when history is off, the workbook is missing, or
        /// the target is empty. Otherwise it returns the path of the new file.
        /// </summary>
        public static string Save(XWorkbook workbook, string strTarget, DateTime time)
        {
            int keep = Keep;
            if (keep <= 0 || workbook == null || string.IsNullOrEmpty(strTarget)) {
                return null;
            }
            string folder = FolderFor(RootFolder, strTarget);
            Directory.CreateDirectory(folder);
            // target.txt is rewritten on every save so ReadTarget can show the real path instead
            // of the mangled folder name.
            File.WriteAllText(Path.Combine(folder, TargetFile), LongPath.RemovePrefix(strTarget), new UTF8Encoding(true));
            // Clears temp files left behind by an earlier save that did not finish.
            foreach (string file in Directory.GetFiles(folder, "*.tmp")) {
                TryDelete(file);
            }

            string fileName = OutputAuthorityCommandAdjuster.MakeOutputFilePath(folder, time, FileFormat.OpenXMLWorkbook);
            // Writing to a ".tmp" name and then moving it means List never sees a half-written
            // file, because the name pattern requires the name to end in ".xlsx".
            string temp = fileName + ".tmp";
            XlsxWriter.Write(workbook, temp);
            File.Move(temp, fileName);
            Prune(folder, keep);
            return fileName;
        }

        /// <summary>
        /// Expects List's newest-first order: with nKeep 12 and 15 files, the 3 oldest are deleted.
        /// Failures are logged and skipped.
        /// </summary>
        public static void Prune(string strFolder, int nKeep)
        {
            List<Item> items = List(strFolder);
            for (int i = nKeep; i < items.Count; i++) {
                TryDelete(items[i].File);
            }
        }

        static void TryDelete(string strFile)
        {
            try {
                File.Delete(strFile);
            } catch (Exception ex) {
                FADLog.Error("OutputHistory.Delete; " + strFile, ex);
            }
        }

        /// <summary>
        /// Folders with no recognised workbook are left out. Latest comes from the first item,
        /// which is the newest, and targets are sorted most recent first.
        /// </summary>
        public static List<Target> Targets()
        {
            List<Target> list = new List<Target>();
            string root = RootFolder;
            if (!Directory.Exists(root)) {
                return list;
            }
            foreach (string folder in Directory.GetDirectories(root)) {
                List<Item> items = List(folder);
                if (items.Count == 0) {
                    continue;
                }
                Target item = new Target();
                item.Folder = folder;
                item.Path = ReadTarget(folder);
                item.Latest = items[0].Time;
                item.Count = items.Count;
                list.Add(item);
            }
            list.Sort(delegate(Target a, Target b) { return b.Latest.CompareTo(a.Latest); });
            return list;
        }

        /// <summary>
        /// Falls back to the folder name when target.txt is missing, empty or unreadable.
        /// </summary>
        public static string ReadTarget(string strFolder)
        {
            try {
                string file = Path.Combine(strFolder, TargetFile);
                if (File.Exists(file)) {
                    string text = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (text.Length > 0) {
                        return text;
                    }
                }
            } catch (Exception ex) {
                FADLog.Error("OutputHistory.ReadTarget", ex);
            }
            return Path.GetFileName(strFolder);
        }

        /// <summary>
        /// Files whose name does not match the pattern, or whose timestamp does not parse, are
        /// skipped.
        /// </summary>
        public static List<Item> List(string strFolder)
        {
            List<Item> list = new List<Item>();
            if (!Directory.Exists(strFolder)) {
                return list;
            }
            foreach (string file in Directory.GetFiles(strFolder, "FAD_*.xlsx")) {
                Match match = s_name.Match(Path.GetFileName(file));
                DateTime time;
                if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) {
                    continue;
                }
                Item item = new Item();
                item.File = file;
                item.Time = time;
                item.Size = new FileInfo(file).Length;
                list.Add(item);
            }
            // The fixed-width timestamp leads the name, so a descending name order puts the newest
            // first.
            list.Sort(delegate(Item a, Item b) {
                return string.Compare(Path.GetFileName(b.File), Path.GetFileName(a.File), StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        /// <summary>
        /// Creates the reports subfolder if needed and names the file after both entries'
        /// timestamps, older first in the expected call.
        /// </summary>
        public static string ReportPath(string strFolder, Item previous, Item current)
        {
            string folder = Path.Combine(strFolder, ReportFolder);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "AuditReport_" + previous.Time.ToString("yyyyMMdd_HHmmss") + "_" + current.Time.ToString("yyyyMMdd_HHmmss") + ".xlsx");
        }

        /// <summary>
        /// Captures the date and time to the second. Four more digits and an optional "_n" suffix
        /// are accepted but play no part in Time.
        /// </summary>
        static readonly Regex s_name = new Regex(@"^FAD_(\d{8}_\d{6})\d{4}(_\d+)?\.xlsx$", RegexOptions.IgnoreCase);

        public sealed class Target
        {
            public string Folder;
            public string Path;
            public DateTime Latest;
            public int Count;
        }

        public sealed class Item
        {
            public string File;
            public DateTime Time;
            public long Size;
        }
    }
}
