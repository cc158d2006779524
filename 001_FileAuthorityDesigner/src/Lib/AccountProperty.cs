/*
 * AccountProperty describes one account loaded from one of three sources: a well-known name, an AD
 * SearchResult or a local NT DirectoryEntry. One of the Set methods must run first, since it
 * records the DataType. Every getter switches on that type and throws NoData while it is still
 * None. IsUser and IsGroup both come from GroupOrUserName, and they decide the color and the sort
 * order. Member and membership lists are loaded on first request and cached per instance, while
 * the Domain Users DN is cached for the whole process.
 */
using FileAuthorityDesigner.Core;
using System;
using System.Collections;
using System.ComponentModel;
using System.DirectoryServices;
using System.Drawing;
using System.Security.Principal;
//
// Account information
//
namespace FileAuthorityDesigner.Lib
{
    //
    // Account information
    //
    internal class AccountProperty : IDisposable
    {
        //
        // Where is the loaded data from
        //
        internal enum DataType
        {
            WellKnown,      // well known SerialID
            AD,             // AD
            NT,             // NT
            None,           // not set
        };

        private SearchResult m_searchResult;
        private DirectoryEntry m_directoryEntry;
        private string m_prefix;
        private ArrayList m_members;
        private ArrayList m_memberOfs;
        private AccountName m_name;
        /// <summary>
        /// None is the start value, so every switching getter throws NoData until SetWellKnown,
        /// SetAD or SetNT has run.
        /// </summary>
        private DataType m_DataType = DataType.None;

        private const int MESSAGE_0000001007_Error_CannotADSearch = 1007;
        private const int MESSAGE_0000011184_Error_StaleCredential = 11184;

        //
        // Load information
        //
        public void Dispose()
        {
            // Only the DirectoryEntry handed to SetNT is disposed here, so the caller gives up
            // ownership of that entry when it calls SetNT.
            if (null != m_directoryEntry) { m_directoryEntry.Dispose(); }
        }
        public void SetWellKnown(string prefix, string samAccountName)
        {
            this.SetWellKnown(AccountName.FromParts(prefix, samAccountName));
        }
        public void SetWellKnown(AccountName name)
        {
            // Only the type and name are stored, because every well-known getter reads m_name
            // alone.
            m_DataType = DataType.WellKnown; m_name = name;
        }
        public void SetAD(SearchResult searchResult)
        {
            m_DataType = DataType.AD;
            if (null == searchResult) { throw new Exception("CaD_NTAccountProperty.SetAD; Null was specified to 'SearchResult'."); }
            m_searchResult = searchResult;
            m_name = AccountName.FromSearchResult(searchResult);
            // The cached lists belong to the previous account, so they are cleared here and
            // rebuilt by the next GetMembers or GetMemberOfs call.
            m_members = null;
            m_memberOfs = null;
        }
        public void SetNT(DirectoryEntry directoryEntry, string prefix)
        {
            m_DataType = DataType.NT;
            if (null == directoryEntry) { throw new Exception("CaD_NTAccountProperty.SetNT; Null was specified to 'DirectoryEntry'."); }
            // An entry that cannot bind to its directory object is rejected here, so the NT
            // getters can read its properties later.
            if (false == IsSuccessGetNativeObject(directoryEntry)) { throw new Exception("CaD_NTAccountProperty.SetNT; No object to 'DirectoryEntry'."); }
            m_directoryEntry = directoryEntry;
            m_prefix = prefix;
            m_members = null;
            m_memberOfs = null;
        }
        private static bool IsSuccessGetNativeObject(DirectoryEntry directoryEntry)
        {
            bool Result = false;
            // Reading NativeObject forces the bind; any exception counts as failure, so this check
            // returns false and never throws.
            try { _ = directoryEntry.NativeObject; Result = true; }
            catch
            { }
            return Result;
        }
        private static Exception NoData()
        {
            return new Exception("CaD_NTAccountProperty; Data has not been set, but the function was trying to get information.");
        }

