/*
 * Builds the user-facing error text for an exception from message-table entries, each with an
 * English fallback.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 例外を表示用のエラー文言にする。
    internal static class ErrorText
    {
        public static string Of(Exception ex, bool IsApply = false)
        {
            // The innermost exception decides the message, so a wrapped file-not-found still reads
            // as folder not found; a null exception gives the general message with no detail.
            Exception baseException = ex == null ? null : ex.GetBaseException();
            string strDetail = baseException != null ? baseException.Message : "";

            string strMessage;
            // The apply flag outranks the exception type, and access-denied drops the detail line.
            // Example: a FileNotFoundException with message X and no table entries yields Folder
            // not found., a blank line, then (X).
            if (IsApply)
                strMessage = Message(1150, "Could not set the permissions.");
            else if (baseException is UnauthorizedAccessException)
            {
                strMessage = Message(10417, "Cannot open (no permission or in use)");
                strDetail = "";
            }
            else if (baseException is DirectoryNotFoundException || baseException is FileNotFoundException)
                strMessage = Message(10419, "Folder not found.");
            else if (baseException is System.Security.Principal.IdentityNotMappedException)
                strMessage = Message(10486, "Account not found.");
            else
                strMessage = Message(10953, "An error occurred.");

            if (strDetail != "")
                strMessage += System.Environment.NewLine + System.Environment.NewLine +
                              string.Format(Message(10954, "({0})"), strDetail);
            return strMessage;
        }

        static string Message(int nId, string strDefault)
        {
            // An empty entry or a lookup that throws falls back to the default.
            try { string s = Messages.Message(nId); return string.IsNullOrEmpty(s) ? strDefault : s; }
            catch (Exception) { return strDefault; }
        }
    }
}
