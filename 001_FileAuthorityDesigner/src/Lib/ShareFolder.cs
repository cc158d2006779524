using System.Collections;

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// この PC の共有フォルダ
    /// </summary>
    internal static class ShareFolder
    {
        /// <summary>
        /// 共有名 -> ローカルパス（ディスクの共有だけ。管理共有・IPC$ などは含まない）。一覧が取れないときは null
        /// </summary>
        public static Hashtable GetThisPC_Shares()
        {
            NetShares.ShareInfo[] shares = NetShares.Enum(null);
            if (shares == null)
            {
                return null;
            }
            Hashtable ht = new Hashtable();
            foreach (NetShares.ShareInfo share in shares)
            {
                // IsDisk is false for the special shares (C$, ADMIN$) and for the error entry
                // that Enum returns when the call fails.
                if (!share.IsDisk)
                {
                    continue;
                }
                string strPath = NetShares.GetLocalPath(null, share.Name);
                if (strPath != null)
                {
                    ht[share.Name] = strPath;
                }
            }
            return ht;
        }
    }
}
