/*
 * Builds and runs Active Directory searches over one DirectoryEntry and the DirectorySearcher
 * bound to it, both owned by the instance and released together in Dispose. A constructor or
 * Integrated picks the path and credentials. The filter and attribute setters change the one
 * searcher, so a caller sets them before FindOne or FindAll, and later searches reuse them until
 * they are set again.
 */
using System;
using System.DirectoryServices;
using System.Text;

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// LDAP（AD）の検索。接続先・認証・検索条件・読み込む属性をまとめて持つ
    /// </summary>
    internal sealed class LdapSearcher : IDisposable
    {
        /// <summary>
        /// Page size of a search with a row limit, so more rows than the server's page limit
        /// (usually 1000) come back.
        /// </summary>
        private const int PAGE_SIZE = 1000;

        private readonly DirectoryEntry m_entry;
        private readonly DirectorySearcher m_searcher;

        /// <summary>
        /// Every public constructor funnels through here, so the searcher always searches the entry
        /// this instance disposes.
        /// </summary>
        private LdapSearcher(DirectoryEntry entry)
        {
            m_entry = entry;
            m_searcher = new DirectorySearcher(entry);
        }

        /// <summary>ログオン中のユーザーで、最大 nMaxRow 件まで検索する</summary>
        public LdapSearcher(string strLdapPath, int nMaxRow)
            : this(new DirectoryEntry(strLdapPath))
        {
            // SizeLimit caps the total rows; a nonzero PageSize makes the search paged, so rows
            // beyond the server's page limit still arrive, up to that cap.
            m_searcher.SizeLimit = nMaxRow;
            m_searcher.PageSize = PAGE_SIZE;
        }

        /// <summary>登録したアカウントで検索する</summary>
        public LdapSearcher(string strLdapPath, string strUserName, string strPassword, bool IsSecure)
            : this(new DirectoryEntry(strLdapPath, strUserName, strPassword, IsSecure ? AuthenticationTypes.Secure : AuthenticationTypes.None))
        {
        }

        /// <summary>統合認証（ログオン中のユーザー）で検索する</summary>
        public static LdapSearcher Integrated(string strLdapPath)
        {
            // Null user and password with Secure bind as the logged-on user.
            return new LdapSearcher(new DirectoryEntry(strLdapPath, null, null, AuthenticationTypes.Secure));
        }

        public SearchResult FindOne()
        {
            return m_searcher.FindOne();
        }

        /// <summary>
        /// The returned SearchResultCollection holds unmanaged resources, and the caller must
        /// dispose it.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            return m_searcher.FindAll();
        }

        /// <summary>
        /// アカウント名（IsSearchByAccountName が false なら表示名）が一致するグループ・ユーザー（とコンピューター）
        /// </summary>
        public void SetFilterAccount(bool IsContainComputer, string strSamAccountName, bool IsSearchByAccountName)
        {
            // Account kinds come from GetADCondition. Example: name "a(b" adds
            // "(sAMAccountName=a\28b)" when sAMAccountName is the chosen attribute. A null name
            // throws in Escape.
            m_searcher.Filter = "(&" + AccountDirectory.GetADCondition(true, true, true, IsContainComputer)
                + "(" + NameAttribute(IsSearchByAccountName) + "=" + Escape(strSamAccountName) + "))";
        }

        /// <summary>
        /// 選んだ種類のうち、アカウント名（または表示名）に検索語を含むもの。検索語が空ならすべて
        /// </summary>
        public void SetFilterAccountMatch(bool IsGroup, bool IsOther, bool IsUser, bool IsComputer, string strSearch, bool IsSearchByAccountName)
        {
            // "Other" is the alias kind: domain local and built-in groups.
            string strCondition = AccountDirectory.GetADCondition(IsGroup, IsOther, IsUser, IsComputer);
            if (!string.IsNullOrEmpty(strSearch))
            {
                // The term is escaped, so a "*" typed by the user matches a literal asterisk, not
                // any text. Only the outer stars are wildcards.
                strCondition += "(" + NameAttribute(IsSearchByAccountName) + "=*" + Escape(strSearch) + "*)";
            }
            m_searcher.Filter = "(&" + strCondition + ")";
        }

        private static string NameAttribute(bool IsSearchByAccountName)
        {
            return IsSearchByAccountName ? AccountDirectory.AD_PROPERTY_SAMACCOUNTNAME : AccountDirectory.AD_PROPERTY_NAME;
        }

        /// <summary>
        /// Escapes a value for a search filter (RFC 4515), so a name is never read as filter
        /// syntax. Example: "a*(b)" gives "a\2a\28b\29".
        /// </summary>
        private static string Escape(string strValue)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in strValue)
            {
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        public void SetPropertiesToLoad(string[] properties)
        {
            // Cleared first, so attributes from an earlier setter call do not pile up.
            m_searcher.PropertiesToLoad.Clear();
            m_searcher.PropertiesToLoad.AddRange(properties);
        }

        /// <summary>すべての属性を読む（指定なし）</summary>
        public void SetPropertiesToLoad_All()
        {
            // An empty list makes the search return every attribute, which differs from
            // SetPropertiesToLoad_NotUsed.
            m_searcher.PropertiesToLoad.Clear();
        }

        /// <summary>属性は使わないので、識別名だけを読む</summary>
        public void SetPropertiesToLoad_NotUsed()
        {
            m_searcher.PropertiesToLoad.Clear();
            // One small attribute keeps results light where only the entry's presence or path
            // matters.
            m_searcher.PropertiesToLoad.Add("distinguishedName");
        }

        public void Dispose()
        {
            // The searcher goes before the entry it was built on.
            m_searcher.Dispose();
            m_entry.Dispose();
        }
    }
}
