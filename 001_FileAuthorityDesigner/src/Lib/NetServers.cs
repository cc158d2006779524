/*
 * Wraps Win32 network-management calls that describe servers and domains: server type flags, a
 * machine's domain or workgroup membership, the DNS name of a domain and local group membership.
 * Server type, join information and the normalized server name are cached per exact name string in
 * dictionaries shared by all threads. Each cached lookup checks its dictionary under s_lock, makes
 * the native call outside the lock, then stores the result under the lock. GetFixedName builds on
 * GetServerType and GetDomainInfo, and NetShares supplies it with server names taken from paths.
 * Each native buffer is released with NetApiBufferFree in a finally block.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// サーバー・ドメイン情報の取得
	/// </summary>
	internal static class NetServers
	{
        /// <summary>
        /// このクラスのスレッドセーフを実現するロックオブジェクト
        /// </summary>
        /// <remarks>
        /// このクラスを参照するクラスがパフォーマンスのため独自スレッドを持つ可能性も配慮して導入
        /// </remarks>
        private static readonly object s_lock = new object();

        /// <summary>
        /// サーバ名 -> サーバ種別
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> s_serverType
            = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// サーバ名 -> ドメイン名情報
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, DomainInfo> s_domainInfo
            = new System.Collections.Generic.Dictionary<string, DomainInfo>();

        /// <summary>
        /// サーバ名 -> 固定化サーバー名
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> s_fixedName
            = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// この PC は ドメインに参加しているかのキャッシュ
        /// </summary>
        private static object s_isThisPCJoinedToDomain = null;

        #region サーバー情報の取得

        /// <summary>
        /// 指定サーバー種別
        /// </summary>
        /// <param name="serverName">サーバー名</param>
        /// <returns>サーバー種別</returns>
        private static int GetServerType(string serverName)
        {
            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                // The dictionaries use the default case-sensitive comparer, so "SRV" and "srv" are
                // looked up and cached separately.
                int serverType;
                if (s_serverType.TryGetValue(serverName, out serverType)) {
                    return serverType;
                }
            }

            // Stays 0 when the call fails, and that 0 is cached too, so a server that cannot be
            // queried once keeps reporting Exists false for the rest of the process.
            int retServerType = 0;
            IntPtr retBuffer = IntPtr.Zero;
            try {
                // Level 101 returns a SERVER_INFO_101, whose sv101_type holds the server type
                // flags that IsDomainController tests.
                if (NativeMethods.NetServerGetInfo(serverName, 101, out retBuffer) == NativeMethods.NERR_Success) {
                    NativeMethods.SERVER_INFO_101 serverInfo = (NativeMethods.SERVER_INFO_101)System.Runtime.InteropServices.Marshal.PtrToStructure(retBuffer, typeof(NativeMethods.SERVER_INFO_101));
                    retServerType = serverInfo.sv101_type;
                }
            } finally {
                if (retBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(retBuffer);
                }
            }

            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                // Two threads that miss the cache for the same name can both call the API; the
                // later store replaces the earlier one.
                s_serverType[serverName] = retServerType;
            }
            return retServerType;
        }

        /// <summary>
        /// 実在確認
        /// </summary>
        public static bool Exists(string serverName)
        {
            // Zero, which is also what a failed query stores, is the only value that means the
            // server does not exist.
            return (GetServerType(serverName) != 0);
        }

        /// <summary>
        /// ドメインコントローラか否かを返します
        /// </summary>
        public static bool IsDomainController(string serverName)
        {
            // Cast to uint so the flag masks compare as unsigned values.
            uint pdc = (uint)NetServers.GetServerType(serverName);

            // Either bit is enough: a type of 0x101B contains 0x10 and 0x08 and gives true, while
            // 0x1003 contains neither and gives false.
            return ((pdc & 0x00000008u) == 0x00000008u ||  // プライマリ (SV_TYPE_DOMAIN_CTRL)
                    (pdc & 0x00000010u) == 0x00000010u);   // バックアップ (SV_TYPE_DOMAIN_BAKCTRL)
        }

        /// <summary>
        /// ドメイン情報を取得します
        /// </summary>
        public static DomainInfo GetDomainInfo(string workstationName)
        {
            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                DomainInfo domainInfo;
                if (s_domainInfo.TryGetValue(workstationName, out domainInfo)) {
                    return domainInfo;
                }
            }

            // 呼出し用オブジェクト
            DomainInfo ret = new DomainInfo();
            // These defaults, an unknown status with an empty name, are what gets returned and
            // cached when NetGetJoinInformation fails.
            ret.JoinStatus = NetJoinStatus.NetSetupUnknownStatus;
            ret.DomainOrWorkgroupName = "";

            IntPtr nameBuffer = IntPtr.Zero;
            try {

                // 取得
                if (NativeMethods.NetGetJoinInformation(workstationName, out nameBuffer, out NetJoinStatus nstatus) == NativeMethods.NERR_Success) {
                    ret.JoinStatus = nstatus;
                    // Only a domain or workgroup status reads the name buffer; any other status is
                    // recorded but keeps the empty name.
                    switch (nstatus) {
                        case NetJoinStatus.NetSetupDomainName:
                        case NetJoinStatus.NetSetupWorkgroupName:

                            switch (nstatus) {
                                case NetJoinStatus.NetSetupDomainName:
                                    ret.DomainOrWorkgroupName = Marshal.PtrToStringUni(nameBuffer);
                                    break;

                                case NetJoinStatus.NetSetupWorkgroupName:
                                    ret.DomainOrWorkgroupName = Marshal.PtrToStringUni(nameBuffer);
                                    break;
                            }
                            break;
                    }
                }

            } finally {
                if (nameBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(nameBuffer);
                }
            }

            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                // 格納
                s_domainInfo[workstationName] = ret;
            }

            // 戻り
            return ret;
        }

        /// <summary>
        /// ローカル PC はドメインに参加しているかどうか
        /// </summary>
        public static bool IsThisPCJoinedToDomain
        {
            get
            {
                if (s_isThisPCJoinedToDomain == null) {
                    // Computed once on the first read and never refreshed; only NetSetupDomainName
                    // counts as joined, so a workgroup or unknown status gives false.
                    s_isThisPCJoinedToDomain = (NetServers.GetDomainInfo(AccountDirectory.ThisPCMachineName).JoinStatus == NetJoinStatus.NetSetupDomainName);
                }
                return (bool)s_isThisPCJoinedToDomain;
            }
        }

        /// <summary>
        /// サーバ名の NetBIOS 名などの表記揺れを正す
        /// </summary>
        public static string GetFixedName(string serverName)
        {
            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                string value;
                if (s_fixedName.TryGetValue(serverName, out value)) {
                    return value;
                }
            }

            string ret = serverName;
            // Only a domain controller is renamed: a controller DC01 that reports domain status
            // with the name CORP maps to CORP, so different controllers of one domain end up with
            // one name, while any other server keeps its given name.
            if (IsDomainController(serverName) == true) {
                // ドメインコントローラの場合は参加しているドメイン名に揃える
                DomainInfo domainInfo = GetDomainInfo(serverName);
                if (domainInfo.JoinStatus == NetJoinStatus.NetSetupDomainName) {
                    ret = domainInfo.DomainOrWorkgroupName;
                }
            }

            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                // The result is cached even when it equals the input, so later calls skip both
                // native queries.
                s_fixedName[serverName] = ret;
            }
            return ret;
        }

        /// <summary>
        /// フルパスからサーバー名抽出する
        /// </summary>
        public static string GetFixedNameFromFullPath(string fullPath)
        {
            // For a path on a local drive, GetServerName returns this PC's machine name, which
            // then goes through the same normalization.
            return GetFixedName(NetShares.GetServerName(fullPath));
        }

        /// <summary>
        /// NetBIOS名から DNS ドメイン名に変換
        /// </summary>
        /// <param name="netBiosDomainName">ドメイン名</param>
        /// <returns>DNS ドメイン名 ( FD1TEST.TEST 等 )</returns>
        public static string GetDnsDomainName(string netBiosDomainName)
        {
            // Stays empty when DsGetDcName fails; unlike the server lookups, this result is not
            // cached, so each call queries again.
            string ret = "";
            IntPtr infoBuffer = System.IntPtr.Zero;
            try {

                // NetBIOS 名を渡し、DNS 名で返してもらう (DS_IS_FLAT_NAME | DS_RETURN_DNS_NAME)
                if (NativeMethods.DsGetDcName(null, netBiosDomainName, IntPtr.Zero, null, 0x40010000u, out infoBuffer) == NativeMethods.NERR_Success) {
                    NativeMethods.DOMAIN_CONTROLLER_INFO info = (NativeMethods.DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(infoBuffer, typeof(NativeMethods.DOMAIN_CONTROLLER_INFO));
                    ret = info.DomainName;
                }

            } finally {
                if (infoBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(infoBuffer);
                }
            }
            return ret;
        }

        #endregion

        #region 関連構造体宣言

        /// <summary>
        /// A value type, so each read from the cache hands the caller its own copy.
        /// </summary>
        internal struct DomainInfo
        {
            public NetJoinStatus JoinStatus;
            public string DomainOrWorkgroupName;
        }

        #endregion

        #region サーバー所属のグループ情報・サーバーが割り当てているグループ情報の取得

        /// <summary>
        /// ■ローカルグループのメンバーを取得
        /// </summary>
        public static System.Collections.ArrayList GetLocalGroupMembers(string serverName, string groupName)
        {
            System.Collections.ArrayList ret = null;

            IntPtr infoBuffer = System.IntPtr.Zero;
            try {

                int entriesread;
                int totalentries;
                int resume_handle = 0;
                uint level = 2;
                // Passing uint.MaxValue as the preferred length asks for all entries in one
                // buffer, so resume_handle is passed once and never looped on; level 2 entries
                // give each member as domain\name.
                if (NativeMethods.NetLocalGroupGetMembers(serverName, groupName, level, out infoBuffer, uint.MaxValue, out entriesread, out totalentries, ref resume_handle) == NativeMethods.NERR_Success) {
                    // Returns null, not an empty list, both when the call fails and when the group
                    // has no members, so callers must check for null.
                    if (entriesread > 0) {
                        ret = new System.Collections.ArrayList();
                        System.Type t = typeof(NativeMethods.LOCALGROUP_MEMBERS_INFO_2);
                        int size = Marshal.SizeOf(t);
                        for (int i = 0; i < entriesread; i++) {
                            // Entries lie back to back, so entry i is read at an offset of i times
                            // the marshalled struct size.
                            NativeMethods.LOCALGROUP_MEMBERS_INFO_2 info = (NativeMethods.LOCALGROUP_MEMBERS_INFO_2)Marshal.PtrToStructure(System.IntPtr.Add(infoBuffer, i * size), t);
                            ret.Add(info.lgrmi2_domainandname);
                        }
                    }
                }
            } finally {
                if (infoBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(infoBuffer);
                }
            }
            return ret;
        }

        /// <summary>
        /// ■指定サーバーでユーザーが所属するローカルグループを取得
        /// </summary>
        public static System.Collections.ArrayList GetUserLocalGroups(string serverName, string userName)
        {
            System.Collections.ArrayList ret = null;

            IntPtr infoBuffer = System.IntPtr.Zero;
            try {

                int entriesread;
                int totalentries;
                uint flags = 0;
                uint userGroupsLevel = 0;   // USERGROUPS型
                // Level 0 gives bare group names, so the server name is put in front to match the
                // domain\name form; as in GetLocalGroupMembers, both failure and having no groups
                // give null.
                if (NativeMethods.NetUserGetLocalGroups(serverName, userName, userGroupsLevel, flags, out infoBuffer, uint.MaxValue, out entriesread, out totalentries) == NativeMethods.NERR_Success) {
                    if (entriesread > 0) {
                        ret = new System.Collections.ArrayList();
                        System.Type t = typeof(NativeMethods.LOCALGROUP_USERS_INFO_0);
                        int size = Marshal.SizeOf(t);
                        for (int i = 0; i < entriesread; i++) {
                            NativeMethods.LOCALGROUP_USERS_INFO_0 info = (NativeMethods.LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(System.IntPtr.Add(infoBuffer, i * size), t);
                            ret.Add(serverName + @"\" + info.lgrui0_name);
                        }
                    }
                }
            } finally {
                if (infoBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(infoBuffer);
                }
            }
            return ret;
        }

        #endregion


    }
}
