/*
 * Defines the data for applying permissions: ApplyOptions maps source paths and domain-prefixed
 * accounts to a target root and domain, each ApplyItem holds one path's planned and applied change
 * with before and after text, and ApplyPlan gathers the items with counts from the checked source
 * file.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.ExcelApply
{
    sealed class ApplyItem
    {
        public string Path;
        public bool IsDirectory;
        public string Account;
        public SecurityIdentifier Sid;
        public ApplyKind Kind;
        public List<CellAce> Before = new List<CellAce>();
        public List<CellAce> After = new List<CellAce>();
        public string Error;
        public string Result;
        public bool IsApplied;
        public bool IsProtectedBefore;
        public bool IsProtectedAfter;
        public bool IsSelected = true;
        /// <summary>
        /// For an inheritance change the text shows the protection flag; for every other kind it
        /// formats the ACE list.
        /// </summary>
        public string BeforeText
        {
            get { return Kind == ApplyKind.Inheritance ? InheritanceText(IsProtectedBefore) : PermissionCell.Format(Before); }
        }
        public string AfterText
        {
            get { return Kind == ApplyKind.Inheritance ? InheritanceText(IsProtectedAfter) : PermissionCell.Format(After); }
        }
        /// <summary>
        /// Picks one of two messages by the protection flag, so before and after read alike.
        /// </summary>
        static string InheritanceText(bool IsProtected)
        {
            return Messages.Message(IsProtected ? 10523 : 10522);
        }
    }

    sealed class ApplyOptions
    {
        public string SourceRoot;
        public string TargetRoot;
        public List<KeyValuePair<string, string>> AccountMap = new List<KeyValuePair<string, string>>();
        public bool IsInheritance = true;
        /// <summary>
        /// Returns null for paths outside the source root. Example: SourceRoot "D:\Share\",
        /// TargetRoot "E:": "D:\Share" gives "E:\" (a bare drive gets its backslash back),
        /// "D:\Share\A" gives "E:\A", and "D:\Shared" gives null because the prefix check needs the
        /// separator.
        /// </summary>
        public string MapPath(string strPath)
        {
            string root = SourceRoot.TrimEnd('\\');
            if (string.Equals(strPath.TrimEnd('\\'), root, StringComparison.OrdinalIgnoreCase)) {
                string y = TargetRoot.TrimEnd('\\');
                return y.EndsWith(":") ? y + "\\" : y;
            }
            return strPath.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
                ? TargetRoot.TrimEnd('\\') + strPath.Substring(root.Length) : null;
        }
        public string MapAccount(string strAccount)
        {
            int sep = strAccount.IndexOf('\\');
            if (sep <= 0) {
                return strAccount;
            }
            string domain = strAccount.Substring(0, sep);
            foreach (KeyValuePair<string, string> pair in AccountMap) {
                if (string.Equals(domain, pair.Key, StringComparison.OrdinalIgnoreCase)) {
                    return pair.Value + strAccount.Substring(sep);
                }
            }
            return strAccount;
        }
        /// <summary>
        /// Each line splits once at its first separator, so "OLD -&gt; NEW" yields ("OLD","NEW").
        /// Trailing backslashes are trimmed on both sides. Blank lines, lines starting with '#',
        /// and lines with an empty side are dropped without error.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseMap(string strText)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            foreach (string raw in (strText ?? "").Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                string[] token = line.Split(new string[] { "→", "->", "=", "\t" }, 2, StringSplitOptions.None);
                if (token.Length == 2 && token[0].Trim().Length > 0 && token[1].Trim().Length > 0) {
                    list.Add(new KeyValuePair<string, string>(token[0].Trim().TrimEnd('\\'), token[1].Trim().TrimEnd('\\')));
                }
            }
            return list;
        }
    }

    sealed class ApplyPlan
    {
        public string SourceFile;
        public string OutputDate;
        public DateTime CheckedAt;
        public int Rows;
        public int Accounts;
        public int SkippedRows;
        public List<ApplyItem> Items = new List<ApplyItem>();
    }
}
