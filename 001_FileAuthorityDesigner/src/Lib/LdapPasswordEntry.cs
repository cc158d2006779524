namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// ほかのドメインへの LDAP 接続のアカウント（設定ファイルに XML で保存する）。
    /// パスワードは保護した形で持つ
    /// </summary>
    public class LdapPasswordEntry
    {
        public Security.SecText strDNSDomainName = new Security.SecText();
        public Security.SecText strNTAccount_LongName_Fixed = new Security.SecText();
        public Security.SecText strNTAccount_Password = new Security.SecText();
    }
}

namespace FileAuthorityDesigner.Security
{
    /// <summary>
    /// 設定ファイルに保存する値 1 つ
    /// </summary>
    public class SecText
    {
        public string value;
    }
}
