/*
 * Writes the change list to a TSV file and reads such a file back into an EditingRoot. Write turns
 * each BatchList item into its replace, inherit or noinherit, remove and add lines, and it refuses
 * the list when its items carry more than one mode, since the file holds a single mode line. Read
 * creates nodes in root as each line is parsed (GetNode with create) and collects every line error
 * without stopping. When any line failed, it replaces root.Root with an empty folder and throws.
 * Otherwise the mode is set on every node read, after the whole file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// The change list as TSV version 2. The first line that is not empty is "# FAD batch v2", an
    /// optional "# mode: diff" line gives the ModeType of the whole file (diff, overwrite-nocheck,
    /// overwrite-check, add-check, add-nocheck, or 0 to 4; diff without it), and other lines
    /// starting with "#" are comments. Each other line is tab-separated:
    ///   add       path  account  rights  apply-to  Allow|Deny
    ///   remove    path  account                     (the explicit rules of the account go)
    ///   inherit   path / noinherit  path            (inheritance from the parent on / off)
    ///   replace   path                              (everything under the folder inherits only)
    /// rights are FileSystemRights names or a number, e.g. "Modify, Synchronize". apply-to is a name
    /// of the "Apply to" list (message 1088, any language) or its number 0 to 7, optionally
    /// followed by "&lt;NoPI&gt;"; it is empty for files.
    /// </summary>
    internal static class BatchTsv
    {
        private const string HEADER = "# FAD batch v2";
        private const string MODE = "# mode:";
        private const string NO_PI = "<NoPI>";
        /// <summary>The names of ModeType in "# mode:", in the order of its values.</summary>
        private static readonly string[] s_modes = { "diff", "overwrite-nocheck", "overwrite-check", "add-check", "add-nocheck" };

        public static bool IsBatchFileExtension(string path)
        {
            // A null path gives an empty extension and so false; the comparison ignores case
            // through the lowercasing.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".tsv" || ext == ".txt" || ext == ".xml";
        }

        /// <summary>Why the list cannot be written as TSV; null when it can.</summary>
        public static string CannotWriteReason(EditingRoot root)
        {
            // An empty list has no modes and can still be written (header only); two or more
            // distinct modes cannot share the one "# mode:" line.
            return Modes(root).Count > 1 ? Messages.Message(11093) : null;
        }

        /// <summary>
        /// Distinct item modes, in the order they first appear.
        /// </summary>
        private static List<int> Modes(EditingRoot root)
        {
            List<int> modes = new List<int>();
            foreach (BatchListItem item in BatchList.Items(root))
            {
                if (!modes.Contains(item.Mode))
                {
                    modes.Add(item.Mode);
                }
            }
            return modes;
        }

        public static void Write(EditingRoot root, string path)
        {
            string reason = CannotWriteReason(root);
            if (reason != null)
            {
                throw new BatchTsvException(reason);
            }
            StringBuilder text = new StringBuilder(HEADER + "\r\n");
            List<int> modes = Modes(root);
            // Mode 0 (diff) is the default that Read assumes with no mode line, so it is left out;
            // a single mode 2 writes "# mode: overwrite-check".
            if (modes.Count == 1 && modes[0] != 0)
            {
                text.Append(MODE + " " + s_modes[modes[0]] + "\r\n");
            }
            foreach (BatchListItem item in BatchList.Items(root))
            {
                // One item can give several lines, always in this order: replace, then inherit or
                // noinherit, then its rules.
                if (item.IsReplace)
                {
                    text.Append("replace\t" + item.Path + "\r\n");
                }
                if (item.Inherited.HasValue)
                {
                    text.Append((item.Inherited.Value ? "inherit\t" : "noinherit\t") + item.Path + "\r\n");
                }
                foreach (EditingAccessRule rule in item.Node.AccessRules)
                {
                    // Every rule that is not Add is written as remove, with the account only.
                    if (rule.EditingType != EditingAccessRule.EditingTypeEnum.Add)
                    {
                        text.Append("remove\t" + item.Path + "\t" + rule.Identity + "\r\n");
                        continue;
                    }
                    string applyTo = "";
                    // Files keep an empty apply-to column, so every add line still has six
                    // columns.
                    if (item.IsDirectory)
                    {
                        ItemApplyOnto onto = ItemApplyOntoSpec.GetItemApplyOnto_FromFlags(true, rule.InheritanceFlags, rule.PropagationFlags);
                        // The name is taken from message 1088 in the current language; Read
                        // matches it against the list of every language, so the file can be read
                        // in another one.
                        applyTo = Messages.MessageArray(1088)[onto.m_nApplyOntoIndex] + (onto.m_IsApplythesePermissionsToObjects ? " " + NO_PI : "");
                    }
                    // FileSystemRights and AccessControlType are written through their ToString,
                    // e.g. "Modify, Synchronize" and "Allow"; a rights value with no name comes
                    // out as a number, which Enum.TryParse in ReadLine accepts too.
                    text.Append("add\t" + item.Path + "\t" + rule.Identity + "\t" + rule.FileSystemRights + "\t" + applyTo
                        + "\t" + rule.AccessControlType + "\r\n");
                }
            }
            // UTF-8 with a byte order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Reads the list into root. Every line in error is collected, and then nothing is kept:
        /// BatchTsvException says each line and its error.
        /// </summary>
        public static void Read(EditingRoot root, string path, IFileSystem fileSystem, Func<string, bool> accountExists)
        {
            string[] lines = File.ReadAllLines(path);
            List<string> errors = new List<string>();
            List<EditingFileInfo> nodes = new List<EditingFileInfo>();
            // Full path of a node to the index of its first inherit or noinherit line, used to
            // reject a second one.
            Dictionary<string, int> inheritLines = new Dictionary<string, int>();
            bool isHeader = false;
            // Stays null without a mode line, which leaves every node as diff.
            int? mode = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Lines that are empty or hold only white space are skipped anywhere, also before
                // the header.
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    if (!isHeader)
                    {
                        // A wrong first line gives one error and stops the loop, so the later
                        // lines are not checked.
                        if (line.Trim() != HEADER)
                        {
                            errors.Add(LineText(i, Messages.Message(11080)));
                            break;
                        }
                        isHeader = true;
                    }
                    else if (line.StartsWith(MODE, StringComparison.OrdinalIgnoreCase))
                    {
                        mode = ParseMode(line.Substring(MODE.Length).Trim());
                    }
                    else if (!line.StartsWith("#", StringComparison.Ordinal))
                    {
                        // Columns past the ones the operation needs are ignored.
                        EditingFileInfo node = ReadLine(root, line.Split('\t'), i, fileSystem, accountExists, inheritLines);
                        // A node reached by several lines keeps the first line number, 1-based:
                        // index 4 is stored as "5".
                        node.CellPosition = node.CellPosition ?? (i + 1).ToString(CultureInfo.InvariantCulture);
                        nodes.Add(node);
                    }
                }
                catch (BatchTsvException ex)
                {
                    // Only BatchTsvException is turned into a line error; other exception types
                    // leave Read.
                    errors.Add(LineText(i, ex.Message));
                }
            }
            // Reached only when the file held no line but blank ones.
            if (!isHeader && errors.Count == 0)
            {
                throw new BatchTsvException(Messages.Message(11092));
            }
            if (errors.Count > 0)
            {
                // ReadLine has already added nodes to the tree, so the whole tree goes, including
                // what it held before Read.
                root.Root = new EditingDirectoryInfo();
                throw new BatchTsvException(string.Format(Messages.Message(11095), errors.Count) + "\r\n" + string.Join("\r\n", errors.ToArray()));
            }
            // Applied only now, so a mode line counts for every line, also those above it.
            foreach (EditingFileInfo node in nodes)
            {
                node.Mode = mode;
            }
        }

        private static string LineText(int index, string message)
        {
            // Shows the 1-based line number.
            return string.Format(Messages.Message(11079), index + 1, message);
        }

        private static int ParseMode(string text)
        {
            // A name is matched without regard to case; failing that, only plain digits below 5
            // are taken ("3" gives 3, while "5", "-1" and " 3" are rejected).
            int mode = Array.IndexOf(s_modes, text.ToLowerInvariant());
            if (mode < 0 && !(int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out mode) && mode < s_modes.Length))
            {
                throw new BatchTsvException(string.Format(Messages.Message(11090), text));
            }
            return mode;
        }

        private static EditingFileInfo ReadLine(EditingRoot root, string[] columns, int index, IFileSystem fileSystem,
            Func<string, bool> accountExists, Dictionary<string, int> inheritLines)
        {
            string operation = columns[0].Trim().ToLowerInvariant();
            // The number of columns each operation needs; 0 marks an unknown operation, and 2 also
            // picks the inherit and noinherit branch below.
            int count = operation == "add" ? 6 : operation == "remove" ? 3
                : (operation == "inherit" || operation == "noinherit" || operation == "replace") ? 2 : 0;
            if (count == 0)
            {
                throw new BatchTsvException(string.Format(Messages.Message(11082), columns[0].Trim()));
            }
            if (columns.Length < count)
            {
                throw new BatchTsvException(string.Format(Messages.Message(11081), count));
            }
            string path = columns[1].Trim();
            try
            {
                // Used here only to check the path; an ArgumentException becomes a line error.
                PathEx.SeparateElement(path);
            }
            catch (ArgumentException)
            {
                throw new BatchTsvException(string.Format(Messages.Message(11086), path));
            }
            // A path that is not a folder on the file system is read as a file, and then its
            // apply-to column is never read; replace always makes a folder.
            bool isDirectory = fileSystem.IsDirectory(LongPath.AddPrefix(path)) || operation == "replace";
            EditingFileInfo node = root.GetNode(path, isDirectory, true);

            if (operation == "replace")
            {
                ((EditingDirectoryInfo)node).IsExecuteReplace = true;
                return node;
            }
            if (count == 2)
            {
                // Names are lower case in the tree, so "C:\A" and "c:\a" give the same key and
                // count as one path.
                string key = node.GetFullPath();
                int first;
                if (inheritLines.TryGetValue(key, out first))
                {
                    throw new BatchTsvException(string.Format(Messages.Message(11089), path, first + 1));
                }
                // Recorded only after the check, so the error always names the first line.
                inheritLines[key] = index;
                node.Inherited = operation == "inherit";
                return node;
            }

            EditingAccessRule rule = new EditingAccessRule();
            rule.Identity = columns[2].Trim();
            if (((string)rule.Identity).Length == 0)
            {
                throw new BatchTsvException(Messages.Message(11087));
            }
            // With no accountExists given, any name that is not empty is taken.
            if (accountExists != null && !accountExists((string)rule.Identity))
            {
                throw new BatchTsvException(string.Format(Messages.Message(11088), rule.Identity));
            }
            if (operation == "remove")
            {
                // A remove rule carries only the account; the other columns are not read.
                rule.EditingType = EditingAccessRule.EditingTypeEnum.Remove;
                node.AccessRules.Add(rule);
                return node;
            }

            rule.EditingType = EditingAccessRule.EditingTypeEnum.Add;
            string rights = columns[3].Trim();
            // Enum.TryParse takes names separated by commas, without regard to case, and also any
            // number, even one with no name; an empty column is rejected here.
            if (rights.Length == 0 || !Enum.TryParse(rights, true, out rule.FileSystemRights))
            {
                throw new BatchTsvException(string.Format(Messages.Message(11083), rights));
            }
            if (isDirectory)
            {
                Tuple<InheritanceFlags, PropagationFlags> flags = ParseApplyTo(columns[4].Trim(), path);
                rule.InheritanceFlags = flags.Item1;
                rule.PropagationFlags = flags.Item2;
            }
            string type = columns[5].Trim();
            // Enum.TryParse also takes "2", so IsDefined keeps only Allow and Deny.
            if (!Enum.TryParse(type, true, out rule.AccessControlType) || !Enum.IsDefined(typeof(AccessControlType), rule.AccessControlType))
            {
                throw new BatchTsvException(string.Format(Messages.Message(11085), type));
            }
            node.AccessRules.Add(rule);
            return node;
        }

        private static Tuple<InheritanceFlags, PropagationFlags> ParseApplyTo(string text, string path)
        {
            // Folders must give apply-to; an empty column is an error.
            if (text.Length == 0)
            {
                throw new BatchTsvException(string.Format(Messages.Message(11146), path));
            }
            // "3 <NoPI>" gives index 3 with isNoPI true; the suffix is found without regard to
            // case, and the rest is trimmed.
            bool isNoPI = text.EndsWith(NO_PI, StringComparison.OrdinalIgnoreCase);
            string name = isNoPI ? text.Substring(0, text.Length - NO_PI.Length).Trim() : text;
            int index;
            // Only plain digits count as a number; anything else is looked up as a name.
            if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                index = -1;
                // The first language whose array 1088 holds the name decides the index; the index
                // stays -1 when none does.
                foreach (Dictionary<int, string[]> arrays in Messages.ArrayTable.Values)
                {
                    string[] items;
                    if (index < 0 && arrays.TryGetValue(1088, out items))
                    {
                        index = Array.FindIndex(items, delegate (string item) { return string.Equals(item, name, StringComparison.OrdinalIgnoreCase); });
                    }
                }
            }
            // A number or a name at position 8 or beyond is rejected, as is an unknown name.
            if (index < 0 || index > 7)
            {
                throw new BatchTsvException(string.Format(Messages.Message(11084), text));
            }
            return ItemApplyOntoSpec.ToFileSystemType((ItemApplyOntoType)index, isNoPI);
        }
    }

    /// <summary>A change list that cannot be read or written as TSV; the message says why.</summary>
    public class BatchTsvException : Exception
    {
        public BatchTsvException(string message)
            : base(message)
        {
        }
    }
}
