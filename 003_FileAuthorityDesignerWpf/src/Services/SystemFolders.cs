using System;
using System.IO;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // Windows とアプリが使うフォルダー（権限を変えると動かなくなるもの）の見分け。
    internal static class SystemFolders
    {
        /// <summary>
        /// The kind of system folder the path is, e.g. "Windows" or "Program Files"; null for any
        /// other folder. Everything under Windows counts, of the others only the folder itself.
        /// </summary>
        public static string Kind(string strPath)
        {
            string strFull = Normalize(strPath);
            if (strFull.Length == 0)
            {
                return null;
            }

            string strWindows = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (strWindows.Length > 0 && (Same(strFull, strWindows)
                || strFull.StartsWith(strWindows + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                return "Windows";
            }

            Environment.SpecialFolder[] folders =
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
            };
            foreach (Environment.SpecialFolder folder in folders)
            {
                string strFolder = Normalize(Environment.GetFolderPath(folder));
                if (strFolder.Length > 0 && Same(strFull, strFolder))
                {
                    return Path.GetFileName(strFolder);   // "Program Files", "Program Files (x86)", "ProgramData"
                }
            }

            // The folder that holds the user profiles ("C:\Users"), and the root of the system drive.
            string strProfiles = Normalize(Path.GetDirectoryName(Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))) ?? "");
            if (strProfiles.Length > 0 && Same(strFull, strProfiles))
            {
                return Path.GetFileName(strProfiles);
            }
            string strSystemRoot = Path.GetPathRoot(strWindows) ?? "";
            if (strSystemRoot.Length > 0 && Same(strFull, Normalize(strSystemRoot)))
            {
                return strSystemRoot;
            }
            return null;
        }

        private static string Normalize(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
            {
                return "";
            }
            try
            {
                // "C:\Windows\" and "\\?\C:\Windows" compare as "C:\Windows"; a root keeps its "\".
                string strFull = Path.GetFullPath(LongPath.RemovePrefix(strPath));
                return strFull.Length > 3 ? strFull.TrimEnd('\\') : strFull;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool Same(string strA, string strB)
        {
            return string.Equals(strA, strB, StringComparison.OrdinalIgnoreCase);
        }
    }
}
