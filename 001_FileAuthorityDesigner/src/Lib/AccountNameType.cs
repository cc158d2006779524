namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// アカウント名の種類（どこで探すか）
    /// </summary>
    internal enum AccountNameType
    {
        /// <summary>このPCのドメインの AD</summary>
        SEARCH_AD_ThisPCDomain,
        /// <summary>ほかのドメインの AD</summary>
        SEARCH_AD_NotThisPCDomain,
        /// <summary>このPCのローカルアカウント（WinNT）</summary>
        SEARCH_WINNT_ThisPC,
        /// <summary>ファイルのあるサーバーのローカルアカウント（WinNT）</summary>
        SEARCH_WINNT_NotThisPC,
        BUILTIN,
        NTAUTHORITY,
        NTSERVICE,
        /// <summary>ドメイン部のない既知のアカウント（Everyone など）</summary>
        WELLKNOWN,
        /// <summary>名前にならない SID など</summary>
        UNKNOWN,
        APPPKGAUTHORITY,
    }

    /// <summary>
    /// アカウントの情報で読み込む AD の属性の組
    /// </summary>
    internal enum AccountPropertyLoad
    {
        Group_SID,
        Group_SID_Description,
        Group_SID_Description_Member,
    }

    /// <summary>
    /// LDAP の読込み属性の指定のしかた
    /// </summary>
    internal enum LdapLoad
    {
        SetPropertiesToLoad_All,
        SetLDAPPropertiesToLoad_UserDefine,
        SetLDAPPropertiesToLoad_NotUsed,
    }

    /// <summary>
    /// LDAP の認証（統合認証 / 登録したアカウント）
    /// </summary>
    internal enum LdapAuth
    {
        Integrated,
        Registered,
    }

    /// <summary>
    /// WinNT でのアカウントの探し方
    /// </summary>
    internal enum WinNTFind
    {
        SearchDirect,
        SearchSID,
        SearchLoop_Compare_UpperCase,
        SearchSID_Or_Loop_Compare_UpperCase,
    }
}
