/*
 * Looks up account properties for file-permission entries in Active Directory over LDAP or on
 * individual machines over the WinNT provider. GetPropertyByAccount classifies a name through
 * AccountName.FromFixed. For AD names it maps the NetBIOS prefix to a DNS domain, then to a DC=
 * path, and runs the search through FindOneOrdered, which lets LdapAuthOrder choose between a
 * registered credential and integrated authentication. WinNT names go through GetWinNTRoot and
 * FindOneWinNT, and well-known names need no lookup. The intermediate results live in static
 * tables shared by all threads. SetLdapCredentials empties every table, so it belongs before
 * lookups and after any credential change.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Net;
using System.Collections.Generic;

namespace FileAuthorityDesigner.Lib
{
    internal static class AccountDirectory
    {
        // ===[AD]==================
        public const string LDAP_PREFIX = "LDAP://";
        /// <summary>
        /// Distinguished-name component prefixes: GetLdapPath emits one "OU=" per filter segment
        /// and ConvertDnsDomainNameToDnDc one "DC=" per DNS label, while ConvertDnDcToDnsDomainName
        /// parses "DC=" back out.
        /// </summary>
        public const string CNEQ = "CN=";
        public const string OUEQ = "OU=";
        public const string DCEQ = "DC=";
        public const string COMMA = ",";

        public const string NTACCOUNT_DOMAIN_USERS = @"Domain Users";

        /// <summary>
        /// The AD_ names are the lower-case LDAP attribute names handed to searches; the NT_ names
        /// are WinNT provider property names, and NT_PROPERTY_OBJECTSID is what FindOneWinNT reads
        /// from machine-local entries.
        /// </summary>
        public const string AD_PROPERTY_OBJECTSID = "objectsid";
        public const string AD_PROPERTY_MEMBER = "member";
        public const string AD_PROPERTY_MEMBEROF = "memberof";
        public const string AD_PROPERTY_SAMACCOUNTTYPE = "samaccounttype";
        public const string AD_PROPERTY_GROUPTYPE = "groupType";
        public const string AD_PROPERTY_SAMACCOUNTNAME = "samaccountname";
        public const string AD_PROPERTY_NAME = "name";
        public const string AD_PROPERTY_DESCRIPTION = "Description";
        // 共通プロパティ名
        public const string NT_PROPERTY_OBJECTSID = "objectSid";
        public const string NT_PROPERTY_DESCRIPTION = "Description";
        public const string NT_PROPERTY_FULLNAME = "FullName";


        /// <summary>
        /// Guards s_dnDcFromDnsDomainName, s_dnsDomainNameFromNetBios, s_winNTRoot,
        /// s_winNTRootFailed and s_ldapCredentials; the stale-prefix and failed-path sets lock on
        /// themselves, and the two property caches have their own lock objects.
        /// </summary>
        private static readonly object s_lock = new object();

        /// <summary>
        /// Filled on first read of ThisPCMachineName / ThisPCDomainName from Environment and then
        /// reused for the life of the process.
        /// </summary>
        private static string s_thisPCMachineName;
        private static string s_thisPCDomainName;

        // DNSドメイン名から変換した Ldap(DN, DC)
        private static readonly Hashtable s_dnDcFromDnsDomainName = new Hashtable();
        // NetServers.GetDnsDomainName から取得したドメイン名
        private static readonly Hashtable s_dnsDomainNameFromNetBios = new Hashtable();

        //WinNT_RootLOCAL
        private static readonly Hashtable s_winNTRoot = new Hashtable();
        /// <summary>
        /// Only the keys matter (values are set to ""): a server listed here skips the WinNT child
        /// enumeration in GetWinNTRoot and goes straight to the "could not be created" exception.
        /// </summary>
        private static readonly Dictionary<string, string> s_winNTRootFailed = new Dictionary<string, string>();

        // ドメイン単位のLDAP資格情報
        private static readonly Hashtable s_ldapCredentials = new Hashtable();

        /// <summary>
        /// Stored in s_ldapCredentials under the lower-cased DNS domain name, which is also how
        /// TryGetLdapCredential looks it up.
        /// </summary>
        internal struct LdapCredential
        {
            public string DnsDomainName;
            public string UserName;
            public string Password;
        }

        // LDAP認証の試行順（資格情報 / 統合認証）をドメイン単位に記憶する
        internal static readonly LdapAuthOrder s_authOrder = new LdapAuthOrder();
        // 資格情報エラーになったアカウントのプレフィックス（NetBIOS名）
        private static readonly HashSet<string> s_staleCredentialPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsStaleCredentialAccount(string accountName)
        {
            if (string.IsNullOrEmpty(accountName)) return false;
            int i = accountName.IndexOf('\\');
            if (i <= 0) return false;
            lock (s_staleCredentialPrefixes) return s_staleCredentialPrefixes.Contains(accountName.Substring(0, i));
        }
        /// <summary>
        /// Records the prefix only when s_authOrder reports the DNS domain as stale, so a
        /// credential error alone is not enough; an empty prefix is ignored.
        /// </summary>
        internal static void MarkStaleCredential(string dnsDomainName, string netBiosPrefix)
        {
            if (string.IsNullOrEmpty(netBiosPrefix) || !s_authOrder.IsStale(dnsDomainName)) return;
            lock (s_staleCredentialPrefixes)
            {
                s_staleCredentialPrefixes.Add(netBiosPrefix);
            }
        }

        // LDAP検索に失敗したパスを保持
        private static readonly HashSet<string> s_failedLdapPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // LDAP検索結果キャッシュ
        private static readonly Hashtable s_propertyByDN = new Hashtable();
        /// <summary>
        /// Separate locks for the two property caches let a slow lookup in one cache proceed
        /// without blocking the other or the s_lock tables.
        /// </summary>
        private static readonly object s_propertyByDNLock = new object();
        private static readonly Hashtable s_propertyByAccount = new Hashtable();
        private static readonly object s_propertyByAccountLock = new object();
        // 読み込むプロパティ
        private static readonly string[] s_propertiesGroup_SID = {
            AD_PROPERTY_SAMACCOUNTNAME,
            AD_PROPERTY_NAME,
            AD_PROPERTY_SAMACCOUNTTYPE,
            AD_PROPERTY_GROUPTYPE,
            AD_PROPERTY_OBJECTSID};
        /// <summary>
        /// Group_SID plus the description; the _Member list below adds group membership in both
        /// directions and the account-control and last-logon attributes.
        /// </summary>
        private static readonly string[] s_propertiesGroup_SID_Description = {
            AD_PROPERTY_SAMACCOUNTNAME,
            AD_PROPERTY_NAME,
            AD_PROPERTY_SAMACCOUNTTYPE,
            AD_PROPERTY_GROUPTYPE,
            AD_PROPERTY_OBJECTSID,
            AD_PROPERTY_DESCRIPTION};
        private static readonly string[] s_propertiesGroup_SID_Description_Member = {
            AD_PROPERTY_SAMACCOUNTNAME,
            AD_PROPERTY_NAME,
            AD_PROPERTY_SAMACCOUNTTYPE,
            AD_PROPERTY_GROUPTYPE,
            AD_PROPERTY_OBJECTSID,
            AD_PROPERTY_DESCRIPTION,
            AD_PROPERTY_MEMBEROF,
            AD_PROPERTY_MEMBER,
            "useraccountcontrol",
            "lastlogontimestamp"};

        /// <summary>
        /// Lazily cached so later reads do not hit Environment again.
        /// </summary>
        public static string ThisPCMachineName
        {
            get
            {
                if (s_thisPCMachineName == null)
                {
                    s_thisPCMachineName = Environment.MachineName;
                }
                return s_thisPCMachineName;
            }
        }

        public static string ThisPCDomainName
        {
            get
            {
                if (s_thisPCDomainName == null)
                {
                    s_thisPCDomainName = Environment.UserDomainName;
                }
                return s_thisPCDomainName;
            }
        }

        /// <summary>
        /// Values of the samaccounttype attribute, matched exactly by GetSamAccountTypeString and
        /// used as filter values by GetADCondition.
        /// </summary>
        private const int SAM_DOMAIN_OBJECT = 0x0;
        private const int SAM_GROUP_OBJECT = 0x10000000;
        private const int SAM_NON_SECURITY_GROUP_OBJECT = 0x10000001;
        private const int SAM_ALIAS_OBJECT = 0x20000000;
        private const int SAM_NON_SECURITY_ALIAS_OBJECT = 0x20000001;
        private const int SAM_USER_OBJECT = 0x30000000;
        private const int SAM_MACHINE_ACCOUNT = 0x30000001;
        private const int SAM_TRUST_ACCOUNT = 0x30000002;
        private const int SAM_APP_BASIC_GROUP = 0x40000000;
        private const int SAM_APP_QUERY_GROUP = 0x40000001;
        /// <summary>
        /// groupType bit flags; GetGroupTypeString matches whole combinations of them, not single
        /// bits.
        /// </summary>
        private const uint ADS_GROUP_TYPE_BUILTIN_LOCAL_GROUP = 0x00000001;
        private const uint ADS_GROUP_TYPE_GLOBAL_GROUP        = 0x00000002;
        private const uint ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP  = 0x00000004;
        private const uint ADS_GROUP_TYPE_UNIVERSAL_GROUP     = 0x00000008;
        private const uint ADS_GROUP_TYPE_SECURITY_ENABLED    = 0x80000000;

        /// <summary>
        /// Maps an exact samaccounttype value to a label; any value not listed, including
        /// combinations, gives an empty string.
        /// </summary>
        private static string GetSamAccountTypeString(int nSamaccounttype)
        {
            switch (nSamaccounttype)
            {
                case SAM_DOMAIN_OBJECT:
                    return "Domain";
                case SAM_GROUP_OBJECT:
                    return "Group";
                case SAM_NON_SECURITY_GROUP_OBJECT:
                    return "Non Security Group";
                case SAM_ALIAS_OBJECT:
                    return "Alias";
                case SAM_NON_SECURITY_ALIAS_OBJECT:
                    return "Non Security Alias";
                case SAM_USER_OBJECT:
                    return "User";
                case SAM_MACHINE_ACCOUNT:
                    return "Machine Account";
                case SAM_TRUST_ACCOUNT:
                    return "Trust Account";
                case SAM_APP_BASIC_GROUP:
                    return "App Basic Group";
                case SAM_APP_QUERY_GROUP:
                    return "App Query Group";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The signed groupType is reinterpreted as uint so the security-enabled high bit can
        /// match; e.g. -2147483646 becomes 0x80000002 = SECURITY_ENABLED|GLOBAL and yields "Global
        /// Security Group". Any extra or unlisted bit makes the value fall through to "Other".
        /// </summary>
        private static string GetGroupTypeString(int nGroupType)
        {
            // ADのみ

            switch ((uint)nGroupType)
            {
                // ローカル グループ
                case ADS_GROUP_TYPE_SECURITY_ENABLED | ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP: return "Domain Local Security Group";
                case ADS_GROUP_TYPE_SECURITY_ENABLED | ADS_GROUP_TYPE_BUILTIN_LOCAL_GROUP | ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP: return "Domain Local BuiltIn Security Group";
                case ADS_GROUP_TYPE_DOMAIN_LOCAL_GROUP: return "Domain Local Distribution Group";
                // グローバル グループ //ドメイン全体
                case ADS_GROUP_TYPE_SECURITY_ENABLED | ADS_GROUP_TYPE_GLOBAL_GROUP: return "Global Security Group";
                case ADS_GROUP_TYPE_GLOBAL_GROUP: return "Global Distribution Group";
                // ユニバーサル グループ //フォレスト全体
                case ADS_GROUP_TYPE_SECURITY_ENABLED | ADS_GROUP_TYPE_UNIVERSAL_GROUP: return "Universal Security Group";
                case ADS_GROUP_TYPE_UNIVERSAL_GROUP: return "Universal Distribution Group";
                default: return "Other";
            }
        }

        /// <summary>
        /// groupType 0 leaves only the SAM label, e.g. (0x10000000, 0) gives "Group", while
        /// (0x10000000, 0x80000002) gives "Group (Global Security Group)"; an unknown SAM type with
        /// a nonzero group type gives " (…)" with an empty head.
        /// </summary>
        public static string GetSamAccountTypeAndGroupTypeString(int nSamaccounttype, int nGroupType)
        {
            string strMain = GetSamAccountTypeString(nSamaccounttype);

            if (nGroupType != 0)
            {
                strMain = strMain + " (" + GetGroupTypeString(nGroupType) + ")";
            }

            return strMain;
        }

        /// <summary>
        /// Builds an LDAP filter over the selected samaccounttype values; one choice gives a bare
        /// term such as "(samaccounttype=805306368)". Group plus User gives
        /// "(|(samaccounttype=268435456)(samaccounttype=805306368))". Choosing none throws, because
        /// an empty filter could not be wrapped.
        /// </summary>
        internal static string GetADCondition(bool IsContainGroup, bool IsContainAlias, bool IsContainUser, bool IsContainComputer)
        {
            int nCount = 0;
            string str条件 = "";

            if (IsContainGroup)
            {
                nCount++;
                str条件 = str条件 + "(samaccounttype=" + SAM_GROUP_OBJECT.ToString() + ")";
            }
            if (IsContainAlias)
            {
                nCount++;
                str条件 = str条件 + "(samaccounttype=" + SAM_ALIAS_OBJECT.ToString() + ")";
            }
            if (IsContainUser)
            {
                nCount++;
                str条件 = str条件 + "(samaccounttype=" + SAM_USER_OBJECT.ToString() + ")";
            }
            if (IsContainComputer)
            {
                nCount++;
                str条件 = str条件 + "(samaccounttype=" + SAM_MACHINE_ACCOUNT.ToString() + ")";
            }
            if (nCount == 0)
            {
                throw new Exception("Error; GetADCondition_Group_Alias_User_Machine; nCount=0");
            }
            else if (nCount >= 2)
            {
                str条件 = "(|" + str条件 + ")";
            }
            return str条件;
        }


        // このPCのドメインのLDAPパス
        public static string GetThisPCLdapPath()
        {
            return GetLdapPath("", "");
        }

        // ADのドメインを選択するドメインDN,DCを作る
        public static string GetLdapPathForAccount(string longNameFixed, string filterOU)
        {
            return GetLdapPath(GetDnsDomainName(longNameFixed), filterOU);
        }
        public static string GetLdapPath(string dnsDomainName, string filterOU)
        {
            string strDNDC = "";
            try
            {
                // The DC= form is cached per DNS domain name, including "" for this PC's own
                // domain, so RootDSE or string conversion runs once per domain until
                // SetLdapCredentials clears the table.
                bool bKey;
                lock (s_lock)
                {
                    bKey = s_dnDcFromDnsDomainName.ContainsKey(dnsDomainName);
                    if (bKey)
                    {
                        strDNDC = (string)s_dnDcFromDnsDomainName[dnsDomainName];
                    }
                }
                if (bKey == false)
                {
                    // An empty domain name means this PC's domain, whose naming context comes from
                    // RootDSE rather than from converting a name.
                    if (dnsDomainName == "")
                    {
                        strDNDC = GetThisPCRootDse();
                    }
                    else
                    {
                        strDNDC = ConvertDnsDomainNameToDnDc(dnsDomainName);
                    }
                    lock (s_lock)
                    {
                        s_dnDcFromDnsDomainName[dnsDomainName] = strDNDC;
                    }
                }
            }
            catch (Exception e)
            {
                FADLog.Error("", e);
                throw;
            }
            if (filterOU == "")
            {
                return (LDAP_PREFIX + strDNDC);
            }
            else
            {
                string[] strOU = filterOU.Split('/');
                string strOU2 = "";
                for (int iForward = strOU.Length - 1; iForward >= 0; iForward--)
                {
                    if (strOU[iForward].Trim() != "")
                    {
                        strOU2 = strOU2 + OUEQ + strOU[iForward] + ",";
                    }
                }
                return (LDAP_PREFIX + strOU2 + strDNDC);
            }
        }

        /// <summary>
        /// Each dot-separated label becomes one DC= component in order, e.g. "corp.example.com"
        /// gives "DC=corp,DC=example,DC=com".
        /// </summary>
        private static string ConvertDnsDomainNameToDnDc(string dnsDomainName)
        {
            string strDC = "";
            string[] strArray = dnsDomainName.Split('.');
            foreach (string str in strArray)
            {
                if (strDC == "")
                {
                    strDC = strDC + DCEQ + str;
                }
                else
                {
                    strDC = strDC + "," + DCEQ + str;
                }
            }
            return strDC;
        }

        // LDAPパスの DC= 部分から DNSドメイン名を作る
        internal static string ConvertDnDcToDnsDomainName(string ldapPath)
        {
            string strKey;
            // 
            int index = ldapPath.IndexOf(DCEQ);
            if (0 <= index)
            {
                strKey = ldapPath.Substring(index); //LDAP://CN=hoge,OU=fuga,DC=example,DC=com 
            }
            else
            {
                strKey = ldapPath;
            }
            string strDnsDomainName = "";
            string[] strArray = strKey.Split(',');
            foreach (string str in strArray)
            {
                if (str.StartsWith(DCEQ))
                {
                    if (strDnsDomainName == "")
                    {
                        strDnsDomainName = strDnsDomainName + str.Substring(DCEQ.Length);
                    }
                    else
                    {
                        strDnsDomainName = strDnsDomainName + "." + str.Substring(DCEQ.Length);
                    }
                }
            }
            return strDnsDomainName;
        }

        private static string GetThisPCRootDse()
        {
            try
            {
                using (DirectoryEntry deRootDSE = new DirectoryEntry(LDAP_PREFIX + "RootDSE"))
                {
                    return deRootDSE.Properties["defaultNamingContext"][0] as string;
                }
            }
            catch (Exception e)
            {
                FADLog.Error("", e);
                throw;
            }
        }

        // GetDnsDomainNameは名前解決
        public static string GetDnsDomainName(string longNameFixed)
        {
            try
            {
                // Only the part before the first backslash is resolved; a name without a backslash
                // is used whole as the server or domain name.
                string serverNameFromLongName = longNameFixed.Split('\\')[0];

                lock (s_lock)
                {
                    if (s_dnsDomainNameFromNetBios.ContainsKey(serverNameFromLongName))
                    {
                        return (string)s_dnsDomainNameFromNetBios[serverNameFromLongName];
                    }
                }

                // Whatever NetServers returns is cached under the NetBIOS name, so the lookup
                // happens once per name until SetLdapCredentials clears the table.
                string dnsDomainName = NetServers.GetDnsDomainName(serverNameFromLongName);

                lock (s_lock)
                {
                    s_dnsDomainNameFromNetBios[serverNameFromLongName] = dnsDomainName;
                }

                return dnsDomainName;
            }
            catch (Exception e)
            {
                FADLog.Error("", e);
                throw;
            }
        }

        //=====Winnt===========================

        // サーバー名をWinNT名前解決、WinNTRoot作成
        public static string GetWinNTRoot(string serverNameOriginal)
        {
            try
            {
                string strWinNTRoot;
                lock (s_lock)
                {
                    // A cached root is returned at once; only successful roots are cached here,
                    // while failures are tracked separately in s_winNTRootFailed.
                    if (s_winNTRoot.ContainsKey(serverNameOriginal))
                    {
                        return s_winNTRoot[serverNameOriginal].ToString();
                    }
                }
                strWinNTRoot = null;
                {
                    IPHostEntry hostEntry;

#pragma warning disable SYSLIB0014, CA1416
                    // Name resolution runs before the failure check, so a server that cannot be
                    // resolved throws from Dns.GetHostEntry on every call, and the exception is
                    // logged and rethrown by the catch below.
                    hostEntry = Dns.GetHostEntry(serverNameOriginal);
#pragma warning restore SYSLIB0014, CA1416

                    if (hostEntry.AddressList.Length == 0)
                    {
                        throw new Exception("GetWinNT_RootLOCAL; IP address was zero during  conversion from NetBios name. ; NetBIOS Name =" + serverNameOriginal);
                    }
                }
                // A server that already failed enumeration skips the WinNT bind and reaches the
                // throw below with strWinNTRoot still null.
                bool isExist;
                lock (s_lock)
                {
                    isExist = s_winNTRootFailed.ContainsKey(serverNameOriginal);
                }
                if (isExist == false)
                {
#pragma warning disable CA1416
                    // The root path is taken from the parent of the computer object's first child,
                    // and the loop stops after that one child; a computer with no children leaves
                    // the root null.
                    using (DirectoryEntry directoryEntry = new DirectoryEntry("WinNT://" + serverNameOriginal + ",Computer"))
                    {
                        foreach (DirectoryEntry child in directoryEntry.Children)
                        {
                            strWinNTRoot = child.Parent.Path;
                            child.Dispose();
                            break;
                        }
                    }
#pragma warning restore CA1416
                }

                // A null root is remembered as a failure before throwing, so later calls for the
                // same server skip the WinNT bind.
                if (strWinNTRoot == null)
                {
                    lock (s_lock)
                    {
                        s_winNTRootFailed[serverNameOriginal] = "";
                    }
                    throw new Exception("'Static_WinNTRootLOCAL' could not be created.");
                }
                else
                {
                    lock (s_lock)
                    {
                        s_winNTRoot[serverNameOriginal] = strWinNTRoot;
                    }
                }
                return strWinNTRoot;
            }
            catch (Exception e)
            {
                FADLog.Error("", e);
                throw;
            }
        }

        /// <summary>
        /// Returns a matching WinNT entry or null. Domain controllers are skipped, because their
        /// accounts are searched through LDAP, unless the SID-or-loop mode is forced. A name
        /// starting with the SID prefix "S-1-5-21-" switches the mode to SearchSID, which builds a
        /// direct path like SearchDirect.
        /// </summary>
        public static DirectoryEntry FindOneWinNT(WinNTFind find, string serverNameOriginal, string samAccountName, bool IsSearchByAccountName)
        {
            if (find != WinNTFind.SearchSID_Or_Loop_Compare_UpperCase)
            {
                if (NetServers.IsDomainController(serverNameOriginal))
                {
                    return null;
                }
                else if (samAccountName.StartsWith("S-1-5-21-"))
                {
                    find = WinNTFind.SearchSID;
                }
            }
            // Both loop modes enumerate the machine root and return the first case-insensitive
            // match; with no match the method returns null after the using block.
            if (find == WinNTFind.SearchLoop_Compare_UpperCase || find == WinNTFind.SearchSID_Or_Loop_Compare_UpperCase)
            {
#pragma warning disable CA1416
                using (DirectoryEntry dir = new DirectoryEntry(GetWinNTRoot(serverNameOriginal)))
                {
                    // Little added work to filter schemas
                    dir.Children.SchemaFilter.Add("Group");
                    dir.Children.SchemaFilter.Add("User");
                    // Children are limited to Group and User schema objects by the filters added
                    // just above, so computers and other objects are never compared.
                    foreach (DirectoryEntry item in dir.Children)
                    {
                        if (find == WinNTFind.SearchLoop_Compare_UpperCase)
                        {
                            if (IsSearchByAccountName)
                            {
                                if (string.Compare(item.Name, samAccountName, true) == 0)
                                {
                                    return item;
                                }
                            }
                            else
                            {
                                // When matching on the full name, an entry without a fullname
                                // value compares as "", so it only matches an empty search text.
                                if (string.Compare(item.Properties["fullname"].Value?.ToString() ?? "", samAccountName, true) == 0)
                                {
                                    return item;
                                }
                            }
                        }
                        else
                        {
                            //SearchSID_or_SearchLoop
                            if (item.Properties[NT_PROPERTY_OBJECTSID].Count > 0)
                            {
                                // Compares the string form that AccountName.GetIdentityReference
                                // returns for the objectSid bytes; entries without objectSid are
                                // skipped.
                                if (string.Compare(AccountName.GetIdentityReference((byte[])(item.Properties[NT_PROPERTY_OBJECTSID][0])).ToString(), samAccountName, true) == 0)
                                {
                                    return item;
                                }
                            }
                        }
                    }
                } //using
#pragma warning restore CA1416
                return null;
            }
            else //SearchDirect
            {
#pragma warning disable CA1416
                // Builds the entry path as the cached machine root plus "/" plus the name, without
                // enumerating; a missing account surfaces only when the caller reads the entry.
                return new DirectoryEntry(GetWinNTRoot(serverNameOriginal) + "/" + samAccountName);
#pragma warning restore CA1416
            }
        }

        // AD認証情報を引き渡す
        public static void SetLdapCredentials(List<LdapCredential> credentials)
        {
            try
            {
                // Every derived cache, failure record and remembered authentication order is
                // dropped before the new credentials are stored, because each may have been
                // computed under the old ones.
                lock (s_lock)
                {
                    s_dnDcFromDnsDomainName.Clear();
                    s_dnsDomainNameFromNetBios.Clear();
                    s_ldapCredentials.Clear();
                }
                ClearFailedLdapOnly();
                // 資格情報が置き換わったので、記憶している認証順と失効記録も捨てる
                s_authOrder.Clear();
                lock (s_staleCredentialPrefixes)
                {
                    s_staleCredentialPrefixes.Clear();
                }
                lock (s_propertyByDNLock)
                {
                    s_propertyByDN.Clear();
                }
                lock (s_propertyByAccountLock)
                {
                    s_propertyByAccount.Clear();
                }
                foreach (LdapCredential credential in credentials)
                {
                    if (credential.DnsDomainName != "")
                    {
                        lock (s_lock)
                        {
                            // Domains are compared lower-cased, so for duplicate entries only the
                            // first for each domain is kept; entries with an empty domain name are
                            // skipped.
                            if (s_ldapCredentials.ContainsKey(credential.DnsDomainName.ToLower()) == false)
                            {
                                LdapCredential item;
                                item.DnsDomainName = credential.DnsDomainName.ToLower();
                                item.UserName = credential.UserName;
                                item.Password = credential.Password;
                                s_ldapCredentials[credential.DnsDomainName.ToLower()] = item;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                FADLog.Error("", e);
                throw;
            }
        }

        /// <summary>
        /// Lower-cases the requested domain to match how SetLdapCredentials stored it; an absent or
        /// null entry returns false with a default credential.
        /// </summary>
        internal static bool TryGetLdapCredential(string dnsDomainName, out LdapCredential credential)
        {
            lock (s_lock)
            {
                credential = default(LdapCredential);
                if (s_ldapCredentials.ContainsKey(dnsDomainName.ToLower()) == false)
                {
                    return false;
                }
                object? value = s_ldapCredentials[dnsDomainName.ToLower()];
                if (value == null)
                {
                    return false;
                }
                credential = (LdapCredential)value;
                return true;
            }
        }

        /// <summary>
        /// The same static array instance is returned on each call, so callers share it.
        /// </summary>
        public static string[] GetLdapProperties(AccountPropertyLoad load)
        {
            switch (load)
            {
                case AccountPropertyLoad.Group_SID:
                    {
                        return s_propertiesGroup_SID;
                    }
                case AccountPropertyLoad.Group_SID_Description:
                    {
                        return s_propertiesGroup_SID_Description;
                    }
                case AccountPropertyLoad.Group_SID_Description_Member:
                    {
                        return s_propertiesGroup_SID_Description_Member;
                    }
                default:
                    throw new Exception("Unexpected error.");
            }
        }

        // Ldap検索	ドメインコントローラーからnameで検索
        public static SearchResult FindOneLdapByAccount(string ldapPath, LdapLoad load, string samAccountName, string[] propertiesToLoad)
        {
            return FindOneLdapByAccount(ldapPath, load, samAccountName, propertiesToLoad, true);
        }
        /// <summary>
        /// The five-argument form lets callers match on something other than the account name; the
        /// four-argument form above passes true to match by account name.
        /// </summary>
        public static SearchResult FindOneLdapByAccount(string ldapPath, LdapLoad load, string samAccountName, string[] propertiesToLoad, bool IsSearchByAccountName)
        {
            return FindOneOrdered(ldapPath, searcher =>
            {
                SetPropertiesToLoad(searcher, load, propertiesToLoad);
                searcher.SetFilterAccount(true, samAccountName, IsSearchByAccountName);
            });
        }

        private static SearchResult FindOneLdapByDN(LdapLoad load, string dn, string[] propertiesToLoad)
        {
            return FindOneOrdered(LDAP_PREFIX + dn, searcher => SetPropertiesToLoad(searcher, load, propertiesToLoad));
        }

        // LDAP探索を資格情報→統合認証の順（LdapAuthOrder）で行う共通経路。
        // 初めて使った経路はログに残す。
        private static SearchResult FindOneOrdered(string ldapPath, Action<LdapSearcher> setup)
        {
            // Credentials are keyed by DNS domain, so the domain is derived from the path's DC=
            // part before choosing how to authenticate.
            string dnsDomainName = ConvertDnDcToDnsDomainName(ldapPath);
            bool hasCredential = TryGetLdapCredential(dnsDomainName, out LdapCredential credential);
            // LdapAuthOrder decides whether to try the registered credential, integrated
            // authentication or both, and in what order; the callback builds a fresh searcher for
            // each attempt and disposes it, and the path that produced the result comes back in
            // path.
            SearchResult? result = s_authOrder.Run<SearchResult?>(
                ldapPath, dnsDomainName, hasCredential,
                auth =>
                {
                    using (LdapSearcher searcher = auth == LdapAuth.Registered
                        ? new LdapSearcher(ldapPath, credential.UserName, credential.Password, true)
                        : LdapSearcher.Integrated(ldapPath))
                    {
                        setup(searcher);
                        return searcher.FindOne();
                    }
                }, out LdapAuth path);
            // A line is logged only when FirstUseLogLine returns one, so each domain's
            // authentication path is reported once rather than on every search.
            string? log = s_authOrder.FirstUseLogLine(dnsDomainName, path);
            if (log != null)
            {
                FADLog.Summary(log);
            }
            // The result may be null when nothing matched; callers such as GetPropertyByAccount
            // check for that.
            return result!;
        }

        /// <summary>
        /// Enforces that the load mode and the property array agree: All and NotUsed require null,
        /// UserDefine requires an array, and a mismatch throws; an unrecognized mode leaves the
        /// searcher untouched.
        /// </summary>
        private static void SetPropertiesToLoad(LdapSearcher searcher, LdapLoad load, string[] propertiesToLoad)
        {
            switch (load)
            {
                case LdapLoad.SetPropertiesToLoad_All:
                    if (propertiesToLoad != null)
                    {
                        throw new Exception("Error; FindOne_AtLDAPRootDSESetPropertiesToLoad_All, but value is set.");
                    }
                    searcher.SetPropertiesToLoad_All();
                    break;
                case LdapLoad.SetLDAPPropertiesToLoad_UserDefine:
                    if (propertiesToLoad == null)
                    {
                        throw new Exception("Error; FindOne_AtLDAPRootDSESetLDAPPropertiesToLoad_UserDefine, but value is Null.");
                    }
                    searcher.SetPropertiesToLoad(propertiesToLoad);
                    break;
                case LdapLoad.SetLDAPPropertiesToLoad_NotUsed:
                    if (propertiesToLoad != null)
                    {
                        throw new Exception("Error; FindOne_AtLDAPRootDSESetLDAPPropertiesToLoad_NotUsed, but value is set.");
                    }
                    searcher.SetPropertiesToLoad_NotUsed();
                    break;
                default:
                    break;
            }
        }

        // 失敗したLDAPパスの記録をクリア
        public static void ClearFailedLdap()
        {
            ClearFailedLdapOnly();
        }
        /// <summary>
        /// Also resets the integrated-authentication failures remembered by s_authOrder, so paths
        /// that failed before are tried again on the next lookup.
        /// </summary>
        private static void ClearFailedLdapOnly()
        {
            lock (s_failedLdapPath)
            {
                s_failedLdapPath.Clear();
            }
            s_authOrder.ClearIntegratedFailed();
        }

        // CN指定とNTAccountProperty
        public static AccountProperty GetPropertyByDN(AccountPropertyLoad load, string dn)
        {
            // Because the object is created before the search, an empty AccountProperty comes back
            // when nothing is found or the search throws; errors are logged here and not rethrown.
            AccountProperty xxx = null;
            try
            {
                xxx = new AccountProperty();
                SearchResult searchResult = FindOneLdapByDN(LdapLoad.SetLDAPPropertiesToLoad_UserDefine, dn, GetLdapProperties(load));
                if (searchResult != null)
                {
                    xxx = new AccountProperty();
                    xxx.SetAD(searchResult);
                }
            }
            catch (Exception e)
            {
                FADLog.Error("Error = Could not serch. (GetNTAccountPropertyByCN)", e);
            }
            return xxx;
        }

        //ドメイン単位でADは検索する
        public static AccountProperty GetPropertyByAccount(AccountPropertyLoad load, string longNameFixed, string serverNameFileRoot)
        {
            // Returns null when the search finds nothing, the domain path failed before, a WinNT
            // lookup returns null, or an exception occurs; exceptions are logged and swallowed.
            AccountProperty xxx = null;
            string strLDAP検索用ドメインDNDC = "";
            AccountName accountName = null;
            try
            {
                accountName = AccountName.FromFixed(longNameFixed, serverNameFileRoot);
                switch (accountName.Type)
                {
                    case AccountNameType.SEARCH_AD_ThisPCDomain:
                    case AccountNameType.SEARCH_AD_NotThisPCDomain:
                        string[] strADの取得プロパティ = GetLdapProperties(load);
                        strLDAP検索用ドメインDNDC = GetLdapPathForAccount(longNameFixed, "");
                        // A domain path that failed with a COM error is skipped until
                        // ClearFailedLdap or SetLdapCredentials; this break leaves the switch, so
                        // the method returns null without searching.
                        lock (s_failedLdapPath)
                        {
                            if (s_failedLdapPath.Contains(strLDAP検索用ドメインDNDC))
                            {
                                break;
                            }
                        }
                        SearchResult searchResult = FindOneLdapByAccount(strLDAP検索用ドメインDNDC, LdapLoad.SetLDAPPropertiesToLoad_UserDefine, accountName.SamAccountName, strADの取得プロパティ);

                        if (searchResult == null)
                        {
                            FADLog.Error("", new Exception("CaD_DirectoryGetNTAccountProperty.GetNTAccountProperty; 検索結果がありませんでした。 ;TypeCaD_NTAccountProperty=" + load + "; strNTAccount_LongName_Fixed=" + longNameFixed));
                        }
                        else
                        {
                            xxx = new AccountProperty();
                            xxx.SetAD(searchResult);
                        }
                        break;
                    case AccountNameType.SEARCH_WINNT_ThisPC:
                    case AccountNameType.SEARCH_WINNT_NotThisPC:
                        {
                            // Here the account's prefix is treated as the machine name and the
                            // lookup goes through the WinNT provider, not LDAP.
                            DirectoryEntry directoryEntry = FindOneWinNT(WinNTFind.SearchDirect, accountName.Prefix, accountName.SamAccountName, true);
                            if (directoryEntry != null)
                            {
                                xxx = new AccountProperty();
                                xxx.SetNT(directoryEntry, accountName.Prefix);
                            }
                        }
                        break;

                    // These names are filled from the parsed name alone, with no directory query.
                    case AccountNameType.BUILTIN:
                    case AccountNameType.NTAUTHORITY:
                    case AccountNameType.NTSERVICE:
                    case AccountNameType.WELLKNOWN:
                    case AccountNameType.UNKNOWN:
                    case AccountNameType.APPPKGAUTHORITY:
                        xxx = new AccountProperty();
                        xxx.SetWellKnown(accountName);
                        break;
                }
            }
            catch (Exception e)
            {
                FADLog.Error("Error = Could not search (GetNTAccountPropertyByNTAccount);strLDAP_DN_DC=" + strLDAP検索用ドメインDNDC + ";strNTAccount_LongName_Fixed=" + longNameFixed + "; strServerName_FileRoot=" + serverNameFileRoot, e);
                // Only COM errors from an actual LDAP path mark that path as failed; other
                // exceptions leave it eligible for the next call.
                if (strLDAP検索用ドメインDNDC != "" && e is System.Runtime.InteropServices.COMException)
                {
                    lock (s_failedLdapPath)
                    {
                        s_failedLdapPath.Add(strLDAP検索用ドメインDNDC);
                    }
                    // A credential error also records the account's NetBIOS prefix as stale,
                    // provided the auth order already considers that DNS domain stale.
                    if (accountName != null && LdapAuthOrder.IsCredentialError(e))
                    {
                        MarkStaleCredential(ConvertDnDcToDnsDomainName(strLDAP検索用ドメインDNDC), accountName.Prefix);
                    }
                }
            }
            return xxx;
        }

        // 検索キャッシュ
        // CN指定とNTAccountProperty
        public static AccountProperty GetPropertyByDNCached(string dn)
        {
            // The lock is held across the LDAP search, so concurrent callers wait rather than
            // query the same DN twice; entries always use the Group_SID property set.
            lock (s_propertyByDNLock)
            {
                if (s_propertyByDN.ContainsKey(dn))
                {
                    return (AccountProperty)s_propertyByDN[dn];
                }
                else
                {
                    AccountProperty accountProperty = GetPropertyByDN(AccountPropertyLoad.Group_SID, dn);
                    s_propertyByDN[dn] = accountProperty;
                    return accountProperty;
                }
            }
        }

        // 検索キャッシュ
        public static AccountProperty GetPropertyByAccountCached(string longNameFixed, string serverNameFileRoot)
        {
            // The key joins the account name and the file root server, and results are cached even
            // when null, so a failed lookup is not retried until SetLdapCredentials clears the
            // cache.
            lock (s_propertyByAccountLock)
            {
                string key = longNameFixed + serverNameFileRoot;
                if (s_propertyByAccount.ContainsKey(key))
                {
                    return (AccountProperty)s_propertyByAccount[key];
                }
                else
                {
                    AccountProperty value = GetPropertyByAccount(AccountPropertyLoad.Group_SID, longNameFixed, serverNameFileRoot);
                    s_propertyByAccount[key] = value;
                    return value;
                }
            }
        }
    }
}
