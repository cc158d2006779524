/*
 * Classifies a file as password protected or not. The extension chooses a kind string, which is
 * handed with the path to Ex1.Shared.FastCheck.Check. That call's string array is then read:
 * element 0 holds a numeric status and element 1 an optional note key. The note key becomes a
 * message number in nNote. OutputText runs Check and turns only a Protected result into display
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.PasswordCheck
{
    /// <summary>
    /// Detects whether a file is password protected (§2.4).
    /// </summary>
    internal static class PasswordDetector
    {
        public enum Result { NotTarget, Protected, NotProtected, BadFile, Error }

        public const System.IO.FileAttributes ATTR_ONLINE_ONLY = (System.IO.FileAttributes)0x00441000;   // OFFLINE|RECALL_ON_*

        // Extension to the file kind passed to the checker.
        private static readonly Dictionary<string, string> s_kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {".xlsx","EXCEL"},{".xlsm","EXCEL"},{".xlsb","EXCEL"},{".xls","EXCEL"},{".xlb","EXCEL"},{".xlw","EXCEL"},
            {".docx","WORD"},{".docm","WORD"},{".doc","WORD"},
            {".pptx","PPOINT"},{".pptm","PPOINT"},{".ppsm","PPOINT"},{".ppsx","PPOINT"},{".ppt","PPOINT"},{".pps","PPOINT"},
            {".zip","ZIP"},{".pdf","PDF"}
        };

        /// <summary>Whether the file's extension is one of the check targets of §2.1.</summary>
        public static bool IsTarget(string strPath)
        {
            // Path.GetExtension gives an empty string for a name without an extension, and no key
            // is empty; the dictionary ignores case, so ".XLSX" matches.
            return s_kinds.ContainsKey(Path.GetExtension(strPath));
        }

        /// <summary>
        /// Text for the output column: "Yes" when protected, with the note in full-width parentheses when there is one; otherwise null.
        /// </summary>
        public static string OutputText(string strPath)
        {
            int nNote;
            string strError;
            // Every result other than Protected, errors included, yields null, so the column looks
            // the same for unprotected files and failed checks.
            if (Check(strPath, out nNote, out strError) != Result.Protected)
            {
                return null;
            }

            string strAnswer = Messages.Message(10414);   // "Yes"
            return nNote == 0 ? strAnswer : strAnswer + "（" + Messages.Message(nNote) + "）";
        }

        public static Result Check(string strPath, out int nNote, out string strError)
        {
            nNote = 0;
            strError = null;

            string strKind;
            if (!s_kinds.TryGetValue(Path.GetExtension(strPath), out strKind))
            {
                return Result.NotTarget;
            }

            string[] result;
            try
            {
                result = Ex1.Shared.FastCheck.Check(strPath, strKind);
            }
            catch (Exception e)
            {
                strError = e.Message;
                // Access and I/O failures count as Error; any other exception from the checker
                // marks the file itself as BadFile.
                return e is IOException || e is UnauthorizedAccessException ? Result.Error : Result.BadFile;
            }

            if (result == null || result.Length < 1)
            {
                return Result.BadFile;
            }

            // The note is set before the status is read, so it can be nonzero for a result that is
            // not Protected.
            string strKindOut = result.Length > 1 ? result[1] : "";
            switch (strKindOut)
            {
                case "CLS_ALL_MSG_IRM": nNote = 10420; break;
                case "CLS_ALL_MSG_PDF_CERT": nNote = 10421; break;
                case "CLS_ALL_MSG_PDF_OWNERONLY": nNote = 10422; break;
            }

            int nCode;
            // An unparsable status leaves nCode at 0, which falls through to Error.
            int.TryParse(result[0], out nCode);
            switch (nCode)
            {
                case -2: return Result.NotProtected;
                case -1: return Result.Protected;
                case -7: return Result.BadFile;
                default: return Result.Error;
            }
        }
    }
}
