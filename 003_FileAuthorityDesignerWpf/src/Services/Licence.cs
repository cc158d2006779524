using System;
using System.Security.Principal;
using System.Windows;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using PID.PIDCore;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ライセンスの状態（ライセンス ライブラリ PID.PIDCore の値）と、ライセンスが必要な操作の確認。
    internal static class Licence
    {
        // VersionCode of the bought editions; 0 means none, the Free edition.
        private const int VERSION_PROFESSIONAL = 1;
        private const int VERSION_ENTERPRISE = 2;

        private static bool? s_bAdministrator;

        /// <summary>Logs the licence of this PC. Called at start and after a key is registered or removed.</summary>
        public static void Load()
        {
            FADLog.Info("Licence: " + EditionText());
        }

        private static PIDValues Values
        {
            get { return GlobalPIDValues.pidValues; }
        }

        /// <summary>A time-limited licence counts until the end of its last day.</summary>
        private static bool IsExpired(PIDValues values)
        {
            return values.IsWithTimeLimit() && DateTime.Today > values.LimitDate.Date;
        }

        /// <summary>True for a bought edition or a running trial.</summary>
        public static bool IsLicensed()
        {
            PIDValues values = Values;
            return values != null && !IsExpired(values)
                   && (values.VersionCode != 0 || values.IsWithTimeLimit());
        }

        public static bool IsEnterprise()
        {
            return IsLicensed() && Values.VersionCode == VERSION_ENTERPRISE;
        }

        /// <summary>Whether FAD runs elevated as an administrator.</summary>
        public static bool IsAdministrator()
        {
            if (s_bAdministrator == null)
            {
                try
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        s_bAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception ex)
                {
                    FADLog.Error("Licence.IsAdministrator", ex);
                    s_bAdministrator = false;
                }
            }
            return s_bAdministrator.Value;
        }

        /// <summary>The edition for the title bar, e.g. "Free Edition" or "Enterprise Trial to 2025/03/31".</summary>
        public static string EditionText()
        {
            PIDValues values = Values;
            if (values == null)
            {
                return Messages.Message(10051);
            }
            if (IsExpired(values))
            {
                return Messages.Message(11039);
            }
            if (values.IsWithTimeLimit())
            {
                int nTrial = values.VersionCode == VERSION_ENTERPRISE ? 11036
                    : values.VersionCode == VERSION_PROFESSIONAL ? 11037 : 10052;
                return Messages.Message(nTrial) + values.LimitDate.ToShortDateString();
            }
            if (values.VersionCode == VERSION_ENTERPRISE)
            {
                return Messages.Message(11035);
            }
            return Messages.Message(values.VersionCode == VERSION_PROFESSIONAL ? 11038 : 10051);
        }

        /// <summary>
        /// True when the operation is allowed. Without a licence the notice is shown over owner and
        /// the result is false.
        /// </summary>
        public static bool CheckOrNotify(LicensedOperation operation, Window owner)
        {
            return LicensedOperations.Check(operation, IsLicensed, strNotice =>
            {
                // MessageBox.Show refuses a null owner, so without one the box has none.
                if (owner != null)
                    MessageBox.Show(owner, strNotice, owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(strNotice, "File Authority Designer", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }
    }
}
