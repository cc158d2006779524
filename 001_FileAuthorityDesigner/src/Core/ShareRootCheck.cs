using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Whether a folder or drive is a root share folder and so needs a confirmation.
    /// A failed check counts as needing it.
    /// </summary>
    internal static class ShareRootCheck
    {
        public static bool NeedsConfirm(bool IsDirectory, string strFullPath)
        {
            // NetShares.IsRootShareFolder is the real check; the overload below receives the check
            // as a parameter.
            return NeedsConfirm(IsDirectory, strFullPath, NetShares.IsRootShareFolder);
        }

        internal static bool NeedsConfirm(
            bool IsDirectory,
            string strFullPath,
            System.Func<bool, string, bool> isRoot)
        {
            try
            {
                return isRoot(IsDirectory, strFullPath);
            }
            catch (System.Exception ex)
            {
                FADLog.Error("ShareRootCheck.IsRootShareFolder; " + strFullPath, ex);
                // Any exception is logged and answered with true, so a failed check still asks for
                // confirmation.
                return true;
            }
        }
    }
}
