/*
 * Finds which share covers a path and turns a share's ACL entries into display rows with three
 * access flags. For a path on this PC the share is looked up in the local share table by its local
 * path. Otherwise the server and share come from the network path, and the share name is returned
 * only when the path is the share's root folder. Read fetches the DACL and hands it to Rows; an
 * unreadable DACL gives null, not an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    internal static class ShareAccessView
    {
        /// <summary>
        /// The share name covering the path, or "" when none; strServer is the PC to ask.
        /// </summary>
        public static string ShareNameOf(string strFullPath, out string strServer)
        {
            // Null becomes "", and the long-path prefix and trailing backslashes are removed, so
            // comparisons do not depend on them.
            string strPath = LongPath.RemovePrefix(strFullPath ?? "").TrimEnd('\\');
            if (NetShares.IsThisPC(strPath))
            {
                strServer = AccountDirectory.ThisPCMachineName;
                return LocalShareName(ShareFolder.GetThisPC_Shares(), strPath);
            }
            NetShares.SharePath path = NetShares.GetSharePath(strPath);
            strServer = path.ServerName;
            // strServer is set even when "" is returned because the path is not a share root.
            return NetShares.IsRootShareFolder(true, strPath) ? (path.NetName ?? "") : "";
        }

        /// <summary>
        /// The share name whose local path is the given one; "" when not shared.
        /// </summary>
        internal static string LocalShareName(Hashtable shares, string strPath)
        {
            // Both sides are trimmed of trailing backslashes and compared ignoring case; the first
            // matching entry wins, entries with a null value are skipped, and a null table gives
            // "".
            string strTarget = strPath.TrimEnd('\\');
            if (shares != null)
            {
                foreach (DictionaryEntry entry in shares)
                {
                    if (entry.Value != null
                        && string.Equals(entry.Value.ToString().TrimEnd('\\'), strTarget,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return entry.Key.ToString();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The given share's share DACL as display rows; null when it cannot be read.
        /// </summary>
        public static List<Row> Read(string strServer, string strShare)
        {
            ShareAce[] aces = NetShares.GetDacl(strServer, strShare);
            return aces != null ? Rows(aces) : null;
        }

        /// <summary>
        /// Share ACEs as display rows.
        /// </summary>
        internal static List<Row> Rows(IEnumerable<ShareAce> aces)
        {
            List<Row> rows = new List<Row>();
            foreach (ShareAce ace in aces)
            {
                Row row = new Row();
                row.Account = ace.Name;
                // aceType 0 picks one label, and any other value picks the other.
                row.Type = Messages.Message(ace.aceType == 0 ? 311 : 312);
                // Each test needs every bit of its mask present in the rights, and the masks are
                // tried in this order with the first match winning; a match also sets every flag
                // below it, and rights matching no mask still add a row with all flags false.
                if ((2032127 & (int)ace.fileSystemRights) == 2032127)
                {
                    row.FullControl = row.Change = row.Read = true;
                }
                else if ((197055 & (int)ace.fileSystemRights) == 197055)
                {
                    row.Change = row.Read = true;
                }
                else if ((131241 & (int)ace.fileSystemRights) == 131241)
                {
                    row.Read = true;
                }
                rows.Add(row);
            }
            return rows;
        }

        internal sealed class Row
        {
            public string Account;
            public string Type;
            public bool FullControl;
            public bool Change;
            public bool Read;
        }
    }
}
