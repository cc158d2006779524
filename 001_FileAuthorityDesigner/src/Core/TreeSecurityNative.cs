/*
 * Thin P/Invoke wrappers for the Windows file-security calls that apply DACLs. They cover a
 * recursive tree set with a progress callback, a single DACL set and an exact set from SDDL.
 * Others read a DACL back as SDDL, test for a directory and get system error text. Helpers shape
 * and compare long-prefixed paths. Each wrapper copies the path into unmanaged Unicode memory and
 * frees it in a finally block. DACL bytes are pinned only while the call runs. Native results come
 * back as Win32 error codes rather than exceptions, except where the .NET SDDL parser throws.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.AccessControl;

namespace FileAuthorityDesigner.Core
{
    internal static class TreeSecurityNative
    {
        public const uint ERROR_SUCCESS = 0;
        public const uint ERROR_FILE_NOT_FOUND = 2;
        public const uint ERROR_PATH_NOT_FOUND = 3;
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint ERROR_INVALID_NAME = 123;
        public const uint ERROR_FILENAME_EXCED_RANGE = 206;
        public const uint ERROR_CANCELLED = 1223;
        public const int SE_FILE_OBJECT = 1;
        public const uint DACL_SECURITY_INFORMATION = 4;
        /// <summary>
        /// PROTECTED makes the set object stop inheriting from its parent and UNPROTECTED lets it
        /// inherit again; the set wrappers always add one of them to DACL_SECURITY_INFORMATION.
        /// </summary>
        public const uint PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000;
        public const uint UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000;
        /// <summary>
        /// Tree actions passed as the action argument of the tree set.
        /// </summary>
        public const uint TREE_SEC_INFO_SET = 1;
        public const uint TREE_SEC_INFO_RESET = 2;
        public const uint TREE_SEC_INFO_RESET_KEEP_EXPLICIT = 3;
        public const uint SDDL_REVISION_1 = 1;

        /// <summary>
        /// Invoke settings tell the native walk when to call the progress callback; PrePostError
        /// calls before and after each object and on errors. Cancel and Retry are values the
        /// callback writes back into the setting.
        /// </summary>
        public const int ProgressInvokeNever = 1;
        public const int ProgressInvokeEveryObject = 2;
        public const int ProgressInvokeOnError = 3;

        public const int ProgressCancelOperation = 4;
        public const int ProgressRetryOperation = 5;
        public const int ProgressInvokePrePostError = 6;
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /// <summary>
        /// Sets the DACL on path and carries it down the tree, calling the callback per the invoke
        /// setting; returns the Win32 result. The info mask is 0x80000004 when protect is true and
        /// 0x20000004 when false. The array is pinned so the collector cannot move it while native
        /// code reads it, and the callback is kept alive until the call returns.
        /// </summary>
        public static uint TreeSet(string path, byte[] dacl, bool protect, uint action, Lib.NativeMethods.FnProgress callback, int invokeSetting)
        {
            uint info = DACL_SECURITY_INFORMATION | (protect ? PROTECTED_DACL_SECURITY_INFORMATION : UNPROTECTED_DACL_SECURITY_INFORMATION);
            IntPtr nameBuf = Marshal.StringToHGlobalUni(path);
            GCHandle pin = default(GCHandle);
            try
            {
                IntPtr daclPtr = IntPtr.Zero;
                if (dacl != null)
                {
                    pin = GCHandle.Alloc(dacl, GCHandleType.Pinned);
                    daclPtr = pin.AddrOfPinnedObject();
                }
                uint ret = Lib.NativeMethods.TreeSetNamedSecurityInfo(nameBuf, SE_FILE_OBJECT, info,
                                                                      IntPtr.Zero, IntPtr.Zero, daclPtr, IntPtr.Zero,
                                                                      action, callback, invokeSetting, IntPtr.Zero);
                GC.KeepAlive(callback);
                return ret;
            }
            finally
            {
                if (pin.IsAllocated)
                {
                    pin.Free();
                }
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        /// <summary>
        /// Same DACL set on one object only, without walking its children.
        /// </summary>
        public static uint SetDacl(string path, byte[] dacl, bool protect)
        {
            uint info = DACL_SECURITY_INFORMATION | (protect ? PROTECTED_DACL_SECURITY_INFORMATION : UNPROTECTED_DACL_SECURITY_INFORMATION);
            IntPtr nameBuf = Marshal.StringToHGlobalUni(path);
            GCHandle pin = default(GCHandle);
            try
            {
                IntPtr daclPtr = IntPtr.Zero;
                if (dacl != null)
                {
                    pin = GCHandle.Alloc(dacl, GCHandleType.Pinned);
                    daclPtr = pin.AddrOfPinnedObject();
                }
                return Lib.NativeMethods.SetNamedSecurityInfo(nameBuf, SE_FILE_OBJECT, info, IntPtr.Zero, IntPtr.Zero, daclPtr, IntPtr.Zero);
            }
            finally
            {
                if (pin.IsAllocated)
                {
                    pin.Free();
                }
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        /// <summary>
        /// Writes the whole DACL parsed from an SDDL string through SetFileSecurity instead of the
        /// named-info call. When the SDDL carries the auto-inherited flag, the
        /// auto-inherit-required bit is added before serializing. Returns the last Win32 error on
        /// failure; an SDDL the parser rejects throws.
        /// </summary>
        public static uint SetDaclExact(string path, string sddl)
        {
            RawSecurityDescriptor sd = new RawSecurityDescriptor(sddl);
            ControlFlags cf = sd.ControlFlags;
            if ((cf & ControlFlags.DiscretionaryAclAutoInherited) != 0)
            {
                sd.SetFlags(cf | ControlFlags.DiscretionaryAclAutoInheritRequired);
            }
            byte[] bin = new byte[sd.BinaryLength];
            sd.GetBinaryForm(bin, 0);
            IntPtr nameBuf = Marshal.StringToHGlobalUni(path);
            try
            {
                if (!Lib.NativeMethods.SetFileSecurity(nameBuf, DACL_SECURITY_INFORMATION, bin))
                {
                    return (uint)Marshal.GetLastWin32Error();
                }
                return ERROR_SUCCESS;
            }
            finally
            {
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        /// <summary>
        /// The DACL as an SDDL string, or null with the Win32 error in error. Both the descriptor
        /// GetNamedSecurityInfo allocates and the string buffer are released with LocalFree.
        /// </summary>
        public static string GetDaclSddl(string path, out uint error)
        {
            IntPtr nameBuf = Marshal.StringToHGlobalUni(path);
            IntPtr sd = IntPtr.Zero;
            try
            {
                IntPtr owner, group, dacl, sacl;
                error = Lib.NativeMethods.GetNamedSecurityInfo(nameBuf, SE_FILE_OBJECT, DACL_SECURITY_INFORMATION, out owner, out group, out dacl, out sacl, out sd);
                if (error != ERROR_SUCCESS)
                {
                    // Cleared so the finally block frees nothing on this path.
                    sd = IntPtr.Zero;
                    return null;
                }
                IntPtr str;
                uint len;
                if (!Lib.NativeMethods.ConvertSecurityDescriptorToStringSecurityDescriptor(sd, SDDL_REVISION_1, DACL_SECURITY_INFORMATION, out str, out len))
                {
                    error = (uint)Marshal.GetLastWin32Error();
                    return null;
                }
                try
                {
                    return Marshal.PtrToStringUni(str);
                }
                finally
                {
                    Lib.NativeMethods.LocalFree(str);
                }
            }
            finally
            {
                if (sd != IntPtr.Zero)
                {
                    Lib.NativeMethods.LocalFree(sd);
                }
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        /// <summary>
        /// Null when the attributes cannot be read, otherwise whether the directory bit is set.
        /// </summary>
        public static bool? IsDirectory(string path)
        {
            IntPtr nameBuf = Marshal.StringToHGlobalUni(path);
            try
            {
                uint a = Lib.NativeMethods.GetFileAttributes(nameBuf);
                if (a == INVALID_FILE_ATTRIBUTES)
                {
                    return null;
                }
                return (a & FILE_ATTRIBUTE_DIRECTORY) != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        public static string ErrorText(uint error)
        {
            // The user's UI language first, then the system default
            string s = FormatSystemMessage(error, Lib.NativeMethods.GetUserDefaultUILanguage());
            if (s == null)
            {
                s = FormatSystemMessage(error, 0);
            }
            if (s == null)
            {
                s = new Win32Exception((int)error).Message;
            }
            // The result always ends with the code in parentheses, e.g. "<message> (5)"; if
            // neither language yields text, the Win32Exception message is used.
            return s + " (" + error.ToString() + ")";
        }

        /// <summary>
        /// Language 0 lets the system choose. The buffer is allocated by the system, trimmed of
        /// surrounding whitespace such as the trailing line break, then freed. Null when no message
        /// exists.
        /// </summary>
        private static string FormatSystemMessage(uint error, uint language)
        {
            IntPtr buf;
            uint n = Lib.NativeMethods.FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, error, language, out buf, 0, IntPtr.Zero);
            if (n == 0 || buf == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringUni(buf, (int)n).Trim();
            }
            finally
            {
                Lib.NativeMethods.LocalFree(buf);
            }
        }

        /// <summary>
        /// Strips the long-path prefix and trailing backslashes so prefixed and plain spellings
        /// compare equal; null becomes empty.
        /// </summary>
        public static string CompareKey(string path)
        {
            if (path == null)
            {
                return "";
            }
            return Lib.LongPath.RemovePrefix(path).TrimEnd('\\');
        }

        /// <summary>
        /// Case-insensitive ordinal comparison of the two keys.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            return string.Equals(CompareKey(a), CompareKey(b), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the long-path prefix and trims trailing backslashes, except the one a prefixed
        /// drive root needs, so "\\?\C:\" is kept as is.
        /// </summary>
        public static string ApiPath(string path)
        {
            string p = Lib.LongPath.AddPrefix(path);
            // slash is not wanted by TreeSetNamedSecurityInfo, neither by GetFileAttributes
            while (p.Length > 0 && p[p.Length - 1] == '\\' && !IsDriveRoot(p))
            {
                p = p.Substring(0, p.Length - 1);
            }
            return p;
        }

        private static bool IsDriveRoot(string p)
        {
            // "\\?\C:\" is the already prefixed root; "C:" is not absolute, and the slash is what saves it
            return p.Length == 7 && p.StartsWith("\\\\?\\", System.StringComparison.Ordinal) && p[5] == ':' && p[6] == '\\';
        }
    }
}
