using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileAuthorityDesigner.EditingInfo.Adaptor
{
    /// <summary>
    /// Reading security with or without the change list: with a MergedSecurity the pending changes
    /// of the list are shown, with null the disk as it is.
    /// </summary>
    internal static class EditingExtensions
    {
        /// <summary>The merged view of path in the list; null without a list.</summary>
        public static MergedSecurity GetMergedSecurity(EditingRoot root, string path)
        {
            return root == null ? null : new MergedSecurity(root, path);
        }

        public static DirectorySecurity GetAccessControlEx(this DirectoryInfo info, MergedSecurity merged)
        {
            DirectorySecurity security = info.GetAccessControl();
            if (merged != null)
            {
                merged.Merge(security);
            }
            return security;
        }

        public static FileSecurity GetAccessControlEx(this FileInfo info, MergedSecurity merged)
        {
            FileSecurity security = info.GetAccessControl();
            if (merged != null)
            {
                merged.Merge(security);
            }
            return security;
        }

        /// <summary>Explicit and inherited rules, with account names where they resolve.</summary>
        public static List<FileSystemAccessRule> GetAccessRulesEx(this FileSystemSecurity security, MergedSecurity merged)
        {
            List<FileSystemAccessRule> rules = new List<FileSystemAccessRule>();
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                rules.Add(rule);
            }
            return rules;
        }

        public static bool IsInheritedEx(this FileSystemAccessRule rule, MergedSecurity merged)
        {
            return merged == null ? rule.IsInherited : merged.IsInherited(rule);
        }

        public static bool AreAccessRulesProtectedEx(this FileSystemSecurity security, MergedSecurity merged)
        {
            return security.AreAccessRulesProtected;
        }

        /// <summary>Keeps the edited security in the list; the view stays the same.</summary>
        public static MergedSecurity SetDiffData(MergedSecurity before, FileSystemSecurity after)
        {
            before.SetDiff(after);
            return before;
        }

        /// <summary>Reads a change list (.xml, or TSV version 2) against the real disk and accounts.</summary>
        public static void LoadFile(this EditingRoot root, string path)
        {
            LoadFile(root, path, RealFileSystem.Instance, AccountExists);
        }

        /// <summary>Reads a change list; accountExists checks the accounts of a TSV list (null: no check).</summary>
        public static void LoadFile(this EditingRoot root, string path, IFileSystem fileSystem, Func<string, bool> accountExists)
        {
            if (string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                root.LoadXml(path);
            }
            else
            {
                BatchTsv.Read(root, path, fileSystem, accountExists);
            }
        }

        private static bool AccountExists(string account)
        {
            return BatchExecutor.SidOf(RealFileSystem.Instance, account) != null;
        }
    }
}
