/*
 * Changes the owner of a file or folder, and optionally of everything below it, to a named
 * account. The account name is first resolved to a SID. The work then runs inside a Privileges
 * scope, which turns on the restore and take-ownership privileges of the process token and puts
 * their old state back when the scope ends. Each item gets the owner through SetOwner, which logs
 * any failure and returns false instead of throwing, so one bad item does not stop the walk.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileAuthorityDesigner.Wpf.Services
{
    // フォルダー・ファイルの所有者を変える。ほかのアカウントを所有者にするには SeRestorePrivilege、
    // 自分が所有権を取るには SeTakeOwnershipPrivilege が要るので、その間だけ有効にする。
    internal static class TakeOwnerObject
    {
        /// <summary>
        /// Access rights requested for the process token: adjusting privileges, plus query, which
        /// AdjustTokenPrivileges needs when it also returns the previous state.
        /// </summary>
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const uint TOKEN_QUERY = 0x8;
        private const uint SE_PRIVILEGE_ENABLED = 0x2;

        /// <summary>
        /// Makes DOMAIN\name the owner of the folder or file, and with IsSubItems of everything below
        /// it too. False when some item could not be changed; an unknown account throws.
        /// </summary>
        public static bool TakeOwnerFiles(string strTarget, string strDomain, string strName, bool IsSubItems)
        {
            // With no domain the single name is passed as it stands, so a caller may also give a
            // full "DOMAIN\name" here.
            NTAccount account = string.IsNullOrEmpty(strDomain) ? new NTAccount(strName) : new NTAccount(strDomain, strName);
            SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

            // The privileges are enabled before the first owner change and restored when the block
            // ends, even if the enumeration throws.
            using (Privileges privileges = new Privileges("SeRestorePrivilege", "SeTakeOwnershipPrivilege"))
            {
                // Directory.Exists chooses between DirectorySecurity and FileSecurity; a path that
                // does not exist goes the file way, so FileInfo throws, the error is logged and
                // the result is false.
                bool bDone = SetOwner(strTarget, Directory.Exists(strTarget), sid);
                if (IsSubItems && Directory.Exists(strTarget))
                {
                    // AttributesToSkip = 0 replaces the default of skipping Hidden and System, so
                    // those items get the owner too; folders that cannot be listed are skipped
                    // without counting as a failure.
                    EnumerationOptions options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
                    foreach (string strPath in Directory.EnumerateFileSystemEntries(strTarget, "*", options))
                    {
                        // &= does not short-circuit, so every entry is still tried after a
                        // failure, and one failure makes the whole result false.
                        bDone &= SetOwner(strPath, Directory.Exists(strPath), sid);
                    }
                }
                return bDone;
            }
        }

        private static bool SetOwner(string strPath, bool IsDirectory, SecurityIdentifier sid)
        {
            try
            {
                // A new security object writes only the section set on it, here the owner.
                if (IsDirectory)
                {
                    DirectorySecurity security = new DirectorySecurity();
                    security.SetOwner(sid);
                    new DirectoryInfo(strPath).SetAccessControl(security);
                }
                else
                {
                    FileSecurity security = new FileSecurity();
                    security.SetOwner(sid);
                    new FileInfo(strPath).SetAccessControl(security);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the loop over the remaining items goes
                // on.
                FADLog.Error("TakeOwnerObject.SetOwner " + strPath, ex);
                return false;
            }
        }

        /// <summary>Enables privileges of the process token that it holds, and puts them back on Dispose.</summary>
        private sealed class Privileges : IDisposable
        {
            private readonly IntPtr m_hToken;
            /// <summary>
            /// Receives the previous attributes of only those privileges AdjustTokenPrivileges
            /// actually changed, so Dispose restores exactly those.
            /// </summary>
            private readonly byte[] m_previous = new byte[1024];

            public Privileges(params string[] names)
            {
                // TOKEN_PRIVILEGES: the count, then a LUID (8 bytes) and the attributes (4 bytes) for each.
                byte[] state = new byte[4 + names.Length * 12];
                BitConverter.GetBytes(names.Length).CopyTo(state, 0);
                for (int i = 0; i < names.Length; i++)
                {
                    if (!LookupPrivilegeValue(null, names[i], out long nLuid))
                    {
                        throw new Win32Exception();
                    }
                    // Each entry is 12 bytes after the 4-byte count: with two names the array is
                    // 28 bytes, the second LUID at 16 and its attributes at 24.
                    BitConverter.GetBytes(nLuid).CopyTo(state, 4 + i * 12);
                    BitConverter.GetBytes(SE_PRIVILEGE_ENABLED).CopyTo(state, 4 + i * 12 + 8);
                }
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out m_hToken))
                {
                    throw new Win32Exception();
                }
                // A privilege the account lacks stays off (ERROR_NOT_ALL_ASSIGNED); Windows then refuses
                // the owner itself, which SetOwner reports.
                if (!AdjustTokenPrivileges(m_hToken, false, state, (uint)m_previous.Length, m_previous, out _))
                {
                    // The exception is built before CloseHandle, so it reads the error code of
                    // AdjustTokenPrivileges and not one that CloseHandle might set.
                    Win32Exception error = new Win32Exception();
                    CloseHandle(m_hToken);
                    throw error;
                }
            }

            public void Dispose()
            {
                // Applying the saved previous state turns the changed privileges back off; no new
                // previous state is wanted, hence length 0 and null, and a failure here is
                // ignored.
                AdjustTokenPrivileges(m_hToken, false, m_previous, 0, null, out _);
                CloseHandle(m_hToken);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr hProcess, uint nDesiredAccess, out IntPtr hToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string strSystemName, string strName, out long nLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr hToken, bool bDisableAll, byte[] newState,
            uint nBufferLength, byte[] previousState, out uint nReturnLength);
    }
}
