using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// How a folder gets its permissions, shown as the colour of its icon (COLORICON).
    /// </summary>
    internal enum InheritanceToneKind
    {
        /// <summary>Every entry is inherited from the parent. Also when the ACL cannot be read.</summary>
        Inherited,
        /// <summary>Does not inherit from the parent.</summary>
        Protected,
        /// <summary>Inherits, and has entries of its own as well.</summary>
        Partial,
    }

    internal static class InheritanceTone
    {
        public static InheritanceToneKind Of(string strPath, bool isDirectory)
        {
            try
            {
                string strFullPath = LongPath.GetFullPathFix(strPath, isDirectory);
                FileSystemSecurity security = isDirectory
                    ? (FileSystemSecurity)new DirectoryInfo(strFullPath).GetAccessControl(AccessControlSections.Access)
                    : new FileInfo(strFullPath).GetAccessControl(AccessControlSections.Access);
                if (security.AreAccessRulesProtected)
                {
                    return InheritanceToneKind.Protected;
                }
                // Explicit entries only: any one of them makes the folder partly its own.
                return security.GetAccessRules(true, false, typeof(SecurityIdentifier)).Count > 0
                    ? InheritanceToneKind.Partial : InheritanceToneKind.Inherited;
            }
            catch (Exception)
            {
                // An unreadable folder keeps the plain icon, so one entry does not stop the listing.
                return InheritanceToneKind.Inherited;
            }
        }
    }
}
