using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 他ドメインの LDAP 接続パスワードの置き場。パスワードは Windows の資格情報マネージャーに置き、
    // 設定ファイル（LDAPPasswords）には資格情報の名前（"credman:" で始まる）だけを書く。
    internal static class LdapPasswordStore
    {
        private const string MARK = "credman:";
        private const uint CRED_TYPE_GENERIC = 1;
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
        private const int ERROR_NOT_FOUND = 1168;

        /// <summary>
        /// Credentials of this FAD folder start with this, so that a FAD in another folder (with its
        /// own settings file) keeps its own.
        /// </summary>
        private static readonly string s_strPrefix = "FileAuthorityDesigner/LDAP/"
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppFolder.ExeFolder.ToUpperInvariant())), 0, 4) + "/";

        /// <summary>
        /// Moves plain passwords of the settings into the Credential Manager and puts the credential
        /// names in their place. True when something was moved, so the settings must be saved.
        /// </summary>
        public static bool Migrate(List<LdapPasswordEntry> entries)
        {
            bool bMoved = false;
            foreach (LdapPasswordEntry entry in entries)
            {
                string strValue = entry.strNTAccount_Password.value;
                if (string.IsNullOrEmpty(strValue) || strValue.StartsWith(MARK, StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    entry.strNTAccount_Password.value = Protect(strValue);
                    bMoved = true;
                }
                catch (Exception ex)
                {
                    // The password stays plain and still works; the next start tries again.
                    FADLog.Error("LdapPasswordStore.Migrate " + entry.strDNSDomainName.value, ex);
                }
            }
            return bMoved;
        }

        /// <summary>
        /// Hands the accounts to AccountDirectory, and removes the credentials of this folder that no
        /// entry names any more (replaced passwords).
        /// </summary>
        public static void Apply(List<LdapPasswordEntry> entries)
        {
            var credentials = new List<AccountDirectory.LdapCredential>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapPasswordEntry entry in entries)
            {
                string strValue = entry.strNTAccount_Password.value ?? "";
                if (strValue.StartsWith(MARK, StringComparison.Ordinal))
                {
                    used.Add(strValue.Substring(MARK.Length));
                }
                AccountDirectory.LdapCredential credential;
                credential.DnsDomainName = entry.strDNSDomainName.value ?? "";
                credential.UserName = entry.strNTAccount_LongName_Fixed.value ?? "";
                credential.Password = Unprotect(strValue) ?? "";
                credentials.Add(credential);
            }
            AccountDirectory.SetLdapCredentials(credentials);

            foreach (string strTarget in Targets())
            {
                if (!used.Contains(strTarget) && !CredDelete(strTarget, CRED_TYPE_GENERIC, 0))
                {
                    FADLog.Error("LdapPasswordStore.Apply", new System.ComponentModel.Win32Exception());
                }
            }
        }

        /// <summary>Puts a password into the Credential Manager and gives the value to keep in the settings.</summary>
        public static string Protect(string strPassword)
        {
            if (string.IsNullOrEmpty(strPassword))
            {
                return "";
            }
            string strTarget = s_strPrefix + Guid.NewGuid().ToString("N");
            byte[] blob = Encoding.Unicode.GetBytes(strPassword);
            IntPtr pBlob = Marshal.AllocHGlobal(blob.Length);
            try
            {
                Marshal.Copy(blob, 0, pBlob, blob.Length);
                CREDENTIAL credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = strTarget,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = pBlob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                };
                if (!CredWrite(ref credential, 0))
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            finally
            {
                // The password is not left behind in freed memory.
                Marshal.Copy(new byte[blob.Length], 0, pBlob, blob.Length);
                Marshal.FreeHGlobal(pBlob);
                Array.Clear(blob, 0, blob.Length);
            }
            return MARK + strTarget;
        }

        /// <summary>
        /// The password of a settings value. A value not moved yet is the password itself; null when
        /// the credential can't be read (removed, or saved by another Windows user).
        /// </summary>
        public static string Unprotect(string strValue)
        {
            if (string.IsNullOrEmpty(strValue) || !strValue.StartsWith(MARK, StringComparison.Ordinal))
            {
                return strValue ?? "";
            }
            if (!CredRead(strValue.Substring(MARK.Length), CRED_TYPE_GENERIC, 0, out IntPtr pCredential))
            {
                FADLog.Error("LdapPasswordStore.Unprotect", new System.ComponentModel.Win32Exception());
                return null;
            }
            try
            {
                CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(pCredential);
                return credential.CredentialBlobSize == 0 ? ""
                    : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            finally
            {
                CredFree(pCredential);
            }
        }

        /// <summary>The names of the credentials of this folder.</summary>
        private static List<string> Targets()
        {
            var targets = new List<string>();
            if (!CredEnumerate(s_strPrefix + "*", 0, out uint nCount, out IntPtr pList))
            {
                if (Marshal.GetLastWin32Error() != ERROR_NOT_FOUND)
                {
                    FADLog.Error("LdapPasswordStore.Targets", new System.ComponentModel.Win32Exception());
                }
                return targets;
            }
            try
            {
                for (int i = 0; i < nCount; i++)
                {
                    IntPtr pCredential = Marshal.ReadIntPtr(pList, i * IntPtr.Size);
                    targets.Add(Marshal.PtrToStructure<CREDENTIAL>(pCredential).TargetName);
                }
            }
            finally
            {
                CredFree(pList);
            }
            return targets;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredEnumerate(string filter, uint flags, out uint count, out IntPtr credentials);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
