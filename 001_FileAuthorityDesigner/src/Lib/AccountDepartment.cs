/*
 * Looks up the AD department of an account by its fixed long name and keeps every answer,
 * including "" for failures and non-domain accounts, in a per-instance cache keyed
 * case-insensitively, so each name is searched at most once per instance.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// アカウントの部署（AD の department）。引いた結果は、このインスタンスが覚えておく
    /// </summary>
    internal sealed class AccountDepartment
    {
        private const string AD_PROPERTY_DEPARTMENT = "department";

        private readonly Dictionary<string, string> m_departments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 部署を返す。AD のアカウントでないとき・部署がないとき・引けないときは ""
        /// </summary>
        public string Get(string strNTAccount_LongName_Fixed)
        {
            string strDepartment;
            // A cached "" also returns here, so a failed search is not tried again.
            if (m_departments.TryGetValue(strNTAccount_LongName_Fixed, out strDepartment))
            {
                return strDepartment;
            }
            strDepartment = "";
            try
            {
                // The server is passed as "", so only the prefix decides whether the account is
                // treated as a domain account.
                AccountName name = AccountName.FromFixed(strNTAccount_LongName_Fixed, "");
                // Only domain accounts have a department; local and well-known accounts are not
                // searched.
                if (name.Type == AccountNameType.SEARCH_AD_ThisPCDomain || name.Type == AccountNameType.SEARCH_AD_NotThisPCDomain)
                {
                    SearchResult result = AccountDirectory.FindOneLdapByAccount(
                        AccountDirectory.GetLdapPathForAccount(strNTAccount_LongName_Fixed, ""),
                        LdapLoad.SetLDAPPropertiesToLoad_UserDefine, name.SamAccountName, new string[] { AD_PROPERTY_DEPARTMENT });
                    // A missing or empty department property leaves "".
                    if (result != null && result.Properties[AD_PROPERTY_DEPARTMENT].Count > 0)
                    {
                        // A value that is not a string also gives "".
                        strDepartment = result.Properties[AD_PROPERTY_DEPARTMENT][0] as string ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; the "" result below is still cached.
                FADLog.Error("AccountDepartment.Get " + strNTAccount_LongName_Fixed, ex);
            }
            m_departments[strNTAccount_LongName_Fixed] = strDepartment;
            return strDepartment;
        }
    }
}
