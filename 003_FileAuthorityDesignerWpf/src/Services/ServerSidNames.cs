/*
 * Turns the server named in a UNC path plus SID strings into account names looked up on that
 * server. Resolve skips SIDs already cached, runs the remaining lookups on a background task and
 * waits only up to a time limit. Every lookup result is cached per server and SID under one shared
 * lock, and a failed lookup is cached as null. Lookups go through the replaceable Lookup delegate,
 * which defaults to LookupOnServer.
 */
using FileAuthorityDesigner.Lib;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace FileAuthorityDesigner.Wpf.Services
{
    /// <summary>
    /// SID 形式のアカウント名を、UNC パスが指すファイルサーバ上で LookupAccountSid により解決する。
    /// 結果はサーバと SID の組ごとにキャッシュする。
    /// </summary>
    internal static class ServerSidNames
    {
        /// <summary>
        /// パス文字列からサーバ名を取り出す。
        ///   \\server\share\... → server（UNC）
        ///   \\?\UNC\server\...  → server（UNC に読み替える）
        ///   \\?\C:\... / \\.\... / ローカルドライブ / 相対 → null（判定不能）
        /// </summary>
        public static string ServerOf(string? strPath)
        {
            string? baseResult;
            if (string.IsNullOrEmpty(strPath)) { return null; }

            // Only this prefix is matched case-insensitively; for example \\?\UNC\fs01\share\a
            // yields fs01.
            if (strPath.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                baseResult = strPath.Substring(@"\\?\UNC\".Length);
            }
            else if (strPath.StartsWith(@"\\?\", StringComparison.Ordinal) || strPath.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return null;
            }
            else if (strPath.StartsWith(@"\\", StringComparison.Ordinal))
            {
                baseResult = strPath.Substring(2);
            }
            else
            {
                return null;
            }

            // The server is the text before the next backslash, or the whole remainder if there is
            // none; a bare \\ leaves an empty string and so yields null.
            int nSep = baseResult.IndexOf('\\');
            string strServer = nSep >= 0 ? baseResult.Substring(0, nSep) : baseResult;
            return strServer.Length > 0 ? strServer : null;
        }

        public static bool IsSidText(string? strAccount)
        {
            // This only checks the prefix; malformed text that starts with S-1- still reaches
            // LookupOnServer.
            return strAccount != null && strAccount.StartsWith("S-1-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Keys are server|SID, compared case-insensitively; a null value records a lookup that was
        /// tried and failed.
        /// </summary>
        private static readonly Dictionary<string, string?> s_cache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(3);

        private static string Key(string strServer, string strSid)
        {
            return strServer + "|" + strSid;
        }

        /// <summary>
        /// Returns true for a cached null too, so callers can tell a failed lookup from one never
        /// tried.
        /// </summary>
        public static bool TryGetCached(string strServer, string strSid, out string? strName)
        {
            strName = null;
            if (string.IsNullOrEmpty(strServer) || string.IsNullOrEmpty(strSid)) { return false; }
            lock (s_cache)
            {
                return s_cache.TryGetValue(Key(strServer, strSid), out strName);
            }
        }

        /// <returns>解決できていればその名前、未解決/失敗なら null。</returns>
        public static string? NameOf(string strServer, string strSid)
        {
            // Both never-tried and failed SIDs come back as null here.
            if (TryGetCached(strServer, strSid, out string? strName)) { return strName; }
            return null;
        }

        /// <summary>
        /// 未解決の SID を最大 <paramref name="timeout"/> 待って引く。
        /// 失敗した SID は null としてキャッシュする。
        /// </summary>
        public static void Resolve(string strServer, IEnumerable<string> sids)
        {
            Resolve(strServer, sids, s_timeout);
        }

        internal static void Resolve(string strServer, IEnumerable<string> sids, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(strServer) || sids == null) { return; }

            List<string> todo = new();
            // The lock is held only while collecting work, so slow network lookups never block
            // cache readers.
            lock (s_cache)
            {
                foreach (var sid in sids)
                {
                    if (!IsSidText(sid)) { continue; }
                    if (!s_cache.ContainsKey(Key(strServer, sid)) && !todo.Contains(sid))
                    {
                        todo.Add(sid);
                    }
                }
            }
            if (todo.Count == 0) { return; }

            // Capturing the delegate keeps the running task on the same lookup even if Lookup is
            // reassigned meanwhile.
            var lookup = Lookup;
            Task task = Task.Run(() =>
            {
                foreach (var sid in todo)
                {
                    string? strName = null;
                    // Any exception, such as malformed SID text rejected by SecurityIdentifier,
                    // counts as a failed lookup.
                    try { strName = lookup(strServer, sid); } catch (Exception) { strName = null; }
                    lock (s_cache)
                    {
                        // Each SID is written as soon as its lookup ends, so results arriving
                        // after the wait times out still fill the cache for later calls.
                        s_cache[Key(strServer, sid)] = string.IsNullOrEmpty(strName) ? null : strName;
                    }
                }
            });

            // When the timeout passes, the task keeps running; exceptions from the wait are
            // ignored.
            try { task.Wait(timeout); } catch (AggregateException) { }
        }

        internal static void Clear()
        {
            lock (s_cache) { s_cache.Clear(); }
        }

        private static string? LookupOnServer(string strServer, string strSid)
        {
            NativeMethods.SID_NAME_USE sidType = default;

            // LookupAccountSid takes the binary SID, so the text form is converted first.
            SecurityIdentifier sid = new SecurityIdentifier(strSid);
            byte[] asidData = new byte[sid.BinaryLength];
            sid.GetBinaryForm(asidData, 0);

            StringBuilder sbName = new StringBuilder(256);
            StringBuilder sbDomain = new StringBuilder(256);
            uint cchName = (uint)sbName.Capacity;
            uint cchDomain = (uint)sbDomain.Capacity;

            // The counts start at the 256-character buffer capacities; any failure, a name that
            // does not fit included, yields null.
            if (!NativeMethods.LookupAccountSid(strServer, asidData, sbName, ref cchName, sbDomain, ref cchDomain, ref sidType))
            {
                return null;
            }

            switch (sidType)
            {
                // Deleted and unknown accounts are treated as unresolved rather than shown by
                // name.
                case NativeMethods.SID_NAME_USE.SidTypeDeletedAccount:
                case NativeMethods.SID_NAME_USE.SidTypeUnknown:
                    return null;
                default:
                    if (sidType != NativeMethods.SID_NAME_USE.SidTypeInvalid && sbName.Length != 0)
                    {
                        if (sbDomain.Length > 0)
                        {
                            // With a domain the result reads DOMAIN\name; otherwise it is the bare
                            // name.
                            return sbDomain.ToString() + @"\" + sbName.ToString();
                        }
                        return sbName.ToString();
                    }
                    return null;
            }
        }

        /// <summary>
        /// Defaults to LookupOnServer; being internal and writable, it can be replaced with another
        /// lookup.
        /// </summary>
        internal static Func<string, string, string?> Lookup = LookupOnServer;
    }
}
