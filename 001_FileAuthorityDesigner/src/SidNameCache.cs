using System;
using System.Collections.Generic;
using System.Security.Principal;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// SID と名前の対応のキャッシュ。名前にできない SID は対象機（Server）で引き直し、
    /// そこで得た名前は SID へ戻せるように覚えておく
    /// </summary>
    internal static class SidNameCache
    {
        // SID -> 名前（名前にならない SID はその SID）
        private static readonly Dictionary<string, IdentityReference> s_names = new Dictionary<string, IdentityReference>(StringComparer.OrdinalIgnoreCase);
        // 対象機で得た名前 -> SID
        private static readonly Dictionary<string, SecurityIdentifier> s_sids = new Dictionary<string, SecurityIdentifier>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The machine that holds the accounts of the files being read; null for this PC.
        /// </summary>
        public static string Server { get; set; }

        /// <summary>
        /// SID を名前（NTAccount）にする。どこでも名前にならないときは SID のまま返す
        /// </summary>
        public static IdentityReference Translate(SecurityIdentifier sid)
        {
            IdentityReference name;
            lock (s_names)
            {
                if (s_names.TryGetValue(sid.Value, out name))
                {
                    return name;
                }
            }
            long tLookup = OutputTiming.Start();
            name = sid;
            try
            {
                name = sid.Translate(typeof(NTAccount));
            }
            catch (Exception)
            {
                // Not mapped on this PC: the target machine is asked below.
            }
            string strServer = Server;
            if (name is SecurityIdentifier && !string.IsNullOrEmpty(strServer))
            {
                string strName = ServerSidNames.NameOrResolve(strServer, sid.Value);
                if (!string.IsNullOrEmpty(strName))
                {
                    name = new NTAccount(strName);
                    lock (s_names)
                    {
                        s_sids[strName] = sid;
                    }
                }
            }
            OutputTiming.Add(OutputTiming.Phase.SidLookup, tLookup);
            lock (s_names)
            {
                s_names[sid.Value] = name;
            }
            return name;
        }

        /// <summary>
        /// 対象機で得た名前なら、その SID を返す
        /// </summary>
        public static bool TryGetSid(NTAccount account, out SecurityIdentifier sid)
        {
            lock (s_names)
            {
                return s_sids.TryGetValue(account.Value, out sid);
            }
        }

        public static void Clear()
        {
            lock (s_names)
            {
                s_names.Clear();
                s_sids.Clear();
            }
        }
    }
}
