/*
 * Turns file paths into network-share terms and queries the shares of a server through Win32
 * calls. GetServerName and GetSharePath strip the long-path prefix, then either split a UNC path
 * at its backslashes or resolve a drive letter to its UNC connection with WNetGetConnection. A
 * local drive falls back to this PC's name. Drive connections are cached per drive string under
 * s_lock. Enum, GetLocalPath and GetDacl call NetShareEnum or NetShareGetInfo at different levels
 * and release each native buffer in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Alsarex.Security.AccessControl;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// その他
	/// </summary>
	internal static class NetShares
	{
        /// <summary>
        /// 接続先リソース名のバッファ長
        /// </summary>
        private const int REMOTE_NAME_LENGTH = 1000;

        /// <summary>
        /// このクラスのスレッドセーフを実現するロックオブジェクト
        /// </summary>
        /// <remarks>
        /// このクラスを参照するクラスがパフォーマンスのため独自スレッドを持つ可能性も配慮して導入
        /// </remarks>
        private static readonly object s_lock = new object();

        /// <summary>
        /// サーバ名 -> ドライブ名
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> s_driveConnection
            = new System.Collections.Generic.Dictionary<string, string>();

        #region サーバー内の共有名(NetShareEnum)取得、共有フォルダを取得(NetShareGetInfo)

        /// <summary>
        /// 共有情報
        /// </summary>
        internal struct ShareInfo
        {
            public string Name;
            public uint Type;
            public string Remark;

            public bool IsDisk
            {
                // Compares the whole type value, so a share whose type has any flag bits set
                // beside the disk type is not reported as a disk.
                get { return (Type == NativeMethods.STYPE_DISKTREE); }
            }

            public override string ToString()
            {
                return this.Name;
            }
        }

        /// <summary>
        /// サーバー内の共有名の取得
        /// </summary>
        /// <param name="serverName">\\0000-PC のような形式</param>
        public static NetShares.ShareInfo[] Enum(string serverName)
        {
            List<NetShares.ShareInfo> list = null;

            IntPtr infoBuffer = System.IntPtr.Zero;
            try {

                int entriesread;
                int totalentries;
                int resume_handle = 0;
                // A null server name is passed as empty, which the API treats as the local
                // computer; uint.MaxValue asks for every entry in one buffer, so resume_handle is
                // never looped on.
                int ret = NativeMethods.NetShareEnum(serverName ?? "", 1, out infoBuffer, uint.MaxValue, out entriesread, out totalentries, ref resume_handle);
                if (ret == 0) { // 0 は成功
                                // サーバから見て公開しているフォルダが取れる

                    System.Type t = typeof(NativeMethods.SHARE_INFO_1);
                    int size = Marshal.SizeOf(t);
                    // The list is created only when the first entry is read, so a successful call
                    // that finds no shares returns null rather than an empty array.
                    for (int i = 0; i < entriesread; i++) {
                        NativeMethods.SHARE_INFO_1 info = (NativeMethods.SHARE_INFO_1)Marshal.PtrToStructure(System.IntPtr.Add(infoBuffer, i * size), t);
                        if (list == null) {
                            list = new List<ShareInfo>();
                        }
                        list.Add(new ShareInfo {
                            Name = info.shi1_netname,
                            Type = info.shi1_type,
                            Remark = info.shi1_remark
                        });
                    }

                } else {
                    // On failure the array holds one pseudo-share whose Name is "ERROR=" plus the
                    // return code and whose Type is 10, so callers get the code in place of a
                    // share list; e.g. a return of 53 gives Name "ERROR=53".
                    list = new List<ShareInfo>();
                    list.Add(new ShareInfo {
                        Name = "ERROR=" + ret.ToString(), Type = 10u,
                        Remark = string.Empty
                    });
                }
            } finally {
                if (infoBuffer != IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(infoBuffer);
                }
            }

            if (list != null) {
                return list.ToArray();
            }
            return null;
        }

        /// <summary>
        /// サーバー内の共有名のローカルパス
        /// </summary>
        public static string GetLocalPath(string serverName, string shareName)
        {
            IntPtr buf = System.IntPtr.Zero;
            try {

                // レベル 2 で、共有のローカルパスが取得できる
                int ret = NativeMethods.NetShareGetInfo(serverName, shareName, 2, out buf);
                // Any nonzero result gives null, so a caller cannot tell a missing share from a
                // refused query.
                if (ret == 0) {
                    NativeMethods.SHARE_INFO_2 share_info = (NativeMethods.SHARE_INFO_2)Marshal.PtrToStructure(buf, typeof(NativeMethods.SHARE_INFO_2));
                    return share_info.shi2_path;
                } else {
                    return null;
                }

            } finally {
                if (buf != System.IntPtr.Zero) {
                    NativeMethods.NetApiBufferFree(buf);
                }
            }
        }

        /// <summary>
        /// サーバー内の共有名の共有レベル ACL の取得
        /// </summary>
        public static ShareAce[] GetDacl(string serverName, string shareName)
        {
            ShareAce[] ret = null;


            IntPtr infoBuffer = System.IntPtr.Zero;
            try {

                // Level 502 is the level that carries the share's security descriptor; on any
                // failure, null is returned before the struct is read.
                int ret0 = NativeMethods.NetShareGetInfo(serverName, shareName, 502, out infoBuffer);
                if (ret0 != 0) {
                    return null;
                }

                NativeMethods.SHARE_INFO_502 info = (NativeMethods.SHARE_INFO_502)Marshal.PtrToStructure(infoBuffer, typeof(NativeMethods.SHARE_INFO_502));

                // 特殊な共有などその他の種別は対象外
                switch (info.shi502_type) {
                    // Only these four plain type values are parsed; any other value, such as one
                    // with flag bits set, leaves ret null.
                    case NativeMethods.STYPE_DISKTREE:                  // 0 : ファイル共有
                    case NativeMethods.STYPE_PRINTQ:                    // 1 : 印刷共有
                    case NativeMethods.STYPE_DEVICE:                    // 2 : デバイス共有
                    case NativeMethods.STYPE_IPC: {                     // 3 : プロセス間通信（IPC）
                            try {
                                // A descriptor that fails to parse is reported as null, the same
                                // result as a failed query.
                                ret = ShareAce.FromSecurityDescriptor(info.shi502_security_descriptor);

                            } catch {
                                // 共有セキュリティ記述子が不正な場合は取得できないものとする

                                ret = null;
                            }
                            break;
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

        #region 各種変換
        /// <summary>
        /// フルパスから、サーバー名を取得する
        /// </summary>
        /// <param name="fullPath">\\?\ プレフィックスは除去されます</param>
        /// <returns>0000-PC 等のサーバー名</returns>
        public static string GetServerName(string fullPath)
        {
            string path = LongPath.RemovePrefix(fullPath);

            string ret = "";

            // Any colon is taken as a drive separator, and the text up to and including it, e.g.
            // "M:", is resolved as a drive; a path without a colon is parsed as UNC.
            int driveSeparatorIndex = path.IndexOf(":");
            if (driveSeparatorIndex == -1) {
                ret = GetServerNameFromUnc(path);

            } else {
                string driveName = GetConnectionFromDriveName(path.Substring(0, driveSeparatorIndex + 1));
                // Examples: \\?\UNC\srv\share\a loses its prefix and gives srv; C:\x on a local
                // drive gives this PC's name; M:\x, with M: connected to \\srv\share, gives srv.
                if (driveName == "") {  // ローカルドライブの場合は結果が空になる
                    ret = AccountDirectory.ThisPCMachineName;
                } else {
                    ret = GetServerNameFromUnc(driveName);
                }
            }

            return ret;
        }

        /// <summary>
        /// UNC から ネットワーク名を抽出する
        /// </summary>
        private static string GetServerNameFromUnc(string unc)
        {
            string path = LongPath.RemovePrefix(unc);

            string ret = "";

            // Text that does not start with \\ yields an empty name.
            if (path != "" && path.Substring(0, 2) == @"\\") {
                int separatorIndex = path.IndexOf(@"\", 2 /* \\ をスキップ */ );
                if (separatorIndex == -1) {
                    // たまに \\0000-PC のように共有名がなく要求されるケースあり
                    ret = path.Substring(2); // \\ をスキップ
                } else {
                    ret = path.Substring(2, separatorIndex - 2 /* \\ と \ をスキップ */); // \\ と \ をスキップ
                }
            }

            return ret;
        }

        /// <summary>
        /// ローカルPCかどうか
        /// </summary>
        public static bool IsThisPC(string fullPath)
        {
            // The comparison ignores case, unlike the name caches in NetServers.
            return (string.Compare(NetShares.GetServerName(fullPath), AccountDirectory.ThisPCMachineName, true) == 0) ? true : false;
        }

        #region GetSharePath 構造体定義

        /// <summary>
        /// ネットワークフルパス（ \\?\ などを除去して正規化しているため、システムが要求する絶対的なフルパスではない )
        /// </summary>
        internal struct SharePath
        {
            /// <summary>
            /// サーバー名
            /// </summary>
            public string ServerName;
            /// <summary>
            /// ネットワークフルパス( \\?\ を削除、 M:\abc または \\0000-PC\abc )
            /// </summary>
            public string NetFullPath;
            /// <summary>
            /// 共有部分のみのパス( \\0000-PC\abc 、abc )
            /// </summary>
            public string NetPath;
            /// <summary>
            /// 共有名( \\?\ は削除、 abc ）
            /// </summary>
            public string NetName;
        }
        #endregion

        /// <summary>
        /// フルパスから、サーバー名・ネットワークフルパス ( String型 ) ・共有部分のみのパス ( String型 ) ・共有名（abc等）の構造体を取得する
        /// </summary>
        /// <param name="fullPath">\\?\ プレフィックスは除去されます</param>
        public static NetShares.SharePath GetSharePath(string fullPath)
        {
            fullPath = LongPath.RemovePrefix(fullPath); // \\?\ が重複しないよう削除しておく

            NetShares.SharePath ret = new NetShares.SharePath();
            int driveSeparatorIndex = fullPath.IndexOf(":");
            if (driveSeparatorIndex == -1) {
                // UNC パスの場合

                int serverNameIndex = fullPath.IndexOf(@"\", 2);            // 0   1 2
                // Finds the backslash that ends the server part and then the one that ends the
                // share part; for \\srv\share\dir these are at indices 5 and 11, which gives
                // NetPath \\srv\share.
                int characterDirectoryIndex = (serverNameIndex == -1) ? -1 : fullPath.IndexOf(@"\", serverNameIndex + 1);     // 3   4 5
                if (characterDirectoryIndex == -1) {
                    // たまに \\0000-PC のように共有名がなく要求されるケースあり
                    ret.NetPath = fullPath;
                } else {
                    ret.NetPath = fullPath.Substring(0, characterDirectoryIndex);
                }
                ret.NetFullPath = fullPath;
            } else {
                string driveName = fullPath.Substring(0, driveSeparatorIndex + 1);
                string driveConnection = NetShares.GetConnectionFromDriveName(driveName);

                // A local drive keeps its drive name as NetPath, so C:\dir gives NetPath C: and
                // NetFullPath C:\dir.
                if (driveConnection == "") {
                    // ローカルドライブの場合は結果が空になる
                    ret.NetPath = driveName;
                } else {
                    ret.NetPath = driveConnection;
                }

                // The part after the colon and backslash is appended only when something follows
                // them, so M:\dir gives \\srv\share\dir, while C:\ gives NetFullPath C: rather
                // than C:\.
                if (fullPath.Length > driveSeparatorIndex + 2) {
                    ret.NetFullPath = ret.NetPath + @"\" + fullPath.Substring(driveSeparatorIndex + 2);
                } else {
                    ret.NetFullPath = ret.NetPath;
                }
            }

            // A trailing backslash is dropped, so \\srv\share\dir\ and \\srv\share\dir give the
            // same NetFullPath.
            if (ret.NetFullPath.Substring(ret.NetFullPath.Length - 1) == @"\") {
                ret.NetFullPath = ret.NetFullPath.Substring(0, ret.NetFullPath.Length - 1);
            }

            // For \\srv\share, the backslash at index 5 leaves NetName share; when NetPath has no
            // backslash from index 2 on, as with C: or \\srv, IndexOf returns -1 and NetName is
            // the whole NetPath.
            int index = ret.NetPath.IndexOf(@"\", 2);                  // 0   1 2
            ret.NetName = ret.NetPath.Substring(index + 1);

            // Works on the prefix-free path; GetServerName resolves a drive letter again through
            // the same drive cache.
            ret.ServerName = NetShares.GetServerName(fullPath);

            return ret;
        }

        /// <summary>
        /// 与えられたパスがディレクトリであり、共有名のアクセス許可なのか
        /// </summary>
        /// <param name="isDirectory">ファイル系オブジェクトがディレクトリなら true</param>
        /// <param name="fullPath">与えられたパス</param>
        /// <returns>ルート共有フォルダなら true</returns>
        public static bool IsRootShareFolder(bool isDirectory, string fullPath)
        {
            if (isDirectory) {
                // ディレクトリならば

                SharePath netShare = NetShares.GetSharePath(fullPath);

                // Only the UNC form can be a share root; a local drive path never is, while a
                // mapped drive such as M:\ has become \\srv\share by this point and counts.
                if (netShare.NetFullPath.StartsWith(@"\\")) {
                    // ネットワークパスであれば

                    int serverNameIndex = netShare.NetFullPath.IndexOf(@"\", 2);            // 0   1 2
                    // Reached for a bare \\srv, which has no backslash after the server name.
                    if (serverNameIndex == -1) {
                        throw new Exception("Error; IsShareRoot; Unexpected processing.");
                    }
                    int characterDirectoryIndex = netShare.NetFullPath.IndexOf(@"\", serverNameIndex + 1);     // 3   4 5
                    // \\srv\share has no backslash after the share name and is a root;
                    // \\srv\share\dir is not.
                    if (characterDirectoryIndex == -1) {      // フォルダ部分が無かった場合は、共有フォルダ
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        #region ドライブ共有リソース取得
        /// <summary>
        /// ドライブレターから、共有リソースを取得する
        /// </summary>
        /// <param name="drive">M:等のドライブ名</param>
        private static string GetConnectionFromDriveName(string drive)
        {
            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                string value;
                if (s_driveConnection.TryGetValue(drive, out value)) {
                    return value;
                }
            }

            // The buffer holds up to REMOTE_NAME_LENGTH characters, and the length is passed by
            // reference; any nonzero result, including a connection name that does not fit, gives
            // an empty string.
            StringBuilder buffer = new StringBuilder(REMOTE_NAME_LENGTH);

            int localNameBufferLength = REMOTE_NAME_LENGTH;
            string ret = NativeMethods.WNetGetConnection(drive, buffer, ref localNameBufferLength) == 0
                ? buffer.ToString() : "";

            // 同期ロック（オブジェクトをロックし、制御を返すまで解除しない）
            lock (s_lock) {

                // The result, an empty one included, is kept for the life of the process under the
                // exact drive string, so M: and m: are cached separately and a drive that is
                // mapped or removed later keeps its first answer.
                s_driveConnection[drive] = ret;
            }
            return ret;
        }
        #endregion
	}
}
