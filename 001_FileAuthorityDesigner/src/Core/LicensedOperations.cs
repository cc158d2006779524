/*
 * Builds the license notice texts from message resources and gates an operation on a license test
 * supplied by the caller, passing the notice to a callback when the test fails.
 */
using System;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// ライセンスが必要な操作の確認と、無ライセンス時の案内文。
    /// </summary>
    internal static class LicensedOperations
    {
        /// <summary>ライセンス情報の案内文。</summary>
        public static string NoticeText()
        {
            return Messages.Message(10054) + Messages.Message(10053) + Messages.Message(10055)
                   + Environment.NewLine;
        }

        /// <summary>ユーザマトリクス操作の案内文。</summary>
        public static string UserMatrixNoticeText()
        {
            // The user-matrix notice is the general notice followed by two messages with the
            // number 10 between them.
            return NoticeText() + Messages.Message(1078) + 10.ToString() + Messages.Message(1079);
        }

        /// <summary>
        /// 操作が許されていれば true。無ライセンスなら notify に案内文を渡して false。
        /// </summary>
        public static bool Check(LicensedOperation operation, Func<bool> isLicensed,
                                 Action<string> notify)
        {
            // A null isLicensed counts as unlicensed. A null notify only suppresses the notice,
            // and false is still returned.
            if (isLicensed != null && isLicensed())
                return true;

            if (notify != null)
                notify(NoticeText());
            return false;
        }
    }
}
