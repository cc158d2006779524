using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAuthorityDesigner.EditingInfo.Adaptor;

namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// The security of one path as the change list would leave it: what is on the disk, with the
    /// changes of the list applied in memory. AccessRule edits this view, and SetDiffData keeps
    /// the difference to the disk in the list.
    /// </summary>
    internal sealed class MergedSecurity
    {
        private readonly EditingRoot m_root;
        private readonly string m_strPath;
        /// <summary>The security read from the disk, before the changes of the list.</summary>
        private byte[] m_disk;
        /// <summary>The view handed out by Merge, which AccessRule edits.</summary>
        private FileSystemSecurity m_view;

        public MergedSecurity(EditingRoot root, string path)
        {
            m_root = root;
            m_strPath = path;
        }

        /// <summary>Whether a rule of the view counts as inherited: not once the view is protected.</summary>
        public bool IsInherited(FileSystemAccessRule rule)
        {
            return rule.IsInherited && (m_view == null || !m_view.AreAccessRulesProtected);
        }

        /// <summary>Applies the changes of the list to the security read from the disk.</summary>
        public void Merge(FileSystemSecurity security)
        {
            m_disk = security.GetSecurityDescriptorBinaryForm();
            m_view = security;
            EditingFileInfo node = m_root.GetNode(m_strPath, security is DirectorySecurity, false);
            if (node == null)
            {
                return;
            }

            // The same steps as BatchExecutor, without the write.
            EditingFileInfo.ModeType mode = (EditingFileInfo.ModeType)(node.Mode ?? 0);
            if (mode == EditingFileInfo.ModeType.FADToolBatchMode_Add_CheckInheritedAuthority
                || mode == EditingFileInfo.ModeType.FADToolBatchMode_Add_NoCheckInheritedAuthority)
            {
                // Add modes change neither the inheritance nor the rules already there.
            }
            else
            {
                if (node.Inherited != null)
                {
                    security.SetAccessRuleProtection(!node.Inherited.Value, false);
                }
                foreach (FileSystemAccessRule current in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    if (mode != EditingFileInfo.ModeType.FADMode || node.AccessRules.Exists(delegate (EditingAccessRule rule)
                        { return BatchExecutor.IsSameAccount(rule.Identity, SidOf(rule.Identity), current.IdentityReference, (SecurityIdentifier)current.IdentityReference); }))
                    {
                        security.RemoveAccessRuleSpecific(current);
                    }
                }
            }
            foreach (EditingAccessRule rule in node.AccessRules)
            {
                if (rule.EditingType == EditingAccessRule.EditingTypeEnum.Add)
                {
                    security.AddAccessRule(new FileSystemAccessRule(RealFileSystem.ToIdentity(rule.Identity),
                        rule.FileSystemRights, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType));
                }
            }
        }

        /// <summary>
        /// Keeps in the list what turns the disk into after, in FADMode: the inheritance when it
        /// differs, and for each account whose explicit rules differ, all of its rules in after
        /// (or its removal).
        /// </summary>
        public void SetDiff(FileSystemSecurity after)
        {
            bool isDirectory = after is DirectorySecurity;
            FileSystemSecurity disk = isDirectory ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity();
            disk.SetSecurityDescriptorBinaryForm(m_disk);

            EditingFileInfo node = m_root.GetNode(m_strPath, isDirectory, true);
            node.Mode = null;
            node.Inherited = disk.AreAccessRulesProtected == after.AreAccessRulesProtected ? (bool?)null : !after.AreAccessRulesProtected;
            node.AccessRules.Clear();

            Dictionary<string, List<FileSystemAccessRule>> before = ByAccount(disk);
            Dictionary<string, List<FileSystemAccessRule>> now = ByAccount(after);
            foreach (KeyValuePair<string, List<FileSystemAccessRule>> account in now)
            {
                List<FileSystemAccessRule> was;
                if (before.TryGetValue(account.Key, out was) && Text(was) == Text(account.Value))
                {
                    continue;
                }
                foreach (FileSystemAccessRule rule in account.Value)
                {
                    node.AccessRules.Add(new EditingAccessRule
                    {
                        EditingType = EditingAccessRule.EditingTypeEnum.Add,
                        Identity = rule.IdentityReference.Value,
                        FileSystemRights = rule.FileSystemRights,
                        InheritanceFlags = rule.InheritanceFlags,
                        PropagationFlags = rule.PropagationFlags,
                        AccessControlType = rule.AccessControlType,
                    });
                }
            }
            foreach (KeyValuePair<string, List<FileSystemAccessRule>> account in before)
            {
                if (!now.ContainsKey(account.Key))
                {
                    node.AccessRules.Add(new EditingAccessRule
                    {
                        EditingType = EditingAccessRule.EditingTypeEnum.Remove,
                        Identity = account.Value[0].IdentityReference.Value,
                        AccessControlType = account.Value[0].AccessControlType,
                    });
                }
            }
            EditingRoot.Prune(node);
        }

        /// <summary>
        /// The explicit rules by account (SID, or the upper-case name when it does not resolve). In
        /// a protected security inherited rules count too: protecting with the copy option keeps
        /// them, and they are written as explicit rules.
        /// </summary>
        private static Dictionary<string, List<FileSystemAccessRule>> ByAccount(FileSystemSecurity security)
        {
            Dictionary<string, List<FileSystemAccessRule>> accounts = new Dictionary<string, List<FileSystemAccessRule>>();
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, security.AreAccessRulesProtected, typeof(NTAccount)))
            {
                SecurityIdentifier sid = SidOf(rule.IdentityReference);
                string key = sid != null ? sid.Value : rule.IdentityReference.Value.ToUpperInvariant();
                List<FileSystemAccessRule> rules;
                if (!accounts.TryGetValue(key, out rules))
                {
                    accounts[key] = rules = new List<FileSystemAccessRule>();
                }
                rules.Add(rule);
            }
            return accounts;
        }

        private static string Text(List<FileSystemAccessRule> rules)
        {
            List<string> text = rules.ConvertAll(delegate (FileSystemAccessRule rule)
            {
                return rule.AccessControlType + "|" + (int)rule.FileSystemRights + "|" + rule.InheritanceFlags + "|" + rule.PropagationFlags;
            });
            return string.Join("\n", text.ToArray());
        }

        private static SecurityIdentifier SidOf(object identity)
        {
            return BatchExecutor.SidOf(RealFileSystem.Instance, identity);
        }
    }
}
