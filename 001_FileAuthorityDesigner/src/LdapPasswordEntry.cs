namespace FileAuthorityDesigner
{
    /// <summary>
    /// One saved connection to another domain (FADConVal.LDAPPasswords, Settings > Other domains):
    /// the DNS domain name, the account and its protected password, each saved as an element
    /// holding a value.
    /// </summary>
    public class LdapPasswordEntry
    {
        public Text strDNSDomainName = new Text();
        public Text strNTAccount_LongName_Fixed = new Text();
        public Text strNTAccount_Password = new Text();

        public class Text
        {
            public string value;
        }
    }
}
