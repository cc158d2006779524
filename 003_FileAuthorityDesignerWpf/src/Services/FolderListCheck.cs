/*
 * Opens a folder enumeration and reads one entry so that a missing or unreadable folder raises its
 * exception, while an empty folder passes. Inaccessible entries are not ignored here.
 */
using System.IO;
using System.Security;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 開いてみて列挙できなければ例外を投げる（読み取りできない理由を表示するため）。
    internal static class FolderListCheck
    {
        public static void EnsureListable(string strFolder)
        {
            var opts = new EnumerationOptions()
            {
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = false,
            };
            using (var it = Directory.EnumerateFileSystemEntries(strFolder, "*", opts).GetEnumerator())
                it.MoveNext();
        }
    }
}
