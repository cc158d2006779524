/*
 * Keeps an in-memory copy of one file's or folder's Windows security descriptor. Callers can add
 * or remove access rules and switch inheritance protection on that copy, then write it back with
 * an event-log diff. The DirectorySecurity or FileSecurity is loaded lazily on first use. The rule
 * list (m_arc) and the per-row rights cache are both derived from it, and every edit clears them
 * so the next read rebuilds them. When MergedSecurity is set, loading, listing and saving go
 * through the EditingExtensions adaptor, and the result is stored with SetDiffData instead of
 * SetAccessControl. Account names are turned into translatable identities before rules are added
 * or removed, and the DACL is re-sorted into canonical order after inheritance changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// フォルダまたはファイルの権限を管理するクラスです。
    /// </summary>
    internal partial class AccessRule : AccessFile
    {

        /// <summary>
        /// Mask of the low 24 rights bits. Each generic constant below is a single bit outside it,
        /// so an unsigned rights value greater than this mask carries at least one bit above those
        /// 24.
        /// </summary>
        public const uint FileSystemRights_NotGeneric = 0xFFFFFF;
        public const uint FileSystemRights_GenericRead = 2147483648u;
        public const uint FileSystemRights_GenericExecute = 536870912u;
        public const uint FileSystemRights_GenericWrite = 1073741824u;
        public const uint FileSystemRights_GenericAll = 268435456u;

        /// <summary>
        /// Rule list built by the arc property from the loaded security. Null means it must be
        /// rebuilt on the next access, which every edit method forces.
        /// </summary>
        private List<FileSystemAccessRule> m_arc;
        // Set by SetAccessRuleProtection* when IsProtect; used to tell copy from delete
        // in the inheritance event log.
        private bool? m_InheritanceCopyRequested;
        /// <summary>
        /// Lazily loaded by the directorySecurity property. Only one of the two security fields is
        /// used per object, chosen by m_IsDirectory.
        /// </summary>
        private System.Security.AccessControl.DirectorySecurity m_directorySecurity;
        private System.Security.AccessControl.FileSecurity m_fileSecurity;
        /// <summary>
        /// Authority prefix that IsApplicationPackageAuthority compares, ignoring case, with the
        /// text before the first backslash.
        /// </summary>
        private const string APPLICATION_PACKAGE_AUTHORITY = "APPLICATION PACKAGE AUTHORITY";
        private const int NOTHING_ROW_POSITION = -1;
        /// <summary>
        /// Rights bits of the row held in the cache, kept unsigned so the high generic bits compare
        /// as large positive values.
        /// </summary>
        private uint m_unFileSystemRights;
        /// <summary>
        /// OR of the masks of every standard right found in the cached row, plus a fixed seed bit.
        /// Rights bits outside this value count as non-standard.
        /// </summary>
        private uint m_unSpecial_OR;
        /// <summary>
        /// Per-row flags indexed by AccessRuleType values 0 to 10, filled by
        /// ConvertFileSystemRightsToCache and read by the three-argument indexer.
        /// </summary>
        private bool[] m_bFlg;
        /// <summary>
        /// Rule of the row currently held in the cache.
        /// </summary>
        private System.Security.AccessControl.FileSystemAccessRule m_accessrole;
        /// <summary>
        /// Length of m_bFlg. It must stay above the highest AccessRuleType value that is read from
        /// or written to the array, which is 10.
        /// </summary>
        private const int FILERIGHTS_ITEM_COUNT = 11;

        /// <summary>
        /// アクセス権を獲得する
        /// </summary>
        protected void InitEx(string strFullPath, bool IsDirectory, EditingInfo.EditingRoot root)
        {
            // Init must run first, because it sets the path and the directory flag that the lazy
            // security getters read.
            Init(strFullPath, IsDirectory);

            // A non-null MergedSecurity switches loading, rule listing, inheritance checks and
            // saving into merged mode for the rest of this object's life.
            MergedSecurity = EditingInfo.Adaptor.EditingExtensions.GetMergedSecurity(root, strFullPath);
        }
        /// <summary>
        /// アクセス権を再取得する
        /// </summary>
        public void ForceLoad_AccessControl()
        {
            // 再ロード
            if (this.m_IsDirectory)
            {
                // Reading the property is enough: the getter loads and caches the security the
                // first time. If it is already cached, nothing is reloaded and pending edits stay.
                System.Security.AccessControl.DirectorySecurity directorySecurity = this.directorySecurity;
            }
            else
            {
                // Same for a file: touching the property triggers the one-time load.
                System.Security.AccessControl.FileSecurity fileSecurity = this.fileSecurity;
            }
        }

        //メソッド宣言
        private System.Security.AccessControl.DirectorySecurity directorySecurity
        {
            get
            {
                // Loaded once. Later edits change this cached object in place, and the methods
                // that replace it assign the field directly.
                if (this.m_directorySecurity == null)
                {
                    // Loading goes through the adaptor together with MergedSecurity, which is null
                    // in plain mode.
                    this.m_directorySecurity = EditingInfo.Adaptor.EditingExtensions.GetAccessControlEx(this.directoryInfo, MergedSecurity);
                    // The owner step runs only in plain mode, and only on the object that was just
                    // loaded.
                    if (this.MergedSecurity == null)
                    {
                        this.SetSecurityForOwner(this.m_directorySecurity);
                    }
                }
                return this.m_directorySecurity;
            }
        }
        //メソッド宣言
        private System.Security.AccessControl.FileSecurity fileSecurity
        {
            get
            {
                // Same one-time load as for directories, using the file's FileInfo.
                if (this.m_fileSecurity == null)
                {
                    this.m_fileSecurity = EditingInfo.Adaptor.EditingExtensions.GetAccessControlEx(this.fileInfo, this.MergedSecurity);
                    // The owner step runs only in plain mode, right after the load.
                    if (this.MergedSecurity == null)
                    {
                        this.SetSecurityForOwner(this.m_fileSecurity);
                    }
                }
                return this.m_fileSecurity;
            }
        }

        /// <summary>
        /// 解決できないアカウント名をSIDに置き換えたルールを返す。
        /// 置き換えが不要な場合は渡されたルールをそのまま返す。
        /// </summary>
        internal static System.Security.AccessControl.FileSystemAccessRule FilterAccessRule(
            System.Security.AccessControl.FileSystemAccessRule accessRule)
        {
            // Rebuild a rule whose account Windows does not resolve with a translatable identity.
            System.Security.Principal.IdentityReference translatable =
                ToTranslatableIdentity(accessRule.IdentityReference);
            // Reference equality, not Equals. ToTranslatableIdentity returns the very same object
            // when no substitution is needed, so an unchanged rule comes back without being
            // rebuilt.
            if (ReferenceEquals(translatable, accessRule.IdentityReference))
            {
                return accessRule; // already an SID or resolvable
            }

            // Copies every property except the identity, so rights, inheritance, propagation and
            // allow/deny stay exactly as the caller gave them.
            return new System.Security.AccessControl.FileSystemAccessRule(
                translatable,
                accessRule.FileSystemRights,
                accessRule.InheritanceFlags,
                accessRule.PropagationFlags,
                accessRule.AccessControlType);
        }

        /// <summary>
        /// Returns an identity that can be translated to an SID. An NTAccount that resolves
        /// is returned as it is; otherwise the SID cache is tried, then the well-known
        /// names of the application package accounts.
        /// </summary>
        internal static System.Security.Principal.IdentityReference ToTranslatableIdentity(
            System.Security.Principal.IdentityReference identity)
        {
            // A SecurityIdentifier, or any other identity that isn't an NTAccount, passes through
            // unchanged.
            System.Security.Principal.NTAccount account = identity as System.Security.Principal.NTAccount;
            if (account == null)
            {
                return identity;
            }

            try
            {
                // Translate is used only as a probe. Its result is discarded, and the account
                // itself is returned when it maps.
                account.Translate(typeof(System.Security.Principal.SecurityIdentifier));
                return identity;
            }
            catch (System.Security.Principal.IdentityNotMappedException)
            {
                // Not mapped: fall through to the cache and the well-known-name map.
            }

            System.Security.Principal.SecurityIdentifier cachedSid;
            // The cache is consulted before the well-known-name table, so a cached SID takes
            // precedence over the table.
            if (SidNameCache.TryGetSid(account, out cachedSid))
            {
                return cachedSid;
            }
            string value = account.Value;
            if (IsApplicationPackageAuthority(value))
            {
                // Example: "APPLICATION PACKAGE AUTHORITY\ALL APPLICATION PACKAGES" gives "ALL
                // APPLICATION PACKAGES", which the table maps to S-1-15-2-1.
                // IsApplicationPackageAuthority has already guaranteed a backslash after a
                // non-empty authority, so IndexOf is positive here.
                string rightsName = value.Substring(value.IndexOf('\\') + 1);
                string sid;
                if (s_appPackageKnownNames.TryGetValue(rightsName, out sid))
                {
                    return new System.Security.Principal.SecurityIdentifier(sid);
                }
                // Unknown name: keep only the part after the authority.
                return new System.Security.Principal.NTAccount(rightsName);
            }
            // Unmapped accounts whose authority is not a package authority are returned unchanged.
            return identity;
        }

        /// <summary>
        /// Known names of the application package accounts (English and Japanese) and their SIDs.
        /// </summary>
        private static readonly Dictionary<string, string> s_appPackageKnownNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ALL APPLICATION PACKAGES", "S-1-15-2-1" },
                { "ALL RESTRICTED APPLICATION PACKAGES", "S-1-15-2-2" },
                { "すべてのアプリケーション パッケージ", "S-1-15-2-1" },
                { "すべての制限されたアプリケーション パッケージ", "S-1-15-2-2" },
                { "制限されたすべてのアプリケーション パッケージ", "S-1-15-2-2" },
            };

        /// <summary>
        /// Known names of the application package accounts and their SIDs.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> AppPackageKnownNames
        {
            get { return s_appPackageKnownNames; }
        }

        /// <summary>
        /// True only when the text before the first backslash is non-empty and equals one of the
        /// two package authority names, ignoring case. "X\Y" with another authority, "\Y", names
        /// without a backslash, and null all give false.
        /// </summary>
        internal static bool IsApplicationPackageAuthority(string strAccount)
        {
            if (strAccount == null)
            {
                return false;
            }
            int separator = strAccount.IndexOf('\\');
            // With no separator, IndexOf returns -1 and the length is clamped to 0, so Substring
            // never receives a negative length.
            string authority = strAccount.Substring(0, separator > 0 ? separator : 0);
            return separator > 0
                && (string.Equals(authority, APPLICATION_PACKAGE_AUTHORITY, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(authority, FileAuthorityDesigner.Lib.AccountName.LocalAppPackageAuthority, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves an application package account name to its SID. Returns null when the
        /// name is not an application package account or cannot be resolved.
        /// </summary>
        internal static System.Security.Principal.SecurityIdentifier ResolveApplicationPackage(string strAccount)
        {
            // Null is returned for any account outside the package authorities without trying a
            // translation.
            if (!IsApplicationPackageAuthority(strAccount))
            {
                return null;
            }
            try
            {
                // The name is normalized first through the cache or table, then translated. A
                // known name yields its fixed SID, while an unknown remainder name is left to the
                // system translation, which can throw.
                return (System.Security.Principal.SecurityIdentifier)ToTranslatableIdentity(
                    new System.Security.Principal.NTAccount(strAccount))
                    .Translate(typeof(System.Security.Principal.SecurityIdentifier));
            }
            catch (System.Exception)
            {
                // Any failure, including an unmapped name, is reported as null rather than thrown.
                return null;
            }
        }

        /// <summary>
        /// アクセス権リストへ指定アクセス権を追加します
        /// </summary>
        protected void AddFileSystemRights(
            System.Security.AccessControl.FileSystemAccessRule fileSystemAccessRule)
        {
            // The identity is normalized before the rule reaches the security object. Nothing is
            // written to disk until SetAccessRuleToSecurity.
            this.OperationFileSystemRights(TypeOperationFileSystemRights.Add, FilterAccessRule(fileSystemAccessRule));
        }

        /// <summary>
        /// アクセス権を削除します
        /// SetAccessRuleProtectionInMemory(false, ?)等で継承が切れたオブジェクトに
        /// 対する操作は、子オブジェクトのアクセス権を巻き込む為、呼ばないこと
        /// </summary>
        protected void RemoveUserAllFileSystemRights(
            System.Security.AccessControl.FileSystemAccessRule fileSystemAccessRule)
        {
            // The key is normalized first, so generic rights never reach the removal call.
            fileSystemAccessRule = ToRemoveUserKey(fileSystemAccessRule);
            this.OperationFileSystemRights(TypeOperationFileSystemRights.RemoveUser, FilterAccessRule(fileSystemAccessRule));
        }

        /// <summary>
        /// Example: a rule whose rights contain a generic bit becomes a Read rule with the same
        /// identity and allow/deny type. Its inheritance and propagation flags are dropped, because
        /// the removal matches only identity and type.
        /// </summary>
        internal static System.Security.AccessControl.FileSystemAccessRule ToRemoveUserKey(
            System.Security.AccessControl.FileSystemAccessRule fileSystemAccessRule)
        {
            // Deletion is by (Sid, AccessControlType); the rights value is ignored.
            // A generic rights value is replaced so the key rule can be built.
            if (EditingInfo.FileSystemRightsSpec.HasGenericRights(fileSystemAccessRule.FileSystemRights))
            {
                return new System.Security.AccessControl.FileSystemAccessRule(
                    fileSystemAccessRule.IdentityReference,
                    System.Security.AccessControl.FileSystemRights.Read,
                    fileSystemAccessRule.AccessControlType);
            }
            return fileSystemAccessRule;
        }

        /// <summary>
        /// Removes every rule of the SID from the in-memory security only. The Read right in each
        /// key is a placeholder that the removal ignores.
        /// </summary>
        public void RemoveAllRulesOf(
            SecurityIdentifier sid)
        {
            // Both AccessControlTypes — A Sid can hold Allow and Deny Rules
            this.RemoveUserAllFileSystemRights(new FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.Read, AccessControlType.Allow));
            this.RemoveUserAllFileSystemRights(new FileSystemAccessRule(
                sid, System.Security.AccessControl.FileSystemRights.Read, AccessControlType.Deny));
        }

        private enum TypeOperationFileSystemRights
        {
            /// <summary>
            /// 追加
            /// </summary>
            Add,

            /// <summary>
            /// 指定したユーザーを削除
            /// </summary>
            RemoveUser,
        }

        /// <summary>
        /// アクセス権を加算/削除をします
        /// </summary>
        private void OperationFileSystemRights(TypeOperationFileSystemRights typeOperationFileSystemRights, FileSystemAccessRule fileSystemAccessRule)
        {
            // Any failure from the security object is logged, then rethrown as a new exception
            // carrying message 1150 with the original as the inner exception. FailureReason
            // recovers the original message.
            try
            {
                if (this.m_IsDirectory)
                {
                    switch (typeOperationFileSystemRights)
                    {
                        case TypeOperationFileSystemRights.Add:
                            // 指定した権限を追加する
                            this.directorySecurity.AddAccessRule(fileSystemAccessRule);
                            break;
                        case TypeOperationFileSystemRights.RemoveUser:
                            // 指定したユーザーを削除
                            this.directorySecurity.RemoveAccessRuleAll(fileSystemAccessRule);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (typeOperationFileSystemRights)
                    {
                        case TypeOperationFileSystemRights.Add:
                            // 指定した権限を追加する
                            this.fileSecurity.AddAccessRule(fileSystemAccessRule);
                            break;
                        case TypeOperationFileSystemRights.RemoveUser:
                            // 指定したユーザーを削除
                            this.fileSecurity.RemoveAccessRuleAll(fileSystemAccessRule);
                            break;
                    }
                }
                //巻き込み防止のため取得し直し
                this.m_arc = null;
                // The per-row cache is keyed only by row index. It must be reset whenever the rule
                // list can change, or a row index would keep the rights of the rule that used to
                // sit there.
                ResetFileSystemRightsCache();
            }
            catch (Exception ex)
            {
                FADLog.Error(FileAuthorityDesigner.Lib.Messages.Message(1150), ex);
                throw new Exception(FileAuthorityDesigner.Lib.Messages.Message(1150), ex);
            }
        }
        /// <summary>
        /// Example: for an exception wrapped by OperationFileSystemRights, this returns the
        /// innermost system message instead of the generic message 1150.
        /// </summary>
        public static string FailureReason(Exception ex)
        {
            // The innermost exception carries the message the user should see.
            return ex.GetBaseException().Message;
        }

        /// <summary>
        /// アクセス権を継承しないようにする/しない
        /// 継承しない場合は引数側が継承している物を、継承される側がコピーする
        /// 継承する場合は元が継承している物を、継承される側がコピーしている物を削除する。
        /// （再継承される時は、常に継承されてる側へ継承され、残っているのは継承元アクセス権）
        /// </summary>
        /// <param name="IsProtect">TrueならIsCopy、FalseならIsCopyが無視される(Falseだと常に残る動作になる)</param>
        /// <param name="IsCopy">IsCopyがTrue：引数側が継承している物を、継承される側がコピーする/False：元が継承している物を、継承される側がコピーしている物を削除する</param>
        public void SetAccessRuleProtectionInMemory(bool IsProtect, bool IsCopy)
        {
            // The copy choice is recorded only when protection is turned on. Turning it off leaves
            // the earlier value, which InheritanceChangeLogString reads.
            if (IsProtect)
            {
                this.m_InheritanceCopyRequested = IsCopy;
            }

            // 指定したオブジェクトのアクセス権をセットする
            if (this.m_IsDirectory)
            {
                // Changes only the loaded object. Unlike SetAccessRuleProtection, nothing is
                // written to disk here.
                this.directorySecurity.SetAccessRuleProtection(IsProtect, IsCopy);
            }
            else
            {
                this.fileSecurity.SetAccessRuleProtection(IsProtect, IsCopy);
            }

            // Put the DACL back in canonical order so identical rights re-read in a new
            // order do not show up as deleted and re-added in the event-log diff.
            this.CanonicalizeDacl();

            //巻き込み防止のため割り当てなし
            this.m_arc = null;
            ResetFileSystemRightsCache();
        }



        /// <summary>
        /// Selects the change made by SetAccessRuleProtection. The first three values map to one
        /// (isProtected, preserveInheritance) pair each. NoteProtectReplaceChild also replaces the
        /// loaded object with an empty one before turning protection off.
        /// </summary>
        protected enum TypeSetAccessRuleProtection
        {
            /// <summary>
            /// 継承状態にする
            /// </summary>
            NotProtect,

            /// <summary>
            /// 継承を禁止し、元々引っ張ってきたものを残す
            /// </summary>
            ProtectAndCopy,

            /// <summary>
            /// 継承を禁止し、もともと引っ張ってきたものは削除
            /// </summary>
            ProtectAndDelete,

            /// <summary>
            /// 継承を禁止し、親からの継承設定を子へ引き継がない
            /// </summary>
            NoteProtectReplaceChild
        }

        /// <summary>
        /// アクセス権を継承しないようにする
        /// 継承しない場合は最上位が継承している物を、最下位がコピーする
        /// 継承する場合は最上位が継承している物を、最下位がコピーしている物を削除する。
        /// （再継承される時は、常に最下位側へ継承され、残っているのは継承元アクセス権）
        /// </summary>
        private void SetAccessRuleProtection(TypeSetAccessRuleProtection typeSetAccessRuleProtection)
        {
            try
            {
                // Only the two protect choices record the copy flag. NotProtect and
                // NoteProtectReplaceChild leave the previous value in place.
                if (typeSetAccessRuleProtection == TypeSetAccessRuleProtection.ProtectAndCopy
                    || typeSetAccessRuleProtection == TypeSetAccessRuleProtection.ProtectAndDelete)
                {
                    this.m_InheritanceCopyRequested =
                        typeSetAccessRuleProtection == TypeSetAccessRuleProtection.ProtectAndCopy;
                }

                // 指定したオブジェクトのアクセス権をセットする
                if (this.m_IsDirectory)
                {
                    switch (typeSetAccessRuleProtection)
                    {
                        case TypeSetAccessRuleProtection.NotProtect:
                            this.directorySecurity.SetAccessRuleProtection(false, false);
                            break;
                        case TypeSetAccessRuleProtection.ProtectAndCopy:
                            this.directorySecurity.SetAccessRuleProtection(true, true);
                            break;
                        case TypeSetAccessRuleProtection.ProtectAndDelete:
                            this.directorySecurity.SetAccessRuleProtection(true, false);
                            break;
                        // 新しいセキュリティオブジェクトで継承を有効にする
                        case TypeSetAccessRuleProtection.NoteProtectReplaceChild:
                            // The field is assigned directly, so the lazy getter returns this new
                            // empty object instead of reloading from disk. The object then carries
                            // no rules of its own and is marked unprotected.
                            this.m_directorySecurity = new System.Security.AccessControl.DirectorySecurity();
                            this.directorySecurity.SetAccessRuleProtection(false, false);
                            break;
                    }
                }
                else
                {
                    switch (typeSetAccessRuleProtection)
                    {
                        case TypeSetAccessRuleProtection.NotProtect:
                            this.fileSecurity.SetAccessRuleProtection(false, false);
                            break;
                        case TypeSetAccessRuleProtection.ProtectAndCopy:
                            this.fileSecurity.SetAccessRuleProtection(true, true);
                            break;
                        case TypeSetAccessRuleProtection.ProtectAndDelete:
                            this.fileSecurity.SetAccessRuleProtection(true, false);
                            break;
                        // 新しいセキュリティオブジェクトで継承を有効にする
                        case TypeSetAccessRuleProtection.NoteProtectReplaceChild:
                            // Same replacement for a file: the loaded rules are discarded in
                            // favour of a new empty FileSecurity.
                            this.m_fileSecurity = new System.Security.AccessControl.FileSecurity();
                            this.fileSecurity.SetAccessRuleProtection(false, false);
                            break;
                    }
                }

                // Sorting happens before the write, so the saved DACL and the later diff use the
                // same canonical order.
                this.CanonicalizeDacl();

                //アクセス権の受け渡し
                // MUST SetSecurity. Because author and owner are automatically set not saved when calling ACL.
                this.SetAccessRuleToSecurity();

                //巻き込み防止のため取得し直し
                this.m_arc = null;
                // The rule list and row cache are cleared after the write, so the next read
                // reflects the saved object.
                ResetFileSystemRightsCache();

            }
            catch (Exception ex)
            {

                // Same wrapping as in OperationFileSystemRights. In plain mode,
                // SetAccessRuleToSecurity has already written event 111 before this rethrow.
                FADLog.Error(FileAuthorityDesigner.Lib.Messages.Message(1150), ex);
                throw new Exception(FileAuthorityDesigner.Lib.Messages.Message(1150), ex);
            }
        }

        /// <summary>
        /// This method determines whether the access rules of the object are in canonical order.
        /// "Canonical" has to do with how access rules are stored in the DACL (discretionary
        /// access control list). A DACL is in canonical order if all access-denied access
        /// control entries (ACEs) are placed before all access-allowed ACEs. 
        /// </summary>
        /// <returns>
        /// true if the access-control rules are in canonical order; otherwise, false.
        /// </returns>
        public bool AreAccessRulesCanonical()
        {
            // Reads the flag of the loaded object, so unsaved edits count.
            if (this.m_IsDirectory)
            {
                return this.directorySecurity.AreAccessRulesCanonical;
            }
            else
            {
                return this.fileSecurity.AreAccessRulesCanonical;
            }
        }

        /// <summary>
        /// If the we determine that the object's access rules are not canonical (by calling AreAccessRulesCanonical()),
        /// we use this method to rearrange the access rules into canonical order. 
        /// </summary>
        public void CanonicalizeDacl()
        {
            // Works on the loaded object only. The sorted DACL reaches disk only through a later
            // SetAccessRuleToSecurity.
            if (this.m_IsDirectory) CanonicalizeDacl_Sub(this.directorySecurity);
            else CanonicalizeDacl_Sub(this.fileSecurity);
        }
        /// <summary>
        /// Produces this order: explicit deny, explicit deny-object, explicit allow, explicit
        /// allow-object, then every inherited ACE in its original relative order. Example:
        /// [inherited allow A, explicit allow B, explicit deny C] becomes [C, B, A].
        /// </summary>
        private static void CanonicalizeDacl_Sub(System.Security.AccessControl.NativeObjectSecurity objectSecurity) {
            if (objectSecurity == null)
                throw new ArgumentNullException("objectSecurity");
            // A DACL that is already canonical is left untouched, which avoids a needless SDDL
            // round trip.
            if (objectSecurity.AreAccessRulesCanonical)
                return;

            // Only the Access section is converted, so owner and group are not part of the
            // rewrite.
            System.Security.AccessControl.RawSecurityDescriptor descriptor = new System.Security.AccessControl.RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access));
            List<System.Security.AccessControl.CommonAce> ListDeniedAce = new List<System.Security.AccessControl.CommonAce>();
            List<System.Security.AccessControl.CommonAce> ListDeniedObjectAce = new List<System.Security.AccessControl.CommonAce>();
            List<System.Security.AccessControl.CommonAce> ListExplicitAce = new List<System.Security.AccessControl.CommonAce>();
            List<System.Security.AccessControl.CommonAce> ListAllowedAce = new List<System.Security.AccessControl.CommonAce>();
            List<System.Security.AccessControl.CommonAce> ListAllowedObjectAce = new List<System.Security.AccessControl.CommonAce>();
            System.Security.AccessControl.AceEnumerator enumerator = descriptor.DiscretionaryAcl.GetEnumerator();
            while (enumerator.MoveNext())
            {
                System.Security.AccessControl.CommonAce ace = (System.Security.AccessControl.CommonAce)enumerator.Current;
                // Inherited ACEs are set aside before the type switch, so their ACE type does not
                // move them relative to each other.
                if ((ace.AceFlags & System.Security.AccessControl.AceFlags.Inherited) == System.Security.AccessControl.AceFlags.Inherited)
                {
                    // ListExplicitAce collects the entries that carry the Inherited flag. They are
                    // appended last, in the order they were read.
                    ListExplicitAce.Add(ace);
                    continue;
                }

                switch (ace.AceType) {
                    case System.Security.AccessControl.AceType.AccessAllowed:
                        ListAllowedAce.Add(ace);
                        break;
                    case System.Security.AccessControl.AceType.AccessDenied:
                        ListDeniedAce.Add(ace);
                        break;
                    case System.Security.AccessControl.AceType.AccessAllowedObject:
                        ListAllowedObjectAce.Add(ace);
                        break;
                    case System.Security.AccessControl.AceType.AccessDeniedObject:
                        ListDeniedObjectAce.Add(ace);
                        break;
                    // ACE types other than the four listed are not kept in any list. The count
                    // check below then abandons the reorder.
                    default:
                        break;
                }
            }
            int aceIndex = 0;
            // Uses the same revision as the source ACL. The count argument is only the initial
            // capacity.
            System.Security.AccessControl.RawAcl newDacl = new System.Security.AccessControl.RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);
            // aceIndex is captured by every lambda, so the five lists append one after another in
            // the order written here.
            ListDeniedAce.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            ListDeniedObjectAce.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            ListAllowedAce.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            ListAllowedObjectAce.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            ListExplicitAce.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
            // If any ACE was lost, keep the original order.
            if (aceIndex != descriptor.DiscretionaryAcl.Count)
                return;
            descriptor.DiscretionaryAcl = newDacl;
            string strSddl = descriptor.GetSddlForm(System.Security.AccessControl.AccessControlSections.Access);
            // Writes back the Access section only, replacing the DACL of the loaded object in
            // memory.
            objectSecurity.SetSecurityDescriptorSddlForm(strSddl, System.Security.AccessControl.AccessControlSections.Access);
        }

        /// <summary>
        /// アクセス権を継承しない、アクセス権をコピーする
        /// </summary>
        public void SetAccessRuleProtectionCopy()
        {
            // These public wrappers each write to disk through SetAccessRuleProtection, unlike
            // SetAccessRuleProtectionInMemory.
            this.SetAccessRuleProtection(TypeSetAccessRuleProtection.ProtectAndCopy);
        }
        /// <summary>
        /// アクセス権を継承しない、既存アクセス権は削除する
        /// </summary>
        public void SetAccessRuleProtectionDelete()
        {
            this.SetAccessRuleProtection(TypeSetAccessRuleProtection.ProtectAndDelete);
        }
        /// <summary>
        /// アクセス権を継承する
        /// </summary>
        public void SetAccessRuleProtectionNotProtect()
        {
            this.SetAccessRuleProtection(TypeSetAccessRuleProtection.NotProtect);
        }
        /// <summary>
        /// 権限を完全に外部フォルダから継承させる
        /// </summary>
        public void SetAccessRuleReplaceChild()
        {
            // Discards every explicit rule of the loaded object, then writes the empty,
            // unprotected result.
            this.SetAccessRuleProtection(TypeSetAccessRuleProtection.NoteProtectReplaceChild);
        }




        // FileSystemAccessRuleのリスト
        private List<FileSystemAccessRule> arc
        {
            // Rebuilt lazily after an edit clears m_arc. Row indexes used by the indexers refer to
            // the order of this list.
            get
            {
                //取得はdirectorySecurity版のほうが情報量が多いのでそちらを使う。
                if(this.m_arc == null)
                {
                    if (this.m_IsDirectory)
                    {
                        // The adaptor receives MergedSecurity, which is null in plain mode.
                        this.m_arc = EditingInfo.Adaptor.EditingExtensions.GetAccessRulesEx(this.directorySecurity, this.MergedSecurity);
                    }
                    else
                    {
                        this.m_arc = EditingInfo.Adaptor.EditingExtensions.GetAccessRulesEx(fileSecurity, this.MergedSecurity);
                    }
                }
                return m_arc;
            }
        }
        /// <summary>
        /// FileSystemAccessRuleのリストを取得する
        /// </summary>
        public List<System.Security.AccessControl.FileSystemAccessRule> HavingRuleList()
        {
            // Returns the cached list itself. After the next edit, m_arc is replaced, and a list
            // held by a caller is no longer the current one.
            return arc;
        }

        /// <summary>
        /// Snapshot of the entry's discretionary ACL for the per-root copy slot.
        /// Returns null in merged mode or when there is no DACL.
        /// </summary>
        public byte[] GetDaclBinaryForm()
        {
            // Merged/ACE-interleaved mode edits a flattened ACL; its round trip is not a
            // faithful snapshot, so the per-root copy slot is only ever captured for the
            // plain mode.
            if (this.MergedSecurity != null)
            {
                return null;
            }

            System.Security.AccessControl.ObjectSecurity objectSecurity = this.m_IsDirectory
                ? (System.Security.AccessControl.ObjectSecurity)this.directorySecurity
                : this.fileSecurity;

            // Parsing the binary form gives direct access to the raw DACL with its ACE flags and
            // order.
            System.Security.AccessControl.RawSecurityDescriptor descriptor = new System.Security.AccessControl.RawSecurityDescriptor(
                objectSecurity.GetSecurityDescriptorBinaryForm(), 0);

            // An object without a DACL gives null, the same value as merged mode.
            if (descriptor.DiscretionaryAcl == null)
            {
                return null;
            }

            // The result holds only the DACL bytes: no owner, group or control flags.
            byte[] buffer = new byte[descriptor.DiscretionaryAcl.BinaryLength];
            descriptor.DiscretionaryAcl.GetBinaryForm(buffer, 0);
            return buffer;
        }

        /// <summary>
        /// Build the "The following things have been changed in the batch edit" log entry text.
        /// </summary>
        /// <returns>If no change has occurred, returns "".</returns>
        private string BatchEditLogString(AccessRule actual)
        {
            // Use a unique key since the accessRules order may be changed.
            Func<FileSystemAccessRule, string> toDicKey = (r) =>
            {
                // Example key: "BUILTIN\Users!Allow!ReadAndExecute, Synchronize!ContainerInherit,
                // ObjectInherit!None". Because rights are part of the key, a rights change shows
                // up as one deletion plus one addition.
                return r.IdentityReference.Value + "!"
                + r.AccessControlType.ToString() + "!"
                + r.FileSystemRights.ToString() + "!"
                + r.InheritanceFlags.ToString() + "!"
                + r.PropagationFlags.ToString();
            };

            // Build the actual accessRules lists.
            Dictionary<string, FileSystemAccessRule> actualDic = new Dictionary<string, FileSystemAccessRule>();
            for (int i = 0; i < actual.Count; i++)
            {
                System.Security.AccessControl.FileSystemAccessRule accessRule = actual[i];
                // Inherited rules of the on-disk snapshot are left out, so only explicit rules are
                // compared.
                if (!accessRule.IsInherited)
                {
                    // Indexer assignment lets equal keys collapse into one entry instead of
                    // throwing on duplicates.
                    actualDic[toDicKey(accessRule)] = accessRule;
                }
            }

            Dictionary<string, FileSystemAccessRule> editingDic = new Dictionary<string, FileSystemAccessRule>();
            for (int i = 0; i < this.Count; i++)
            {
                System.Security.AccessControl.FileSystemAccessRule accessRule = this[i];
                // On the edited side, inheritance is decided through the adaptor using
                // MergedSecurity.
                if (!EditingInfo.Adaptor.EditingExtensions.IsInheritedEx(accessRule, this.MergedSecurity))
                {
                    editingDic[toDicKey(accessRule)] = accessRule;
                }
            }

            StringBuilder sb = new StringBuilder();
            // Writes every entry of a whose key is absent from b, under a heading that is written
            // at most once per call.
            Action<string, Dictionary<string, FileSystemAccessRule>, Dictionary<string, FileSystemAccessRule>> f = 
                (strTitle, a, b) =>
                {
                    bool isWritten = false;
                    foreach (KeyValuePair < string, FileSystemAccessRule > kvp in a)
                    {
                        if (!b.ContainsKey(kvp.Key))
                        {
                            if (!isWritten)
                            {
                                // Only once if any difference exists.
                                sb.Append("\r\n== " + strTitle + " ==");
                                isWritten = true;
                            }

                            sb.Append("\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1207)); // 「ユーザー/グループ名：」の文字列
                            sb.Append(kvp.Value.IdentityReference.Value.ToString());    // 「ユーザー/グループ名：」へ、値を付加
                            sb.Append("\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1208)); // 「アクセス権限：」の文字列
                            sb.Append(kvp.Value.AccessControlType.ToString());    // 「アクセス権限：」へ、値を付加
                            sb.Append("\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1209)); // 「アクセス権」の文字列
                            sb.Append(kvp.Value.FileSystemRights.ToString());    // 「アクセス権」へ、値を付加
                            sb.Append("\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1210)); // 「転送先のオブジェクト：」の文字列
                            sb.Append(kvp.Value.InheritanceFlags.ToString());    // 「転送先のオブジェクト：」へ、値を付加
                            sb.Append("\r\n----------------");
                        }
                    }
                };

            // Additional AccessRules.
            f(FileAuthorityDesigner.Lib.Messages.Message(10601), editingDic, actualDic);
            // Deleted AccessRules.
            f(FileAuthorityDesigner.Lib.Messages.Message(10602), actualDic, editingDic);

            // Empty when neither direction found a difference. The caller then writes no event.
            return sb.ToString();
        }


        /// <summary>
        /// 権限を反映する
        /// </summary>
        public void SetAccessRuleToSecurity()
        {
            // Handle WPF merged mode first.
            if (this.MergedSecurity != null)
            {
                // Actually change binary data.
                EditingInfo.MergedSecurity before = this.MergedSecurity;
                // The edited security object, typed as the common base so one SetDiffData call
                // handles both kinds.
                System.Security.AccessControl.FileSystemSecurity afterBase = IsDirectory ? (System.Security.AccessControl.FileSystemSecurity)directorySecurity : (System.Security.AccessControl.FileSystemSecurity)fileSecurity;
                // MergedSecurity is replaced by the result, so later reads in this object see the
                // applied state.
                MergedSecurity = EditingInfo.Adaptor.EditingExtensions.SetDiffData(before, afterBase);

                // Check and write diff to event log.
                try {
                    // The comparison snapshot is read fresh from the full path after SetDiffData,
                    // then compared with this object's rules.
                    AccessRule confirm = new AccessRule(Lib.LongPath.GetFullPathFix(this.m_strFullPath, this.m_IsDirectory), this.m_IsDirectory);
                    confirm.ForceLoad_AccessControl();
                    string msg = this.BatchEditLogString(confirm);
                    // Event 260 is written only when the diff text is not empty.
                    if (msg != "")
                    {
                        FADEventLog.WriteEventLog(260, FileAuthorityDesigner.Lib.Messages.Message(1203) + Lib.LongPath.RemovePrefix(this.m_strFullPath) + msg, this.m_strFullPath);
                    }
                } catch (System.Exception ex)
                {
                    // A logging failure is recorded but does not undo or fail the merged apply.
                    FileAuthorityDesigner.FADLog.Error("AccessRule.BatchEditLog", ex);
                }

                // Merged mode ends here without calling SetAccessControl.
                return;
            }


            // From here, handle WinForms legacy mode.
            try
            {
                // This object is the before-image: it is loaded from disk before this object's
                // security is written.
                AccessRule confirm = new AccessRule(Lib.LongPath.GetFullPathFix(this.m_strFullPath, this.m_IsDirectory), this.m_IsDirectory);
                // Forcing the load now matters. A lazy load after the write would see the new
                // state and the diff would be empty.
                confirm.ForceLoad_AccessControl();
                // 指定したオブジェクトのアクセス権をセットする
                if (this.m_IsDirectory)
                {
                    // Writes the whole edited object, including every earlier in-memory edit.
                    this.directoryInfo.SetAccessControl(directorySecurity);
                }
                else
                {
                    this.fileInfo.SetAccessControl(fileSecurity);
                }

                // イベントログ登録
                string strEventLog = BuiltApplyEventLogString(confirm, this);
                // No event is written when nothing differs.
                if (strEventLog != "")
                {
                    strEventLog = FileAuthorityDesigner.Lib.Messages.Message(1203)
                        + confirm.m_strFullPath + "\r\n" + strEventLog;
                    FADEventLog.WriteEventLog(110, strEventLog, this.m_strFullPath);
                }
            }
            catch (System.Exception ex)
            {
                // A failure writes event 111 with the message, then rethrows the original
                // exception unchanged.
                FADEventLog.WriteEventLog(111, ex.Message, this.m_strFullPath);
                throw;
            }
        }
        /// <summary>
        /// FileSecurityもしくはDirectorySecurityの変更前後の
        /// オブジェクトを比較して情報書出す
        /// </summary>
        public static string BuiltEventLogString(AccessRule BeforeAccessRule, AccessRule AfterAccessRule)
        {
            // Diff keys are identity!type!inheritance!IsInherited!propagation, without the rights.
            // A rule whose only change is its rights is therefore reported as changed. Example:
            // key "BUILTIN\Users!Allow!None!False!None" with Read before and Modify after gives
            // "Read -> Modify".
            string AddEventLogString = "";
            string DeleteEventLogString = "";
            string GoEventLogString = "";
            string TestString = "";
            string temp = "";

            try
            {
                //コンテナからアクセス権一覧を取得
                string strTrusteeName = "";
                char strSprit = '!';
                // Holds the after-rules not yet matched to a before-rule. Whatever remains at the
                // end is reported as added.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                for (int i = 0; i < AfterAccessRule.Count; i++)
                {
                    try
                    {
                        System.Security.AccessControl.FileSystemAccessRule WinfileSystemAccessRule = AfterAccessRule[i];
                        strTrusteeName = WinfileSystemAccessRule.IdentityReference.Value.ToString();
                        TestString = WinfileSystemAccessRule.IdentityReference.Value.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.AccessControlType.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.InheritanceFlags.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.IsInherited.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.PropagationFlags.ToString();
                        // Add throws on a duplicate key, so a second after-rule with the same key
                        // is logged and skipped while the first is kept.
                        dic.Add(TestString, WinfileSystemAccessRule.FileSystemRights.ToString());
                    }
                    catch (System.Exception ex)
                    {
                        try
                        {
                            // Errors while logging are swallowed, since nothing else is left to
                            // report them.
                            FADLog.Error(FileAuthorityDesigner.Lib.Messages.Message(432) + i.ToString() + FileAuthorityDesigner.Lib.Messages.Message(433) + strTrusteeName + "]", ex);
                        }
                        catch (System.Exception)
                        {
                            //NOP：エラー表示は出来ない状態の為、握りつぶす
                        }
                    }
                }

                // Matching pass: each before-rule either removes its counterpart from dic, as
                // unchanged or changed, or is reported as deleted.
                for (int i = 0; i < BeforeAccessRule.Count; i++)
                {
                    try
                    {
                        System.Security.AccessControl.FileSystemAccessRule WinfileSystemAccessRule = BeforeAccessRule[i];
                        TestString = WinfileSystemAccessRule.IdentityReference.Value.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.AccessControlType.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.InheritanceFlags.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.IsInherited.ToString();
                        TestString += strSprit + WinfileSystemAccessRule.PropagationFlags.ToString();

                        //既存アクセス権を確認する
                        if (dic.ContainsKey(TestString))
                        {
                            if (dic[TestString] == WinfileSystemAccessRule.FileSystemRights.ToString())
                            {
                                // Identical rights: the pair is dropped and nothing is logged.
                                dic.Remove(TestString);
                            }
                            else
                            {
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1207); // 「ユーザー/グループ名：」の文字列
                                GoEventLogString += WinfileSystemAccessRule.IdentityReference.Value.ToString();    // 「ユーザー/グループ名：」へ、値を付加
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1208); // 「アクセス権限：」の文字列
                                GoEventLogString += WinfileSystemAccessRule.AccessControlType.ToString();    // 「アクセス権限：」へ、値を付加
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1209); // 「アクセス権」の文字列
                                // Shows the before rights, then the after rights taken from dic.
                                GoEventLogString = GoEventLogString + WinfileSystemAccessRule.FileSystemRights.ToString() + " -> " + dic[TestString];    // 変更
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1210); // 「転送先のオブジェクト：」の文字列
                                GoEventLogString += WinfileSystemAccessRule.InheritanceFlags.ToString();    // 「転送先のオブジェクト：」へ、値を付加
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1211); // 「継承元フォルダーから継承されたアクセス権ですか？：」の文字列
                                GoEventLogString += WinfileSystemAccessRule.IsInherited.ToString();    // 「継承元フォルダーから継承されたアクセス権ですか？：」へ、値を付加
                                GoEventLogString = GoEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1212); // 「継承/反射の伝達先：」の文字列
                                GoEventLogString += WinfileSystemAccessRule.PropagationFlags.ToString();    // 「継承/反射の伝達先：」へ、値を付加
                                GoEventLogString += "\r\n----------------";

                                // Removed so a changed rule is not also listed as added.
                                dic.Remove(TestString);
                            }
                        }
                        else
                        {
                            // No after-rule has this key, so the before-rule is logged as deleted.
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1207); // 「ユーザー/グループ名：」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.IdentityReference.Value.ToString();    // 「ユーザー/グループ名：」へ、値を付加
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1208); // 「アクセス権限：」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.AccessControlType.ToString();    // 「アクセス権限：」へ、値を付加
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1209); // 「アクセス権」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.FileSystemRights.ToString();    // 「アクセス権」へ、値を付加
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1210); // 「転送先のオブジェクト：」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.InheritanceFlags.ToString();    // 「転送先のオブジェクト：」へ、値を付加
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1211); // 「継承元フォルダーから継承されたアクセス権ですか？：」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.IsInherited.ToString();    // 「継承元フォルダーから継承されたアクセス権ですか？：」へ、値を付加
                            DeleteEventLogString = DeleteEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1212); // 「継承/反射の伝達先：」の文字列
                            DeleteEventLogString += WinfileSystemAccessRule.PropagationFlags.ToString();    // 「継承/反射の伝達先：」へ、値を付加
                            DeleteEventLogString += "\r\n----------------";
                        }
                    }
                    catch (System.Exception ex)
                    {
                        try
                        {
                            FADLog.Error(FileAuthorityDesigner.Lib.Messages.Message(432) + i.ToString() + FileAuthorityDesigner.Lib.Messages.Message(433) + strTrusteeName + "]", ex);

                        }
                        catch (System.Exception)
                        {
                            //NOP：エラー表示は出来ない状態の為、握りつぶす
                        }
                    }
                }
                

                //追加アクセス権を表示
                foreach (string keys in dic.Keys)
                {
                    // Splitting restores the fields in the order they were joined: identity, type,
                    // inheritance flags, IsInherited, propagation.
                    string[] keyArray = keys.Split(strSprit);
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1207); // 「ユーザー/グループ名：」の文字列
                    AddEventLogString += keyArray[0];
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1208); // 「アクセス権限：」の文字列
                    AddEventLogString += keyArray[1];
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1209); // 「アクセス権」の文字列
                    AddEventLogString += dic[keys];
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1210); // 「転送先のオブジェクト：」の文字列
                    AddEventLogString += keyArray[2];
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1211); // 「継承元フォルダーから継承されたアクセス権ですか？：」の文字列
                    AddEventLogString += keyArray[3];
                    AddEventLogString = AddEventLogString + "\r\n" + FileAuthorityDesigner.Lib.Messages.Message(1212); // 「継承/反射の伝達先：」の文字列
                    AddEventLogString += keyArray[4];
                    AddEventLogString += "\r\n----------------";
                }
            }
            catch (System.Exception ex)
            {
                try
                {
                    FADLog.Error(FileAuthorityDesigner.Lib.Messages.Message(434), ex);

                }
                catch (System.Exception)
                {
                    //NOP：エラー表示は出来ない状態の為、握りつぶす
                }
            }
            finally
            {
                // The finally block assembles the text even after an exception, so partial results
                // are still returned. Sections appear as added, changed, then deleted, each only
                // when non-empty.
                temp = "";
                if (AddEventLogString != "") temp = temp + "\r\n== " + FileAuthorityDesigner.Lib.Messages.Message(1213) + " ==" + AddEventLogString;
                if (GoEventLogString != "") temp = temp + "\r\n== " + FileAuthorityDesigner.Lib.Messages.Message(1214) + " ==" + GoEventLogString;
                if (DeleteEventLogString != "") temp = temp + "\r\n== " + FileAuthorityDesigner.Lib.Messages.Message(1215) + " ==" + DeleteEventLogString;
            }
            // An empty string means no rule differs.
            return temp;
        }

        /// <summary>
        /// Event-log text for an apply: the inheritance transition (enable/disable) first,
        /// then the rule diff.
        /// </summary>
        internal static string BuiltApplyEventLogString(AccessRule BeforeAccessRule, AccessRule AfterAccessRule)
        {
            // The inheritance line, when present, comes before the rule sections.
            return InheritanceChangeLogString(BeforeAccessRule, AfterAccessRule)
                + BuiltEventLogString(BeforeAccessRule, AfterAccessRule);
        }

        /// <summary>
        /// Event-log line describing an inheritance disable/enable transition, or ""
        /// when the protection bit of the two snapshots' ControlFlags is unchanged.
        /// When protection turns on, inheritance counts as copied if the target held
        /// inherited ACEs before and still holds them; if it held none, the requested
        /// copy option decides.
        /// </summary>
        internal static string InheritanceChangeLogString(AccessRule BeforeAccessRule, AccessRule AfterAccessRule)
        {
            // Every failure yields "" after logging, so this step never blocks the rule diff.
            try
            {
                // Merged/ACE-interleaved mode is never reported.
                if (BeforeAccessRule.MergedSecurity != null || AfterAccessRule.MergedSecurity != null)
                {
                    return "";
                }

                // Both descriptors come from each object's loaded security, so the after side
                // reflects unsaved edits.
                RawSecurityDescriptor beforeDescriptor = BeforeAccessRule.RawDescriptorForLog();
                RawSecurityDescriptor afterDescriptor = AfterAccessRule.RawDescriptorForLog();

                // Only the DACL protected bit is compared. Other control flags, the owner and the
                // SACL do not affect this line.
                bool isProtectedBefore = (beforeDescriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
                bool isProtectedAfter = (afterDescriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
                if (isProtectedBefore == isProtectedAfter)
                {
                    return "";
                }

                int messageId;
                if (isProtectedAfter)
                {
                    // Example: if the before DACL had inherited ACEs and the after DACL still has
                    // some, the result is copied (10746); if it has none, deleted (10747). If the
                    // before DACL had none, the recorded copy flag decides, and an unset flag
                    // counts as deleted.
                    bool copiedInherited = HasInheritedAce(beforeDescriptor)
                        ? HasInheritedAce(afterDescriptor)
                        : AfterAccessRule.m_InheritanceCopyRequested.GetValueOrDefault();
                    messageId = copiedInherited ? 10746 : 10747;
                }
                else
                {
                    // Protection turned off: the inheritance-enabled message.
                    messageId = 10745;
                }

                // Starts with a line break and a heading, matching the section format of
                // BuiltEventLogString.
                return "\r\n== " + FileAuthorityDesigner.Lib.Messages.Message(10744) + " ==\r\n"
                    + FileAuthorityDesigner.Lib.Messages.Message(messageId);
            }
            catch (System.Exception ex)
            {
                FADLog.Error("AccessRule.InheritanceChangeLogString", ex);
                return "";
            }
        }

        /// <summary>
        /// Uses the lazily loaded security, loading it from disk first if this object has not been
        /// loaded yet.
        /// </summary>
        private System.Security.AccessControl.RawSecurityDescriptor RawDescriptorForLog()
        {
            System.Security.AccessControl.ObjectSecurity objectSecurity = this.m_IsDirectory
                ? (System.Security.AccessControl.ObjectSecurity)this.directorySecurity
                : this.fileSecurity;

            return new System.Security.AccessControl.RawSecurityDescriptor(
                objectSecurity.GetSecurityDescriptorBinaryForm(), 0);
        }

        /// <summary>
        /// True as soon as one DACL entry has the Inherited flag. A missing DACL counts as having
        /// none.
        /// </summary>
        private static bool HasInheritedAce(System.Security.AccessControl.RawSecurityDescriptor descriptor)
        {
            if (descriptor.DiscretionaryAcl == null)
            {
                return false;
            }

            System.Security.AccessControl.AceEnumerator enumerator = descriptor.DiscretionaryAcl.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if ((enumerator.Current.AceFlags & System.Security.AccessControl.AceFlags.Inherited) != 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// パラメータで渡された権限一覧獲得用　列位置より　AccessRuleMappingを獲得する
        /// </summary>
        protected FileAuthorityDesigner.AccessRuleMapping FindAccessRuleMappingFromAutholityColumnIndex(int nColumn)
        {
            // The first mapping with a matching column wins, so the order of Mappings matters when
            // columns repeat.
            foreach (AccessRuleMapping ar in FileAuthorityDesigner.AccessRule.Mappings)
            {
                if (ar.nAutholityColumnIndex == nColumn)
                {
                    return ar;
                }
            }
            // An unknown column is an error, not a default.
            throw new System.Exception(FileAuthorityDesigner.Lib.Messages.Message(1001) + nColumn.ToString());

        }

        /// <summary>
        /// 指定行のフォルダまたはファイルのFileSystemAccessRuleを取得する
        /// </summary>
        public System.Security.AccessControl.FileSystemAccessRule this[int nAccessroleRow]
        {
            get
            {
                // Indexes the cached rule list. An out-of-range row throws from List.
                return this.arc[nAccessroleRow];
            }
        }

        /// <summary>
        /// 指定行のフォルダまたはファイルに指定した権限があるかどうかを応答します
        /// </summary>

        public bool this[int nAccessroleRow, AccessRuleType accessRuleType]
        {
            get
            {
                // Same as asking with IsSpecial false.
                return this[nAccessroleRow, accessRuleType, false];
            }
        }
        /// <summary>
        /// Types up to 10 are answered from the flags computed for the row. For higher types, the
        /// row's rights must contain every bit of that type's mask. With IsSpecial, the mask must
        /// also share no bit with m_unSpecial_OR, so a bit already covered by a matched standard
        /// right makes the answer false.
        /// </summary>
        public bool this[int nAccessroleRow, AccessRuleType accessRuleType, bool IsSpecial]
        {
            get
            {
                // Recomputes the cache only when the row differs from the last row asked.
                this.ConvertFileSystemRightsToCache(nAccessroleRow);

                // 特殊な境界
                if ((int)accessRuleType <= 10)
                {
                    return this.m_bFlg[(int)accessRuleType];
                }
                else
                {
                    // Mappings must be indexed so that entry n belongs to AccessRuleType n.
                    uint unmask = FileAuthorityDesigner.AccessRule.Mappings[(int)accessRuleType].nfileSystemRights;
                    if ((this.m_unFileSystemRights & unmask) == unmask)
                    {
                        if (IsSpecial)
                        {
                            // For generic rows, m_unSpecial_OR holds only the seed bit, so this
                            // test then checks against the seed alone.
                            if ((~this.m_unSpecial_OR & unmask) == unmask)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
        //キャッシュのキー
        private int m_nCurrentRow = -1;

        /// <summary>
        /// Must be called after any change to the rule list, because the cache does not notice a
        /// rebuilt m_arc by itself.
        /// </summary>
        protected void ResetFileSystemRightsCache()
        {
            this.m_nCurrentRow = -1;
        }
        /// <summary>
        /// Single-entry cache: the flags describe one row at a time and are recomputed when another
        /// row is requested.
        /// </summary>
        private void ConvertFileSystemRightsToCache(int nRow)
        {

            if (this.m_nCurrentRow == nRow)
                return;

            // 変数の設定
            this.m_nCurrentRow = nRow;
            // Reading through the indexer may itself rebuild the rule list.
            this.m_accessrole = this[nRow];
            // Goes through int first because FileSystemRights is int-based. The bit pattern is
            // kept, so a set top bit becomes a large unsigned value rather than a negative one.
            this.m_unFileSystemRights = (uint)(int)this.m_accessrole.FileSystemRights;
            // Seed value: bits in it never count as non-standard when Original is decided.
            this.m_unSpecial_OR = 1048576u;
            // A fresh array per row, so flags of the previous row never leak into this one.
            this.m_bFlg = new bool[FILERIGHTS_ITEM_COUNT];


            // 単純な境界
            if (this.m_unFileSystemRights >= FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericAll].nfileSystemRights)
            {

                // Reached when the unsigned rights value is at least the GenericAll mapping value.
                // Such a row is treated as generic.
                this.m_bFlg[(int)AccessRuleType.Generic] = true;

                // Each generic flag needs all bits of its own mapping mask. Several generic flags
                // can be set for one row.
                if ((this.m_unFileSystemRights & FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericAll].nfileSystemRights) == FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericAll].nfileSystemRights) this.m_bFlg[(int)AccessRuleType.GenericAll] = true;
                if ((this.m_unFileSystemRights & FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericRead].nfileSystemRights) == FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericRead].nfileSystemRights) this.m_bFlg[(int)AccessRuleType.GenericRead] = true;
                if ((this.m_unFileSystemRights & FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericWrite].nfileSystemRights) == FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericWrite].nfileSystemRights) this.m_bFlg[(int)AccessRuleType.GenericWrite] = true;
                if ((this.m_unFileSystemRights & FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericExecute].nfileSystemRights) == FileAuthorityDesigner.AccessRule.Mappings[(int)AccessRuleType.GenericExecute].nfileSystemRights) this.m_bFlg[(int)AccessRuleType.GenericExecute] = true;

                // Early return: generic rows get no standard flags and no Original flag.
                return;
            }

            // 標準アクセス権以外が含まれるか判定処理
            ConvertFileSystemRightsToCacheSub(AccessRuleType.FullControl);
            // Any mask fully contained in the rights sets its flag and is added to m_unSpecial_OR,
            // so several standard rights can match the same value.
            ConvertFileSystemRightsToCacheSub(AccessRuleType.Modify);
            ConvertFileSystemRightsToCacheSub(AccessRuleType.ReadAndExecute);
            ConvertFileSystemRightsToCacheSub(AccessRuleType.Read);
            ConvertFileSystemRightsToCacheSub(AccessRuleType.Write);
            // Original is set when the rights hold any bit outside the union of matched standard
            // masks and the seed. Example: rights equal to Read's mask plus one bit found in no
            // matched mask set both Read and Original.
            if ((~this.m_unSpecial_OR & this.m_unFileSystemRights) > 0)
            {
                this.m_bFlg[(int)AccessRuleType.Original] = true;
            }
        }

        /// <summary>
        /// Depends on m_bFlg and m_unFileSystemRights having been set by
        /// ConvertFileSystemRightsToCache for the current row. Calling it earlier works on the
        /// previous row's state, or on a null array.
        /// </summary>
        public void ConvertFileSystemRightsToCacheSub(FileAuthorityDesigner.AccessRuleType accessRuleType)
        {
            uint mask = FileAuthorityDesigner.AccessRule.Mappings[(int)accessRuleType].nfileSystemRights;

            // The whole mask must be present; a partial overlap neither sets the flag nor extends
            // m_unSpecial_OR.
            if ((this.m_unFileSystemRights & mask) == mask)
            {
                this.m_bFlg[(int)accessRuleType] = true;
                this.m_unSpecial_OR = this.m_unSpecial_OR | mask;
            }
        }




        /// <summary>
        /// FileSystemAccessRuleの数を取得する
        /// </summary>
        public int Count
        {
            get
            {
                // Reading the count may trigger the first load of the security and the rule list.
                return this.arc.Count;
            }
        }

        /// <summary>
        /// スルーで返すだけ
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return this.m_IsDirectory;
            }
        }

        protected FileAuthorityDesigner.ItemApplyOnto GetItemApplyOnto_FromIndex(int nApplyOntoIndex, bool IsApplythesePermissionsToObjects)
        {
            return FileAuthorityDesigner.ItemApplyOntoSpec.GetItemApplyOnto_FromIndex(nApplyOntoIndex, IsApplythesePermissionsToObjects);
            
        }
        /// <summary>
        /// InheritanceFlagsとPropagationFlagsを適用先列挙に変換する
        /// </summary>
        /// <param name="inheritanceFlags"></param>
        /// <param name="propagationFlags"></param>
        /// <returns></returns>
        public ItemApplyOnto GetItemApplyOnto_FromFlags(InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
        {
            // Passes the object's directory flag along with the two flag sets.
            return ItemApplyOntoSpec.GetItemApplyOnto_FromFlags(this.m_IsDirectory, inheritanceFlags, propagationFlags);
        }

        /// <summary>
        /// 継承されているかどうかを表す値 (不正な親)
        /// </summary>
        public bool AreAccessRulesNotProtected
        {
            get
            {
                if (this.m_IsDirectory)
                { 
                    // Protection is checked through the adaptor with MergedSecurity, and the
                    // result is negated so true means inheritance is on.
                    return !EditingInfo.Adaptor.EditingExtensions.AreAccessRulesProtectedEx(this.directorySecurity, this.MergedSecurity);
                }
                else
                {
                    return !EditingInfo.Adaptor.EditingExtensions.AreAccessRulesProtectedEx(this.fileSecurity, this.MergedSecurity);
                }
            }
        }



        /// <summary>
        /// パタメータ無しの為、オーバーロードしない　
        /// -- オーバーヘッドを最小にする為に -- 
        /// </summary>
        public AccessRule()
            : base()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AccessRule(
            string strFullPath,
            bool IsDirectory
            )
            : base(strFullPath, IsDirectory)
        {
            // 初期化
            this.Init(strFullPath, IsDirectory);
        }

    }
}
