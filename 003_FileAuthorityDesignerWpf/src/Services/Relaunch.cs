using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace FileAuthorityDesigner.Wpf.Services
{
    // FAD を起動しなおして同じフォルダーを開く（管理者として = runas、別のユーザーとして = runas / runas /netonly）。
    // 起動できたら呼び出し側が閉じる。パスワードは残さない。
    internal static class Relaunch
    {
        /// <summary>
        /// Completed only means the new process was started, and the caller closes this window on
        /// it. Cancelled is the user declining and is not logged. Failed carries the message in
        /// strDetail.
        /// </summary>
        public enum Outcome
        {
            Completed,
            Cancelled,
            Failed,
        }

        /// <summary>
        /// Both the consent prompt and the credential dialog report a declined or closed dialog
        /// with this code.
        /// </summary>
        private const int ERROR_CANCELLED = 1223;
        private const uint CREDUIWIN_GENERIC = 0x1;
        private const uint LOGON_WITH_PROFILE = 0x1;
        private const uint LOGON_NETCREDENTIALS_ONLY = 0x2;

        /// <summary>Starts FAD elevated (Windows asks for consent). Declining the consent is Cancelled.</summary>
        public static Outcome AsAdministrator(Window owner, string strPath, out string strDetail)
        {
            strDetail = "";
            try
            {
                // The runas verb takes effect only with UseShellExecute set to true.
                ProcessStartInfo info = new ProcessStartInfo(Environment.ProcessPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory,
                    // The consent window belongs to this window.
                    ErrorDialogParentHandle = new WindowInteropHelper(owner).Handle,
                };
                // Without a path, the new instance gets no --path argument.
                if (!string.IsNullOrEmpty(strPath))
                {
                    // ArgumentList quotes each argument itself, so a path with spaces needs no
                    // hand quoting here.
                    info.ArgumentList.Add("--path");
                    info.ArgumentList.Add(strPath);
                }
                // Start may return null with shell execution. Disposing only releases this side's
                // handle and leaves the new process running.
                Process.Start(info)?.Dispose();
                return Outcome.Completed;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
            {
                // Only 1223 counts as Cancelled. Any other Win32 error falls through to the
                // general catch and is logged.
                return Outcome.Cancelled;
            }
            catch (Exception ex)
            {
                FADLog.Error("Relaunch.AsAdministrator", ex);
                strDetail = ex.Message;
                return Outcome.Failed;
            }
        }

        /// <summary>
        /// Asks for a user name and password in the Windows credential dialog (strTitle, strPrompt) and
        /// starts FAD as that user; with IsNetOnly FAD stays the current user on this PC and uses the
        /// account only on the network, like runas /netonly.
        /// </summary>
        public static Outcome AsOtherUser(Window owner, string strPath, bool IsNetOnly, string strTitle, string strPrompt, out string strDetail)
        {
            strDetail = "";
            IntPtr pAuth = IntPtr.Zero;
            uint nAuthSize = 0;
            IntPtr pUser = IntPtr.Zero, pDomain = IntPtr.Zero, pPassword = IntPtr.Zero;
            // Buffer sizes are given in characters, and UTF-16 needs two bytes for each, so every
            // buffer below is 514 * 2 = 1028 bytes.
            const int CHARS = 514;
            try
            {
                CREDUI_INFO ui = new CREDUI_INFO
                {
                    cbSize = Marshal.SizeOf<CREDUI_INFO>(),
                    hwndParent = new WindowInteropHelper(owner).Handle,
                    pszMessageText = strPrompt,
                    pszCaptionText = strTitle,
                };
                uint nPackage = 0;
                bool bSave = false;
                // With CREDUIWIN_GENERIC the dialog returns the name and password as typed, so the
                // unpack below with flags 0 gives them in plain text.
                int nError = CredUIPromptForWindowsCredentials(ref ui, 0, ref nPackage, IntPtr.Zero, 0,
                    out pAuth, out nAuthSize, ref bSave, CREDUIWIN_GENERIC);
                if (nError == ERROR_CANCELLED)
                {
                    return Outcome.Cancelled;
                }
                if (nError != 0)
                {
                    // Other errors become exceptions so that they are logged and returned as
                    // Failed with their message.
                    throw new Win32Exception(nError);
                }

                // The buffers are allocated only after the dialog succeeds. On Cancelled the
                // pointers stay zero and Wipe skips them.
                pUser = Marshal.AllocHGlobal(CHARS * 2);
                pDomain = Marshal.AllocHGlobal(CHARS * 2);
                pPassword = Marshal.AllocHGlobal(CHARS * 2);
                // The counts go in as buffer capacities in characters and come back as the lengths
                // written. A longer value makes the call fail.
                int nUser = CHARS, nDomain = CHARS, nPassword = CHARS;
                if (!CredUnPackAuthenticationBuffer(0, pAuth, nAuthSize, pUser, ref nUser, pDomain, ref nDomain, pPassword, ref nPassword))
                {
                    throw new Win32Exception();
                }
                // DOMAIN\name is split; a name@domain (UPN) goes whole, with no domain.
                string strUser = Marshal.PtrToStringUni(pUser) ?? "";
                // This may be null or empty. An empty domain is passed as null below, which is how
                // a UPN goes through.
                string strDomain = Marshal.PtrToStringUni(pDomain);
                // Only the first backslash splits, so everything after it stays in the name.
                int nBackslash = strUser.IndexOf('\\');
                if (nBackslash >= 0)
                {
                    strDomain = strUser.Substring(0, nBackslash);
                    strUser = strUser.Substring(nBackslash + 1);
                }

                string strExe = Environment.ProcessPath;
                // The exe path is quoted so that spaces in it do not split the first argument.
                string strCommand = "\"" + strExe + "\"";
                if (!string.IsNullOrEmpty(strPath))
                {
                    // A backslash before the closing quote is doubled, so "C:\" stays C:\ for the new process.
                    strCommand += " --path \"" + strPath + (strPath.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\"";
                }
                // The command line goes as a buffer, because the function may write into it.
                STARTUPINFO startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
                // The password stays in its unmanaged buffer and never becomes a managed string,
                // so the finally block can wipe every copy this code made. Without net-only, the
                // user's profile is loaded.
                if (!CreateProcessWithLogonW(strUser, string.IsNullOrEmpty(strDomain) ? null : strDomain, pPassword,
                        IsNetOnly ? LOGON_NETCREDENTIALS_ONLY : LOGON_WITH_PROFILE, strExe, new StringBuilder(strCommand), 0, IntPtr.Zero,
                        Path.GetDirectoryName(strExe), ref startup, out PROCESS_INFORMATION process))
                {
                    throw new Win32Exception();
                }
                // Closing both handles does not stop the new process. Leaving them open would leak
                // two handles per relaunch.
                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return Outcome.Completed;
            }
            catch (Exception ex)
            {
                FADLog.Error("Relaunch.AsOtherUser", ex);
                strDetail = ex.Message;
                return Outcome.Failed;
            }
            finally
            {
                // The password is wiped from every buffer it passed through.
                Wipe(pPassword, CHARS * 2);
                Wipe(pUser, CHARS * 2);
                Wipe(pDomain, CHARS * 2);
                if (pAuth != IntPtr.Zero)
                {
                    // The dialog's output buffer holds the packed credentials, so it is zeroed
                    // before it is freed with the COM allocator the dialog used.
                    Marshal.Copy(new byte[nAuthSize], 0, pAuth, (int)nAuthSize);
                    Marshal.FreeCoTaskMem(pAuth);
                }
            }
        }

        /// <summary>
        /// Zeroes nBytes and frees the block, so nBytes must be the size given to AllocHGlobal. A
        /// zero pointer, meaning never allocated, is skipped.
        /// </summary>
        private static void Wipe(IntPtr pBuffer, int nBytes)
        {
            if (pBuffer != IntPtr.Zero)
            {
                Marshal.Copy(new byte[nBytes], 0, pBuffer, nBytes);
                Marshal.FreeHGlobal(pBuffer);
            }
        }

        /// <summary>
        /// Field order and types must match the Win32 structure, because cbSize tells the API which
        /// layout it received.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        /// <summary>
        /// Only cb is set. All other fields are zero, so the new process gets default window and
        /// desktop settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO pUiInfo, int dwAuthError,
            ref uint pulAuthPackage, IntPtr pvInAuthBuffer, uint ulInAuthBufferSize,
            out IntPtr ppvOutAuthBuffer, out uint pulOutAuthBufferSize, ref bool pfSave, uint dwFlags);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredUnPackAuthenticationBuffer(uint dwFlags, IntPtr pAuthBuffer, uint cbAuthBuffer,
            IntPtr pszUserName, ref int pcchMaxUserName, IntPtr pszDomainName, ref int pcchMaxDomainName,
            IntPtr pszPassword, ref int pcchMaxPassword);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessWithLogonW(string lpUsername, string lpDomain, IntPtr lpPassword,
            uint dwLogonFlags, string lpApplicationName, StringBuilder lpCommandLine, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