        //
        // Get value
        //
        public string LongNameFixed
        {
            get
            {
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                    case DataType.AD:
                        return m_name.LongNameFixed;
                    case DataType.NT:
                        // The NT long name is built from the prefix and the entry name; for
                        // example, prefix "PC01" and name "Alice" give "PC01\Alice".
                        return this.Prefix + "\\" + this.SamAccountName;
                    default:
                        throw NoData();
                }
            }
        }
        public string SamAccountName
        {
            get
            {
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                    case DataType.AD:
                        return m_name.SamAccountName;
                    case DataType.NT:
                        // For NT, the account name is the DirectoryEntry's Name; the empty-string
                        // fallback is used only when no entry is held.
                        if (null != m_directoryEntry) { return m_directoryEntry.Name; }
                        return "";
                    default:
                        throw NoData();
                }
            }
        }
        public string FullName
        {
            get
            {
                string Result = "";
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                        break;
                    case DataType.AD:
                        // The AD full name is the first value of "name"; the "as string" cast
                        // gives null if that value is not a string.
                        if (null != m_searchResult && 0 < m_searchResult.Properties["name"].Count) { Result = m_searchResult.Properties["name"][0] as string; }
                        break;
                    case DataType.NT:
                        // The NT full name is the FullName property's Value turned into text; when
                        // the property is empty, the result stays "".
                        if (null != m_directoryEntry && 0 < m_directoryEntry.Properties["FullName"].Count) { Result = m_directoryEntry.Properties["FullName"].Value.ToString(); }
                        break;
                    default:
                        throw NoData();
                }
                return Result;
            }
        }
        public string Description
        {
            get
            {
                string Result = "";
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                        break;
                    case DataType.AD:
                        // The AD description is the first "Description" value, read the same way
                        // as the full name.
                        if (null != m_searchResult && 0 < m_searchResult.Properties["Description"].Count) { Result = m_searchResult.Properties["Description"][0] as string; }
                        break;
                    case DataType.NT:
                        if (null != m_directoryEntry && 0 < m_directoryEntry.Properties["Description"].Count) { Result = m_directoryEntry.Properties["Description"].Value.ToString(); }
                        break;
                    default:
                        throw NoData();
                }
                return Result;
            }
        }
        public string GroupOrUserName
        {
            get
            {
                string Result = "";
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                        // The text is m_name.ObjectClass, the kind of account. IsUser and IsGroup
                        // compare this text, so a user type must be named "User" and a group type
                        // must start with "Group".
                        Result = m_name.ObjectClass;
                        break;
                    case DataType.AD:
                        if (null != m_searchResult)
                        {
                            Result = m_name.GroupOrUserNameForAD;
                        }
                        break;
                    case DataType.NT:
                        // For NT, the schema class name of the entry is returned, which for WinNT
                        // entries is text such as "User" or "Group".
                        if (null != m_directoryEntry) { Result = m_directoryEntry.SchemaClassName; }
                        break;
                    default:
                        throw NoData();
                }
                return Result;
            }
        }
        public bool IsUser
        {
            // This is an exact, case-sensitive comparison with "User", while IsGroup only tests
            // the "Group" prefix, so the same text drives ColorGroupOrUser and GroupUserSortOrder.
            get { return "User" == GroupOrUserName; }
        }
        public bool IsGroup
        {
            get { return GroupOrUserName.StartsWith("Group"); }
        }
        // Read the logon state. disabled: true account disabled / false active / null undetermined. lastLogon: last log on. IsRead: true if the item could be read. Fail-soft; no exceptions are thrown.
        public void ReadLogon(out bool? disabled, out DateTime? lastLogon, out bool IsRead)
        {
            disabled = null;
            lastLogon = null;
            IsRead = false;
            try
            {
                // The check is inside the try, so an unset instance logs the NoData exception and
                // returns with disabled and lastLogon null and IsRead false.
                if (false == IsUser) { return; }   // Only user accounts.
                switch (m_DataType)
                {
                    case DataType.AD:
                        // If the search did not load useraccountcontrol, nothing is read and
                        // IsRead stays false, even when the timestamp is present.
                        if (null != m_searchResult && m_searchResult.Properties.Contains("useraccountcontrol"))
                        {
                            var uac = m_searchResult.Properties["useraccountcontrol"];
                            // IsDisabled receives the first useraccountcontrol value, or null when
                            // that property has no values.
                            disabled = AccountLogon.IsDisabled(0 < uac.Count ? uac[0] : null);
                            var ts = m_searchResult.Properties["lastlogontimestamp"];
                            // lastlogontimestamp is an AD FILETIME value, so it goes through
                            // FromFileTime; a missing value is passed on as null.
                            lastLogon = AccountLogon.FromFileTime(0 < ts.Count ? ts[0] : null);
                            IsRead = true;
                        }
                        break;
                    case DataType.NT:
                        if (null != m_directoryEntry)
                        {
                            var flags = m_directoryEntry.Properties["UserFlags"];
                            disabled = AccountLogon.IsDisabled(0 < flags.Count ? flags.Value : null);
                            // IsRead is set before LastLogin is tried, so a LastLogin that fails
                            // or holds no date still counts as a successful read.
                            IsRead = true;
                            // LastLogin is taken only when it holds a date.
                            try
                            {
                                var last = m_directoryEntry.Properties["LastLogin"];
                                if (0 < last.Count && last.Value is DateTime dateTime) { lastLogon = dateTime; }
                            }
                            catch (Exception) { }
                        }
                        break;
                }
            }
            catch (Exception ex) { FADLog.Error("AccountProperty.ReadLogon", ex); }
        }
        public System.Drawing.Color ColorGroupOrUser
        {
            get
            {
                // The user check comes first, so an account whose text is "User" never reaches the
                // group test.
                if (IsUser) { return System.Drawing.Color.SteelBlue; }
                if (IsGroup) { return System.Drawing.Color.Aqua; }
                return System.Drawing.Color.Empty;
            }
        }

        public int GroupUserSortOrder
        {
            get
            {
                // Groups sort first (1), users second (2) and anything else last (3).
                if (IsUser) { return 2; }
                if (IsGroup) { return 1; }
                return 3;
            }
        }

        public string Prefix
        {
            get
            {
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                    case DataType.AD:
                        return m_name.Prefix;
                    case DataType.NT:
                        return m_prefix;
                    default:
                        throw NoData();
                }
            }
        }
        public IdentityReference IdentityReference
        {
            get
            {
                IdentityReference Result = null;
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                        // Well-known accounts get their SID from the name itself, with no
                        // directory lookup.
                        Result = m_name.GetWellKnownSid();
                        break;
                    case DataType.AD:
                        if (null != m_searchResult && 0 < m_searchResult.Properties["objectsid"].Count)
                        {
                            // The raw objectsid bytes are turned into an IdentityReference. AD
                            // spells the property "objectsid", while the NT branch reads
                            // "objectSid".
                            Result = AccountName.GetIdentityReference((byte[])m_searchResult.Properties["objectsid"][0]);
                        }
                        break;
                    case DataType.NT:
                        if (null != m_directoryEntry && 0 < m_directoryEntry.Properties["objectSid"].Count)
                        {
                            Result = AccountName.GetIdentityReference((byte[])m_directoryEntry.Properties["objectSid"][0]);
                        }
                        break;
                    default:
                        throw NoData();
                }
                return Result;
            }
        }
        public string Path
        {
            get
            {
                switch (m_DataType)
                {
                    case DataType.WellKnown:
                        return "";
                    case DataType.AD:
                        if (null != m_searchResult) { return m_searchResult.Path; }
                        return "";
                    case DataType.NT:
                        return m_directoryEntry.Path;
                    default:
                        throw NoData();
                }
            }
        }
        public ArrayList GetMembers()
        {
            // A null cache means "not loaded yet". For well-known accounts it stays null, so each
            // call runs the switch again and returns null.
            if (null != m_members) { return m_members; }
            switch (m_DataType)
            {
                case DataType.WellKnown:
                    break;
                case DataType.AD:
                    if (null != m_searchResult)
                    {
                        m_members = GetADMembers("member", m_searchResult);
                    }
                    break;
                case DataType.NT:
                    if (null != m_directoryEntry)
                    {
                        // NT group members are listed by NetServers from the prefix and the
                        // account name, not from the DirectoryEntry's properties.
                        m_members = NetServers.GetLocalGroupMembers(m_prefix, this.SamAccountName);
                    }
                    break;
                default:
                    throw NoData();
            }
            return m_members;
        }
        public ArrayList GetMemberOfs()
        {
            if (null != m_memberOfs) { return m_memberOfs; }
            switch (m_DataType)
            {
                case DataType.WellKnown:
                    break;
                case DataType.AD:
                    if (null != m_searchResult)
                    {
                        m_memberOfs = GetADMembers("memberof", m_searchResult);
                    }
                    break;
                case DataType.NT:
                    if (null != m_directoryEntry)
                    {
                        // NT memberships are the local groups that NetServers reports for this
                        // account under the prefix.
                        m_memberOfs = NetServers.GetUserLocalGroups(m_prefix, this.SamAccountName);
                    }
                    break;
                default:
                    throw NoData();
            }
            return m_memberOfs;
        }
        private static string ExtractCN(string dn)
        {
            // The DN is split at commas, then each part at '='. The first part whose key is CN (in
            // any case) wins; for example, "CN=Alice,OU=Staff,DC=example" gives "Alice", and null
            // is returned if there is no CN part.
            string[] splitted = dn.Split(',');
            foreach (string splittedItem in splitted)
            {
                string[] pair = splittedItem.Split('=');
                string key = pair[0].Trim().ToUpper();
                string val = pair[1].Trim();
                if (key == "CN")
                {
                    return val;
                }
            }
            return null;
        }
        private ArrayList GetADMembers(string strPropertyName, SearchResult searchResult)
        {
            ArrayList List = new ArrayList();
            if (0 < searchResult.Properties[strPropertyName].Count)
            {
                for (int Cnt = 0; Cnt < searchResult.Properties[strPropertyName].Count; Cnt++)
                {
                    string path = (string)searchResult.Properties[strPropertyName][Cnt];
                    string dn = ExtractCN(path);
                    // A CN holding a domain SID (S-1-5-21-...) names the account only by SID. It
                    // is translated to an NTAccount and searched again, so the list can show a
                    // CN-based path instead of the SID.
                    if (dn.StartsWith("S-1-5-21-"))
                    {
                        string accountName = dn;
                        AccountProperty? property = null;
                        try
                        {
                            accountName = (new SecurityIdentifier(dn)).Translate(typeof(NTAccount)).Value;
                            property = AccountDirectory.GetPropertyByAccount(AccountPropertyLoad.Group_SID_Description_Member, accountName, "");
                        }
                        catch (IdentityNotMappedException) { }
                        if (null == property)
                        {
                            string ldapPath = AccountDirectory.GetLdapPathForAccount(this.LongNameFixed, "");
                            string domainName = AccountDirectory.GetDnsDomainName(this.LongNameFixed);
                            // The unresolved entry becomes "name; message; tag". Message 11184 is
                            // used when the account is a stale credential, and 1007 (AD search
                            // failed) otherwise.
                            path = accountName + "; " + Messages.Message(AccountDirectory.IsStaleCredentialAccount(this.LongNameFixed) ? MESSAGE_0000011184_Error_StaleCredential : MESSAGE_0000001007_Error_CannotADSearch) + "; (@CaD_NTAccountProperty.DispalyGroupName.UserMatrix_AddRoSetAD_PropertyMember)";
                        }
                        else
                        {
                            int Ind = property.m_searchResult.Path.IndexOf("CN");
                            path = property.m_searchResult.Path.Substring(Ind);
                        }
                    }
                    List.Add(path);
                }
            }
            // For a user's memberof list, the Domain Users DN is always appended; AD's memberof
            // attribute does not list a user's primary group.
            if ("memberof" == strPropertyName && true == this.IsUser)
            {
                List.Add(GetDomainUsersDN());
            }

            return List;
        }
        // Cache of the 'Domain Users' DN within the process.
        private static string? s_domainUsersDN = null;

        // Get the 'Domain Users' DN by searching for the group by name.
        private static string GetDomainUsersDN()
        {
            // The value is computed once per process, and a failed search is cached as well, so
            // later calls return the same error text without searching again.
            if (null == s_domainUsersDN)
            {
                // Only the SID attributes are loaded.
                string[] LDAPProperties = AccountDirectory.GetLdapProperties(AccountPropertyLoad.Group_SID);
                // Search 'Domain Users' from the LDAP path of this PC with the user-defined property set.
                SearchResult? foundDu = AccountDirectory.FindOneLdapByAccount(AccountDirectory.GetThisPCLdapPath(), LdapLoad.SetLDAPPropertiesToLoad_UserDefine, "Domain Users", LDAPProperties);
                if (null == foundDu)
                {
                    s_domainUsersDN = "Error;Domain Users; Could not find the domain.";
                    FADLog.Error("", new Exception(s_domainUsersDN));
                }
                else
                {
                    s_domainUsersDN = foundDu.Path.Substring(("LDAP://").Length);
                }
            }
            return s_domainUsersDN;
        }
        public DataType GetDataType()
        {
            // Callers can branch on the source type; the result is None until a Set method has
            // run.
            return m_DataType;
        }
    }
}
