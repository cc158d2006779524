using System;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ユーザー一覧の「ドメイン / このコンピューター」の選べる方と、最初に選ぶ方。
    internal sealed class UserListPlaces
    {
        public bool DomainEnabled { get; private set; }
        public bool DomainChecked { get; private set; }
        public bool LocalEnabled { get; private set; }
        public bool LocalChecked => !DomainChecked;

        /// <summary>
        /// The domain can be listed when the PC is joined and the domain name is not the PC's own
        /// (a local logon gives the PC's name). This computer's accounts can be listed unless it is a
        /// domain controller, whose fixed server name is the domain. The domain is chosen first when a
        /// domain account is logged on.
        /// </summary>
        public static UserListPlaces Decide(bool IsJoinedToDomain, string strServerNameFixed,
            string strDomainName, string strMachineName, string strUserDomainName)
        {
            UserListPlaces place = new UserListPlaces();
            place.DomainEnabled = IsJoinedToDomain && !string.IsNullOrEmpty(strDomainName)
                                  && !Same(strDomainName, strMachineName);
            place.LocalEnabled = Same(strServerNameFixed, strMachineName);
            place.DomainChecked = place.DomainEnabled
                                  && (!place.LocalEnabled || !Same(strUserDomainName, strMachineName));
            return place;
        }

        private static bool Same(string strA, string strB)
        {
            return string.Equals(strA, strB, StringComparison.OrdinalIgnoreCase);
        }
    }
}
