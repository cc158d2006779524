/*
 * Holds an account name split into prefix and account, and classifies it by prefix into built-in,
 * well-known, this PC, file server or AD domain kinds. Instances come from a fixed
 * "prefix\account" text, from separate parts or from an AD search result. Static helpers turn
 * names read from ACLs into output names, replacing BUILTIN with the file server, and find SIDs
 * for accounts. The OS's local spellings of the built-in domains are read lazily by translating
 * known SIDs and cached in static fields, and every prefix comparison accepts either the English
 * or the local spelling.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// アカウント名（"プレフィックス\アカウント"）と、その種類
    /// </summary>
    internal sealed class AccountName
    {
        private const string BUILTIN = "BUILTIN";
        private const string NT_AUTHORITY = "NT AUTHORITY";
        private const string NT_SERVICE = "NT SERVICE";
        private const string APP_PACKAGE_AUTHORITY = "APPLICATION PACKAGE AUTHORITY";
        /// <summary>
        /// IsBuiltinSid tests SID text against this prefix.
        /// </summary>
        private const string BUILTIN_SID_PREFIX = "S-1-5-32-";

        /// <summary>
        /// Well-known accounts: name, prefix (the English spelling of the built-in domain, "" for
        /// none) and SID.
        /// </summary>
        private static readonly string[,] s_wellKnown =
        {
            { "Everyone", "", "S-1-1-0" },
            { "CREATOR OWNER", "", "S-1-3-0" },
            { "CREATOR GROUP", "", "S-1-3-1" },
            { "OWNER RIGHTS", "", "S-1-3-4" },
            { "LOCAL", "", "S-1-2-0" },
            { "SYSTEM", NT_AUTHORITY, "S-1-5-18" },
            { "LOCAL SERVICE", NT_AUTHORITY, "S-1-5-19" },
            { "NETWORK SERVICE", NT_AUTHORITY, "S-1-5-20" },
            { "Authenticated Users", NT_AUTHORITY, "S-1-5-11" },
            { "INTERACTIVE", NT_AUTHORITY, "S-1-5-4" },
            { "NETWORK", NT_AUTHORITY, "S-1-5-2" },
            { "BATCH", NT_AUTHORITY, "S-1-5-3" },
            { "SERVICE", NT_AUTHORITY, "S-1-5-6" },
            { "ANONYMOUS LOGON", NT_AUTHORITY, "S-1-5-7" },
            { "SELF", NT_AUTHORITY, "S-1-5-10" },
            { "TrustedInstaller", NT_SERVICE, "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" },
            { "ALL APPLICATION PACKAGES", APP_PACKAGE_AUTHORITY, "S-1-15-2-1" },
            { "ALL RESTRICTED APPLICATION PACKAGES", APP_PACKAGE_AUTHORITY, "S-1-15-2-2" },
            { "Administrators", BUILTIN, "S-1-5-32-544" },
            { "Users", BUILTIN, "S-1-5-32-545" },
            { "Guests", BUILTIN, "S-1-5-32-546" },
            { "Power Users", BUILTIN, "S-1-5-32-547" },
            { "Backup Operators", BUILTIN, "S-1-5-32-551" },
            { "Remote Desktop Users", BUILTIN, "S-1-5-32-555" },
        };

        /// <summary>
        /// Filled on first use of WellKnownPrefixes from s_wellKnown.
        /// </summary>
        private static Dictionary<string, string> s_wellKnownPrefixes;
        /// <summary>
        /// The local spellings, null until first read; LocalDomainOf never returns null, so each is
        /// computed only once.
        /// </summary>
        private static string s_localBuiltin;
        private static string s_localNtAuthority;
        private static string s_localNtService;
        private static string s_localAppPackageAuthority;

        /// <summary>
        /// Set only by the constructor, from TypeOf or, in FromSearchResult, from a comparison with
        /// this PC's domain.
        /// </summary>
        public AccountNameType Type { get; private set; }
        public string Prefix { get; private set; }
        public string SamAccountName { get; private set; }
        /// <summary>
        /// The sam account type and group type text of an AD account ("User", "Group (Global
        /// Security Group)"); "" for the others.
        /// </summary>
        public string GroupOrUserNameForAD { get; private set; }

        /// <summary>
        /// GroupOrUserNameForAD starts as ""; only FromSearchResult sets it.
        /// </summary>
        private AccountName(string strPrefix, string strSamAccountName, AccountNameType type)
        {
            Prefix = strPrefix;
            SamAccountName = strSamAccountName;
            Type = type;
            GroupOrUserNameForAD = "";
        }

        /// <summary>"プレフィックス\アカウント"。プレフィックスがなければアカウントだけ</summary>
        public string LongNameFixed
        {
            // For example "" and "Everyone" give "Everyone", and "BUILTIN" and "Users" give
            // "BUILTIN\Users".
            get { return Prefix == "" ? SamAccountName : Prefix + "\\" + SamAccountName; }
        }

        /// <summary>
        /// The kind of account in the names of the Windows SID types ("Alias", "WellKnownGroup",
        /// "Unknown"), shown for the accounts that are not read from AD or WinNT.
        /// </summary>
        public string ObjectClass
        {
            get
            {
                // The kinds for this PC, the file server and AD domains give "".
                switch (Type)
                {
                    case AccountNameType.BUILTIN:
                        return "Alias";
                    case AccountNameType.NTAUTHORITY:
                    case AccountNameType.NTSERVICE:
                    case AccountNameType.WELLKNOWN:
                    case AccountNameType.APPPKGAUTHORITY:
                        return "WellKnownGroup";
                    case AccountNameType.UNKNOWN:
                        return "Unknown";
                    default:
                        return "";
                }
            }
        }

        /// <summary>既知のアカウント名 -> プレフィックス（英語表記。ドメイン部のないものは ""）</summary>
        public static Dictionary<string, string> WellKnownPrefixes
        {
            get
            {
                if (s_wellKnownPrefixes == null)
                {
                    var prefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < s_wellKnown.GetLength(0); i++)
                    {
                        // For example "SYSTEM" maps to "NT AUTHORITY" and "Everyone" to "".
                        prefixes[s_wellKnown[i, 0]] = s_wellKnown[i, 1];
                    }
                    s_wellKnownPrefixes = prefixes;
                }
                return s_wellKnownPrefixes;
            }
        }

        /// <summary>この OS での BUILTIN の表記</summary>
        public static string LocalBuiltin
        {
            // Translating the SID for the BUILTIN Users group tells which spelling this OS uses
            // for BUILTIN.
            get { return s_localBuiltin ?? (s_localBuiltin = LocalDomainOf("S-1-5-32-545", BUILTIN)); }
        }

        public static string LocalNtAuthority
        {
            get { return s_localNtAuthority ?? (s_localNtAuthority = LocalDomainOf("S-1-5-18", NT_AUTHORITY)); }
        }

        public static string LocalNtService
        {
            get { return s_localNtService ?? (s_localNtService = LocalDomainOf("S-1-5-80-0", NT_SERVICE)); }
        }

        public static string LocalAppPackageAuthority
        {
            get { return s_localAppPackageAuthority ?? (s_localAppPackageAuthority = LocalDomainOf("S-1-15-2-1", APP_PACKAGE_AUTHORITY)); }
        }

        /// <summary>
        /// The domain part of the name this OS gives the SID, or the English spelling when the SID
        /// does not translate.
        /// </summary>
        private static string LocalDomainOf(string strSid, string strDefault)
        {
            try
            {
                // Translate throws when the SID has no name here; the catch below falls back to
                // the English spelling.
                string strName = new SecurityIdentifier(strSid).Translate(typeof(NTAccount)).Value;
                int n = strName.IndexOf('\\');
                // A name without a backslash, or one that starts with a backslash, also falls back
                // to the English spelling.
                return n > 0 ? strName.Substring(0, n) : strDefault;
            }
            catch (Exception)
            {
                return strDefault;
            }
        }

        private static bool IsOneOf(string strPrefix, string strEnglish, string strLocal)
        {
            // The comparison ignores case, so either "BUILTIN" or the OS's local spelling of that
            // prefix counts as BUILTIN.
            return string.Equals(strPrefix, strEnglish, StringComparison.OrdinalIgnoreCase)
                || string.Equals(strPrefix, strLocal, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Built-in domains first, then this PC, then the server of the files, then the domains.
        /// </summary>
        private static AccountNameType TypeOf(string strPrefix, string strSamAccountName, string strServerName_FileRoot)
        {
            // Without a prefix, only names whose table prefix is "" are WELLKNOWN: "Everyone" is
            // WELLKNOWN, but a bare "SYSTEM" (table prefix NT AUTHORITY) or any unlisted name is
            // UNKNOWN.
            if (strPrefix == "")
            {
                string strWellKnownPrefix;
                return WellKnownPrefixes.TryGetValue(strSamAccountName, out strWellKnownPrefix) && strWellKnownPrefix == ""
                    ? AccountNameType.WELLKNOWN
                    : AccountNameType.UNKNOWN;
            }
            // The order decides ties: the built-in domains win over a PC with the same name, this
            // PC wins over a file server of the same name, and any prefix left over is taken as an
            // AD domain other than this PC's.
            if (IsOneOf(strPrefix, BUILTIN, LocalBuiltin))
                return AccountNameType.BUILTIN;
            if (IsOneOf(strPrefix, NT_AUTHORITY, LocalNtAuthority))
                return AccountNameType.NTAUTHORITY;
            if (IsOneOf(strPrefix, NT_SERVICE, LocalNtService))
                return AccountNameType.NTSERVICE;
            if (IsOneOf(strPrefix, APP_PACKAGE_AUTHORITY, LocalAppPackageAuthority))
                return AccountNameType.APPPKGAUTHORITY;
            if (string.Equals(strPrefix, AccountDirectory.ThisPCMachineName, StringComparison.OrdinalIgnoreCase))
                return AccountNameType.SEARCH_WINNT_ThisPC;
            // An empty file server name never matches, so a prefix that names some other server
            // falls through to the domain checks.
            if (!string.IsNullOrEmpty(strServerName_FileRoot) && string.Equals(strPrefix, strServerName_FileRoot, StringComparison.OrdinalIgnoreCase))
                return AccountNameType.SEARCH_WINNT_NotThisPC;
            if (string.Equals(strPrefix, AccountDirectory.ThisPCDomainName, StringComparison.OrdinalIgnoreCase))
                return AccountNameType.SEARCH_AD_ThisPCDomain;
            return AccountNameType.SEARCH_AD_NotThisPCDomain;
        }

        /// <summary>
        /// "プレフィックス\アカウント" から。strServerName_FileRoot はファイルのあるサーバー
        /// </summary>
        public static AccountName FromFixed(string strNTAccount_LongName_Fixed, string strServerName_FileRoot)
        {
            // Split at the first backslash; a name without one has no prefix.
            int n = strNTAccount_LongName_Fixed.IndexOf('\\');
            // With no backslash, n is -1, so the prefix is "" and Substring(0) below keeps the
            // whole text; "DOM\a\b" splits at the first backslash into "DOM" and "a\b".
            string strPrefix = n < 0 ? "" : strNTAccount_LongName_Fixed.Substring(0, n);
            string strSamAccountName = strNTAccount_LongName_Fixed.Substring(n + 1);
            return new AccountName(strPrefix, strSamAccountName, TypeOf(strPrefix, strSamAccountName, strServerName_FileRoot));
        }

        public static AccountName FromParts(string strPrefix, string strSamAccountName)
        {
            // A null prefix counts as "", and the server is "", so SEARCH_WINNT_NotThisPC is never
            // chosen here.
            return new AccountName(strPrefix ?? "", strSamAccountName, TypeOf(strPrefix ?? "", strSamAccountName, ""));
        }

        /// <summary>
        /// AD の検索結果から。プレフィックスは SID から得たドメイン名（得られなければ DNS ドメイン名の先頭）
        /// </summary>
        public static AccountName FromSearchResult(SearchResult searchResult)
        {
            // A missing sAMAccountName gives "".
            string strSamAccountName = FirstText(searchResult, AccountDirectory.AD_PROPERTY_SAMACCOUNTNAME);
            string strPrefix = null;
            // The domain part comes from the name the OS gives the objectSid, which matches the
            // prefix used in ACLs.
            if (searchResult.Properties[AccountDirectory.AD_PROPERTY_OBJECTSID].Count > 0)
            {
                try
                {
                    string strName = GetIdentityReference((byte[])searchResult.Properties[AccountDirectory.AD_PROPERTY_OBJECTSID][0]).Translate(typeof(NTAccount)).Value;
                    int n = strName.IndexOf('\\');
                    // A translated name without a domain part leaves null and uses the fallback
                    // below.
                    strPrefix = n > 0 ? strName.Substring(0, n) : null;
                }
                catch (Exception)
                {
                    // The DNS domain name of the path is used below.
                }
            }
            if (strPrefix == null)
            {
                // Takes the first label of the DNS domain name that ConvertDnDcToDnsDomainName
                // gives for the path, in upper case; for sales.example.com this is "SALES".
                strPrefix = AccountDirectory.ConvertDnDcToDnsDomainName(searchResult.Path).Split('.')[0].ToUpperInvariant();
            }
            // A search result only ever gets one of the two AD kinds.
            AccountName name = new AccountName(strPrefix, strSamAccountName,
                string.Equals(strPrefix, AccountDirectory.ThisPCDomainName, StringComparison.OrdinalIgnoreCase)
                    ? AccountNameType.SEARCH_AD_ThisPCDomain
                    : AccountNameType.SEARCH_AD_NotThisPCDomain);
            // Properties that are missing are read as 0 before being turned into text.
            name.GroupOrUserNameForAD = AccountDirectory.GetSamAccountTypeAndGroupTypeString(
                FirstInt(searchResult, AccountDirectory.AD_PROPERTY_SAMACCOUNTTYPE),
                FirstInt(searchResult, AccountDirectory.AD_PROPERTY_GROUPTYPE));
            return name;
        }

        private static string FirstText(SearchResult searchResult, string strProperty)
        {
            // Only the first value of a multi-valued property is used.
            return searchResult.Properties[strProperty].Count > 0 ? Convert.ToString(searchResult.Properties[strProperty][0]) : "";
        }

        private static int FirstInt(SearchResult searchResult, string strProperty)
        {
            return searchResult.Properties[strProperty].Count > 0 ? Convert.ToInt32(searchResult.Properties[strProperty][0]) : 0;
        }

        /// <summary>バイナリの SID から</summary>
        public static IdentityReference GetIdentityReference(byte[] sid)
        {
            // The byte array must begin with the SID, since it is read from offset 0.
            return new SecurityIdentifier(sid, 0);
        }

        /// <summary>
        /// ACL から得た名前を出力用に直す。BUILTIN はファイルのあるサーバーの名前にする（"BUILTIN\Users" -> "FS01\Users"）
        /// </summary>
        public static string ToFixed(string strNTAccount_LongName_Original, string strServerName_Fixed, string strServerName_FileRoot)
        {
            // For example, "BUILTIN\Users" with no fixed server and file root "FS01" becomes
            // "FS01\Users"; a fixed server name takes precedence over the file root, and with both
            // empty the name stays as it is.
            int n = strNTAccount_LongName_Original.IndexOf('\\');
            // The local spelling of BUILTIN counts too; n > 0 excludes names with no prefix.
            if (n > 0 && IsOneOf(strNTAccount_LongName_Original.Substring(0, n), BUILTIN, LocalBuiltin))
            {
                string strServer = string.IsNullOrEmpty(strServerName_Fixed) ? strServerName_FileRoot : strServerName_Fixed;
                if (!string.IsNullOrEmpty(strServer))
                {
                    // Substring(n) starts at the backslash, so the separator is kept.
                    return strServer + strNTAccount_LongName_Original.Substring(n);
                }
            }
            return strNTAccount_LongName_Original;
        }

        /// <summary>
        /// 表示用の名前。SID の文字列は名前にできれば名前にし、ToFixed と同じに直す
        /// </summary>
        public static string ToDisplay(string strNTAccount_LongName_Original, string strServerName_Fixed, string strServerName_FileRoot)
        {
            string strName = strNTAccount_LongName_Original;
            // Only text that looks like a SID is translated; other names go straight to ToFixed.
            if (ServerSidNames.IsSidText(strName))
            {
                try
                {
                    strName = SidNameCache.Translate(new SecurityIdentifier(strName)).Value;
                }
                catch (Exception)
                {
                    // Text that is not a valid SID is shown as it is.
                }
            }
            // A name translated from a SID also gets BUILTIN replaced with the server name.
            return ToFixed(strName, strServerName_Fixed, strServerName_FileRoot);
        }

        /// <summary>BUILTIN のグループの SID（S-1-5-32-...）か</summary>
        public static bool IsBuiltinSid(string strSid)
        {
            // Null gives false, and the comparison is ordinal and case-sensitive, so lower-case
            // "s-1-5-32-..." is false.
            return strSid != null && strSid.StartsWith(BUILTIN_SID_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// LDAP の識別名（CN=...）か。グループのメンバーは AD では識別名、WinNT では "ドメイン\名前"
        /// </summary>
        public static bool IsDistinguishedName(string strName)
        {
            return strName != null && strName.StartsWith(AccountDirectory.CNEQ, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 既知のアカウントの SID。表にないものは名前から引く（引けなければ null）
        /// </summary>
        public IdentityReference GetWellKnownSid()
        {
            // A row matches only when both the name and the kind match: the row's prefix is
            // classified again with TypeOf. "NT AUTHORITY\SYSTEM", or SYSTEM under the local
            // spelling of that prefix, gives S-1-5-18, but a bare "SYSTEM" is UNKNOWN and matches
            // no row.
            for (int i = 0; i < s_wellKnown.GetLength(0); i++)
            {
                if (string.Equals(s_wellKnown[i, 0], SamAccountName, StringComparison.OrdinalIgnoreCase)
                    && TypeOf(s_wellKnown[i, 1], SamAccountName, "") == Type)
                {
                    return new SecurityIdentifier(s_wellKnown[i, 2]);
                }
            }
            try
            {
                // An account part that is itself SID text is used as the SID directly.
                if (ServerSidNames.IsSidText(SamAccountName))
                {
                    return new SecurityIdentifier(SamAccountName);
                }
                // Otherwise the OS translates the full name; a name it cannot map throws, and the
                // method returns null.
                return new NTAccount(LongNameFixed).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
