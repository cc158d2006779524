/*
 * Lists a folder's subfolders, and its files when files are output, on a thread-pool task started
 * before the walker reaches that folder. When permissions are output, it also passes the listed
 * paths to AccessRulePrefetcher.Begin. The walker calls Start for folders it will reach soon and
 * Take when it arrives. Take hands over the task's result and forgets the path, or lists on the
 * spot if nothing was started. Listing errors are kept in the Listing rather than thrown, so a
 * background failure reaches the walker only when it takes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// 走査に先立って、フォルダのサブフォルダ・ファイルの一覧を別スレッドで読む。
    /// 権限を出力するときは、一覧の先頭の項目の AccessRule も読み始める
    /// </summary>
    internal sealed class FolderListPrefetcher
    {
        /// <summary>
        /// How many following sibling folders the walker asks to list ahead.
        /// </summary>
        public const int LOOKAHEAD = 4;

        /// <summary>
        /// 1 フォルダ分の一覧。失敗は例外として持ち、受け取った側で投げ直す
        /// </summary>
        internal sealed class Listing
        {
            /// <summary>
            /// Set as soon as the arranged list exists; directoriesException is set if the listing
            /// or the Begin call threw.
            /// </summary>
            public DirectoryInfo[] directories;
            /// <summary>
            /// Stays null when files are not output, and so does filesException.
            /// </summary>
            public FileInfo[] files;
            public Exception directoriesException;
            public Exception filesException;
            /// <summary>
            /// Null unless permissions are output; built from the arranged array, so it follows the
            /// same order.
            /// </summary>
            public Task<AccessRulePrefetcher.Loaded>[] directoryLoads;
            public Task<AccessRulePrefetcher.Loaded>[] fileLoads;
        }

        private readonly bool m_IsOutputFile;
        private readonly bool m_IsOutputAuthority;
        private readonly bool m_IsExplorerOrder;
        private readonly bool m_IsIncludeHidden;
        // Keys are the folder paths as the walker passes them, with the long-path prefix and a
        // trailing backslash.
        private readonly Dictionary<string, Task<Listing>> m_started = new Dictionary<string, Task<Listing>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the ordering flag off and includes hidden items.
        /// </summary>
        public FolderListPrefetcher(bool IsOutputFile, bool IsOutputAuthority)
            : this(IsOutputFile, IsOutputAuthority, false, true)
        {
        }

        public FolderListPrefetcher(bool IsOutputFile, bool IsOutputAuthority, bool IsExplorerOrder, bool IsIncludeHidden)
        {
            m_IsOutputFile = IsOutputFile;
            m_IsOutputAuthority = IsOutputAuthority;
            m_IsExplorerOrder = IsExplorerOrder;
            m_IsIncludeHidden = IsIncludeHidden;
        }

        /// <summary>
        /// 一覧の読込みを始める（始めていれば何もしない）
        /// </summary>
        public void Start(string strPath)
        {
            // A second Start for the same path before its Take reuses the running task rather than
            // listing twice.
            if (!m_started.ContainsKey(strPath))
            {
                m_started[strPath] = Task.Run(() => List(strPath));
            }
        }

        /// <summary>
        /// 一覧を受け取る。始めていなければここで読む
        /// </summary>
        public Listing Take(string strPath)
        {
            Task<Listing> task;
            if (m_started.TryGetValue(strPath, out task))
            {
                // Removing the entry means a later Start for this path lists the folder again.
                m_started.Remove(strPath);
                // Blocks until the background listing ends; List catches its listing errors, so
                // they come back inside the Listing.
                return task.Result;
            }
            // Nothing was started for this path, so the folder is listed on the calling thread.
            return List(strPath);
        }

        private Listing List(string strPath)
        {
            Listing listing = new Listing();
            DirectoryInfo folder = new DirectoryInfo(strPath);
            try
            {
                // Arranged before the rule reads begin, so directoryLoads lines up with the order
                // the walker sees.
                listing.directories = ExplorerOrder.Arrange(folder.GetDirectories(), m_IsExplorerOrder, m_IsIncludeHidden);
                if (m_IsOutputAuthority)
                {
                    listing.directoryLoads = AccessRulePrefetcher.Begin(PathsOf(strPath, listing.directories), true, listing.directories);
                }
            }
            catch (Exception ex)
            {
                listing.directoriesException = ex;
            }
            // Files are listed only when they are output.
            if (m_IsOutputFile)
            {
                try
                {
                    listing.files = ExplorerOrder.Arrange(folder.GetFiles(), m_IsExplorerOrder, m_IsIncludeHidden);
                    if (m_IsOutputAuthority)
                    {
                        listing.fileLoads = AccessRulePrefetcher.Begin(PathsOf(strPath, listing.files), false, listing.files);
                    }
                }
                catch (Exception ex)
                {
                    listing.filesException = ex;
                }
            }
            return listing;
        }

        /// <summary>
        /// The walker joins the same way, so a prefetched rule belongs to the path it writes.
        /// </summary>
        private static string[] PathsOf(string strFolder, FileSystemInfo[] infos)
        {
            // strFolder ends with a backslash, so Combine adds no separator: \\?\C:\data\ and a
            // give \\?\C:\data\a.
            return Array.ConvertAll(infos, info => Path.Combine(strFolder, info.Name));
        }
    }
}
