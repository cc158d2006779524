using System;
using System.IO;
using FileAuthorityDesigner.Core;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 元に戻すファイル（undo\*.jsonl と横の .errors.txt）の後始末。
    internal static class UndoFile
    {
        /// <summary>
        /// Days an undo file is kept. The windows undo only their own run, so an old file is read
        /// only by a person looking into what was changed.
        /// </summary>
        private const int KEEP_DAYS = 30;

        /// <summary>Deletes the undo files, and the error lists beside them, last written more than KEEP_DAYS ago.</summary>
        public static void Cleanup()
        {
            if (!Directory.Exists(UndoWriter.Folder))
            {
                return;
            }
            DateTime limit = DateTime.Now.AddDays(-KEEP_DAYS);
            foreach (string strFile in Directory.EnumerateFiles(UndoWriter.Folder))
            {
                try
                {
                    if (File.GetLastWriteTime(strFile) < limit)
                    {
                        File.Delete(strFile);
                    }
                }
                catch (Exception ex)
                {
                    // A file in use or not ours to delete stays; the next start tries again.
                    FADLog.Error("UndoFile.Cleanup " + strFile, ex);
                }
            }
        }
    }
}
