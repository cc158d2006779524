/*
 * Adapts IFileSystem to the real disk through the .NET access-control classes. RealFileSystem
 * picks DirectoryInfo or FileInfo by whether the path is an existing directory, and it builds
 * empty securities and rules. RealFileSystemInfo reads and writes an item's security.
 * RealFileSystemSecurity wraps a FileSystemSecurity, applies rule changes in memory and records
 * each one in a log. RealFileSystemAccessRule exposes the parts of a .NET rule. Changes made
 * through a security object reach the disk only when it is passed back to SetAccessControl of an
 * info for the same kind of item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace FileAuthorityDesigner.EditingInfo.Adaptor
{
    /// <summary>
    /// IFileSystem over the real disk: the security of files and folders through .NET.
    /// </summary>
    public sealed class RealFileSystem : IFileSystem
    {
        /// <summary>
        /// The single shared instance; the private constructor means no other one is made.
        /// </summary>
        public static readonly IFileSystem Instance = new RealFileSystem();

        private RealFileSystem()
        {
        }

        public IFileSystemInfo GetCurrentFileSystemInfo(string path)
        {
            // Only an existing directory becomes a DirectoryInfo; a missing path is treated as a
            // file.
            return new RealFileSystemInfo(IsDirectory(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path));
        }

        public IFileSystemAccessRule CreateFileSystemAccessRule(object identity, FileSystemRights fileSystemRights,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType)
        {
            return new RealFileSystemAccessRule(new FileSystemAccessRule(ToIdentity(identity), fileSystemRights,
                inheritanceFlags, propagationFlags, accessControlType));
        }

        public IFileSystemSecurity CreateEmptySystemSecurity(string path)
        {
            // The new security object holds no rules; the same directory test picks its type.
            return new RealFileSystemSecurity(IsDirectory(path) ? (FileSystemSecurity)new DirectorySecurity() : new FileSecurity());
        }

        public string[] GetFilesAndDirectories(string path)
        {
            // Gives the full paths of the immediate entries, files and folders together, without
            // recursing.
            return Directory.GetFileSystemEntries(path);
        }

        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// An account as the editing tree holds it (a name or SID text) as an identity: "S-1-..."
        /// is a SID, anything else an account name.
        /// </summary>
        internal static IdentityReference ToIdentity(object identity)
        {
            IdentityReference reference = identity as IdentityReference;
            if (reference != null)
            {
                return reference;
            }
            // Trimmed text starting with S-1- in any case is parsed as a SID, e.g. "S-1-5-32-544".
            // Text such as "BUILTIN\Users" becomes an NTAccount that is not checked against any
            // account here. Malformed SID text makes the SecurityIdentifier constructor throw.
            string text = identity.ToString().Trim();
            return text.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                ? (IdentityReference)new SecurityIdentifier(text)
                : new NTAccount(text);
        }
    }

    internal sealed class RealFileSystemInfo : IFileSystemInfo
    {
        private readonly FileSystemInfo m_info;

        public RealFileSystemInfo(FileSystemInfo info)
        {
            m_info = info;
        }

        public IFileSystemSecurity GetAccessControl()
        {
            DirectoryInfo directory = m_info as DirectoryInfo;
            // Each call reads the disk again and returns a new wrapper whose error count and log
            // start empty.
            return new RealFileSystemSecurity(directory != null
                ? (FileSystemSecurity)directory.GetAccessControl()
                : ((FileInfo)m_info).GetAccessControl());
        }

        public void SetAccessControl(IFileSystemSecurity security)
        {
            // Only a RealFileSystemSecurity is accepted, and a directory needs a DirectorySecurity
            // and a file a FileSecurity, or the cast throws.
            FileSystemSecurity core = ((RealFileSystemSecurity)security).Security;
            DirectoryInfo directory = m_info as DirectoryInfo;
            if (directory != null)
            {
                directory.SetAccessControl((DirectorySecurity)core);
            }
            else
            {
                ((FileInfo)m_info).SetAccessControl((FileSecurity)core);
            }
        }
    }

    /// <summary>
    /// IFileSystemSecurity over a .NET FileSystemSecurity. A change that fails is counted and
    /// logged, and the next change still runs.
    /// </summary>
    internal sealed class RealFileSystemSecurity : IFileSystemSecurity
    {
        internal readonly FileSystemSecurity Security;
        private readonly StringBuilder m_log = new StringBuilder();
        private int m_nErrorCount;

        public RealFileSystemSecurity(FileSystemSecurity security)
        {
            Security = security;
        }

        /// <summary>
        /// Counts the changes whose .NET call threw; LogInfo lists them with their messages.
        /// </summary>
        public int _nErrorCount
        {
            get { return m_nErrorCount; }
        }

        public object LogInfo
        {
            // Returns the live builder, so it keeps growing with later changes.
            get { return m_log; }
        }

        public IEnumerable<IFileSystemAccessRule> GetAccessRules()
        {
            // Names where they resolve; a SID that does not resolve stays a SID.
            List<IFileSystemAccessRule> rules = new List<IFileSystemAccessRule>();
            foreach (FileSystemAccessRule rule in Security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                rules.Add(new RealFileSystemAccessRule(rule));
            }
            return rules;
        }

        public bool GetInheritance()
        {
            // True means the item takes entries from its parent.
            return !Security.AreAccessRulesProtected;
        }

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance)
        {
            // In .NET, protecting with preserveInheritance true keeps the inherited entries as
            // explicit ones, and false drops them.
            Change("SetAccessRuleProtection : " + isProtected + ", " + preserveInheritance,
                delegate { Security.SetAccessRuleProtection(isProtected, preserveInheritance); });
        }

        public void AddAccessRule(IFileSystemAccessRule rule)
        {
            // The cast to FileSystemAccessRule runs inside Change, so a rule from another
            // implementation is counted as a failure rather than thrown.
            Change("AddAccessRule : " + Text(rule), delegate { Security.AddAccessRule((FileSystemAccessRule)rule.Core); });
        }

        public void RemoveAccessRuleAll(IFileSystemAccessRule rule)
        {
            Change("RemoveAccessRuleAll : " + Text(rule), delegate { Security.RemoveAccessRuleAll((FileSystemAccessRule)rule.Core); });
        }

        private void Change(string text, Action change)
        {
            try
            {
                // The change is logged only once it has succeeded. A failure appends the exception
                // message instead and is not rethrown, e.g. "AddAccessRule : BUILTIN\Users Allow
                // ReadAndExecute (ContainerInherit, ObjectInherit, None) : message".
                change();
                m_log.AppendLine(text);
            }
            catch (Exception ex)
            {
                m_nErrorCount++;
                m_log.AppendLine(text + " : " + ex.Message);
            }
        }

        private static string Text(IFileSystemAccessRule rule)
        {
            return rule.Identity + " " + rule.AccessControlType + " " + rule.FileSystemRights + " ("
                + rule.InheritanceFlags + ", " + rule.PropagationFlags + ")";
        }
    }

    internal sealed class RealFileSystemAccessRule : IFileSystemAccessRule
    {
        private readonly FileSystemAccessRule m_rule;

        public RealFileSystemAccessRule(FileSystemAccessRule rule)
        {
            m_rule = rule;
        }

        public object Identity { get { return m_rule.IdentityReference; } }
        /// <summary>
        /// The wrapped .NET rule, which AddAccessRule and RemoveAccessRuleAll cast back.
        /// </summary>
        public object Core { get { return m_rule; } }
        public FileSystemRights FileSystemRights { get { return m_rule.FileSystemRights; } }
        public InheritanceFlags InheritanceFlags { get { return m_rule.InheritanceFlags; } }
        public PropagationFlags PropagationFlags { get { return m_rule.PropagationFlags; } }
        public AccessControlType AccessControlType { get { return m_rule.AccessControlType; } }
        public bool IsInherited { get { return m_rule.IsInherited; } }
    }
}
