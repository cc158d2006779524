using System.Collections.Generic;
using System.Security.AccessControl;

namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// The file system that BatchExecutor reads and writes: the real disk (Adaptor.RealFileSystem)
    /// or one handed in by the caller.
    /// </summary>
    public interface IFileSystem
    {
        IFileSystemInfo GetCurrentFileSystemInfo(string path);

        IFileSystemAccessRule CreateFileSystemAccessRule(object identity, FileSystemRights fileSystemRights,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType accessControlType);

        /// <summary>A security with no rules, for the file or folder at path.</summary>
        IFileSystemSecurity CreateEmptySystemSecurity(string path);

        /// <summary>The files and folders directly under path, as full paths.</summary>
        string[] GetFilesAndDirectories(string path);

        bool IsDirectory(string path);
    }

    /// <summary>One file or folder of an IFileSystem.</summary>
    public interface IFileSystemInfo
    {
        IFileSystemSecurity GetAccessControl();

        void SetAccessControl(IFileSystemSecurity security);
    }

    /// <summary>The security of one file or folder, with the log of the changes made to it.</summary>
    public interface IFileSystemSecurity
    {
        /// <summary>Explicit and inherited rules, as a copy that may be changed while it is walked.</summary>
        IEnumerable<IFileSystemAccessRule> GetAccessRules();

        /// <summary>true while the rules of the parent are inherited (not protected).</summary>
        bool GetInheritance();

        void SetAccessRuleProtection(bool isProtected, bool preserveInheritance);

        void AddAccessRule(IFileSystemAccessRule rule);

        void RemoveAccessRuleAll(IFileSystemAccessRule rule);

        /// <summary>How many of the changes above failed.</summary>
        int _nErrorCount { get; }

        /// <summary>One line for each change made, failed ones with their error.</summary>
        object LogInfo { get; }
    }

    /// <summary>One access rule of an IFileSystemSecurity.</summary>
    public interface IFileSystemAccessRule
    {
        object Identity { get; }

        /// <summary>The rule of the file system itself (a FileSystemAccessRule on the real disk).</summary>
        object Core { get; }

        FileSystemRights FileSystemRights { get; }

        InheritanceFlags InheritanceFlags { get; }

        PropagationFlags PropagationFlags { get; }

        AccessControlType AccessControlType { get; }

        bool IsInherited { get; }
    }
}
