using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// フォルダまたはファイルの情報（所有者・属性・日時・サイズ）を扱うクラスです。
    /// 権限は派生クラスの AccessRule が扱います。
    /// </summary>
    internal class AccessFile
    {
        /// <summary>
        /// Text of an owner that could not be read. The WPF views show it as blank or as message
        /// 10617.
        /// </summary>
        private const string OWNER_UNKNOWN = "Unknown";

        protected string m_strFullPath;
        protected bool m_IsDirectory;
        protected System.IO.DirectoryInfo directoryInfo;
        protected System.IO.FileInfo fileInfo;
        private string m_strOwner;

        public AccessFile()
        {
        }

        public AccessFile(string strFullPath, bool IsDirectory)
        {
            this.Init(strFullPath, IsDirectory);
        }

        /// <summary>
        /// 初期化
        /// </summary>
        protected void Init(string strFullPath, bool IsDirectory)
        {
            this.m_strFullPath = strFullPath;
            this.m_IsDirectory = IsDirectory;
            this.m_strOwner = null;
            // Only the info of the item's own kind is made; the other one stays null.
            if (IsDirectory)
            {
                this.directoryInfo = new System.IO.DirectoryInfo(strFullPath);
                this.fileInfo = null;
            }
            else
            {
                this.fileInfo = new System.IO.FileInfo(strFullPath);
                this.directoryInfo = null;
            }
        }

        /// <summary>
        /// フォルダ一覧で得た情報を使う（属性・日時・サイズを読み直さない）。null なら何もしない
        /// </summary>
        public void SetFileSystemInfo(System.IO.FileSystemInfo fileSystemInfo)
        {
            // An info of the other kind is ignored, so the item keeps the info made by Init.
            if (this.m_IsDirectory && fileSystemInfo is System.IO.DirectoryInfo)
            {
                this.directoryInfo = (System.IO.DirectoryInfo)fileSystemInfo;
            }
            else if (!this.m_IsDirectory && fileSystemInfo is System.IO.FileInfo)
            {
                this.fileInfo = (System.IO.FileInfo)fileSystemInfo;
            }
        }

        private System.IO.FileSystemInfo Info
        {
            get { return this.m_IsDirectory ? (System.IO.FileSystemInfo)this.directoryInfo : this.fileInfo; }
        }

        /// <summary>
        /// 属性・日時・サイズを取得する
        /// </summary>
        public void ForceLoad_FileInfo()
        {
            // Reading one value makes the info load its data once. An info from a folder listing
            // already holds the data, so nothing is read from the disk again.
            FileAttributes attributes = this.Info.Attributes;
        }

        public FileAttributes fileAttributes
        {
            get { return this.Info.Attributes; }
        }

        public DateTime CreationTime
        {
            get { return this.Info.CreationTime; }
        }

        public DateTime LastWriteTime
        {
            get { return this.Info.LastWriteTime; }
        }

        public DateTime LastAccessTime
        {
            get { return this.Info.LastAccessTime; }
        }

        /// <summary>
        /// Bytes of a file. A folder gives 0.
        /// </summary>
        public long FileSize
        {
            get { return this.m_IsDirectory ? 0 : this.fileInfo.Length; }
        }

        /// <summary>
        /// 所有者（"ドメイン\アカウント"。名前にならない SID はそのまま、読めないときは "Unknown"）
        /// </summary>
        public string Owner
        {
            get
            {
                if (this.m_strOwner == null)
                {
                    try
                    {
                        // Only the owner section is read when the rules have not been loaded.
                        this.SetSecurityForOwner(this.m_IsDirectory
                            ? (FileSystemSecurity)this.directoryInfo.GetAccessControl(AccessControlSections.Owner)
                            : this.fileInfo.GetAccessControl(AccessControlSections.Owner));
                    }
                    catch (Exception ex)
                    {
                        FADLog.Error("AccessFile.Owner " + FADLog.FileNameForLog(this.m_strFullPath), ex);
                        this.m_strOwner = OWNER_UNKNOWN;
                    }
                }
                return this.m_strOwner;
            }
        }

        /// <summary>
        /// 読み込んだセキュリティから所有者を取り出す
        /// </summary>
        protected void SetSecurityForOwner(FileSystemSecurity security)
        {
            SecurityIdentifier sid = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // SidNameCache keeps the names, so each SID is looked up once.
            this.m_strOwner = sid == null ? OWNER_UNKNOWN : SidNameCache.Translate(sid).Value;
        }

        /// <summary>
        /// 所有者名のキャッシュを空にする（所有者名は SidNameCache が覚えている）
        /// </summary>
        public static void ClearOwnerCache()
        {
            SidNameCache.Clear();
        }
    }
}
