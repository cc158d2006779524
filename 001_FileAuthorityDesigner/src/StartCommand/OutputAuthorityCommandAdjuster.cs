using System;
using System.IO;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.StartCommand
{
    /// <summary>
    /// Resolves output paths for an authority request.
    /// </summary>
    public static class OutputAuthorityCommandAdjuster
    {
        public static void Adjust(OutputAuthorityCommand command)
        {
            if (String.IsNullOrEmpty(command.HistoryFolder) == false)
            {
                // History mode writes its own timestamped xlsx into the folder, so an explicit
                // output path or any other format is rejected.
                if (String.IsNullOrEmpty(command.OutputFilePath) == false ||
                    command.OutputFileFormat != FileFormat.OpenXMLWorkbook)
                {
                    throw new NotSupportedException(Messages.Message(10528));
                }

                string strFolder = Path.GetFullPath(command.HistoryFolder);
                Directory.CreateDirectory(strFolder);
                // Looked up before the new name is made, so the result is an existing earlier file
                // and not the one about to be written.
                command.HistoryPrevious = FindLatestOutput(strFolder);
                command.HistoryCurrent = MakeOutputFilePath(strFolder, DateTime.Now, command.OutputFileFormat);
                command.OutputFilePath = command.HistoryCurrent;
            }

            command.OutputFilePath = ResolveOutputFilePath(command.OutputFilePath);
            command.Gui.TargetDirectoryPath = ResolveTargetDirectoryPath(command.Gui.TargetDirectoryPath);
            command.Gui.TargetDirectoryPath = LongPath.AddPrefix(command.Gui.TargetDirectoryPath);

            if (String.IsNullOrEmpty(command.OutputFilePath) == false)
            {
                command.OutputFilePath = LongPath.AddPrefix(command.OutputFilePath);
            }

            if (CheckTargetDirectory(command.Gui.TargetDirectoryPath) == false)
            {
                throw new NotSupportedException(Messages.Message(1137));
            }

            if (String.IsNullOrEmpty(command.OutputFilePath))
            {
                command.OutputFilePath = MakeOutputFilePath(command.OutputFileFormat);
            }
        }

        /// <summary>Make it absolute. Paths that start with "\\" are left as they are.</summary>
        public static string ResolveOutputFilePath(string path)
        {
            if (String.IsNullOrEmpty(path) || path.StartsWith(@"\\"))
            {
                return path;
            }

            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Convert a target folder to its absolute path, under the same rules as <see cref="ResolveOutputFilePath"/>.
        /// A rooted path is expanded only when it contains "." or ".." segments.
        /// </summary>
        public static string ResolveTargetDirectoryPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }

            if (Path.IsPathRooted(path))
            {
                // If it already has the long path prefix, leave it as it is.
                // Only when there is something to expand do it.
                if (path.StartsWith(@"\\?\") == false && HasDotSegment(path))
                {
                    return Path.GetFullPath(path);
                }

                return path;
            }

            return Path.GetFullPath(path);
        }

        /// <summary>Whether it has a ".." / "." used as a segment.</summary>
        internal static bool HasDotSegment(string path)
        {
            // Both separators count. "C:\a\.\b" has a dot segment; "C:\a..b" has none.
            foreach (string strSegment in path.Split('\\', '/'))
            {
                if (strSegment == "." || strSegment == "..")
                {
                    return true;
                }
            }

            return false;
        }

        private static string MakeOutputFilePath(FileFormat format)
        {
            return MakeOutputFilePath(Directory.GetCurrentDirectory(), DateTime.Now, format);
        }

        /// <summary>
        /// Name the output file after the given time.
        /// An existing file is avoided with a "_0", "_1", ... suffix.
        /// </summary>
        public static string MakeOutputFilePath(string dir, DateTime time, FileFormat format)
        {
            // "ffff" gives ten time digits after the eight date digits. FindLatestOutput depends
            // on exactly this shape.
            string str1 = PathCombineEx(dir, "FAD_" + time.ToString("yyyyMMdd_HHmmssffff"));
            string strPath = str1 + FileFormatExtension.Of(format);
            int nNo = 0;
            // The first collision becomes "_0", then "_1", and so on.
            while (File.Exists(strPath))
            {
                strPath = str1 + "_" + nNo + FileFormatExtension.Of(format);
                nNo++;
            }

            return strPath;
        }

        /// <summary>Find the most recent output file in the save folder by listing file names only (§7.3.1).</summary>
        public static string FindLatestOutput(string strFolder)
        {
            // Must match the name made by MakeOutputFilePath: 8 date digits, 10 time digits and an
            // optional counter. Other FAD_* xlsx files are ignored.
            Regex regMine = new Regex(@"^FAD_\d{8}_\d{10}(_\d+)?\.xlsx$", RegexOptions.IgnoreCase);
            System.Collections.Generic.List<string> lsFiles = new System.Collections.Generic.List<string>();
            foreach (string strFile in Directory.GetFiles(strFolder, "FAD_*" + FileFormatExtension.Of(FileFormat.OpenXMLWorkbook)))
            {
                if (regMine.IsMatch(Path.GetFileName(strFile)))
                {
                    lsFiles.Add(strFile);
                }
            }

            if (lsFiles.Count == 0)
            {
                return null;
            }

            // Fixed-width timestamps make ordinal order chronological, so the last entry is the
            // newest.
            lsFiles.Sort(StringComparer.OrdinalIgnoreCase);
            return lsFiles[lsFiles.Count - 1];
        }

        public static string PathCombineEx(string before, string after)
        {
            // A bare drive such as "C:" gets a backslash so the result is "C:\FAD_..." and not
            // relative to that drive's current folder.
            if (before.IndexOf("\\") == -1 &&
                before.IndexOf("/") == -1)
            {
                before += "\\";
            }

            return Path.Combine(before, after);
        }

        private static bool CheckTargetDirectory(string targetDirectoryPath)
        {
            // Any exception counts as a missing folder.
            try
            {
                if (Directory.Exists(targetDirectoryPath))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
