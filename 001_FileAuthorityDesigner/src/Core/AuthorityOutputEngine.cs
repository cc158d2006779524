/*
 * Walks a folder tree and writes one worksheet row per folder and file, holding its path, tree
 * position, a rights code per account column, owner, attributes, timestamps, sizes and a
 * password-check result. Walk writes the share rows first, then the root row, then
 * ListOutput_Sub_File recurses depth-first; it takes prefetched directory listings and prefetched
 * access rules, and each entry is written by ListOutputSub_SetCellValue. The run shares state
 * through the parameter object: the data row counter xsInfo.IDX_RowCount, the account-to-column
 * table htUserSids, the reverse-lookup dictionary and the authority flag. Sheet writes are made
 * while the host's SheetLock is held, and the lock is dropped around slow file-system calls. A row
 * whose rights are all inherited can be cleared so the next entry reuses it, and folder size
 * totals flow upward through FolderFileSize once each recursive call returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.PasswordCheck;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Holds the walk state for one output run: the counters below, the folder-list prefetcher and
    /// the per-row list of reverse-lookup columns. The parameter object it receives is also changed
    /// during the run: its row counter, its account table and, in LicenceChecked, its authority
    /// flag.
    /// </summary>
    internal sealed class AuthorityOutputEngine
    {
        /// <summary>
        /// Run options plus the worksheet context. Its xsInfo.IDX_RowCount is a 0-based data row
        /// counter, and adding ntemplateHeaderRangeRowCount to it gives the sheet row.
        /// </summary>
        private readonly AuthorityOutputParam m_ThreadParamFAD;
        /// <summary>
        /// Supplies SheetLock, the cancel flag and the command-line mode, and receives the
        /// current-path and new-account notifications.
        /// </summary>
        private readonly IAuthorityOutputHost m_host;
        /// <summary>
        /// Set to the fixed path of the folder being listed at the start of each
        /// ListOutput_Sub_File call.
        /// </summary>
        private string m_strFullPah_Current = "";

        /// <summary>
        /// Counts each entry passed to ListOutputSub_SetCellValue or
        /// ListOutputSub_SetCellValueOnError, including rows that are omitted later. All four
        /// counters are raised with Interlocked.Increment.
        /// </summary>
        public long m_nOutputVisited = 0;
        /// <summary>
        /// Rows cleared by the inherited-rights omission rule. Their row index is taken by the next
        /// entry.
        /// </summary>
        public long m_nOutputOmitted = 0;
        /// <summary>
        /// Kept rows whose information cell holds text other than the password result, plus each
        /// error row written by ListOutputSub_SetCellValueOnError.
        /// </summary>
        public long m_nOutputErrors = 0;
        /// <summary>
        /// Kept rows for which the password check returned text.
        /// </summary>
        public long m_nOutputPassword = 0;
        /// <summary>
        /// Set when the row counter reaches 99000000. The run is then cancelled through the host.
        /// </summary>
        public bool IsOutputTruncated = false;

        /// <summary>
        /// 走査に先立ってフォルダの一覧を先読みする。
        /// </summary>
        private FolderListPrefetcher m_folderListPrefetcher = new FolderListPrefetcher(true, false);

        /// <summary>
        /// 現在の行で逆引きに登録した列番号
        /// </summary>
        private readonly List<int> m_listReverseLookupColumnsOfRow = new List<int>();

        /// <summary>
        /// Replaces the prefetcher made by the field initializer with one built from the file,
        /// authority, order and hidden-entry options of this run.
        /// </summary>
        public AuthorityOutputEngine(AuthorityOutputParam param, IAuthorityOutputHost host)
        {
            m_ThreadParamFAD = param;
            m_host = host;
            m_folderListPrefetcher = new FolderListPrefetcher(param.IscheckBoxOutputFile,
                                                              param.IscheckBoxOutputAutholity,
                                                              param.IsExplorerOrder,
                                                              param.IsIncludeHidden);
        }

        /// <summary>
        /// Blocks until the current thread holds the host's SheetLock. Monitor is re-entrant, so a
        /// second call on the same thread nests instead of deadlocking.
        /// </summary>
        private void GetLock_wbv()
        {
            Monitor.Enter(m_host.SheetLock);
        }

        /// <summary>
        /// Exits SheetLock once if the current thread holds it. The IsEntered check turns a surplus
        /// release into a no-op instead of a SynchronizationLockException, but a nested acquire
        /// still needs its own release.
        /// </summary>
        private void ReleaseLock_wbv()
        {
            if (Monitor.IsEntered(m_host.SheetLock))
            {
                Monitor.Exit(m_host.SheetLock);
            }
        }

        /// <summary>
        /// 処理中のフォルダパスを通知します。
        /// </summary>
        /// <param name="strFullPah_Current">表示対象のパス</param>
        private void DisaplyOutputFullPaht_Current(string strFullPah_Current)
        {
            m_host.OnCurrentPath(strFullPah_Current);
        }

        /// <summary>
        /// キャンセル時などに行うアウトプット処理中止の命令を発行します
        /// </summary>
        private void CancelOutputThread()
        {
            // Only raises the host's cancel flag. The walk notices it at its next
            // IsCancelOutputThread check.
            m_host.RequestCancel();
        }

        /// <summary>
        /// アウトプット処理中止の状態かどうか問い合わせを行います。例外を発生させないことで途中の処理を中断させないようにしています。
        /// </summary>
        private bool IsCancelOutputThread()
        {
            // Each entry loop checks this first and returns early, so rows already written stay in
            // the sheet.
            return m_host.IsCancelRequested;
        }

        /// <summary>
        /// The type argument is not used. Only the fixed account name, its column and the file-root
        /// server name are passed to the host.
        /// </summary>
        private void ThreadDisplayGroupOrUserByNTAccount(object type, string strNTAccount_LongName_Fixed, int nColumn_Auhtolity, string strServerName_FileRoot)
        {
            m_host.OnNewAccount(strNTAccount_LongName_Fixed, nColumn_Auhtolity, strServerName_FileRoot);
        }

        //******************************
        // Constant
        //******************************

        private const int CONST_OUTPUT_EXCEL_ROW_Title_NTAccountName = 7;
        /// <summary>
        /// Tree-view columns start at 0. An entry's name goes into column level minus 1, up to
        /// column 40.
        /// </summary>
        private const int CONST_OUTPUT_EXCEL_COLUMN_TreeLevelFilePath = 0;
        /// <summary>
        /// The fixed metadata columns run from 41 to 56, directly after the 41 tree columns.
        /// </summary>
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileFullPath = 41;
        private const int CONST_OUTPUT_EXCEL_COLUMN_TreeLevel = 42;
        private const int CONST_OUTPUT_EXCEL_COLUMN_IsDirectory = 43;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileName = 44;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileExtension = 45;
        private const int CONST_OUTPUT_EXCEL_COLUMN_OWNER = 46;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileAttributes = 47;
        private const int CONST_OUTPUT_EXCEL_COLUMN_CreationTime = 48;
        private const int CONST_OUTPUT_EXCEL_COLUMN_LastWriteTime = 49;
        private const int CONST_OUTPUT_EXCEL_COLUMN_LastAccessTime = 50;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FolderLength = 51;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FolderCount = 52;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileCount = 53;
        private const int CONST_OUTPUT_EXCEL_COLUMN_FileLength = 54;
        private const int CONST_OUTPUT_EXCEL_COLUMN_Infomation = 55;
        private const int CONST_OUTPUT_EXCEL_COLUMN_InfelitanceFlg = 56;
        /// <summary>
        /// First account column. The account allocated n-th (0-based, in first-seen order) uses
        /// column 57+n, and column 57+10000 collects every account past the limit.
        /// </summary>
        private const int CONST_OUTPUT_EXCEL_COLUMN_Autholity = 57;
        /// <summary>
        /// Caps the tree column so a name never spills into the FileFullPath column 41: level 41
        /// and deeper all land in column 40.
        /// </summary>
        private const int MAX_COL_TREELEVEL = 41;               // ツリー表示の最大階層
        private const int MAX_COL_AUTHOLITY = 10000;            // アカウント列の最大数
        /// <summary>
        /// Inheritance-flag cell values. Diff means inheritance is on but explicit rules exist;
        /// NInf means the rules are protected from inheritance.
        /// </summary>
        private const string OUTPUT_SYMBOL_INFELLITANCEFLG_Diff = "Diff";
        private const string OUTPUT_SYMBOL_INFELLITANCEFLG_NInf = "NInf";
        /// <summary>
        /// Used in ListOutputSub_SetCellValueAutholity to find specific rights that are set
        /// together with generic ones.
        /// </summary>
        private const uint GenericSpecificMask = (uint)0x001F01FF;
        /// <summary>
        /// Marks a folder row. The share ACE output also uses it as the full-control code.
        /// </summary>
        private const string OUTPUT_SYMBOL_ISFOLDER = "F";
        /// <summary>
        /// Together with Offline, these attribute bits exclude a file from the password check,
        /// because its content is not held locally and would have to be recalled to read it.
        /// </summary>
        private const FileAttributes FILE_ATTRIBUTE_RECALL_ON_OPEN = (FileAttributes)0x00040000;
        private const FileAttributes FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = (FileAttributes)0x00400000;

        /// <summary>
        /// フォルダ・ファイルのサイズと件数の集計用クラス
        /// </summary>
        private class FolderFileSize
        {
            /// <summary>
            /// 0-based data row of the folder this total belongs to. It is set to -1 when that row
            /// is omitted, so the totals are not written onto a row that the next entry takes over.
            /// </summary>
            public int m_nRowCount;
            /// <summary>
            /// Sum of file sizes in bytes under this folder, down to the walked depth.
            /// </summary>
            public long m_lFolderSize;
            /// <summary>
            /// Includes the folder itself, because its own row adds 1. The written count subtracts
            /// that 1 again.
            /// </summary>
            public long m_lFolderCount;
            public long m_lFileCount;

            /// <summary>
            /// Receives the row counter before the folder's row is written, which is the row that
            /// folder will occupy.
            /// </summary>
            public FolderFileSize(int nParentFolder_RowCount)
            {
                m_nRowCount = nParentFolder_RowCount;
            }

            /// <summary>
            /// Folds a finished child folder into this one and leaves m_nRowCount untouched.
            /// Example: a child totalling 2 folders, 3 files and 500 bytes adds exactly those three
            /// numbers.
            /// </summary>
            public void Add(FolderFileSize folderFileSize)
            {
                m_lFolderSize += folderFileSize.m_lFolderSize;
                m_lFolderCount += folderFileSize.m_lFolderCount;
                m_lFileCount += folderFileSize.m_lFileCount;
            }
        }

        //******************************
        // 共有ファイルのアウトプット処理
        //******************************
        public void Walk()
        {
            // Row 0 is the first data row after the template header. Share rows come first, so the
            // root folder's row starts where they end.
            m_ThreadParamFAD.xsInfo.IDX_RowCount = 0;

            //1) 共有フォルダのアウトプット処理
            ListOutput_Sub_ShareFolder(m_ThreadParamFAD.strFullPath);

            //2) フォルダ、ファイルのアウトプット処理
            FolderFileSize folderFileSize = new FolderFileSize(m_ThreadParamFAD.xsInfo.IDX_RowCount);
            // The root row has an empty parent, so its full path becomes its name, and it sits at
            // tree level 1. It is marked as a folder only when Directory.Exists confirms it.
            ListOutputSub_SetCellValue("", m_ThreadParamFAD.strFullPath, 1, Directory.Exists(LongPath.GetFullPathFix(m_ThreadParamFAD.strFullPath, true)), folderFileSize);
            // Recursion starts at level 1 with the root's own FolderFileSize, which collects the
            // totals for the whole tree.
            ListOutput_Sub_File(m_ThreadParamFAD.strFullPath, 1, folderFileSize);
            if (m_ThreadParamFAD.IscheckBoxOutputSize)
            {
                // The root totals are written last, after every descendant has been added to them.
                ListOutputSub_SetCellValueFoderFileSize_FoderFileCount(folderFileSize);
            }
        }

        /// <summary>
        /// 例外の表示テキストを返す。アクセス拒否時は固定文を返し、長いパスの接頭辞は取り除く。
        /// </summary>
        internal static string InfoText(Exception ex)
        {
            // Access-denied errors get the fixed message 11204 instead of the system text.
            if (ex is UnauthorizedAccessException)
                return Messages.Message(11204);
            // The UNC form is replaced before the plain prefix. \\?\UNC\srv\share becomes
            // \\srv\share and \\?\C:\data becomes C:\data; in the other order the first would
            // become UNC\srv\share.
            return (ex.Message ?? "").Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "");
        }

        /// <summary>
        /// 共有フォルダの情報（共有名・パス・共有のアクセス権）をアウトプットする。
        /// </summary>
        private void ListOutput_Sub_ShareFolder(string strFullPath)
        {
            //------------------------------------------------------
            // 共有フォルダ情報のアウトプット
            //------------------------------------------------------
            if (!m_ThreadParamFAD.IscheckBoxOutputShareFolder)
                return;

            // The lock is held through the whole method except inside the catch. There it is
            // dropped while the error row is written, then taken again so the finally's release
            // stays balanced.
            GetLock_wbv();
            int nDataCount = 0;
            // Sheet row of the next data row. The label written below goes into column 0 of this
            // row, which also becomes the first share row.
            int IDX_Row = m_ThreadParamFAD.xsInfo.IDX_RowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;
            try
            {
                //------------------------------------------------------
                // PC(localhost)、share folder名
                //------------------------------------------------------
                if (NetShares.IsThisPC(strFullPath))
                {
                    // Local-PC path: one row per local share, sorted by name with
                    // ExplorerOrder.CompareNames, each read with the local machine name as the
                    // server.
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_TreeLevelFilePath].Value = Messages.Message(422);

                    //------------------------------------------------------
                    // PCの共有情報　＋　ACL（TreeLevel同等でアウトプット）
                    //------------------------------------------------------
                    Hashtable ht = ShareFolder.GetThisPC_Shares();
                    // When no share table comes back, no row is written, and the finally puts
                    // message 425 on the row.
                    if (ht != null)
                    {
                        string strServerName_FileRoot = AccountDirectory.ThisPCMachineName;
                        var shareEntries = new List<DictionaryEntry>();
                        foreach (DictionaryEntry de in ht)
                        {
                            shareEntries.Add(de);
                        }
                        shareEntries.Sort((x, y) => ExplorerOrder.CompareNames(x.Key.ToString(), y.Key.ToString()));

                        foreach (DictionaryEntry deShare in shareEntries)
                        {
                            // Each share takes the next row. The counter is advanced after each
                            // share, and nDataCount records how many rows were written.
                            IDX_Row = m_ThreadParamFAD.xsInfo.IDX_RowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;
                            ListOutput_Sub_ShareFolder_Sub(IDX_Row, strServerName_FileRoot, deShare.Key.ToString(), deShare.Value.ToString());
                            m_ThreadParamFAD.xsInfo.IDX_RowCount += 1;
                            nDataCount += 1;
                        }
                    }
                }
                else
                {
                    // Network path: a single row for the share the path belongs to, using the
                    // server, share name and share path returned by NetShares.GetSharePath.
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_TreeLevelFilePath].Value = Messages.Message(423);
                    IDX_Row = m_ThreadParamFAD.xsInfo.IDX_RowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;

                    //------------------------------------------------------
                    //サーバー名、ネット上の共有名、共有パス名を取得
                    //------------------------------------------------------
                    NetShares.SharePath sharePath = NetShares.GetSharePath(strFullPath);
                    int nPos = strFullPath.IndexOf(@"\", @"\\".Length);
                    ListOutput_Sub_ShareFolder_Sub(IDX_Row, sharePath.ServerName, sharePath.NetName, sharePath.NetPath);
                    m_ThreadParamFAD.xsInfo.IDX_RowCount += 1;
                    nDataCount += 1;
                }
            }
            catch (Exception ex)
            {
                // The lock is released before ListOutputSub_SetCellValueOnError, which takes and
                // releases it itself. That call writes the failure as an error row at level 0 and
                // advances the row counter.
                ReleaseLock_wbv();
                //フォルダがアクセスされているので、CreateFileが失敗する場合があります。バックアップソフト等
                try
                {
                    string strMessage = Messages.Message(424);
                    FADLog.ReadError(strMessage, ex, 200, "ListOutput_Sub_ShareFolder", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    ListOutputSub_SetCellValueOnError(strFullPath, 0, true, new Exception(strMessage + ex.Message));
                }
                catch
                {
                    //フォルダがアクセスされているので、WorkBookが開けないこともあります。
                    //このパターンは想定済みのため、エラーを発生させない。
                }
                // Retakes the lock so the release in the finally has a matching acquire.
                GetLock_wbv();
            }

            finally
            {
                try
                {
                    // Draws a thick bottom border on the last share row, from column 0 through the
                    // overflow account column, to separate the share block from the folder rows.
                    XBorder border = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, 0, IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Autholity + MAX_COL_AUTHOLITY].Borders[XBordersIndex.EdgeBottom];
                    border.LineStyle = XLineStyle.Continuous;
                    border.Weight = XBorderWeight.Thick;
                    border.Color = OutputColors.Rule;

                    //アクセス権なしで共有フォルダにアクセスできませんと表示する
                    if (nDataCount == 0)
                    {
                        // Without any share row, a row is still used for the message, so the root
                        // folder row that follows does not overwrite it.
                        m_ThreadParamFAD.xsInfo.IDX_RowCount++;
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value = Messages.Message(425);
                    }
                }
                catch
                { /*無視する*/
                }
                ReleaseLock_wbv();
            }
        }

        /// <summary>
        /// Fills one share row: the share path goes in the full-path column, the share name in the
        /// name column, and then one right code per ACE in that account's column.
        /// </summary>
        private void ListOutput_Sub_ShareFolder_Sub(int nRow, string strServerName_Original, string strNetName, string strNetPath)
        {
            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_FileFullPath].Value = strNetPath;
            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_FileName].Value = strNetName;

            ShareAce[] dacl;
            if (m_ThreadParamFAD.IscheckBoxOutputAutholity)
            {
                // Once nine rows exist without a licence, this may turn authority output off for
                // the rest of the run; the ACL of this share is still read.
                LicenceChecked();
            }
            else
            {
                // Without authority output, the row only gets explanatory messages appended to its
                // existing information text, and no ACL is read.
                XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                range.Value = range.Value
                    + Messages.Message(10054)
                    + Messages.Message(10053)
                    + Messages.Message(10055) + Environment.NewLine
                    + Messages.Message(415) + 10.ToString() + Messages.Message(416);
                return;
            }
            dacl = NetShares.GetDacl(strServerName_Original, strNetName); // ACLを取得

            // 共有フォルダのACLを取得できないケースがある
            if (dacl == null)
            {
                // A null DACL from NetShares gets message 444 and no account cells.
                m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value = Messages.Message(444);
                return;
            }

            foreach (ShareAce ace in dacl)
            {
                string strAccount = ace.Name;
                // An ACE with an empty account name is labelled with message 426, so it still gets
                // a column of its own.
                if (strAccount == "")
                {
                    strAccount = Messages.Message(426);
                }
                int nColumn_Auhtolity = ListOutputSub_SetCellValueNTAccount(strAccount);
                string strController = "";

                // Share rights are reduced to the strongest of F, M or R that is fully present;
                // rights matching none of them leave only the sign. Example: an allow ACE with
                // Read only gives R+, and a deny ACE with Full Control gives F-.
                if ((ace.fileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                {
                    strController = OUTPUT_SYMBOL_ISFOLDER;
                }
                else if ((ace.fileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify)
                {
                    strController = "M";
                }
                else if ((ace.fileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
                {
                    strController = "R";
                }

                // aceType 0 is written as + and any other value as -.
                if (ace.aceType == 0)
                {
                    strController += "+";
                }
                else
                {
                    strController += "-";
                }

                m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, nColumn_Auhtolity].Value = strController;
            }
        }

        /// <summary>準備済みの指定順 AccessRule（受領専用）を取る</summary>
        private AccessRulePrefetcher.Loaded TakePrefetched(AccessRulePrefetcher prefetcher, int nIndex)
        {
            // Without a prefetcher (authority output off) the caller gets null. With one, nIndex
            // must follow the order of the path array the prefetcher was built from.
            if (prefetcher == null)
                return null;
            return prefetcher.Take(nIndex);
        }

        /// <summary>
        /// フォルダのアウトプット処理。指定の階層に達すると処理を終えます。
        /// </summary>
        /// <param name="strFullPath"></param>
        /// <param name="nCurrentTreeLevel">フォルダの階層。引数で与える初期値は"1"。現在処理中のフォルダごとに増減する。</param>
        /// <param name="folderFileSize_Parent">親フォルダに対するフォルダの集計結果</param>
        private void ListOutput_Sub_File(
            string strFullPath,
            int nCurrentTreeLevel,
            FolderFileSize folderFileSize_Parent)
        {
            // Depth guard. With nTreeLevel 3 the root is level 1, its children level 2 and its
            // grandchildren level 3, and the call made for a level-3 folder returns here without
            // listing it.
            if (nCurrentTreeLevel >= m_ThreadParamFAD.nTreeLevel)
            {
                return;
            }
            // From here on nCurrentTreeLevel is the level of this folder's children.
            nCurrentTreeLevel++;

            m_strFullPah_Current = LongPath.GetFullPathFix(strFullPath, true);
            string strFolderFix = m_strFullPah_Current;

            // 先読み済みのフォルダ一覧を受け取る
            long tListPrefetch = OutputTiming.Start();
            // Takes this folder's listing from the prefetcher. Listing errors are carried inside
            // the result and rethrown further down instead of being raised here.
            FolderListPrefetcher.Listing fishingDir = m_folderListPrefetcher.Take(strFolderFix);
            OutputTiming.Add(OutputTiming.Phase.List, tListPrefetch);

            //------------------------------------------------------
            // ファイルは、もとのディレクトリの格納順でアウトプット
            //------------------------------------------------------
            bool bExplorer = m_ThreadParamFAD.IsExplorerOrder;
            // Storage order writes the files before the subfolders and abandons the whole folder
            // on cancel. With IsExplorerOrder set, the files are written after the subfolder loop
            // instead.
            if (m_ThreadParamFAD.IscheckBoxOutputFile && !bExplorer)
            {  // 最終階層までをファイルも出力する、かつ、Windows標準の格納順 の場合
                if (!ListOutput_Sub_FileRows(fishingDir, strFolderFix, strFullPath, nCurrentTreeLevel, folderFileSize_Parent))
                    return;
            }

            //------------------------------------------------------
            // サブフォルダのアウトプット
            //------------------------------------------------------
            string[] aDir = null;
            try
            {
                // A failed subfolder listing skips the loop and goes straight to the catch, which
                // writes one error row for this folder.
                if (fishingDir.directoriesException != null)
                    throw fishingDir.directoriesException;
                FileSystemInfo[] originalDirs = fishingDir.directories;
                // Child paths are built on the fixed form of this folder's path. Index i matches
                // originalDirs[i] and prefetcher slot i.
                aDir = Array.ConvertAll(originalDirs, d => Path.Combine(strFolderFix, d.Name));

                // 下の階層がある場合は、次のサブフォルダの一覧を先読みする
                bool bNeedSpeculate = nCurrentTreeLevel < m_ThreadParamFAD.nTreeLevel;

                // サブフォルダの AccessRule を先読みする
                AccessRulePrefetcher prefetcher = m_ThreadParamFAD.IscheckBoxOutputAutholity
                    ? new AccessRulePrefetcher(aDir, true, originalDirs, fishingDir.directoryLoads)
                    : null;

                // Index of the next child. It is advanced before the row is written, so
                // originalDirs[nPrefetchTake - 1] below is the current child.
                int nPrefetchTake = 0;
                foreach (string strSubDirPath in aDir)
                {
                    // Cancelling inside this loop also skips the IsExplorerOrder file rows at the
                    // end of the method.
                    if (IsCancelOutputThread())
                    {
                        return;
                    }

                    // Each child folder gets its own total, anchored at the row it is about to
                    // take.
                    FolderFileSize folderFileSize_Current = new FolderFileSize(m_ThreadParamFAD.xsInfo.IDX_RowCount);

                    if (bNeedSpeculate)
                    {
                        // Child k starts the listings for children k through k+LOOKAHEAD, clipped
                        // at the array end. The ranges overlap, so the same paths are passed to
                        // Start again on later iterations.
                        for (int i = nPrefetchTake; i < aDir.Length && i <= nPrefetchTake + FolderListPrefetcher.LOOKAHEAD; i++)
                        {
                            m_folderListPrefetcher.Start(LongPath.GetFullPathFix(aDir[i], true));
                        }
                    }
                    AccessRulePrefetcher.Loaded loaded = TakePrefetched(prefetcher, nPrefetchTake);
                    nPrefetchTake++;

                    long tUi = OutputTiming.Start();
                    // The host is given the parent folder's path, not the child's.
                    DisaplyOutputFullPaht_Current(strFullPath);
                    OutputTiming.Add(OutputTiming.Phase.UiPath, tUi);

                    // Writes the child folder's row before recursing, so each folder row sits
                    // above its contents.
                    ListOutputSub_SetCellValue(strFullPath, strSubDirPath, nCurrentTreeLevel,
                                               true, folderFileSize_Current, loaded, originalDirs[nPrefetchTake - 1]);
                    //------------------------------------------------------
                    // 再帰処理
                    //------------------------------------------------------
                    ListOutput_Sub_File(strSubDirPath, nCurrentTreeLevel, folderFileSize_Current);

                    // The child's total is complete only after the recursion returns. It is then
                    // added to this folder's total and written to the child's row, which is
                    // skipped when that row was omitted.
                    if (m_ThreadParamFAD.IscheckBoxOutputSize)
                    {
                        folderFileSize_Parent.Add(folderFileSize_Current);
                        ListOutputSub_SetCellValueFoderFileSize_FoderFileCount(folderFileSize_Current);
                    }
                    folderFileSize_Current = null;
                }

            }
            catch (Exception ex)
            {
                // フォルダがアクセスされているので、Directory.GetDirectoriesができない場合がある
                string msg = Messages.Message(428);
                FADLog.ReadError(msg, ex, 431, "ListOutput_Sub_File", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                // The error row is written under this folder's path at the children's level, and
                // the row counter advances past it.
                ListOutputSub_SetCellValueOnError(strFullPath, nCurrentTreeLevel, true, new Exception(msg + InfoText(ex)));
            }

            //------------------------------------------------------
            // ファイルはフォルダ名の後に出力が必要
            //------------------------------------------------------
            if (m_ThreadParamFAD.IscheckBoxOutputFile & bExplorer && !IsCancelOutputThread())
            {
                // 最終階層までをファイルも出力する、かつ、WindowsExplorerの格納順 の場合
                ListOutput_Sub_FileRows(fishingDir, strFolderFix, strFullPath, nCurrentTreeLevel, folderFileSize_Parent);
            }
        }

        /// <summary>
        /// 対象フォルダのファイルエントリを1行ずつアウトプットする（格納順／Explorer順の双方で共用）。
        /// </summary>
        /// <returns>false はキャンセルにより中止したことを示す</returns>
        private bool ListOutput_Sub_FileRows(
            FolderListPrefetcher.Listing listing,
            string strFolderFix,
            string strFullPath,
            int nCurrentTreeLevel,
            FolderFileSize folderFileSize_Parent)
        {
            string[] aFile = null;
            try
            {
                // A failed file listing goes to the catch, which writes one error row and still
                // returns true, so the caller continues with the subfolders.
                if (listing.filesException != null)
                    throw listing.filesException;
                FileInfo[] originalFiles = listing.files;
                // File paths are built on the fixed folder path. Index i lines up with
                // originalFiles[i] and prefetcher slot i.
                aFile = Array.ConvertAll(originalFiles, f => Path.Combine(strFolderFix, f.Name));

                AccessRulePrefetcher prefetcher = m_ThreadParamFAD.IscheckBoxOutputAutholity
                    ? new AccessRulePrefetcher(aFile, false, originalFiles, listing.fileLoads)
                    : null;

                int nPrefetchTake = 0;
                foreach (string strSubDirPath in aFile)
                {
                    if (IsCancelOutputThread())
                    {
                        // false tells the storage-order caller to skip the subfolders as well.
                        return false;
                    }
                    AccessRulePrefetcher.Loaded loaded = TakePrefetched(prefetcher, nPrefetchTake);
                    nPrefetchTake++;
                    // Each file adds its size and count to the containing folder's total, which
                    // arrives here as folderFileSize_Parent.
                    ListOutputSub_SetCellValue(strFullPath, strSubDirPath, nCurrentTreeLevel,
                                               false, folderFileSize_Parent, loaded, originalFiles[nPrefetchTake - 1]);
                }
            }
            catch (Exception ex)
            {
                // フォルダがアクセスされているので、Directory.GetDirectoriesができない場合がある
                string msg = Messages.Message(427);
                FADLog.ReadError(msg, ex, 487, "ListOutput_Sub_FileRows", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                ListOutputSub_SetCellValueOnError(strFullPath, nCurrentTreeLevel, true, new Exception(msg + InfoText(ex)));
            }

            return true;
        }

        /// <summary>
        /// Writes a folder's aggregated size, folder count and file count onto that folder's row.
        /// When cancellation is pending it writes Cancel in all three cells instead, because the
        /// walk stopped before the totals were complete.
        /// </summary>
        private void ListOutputSub_SetCellValueFoderFileSize_FoderFileCount(FolderFileSize folderFileSize)
        {
            // -1 marks an omitted folder row, whose index now belongs to another entry.
            if (folderFileSize.m_nRowCount < 0)
            {
                return;
            }
            int IDX_Row = folderFileSize.m_nRowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;
            GetLock_wbv();
            try
            {
                if (IsCancelOutputThread())
                {
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FolderLength].Value = "Cancel";
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FolderCount].Value = "Cancel";
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileCount].Value = "Cancel";
                }
                else
                {
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FolderLength].Value = folderFileSize.m_lFolderSize;
                    // Subtracts the folder's own count. Example: a folder with two subfolders and
                    // nothing deeper totals 3 (itself plus two) and shows 2.
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FolderCount].Value = folderFileSize.m_lFolderCount - 1;
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileCount].Value = folderFileSize.m_lFileCount;
                }
            }
            finally
            {
                ReleaseLock_wbv();
            }
        }

        /// <summary>
        /// An unlicensed run loses authority output once the row counter reaches 9. The flag in the
        /// shared parameter is cleared, so later rows and shares skip rights.
        /// </summary>
        private void LicenceChecked()
        {
            // ライセンスがない場合は、一定の行数を超えると権限を出力しない
            if (!m_ThreadParamFAD.LicencePassed && m_ThreadParamFAD.xsInfo.IDX_RowCount >= 9)
            {
                m_ThreadParamFAD.IscheckBoxOutputAutholity = false;
            }
        }

        /// <summary>
        /// ファイルやフォルダの各プロパティをセルへ設定する。
        /// nCurrentTreeLevelは1起点で、ツリー表示列は nCurrentTreeLevel - 1 となる。
        /// </summary>
        /// <param name="strFullPath_Parent">親フォルダ</param>
        /// <param name="strFullPath">対象フォルダ・ファイルのフルパス</param>
        /// <param name="nCurrentTreeLevel">フォルダの階層。引数で与える初期値は"1"。現在処理中のフォルダごとに増減する。</param>
        private void ListOutputSub_SetCellValue(
            string strFullPath_Parent,
            string strFullPath,
            int nCurrentTreeLevel,
            bool IsDirectory,
            FolderFileSize folderFileSize_Parent,
            AccessRulePrefetcher.Loaded loaded = null,
            FileSystemInfo fileSystemInfo = null
            )
        {
            // Runs under SheetLock except while access rules, file info or the password result are
            // being loaded. Each phase is timed with OutputTiming.
            long tRow = OutputTiming.Start();

            // Sheet row for this entry. The counter only advances in the finally, so an omitted
            // row leaves it unchanged and the next entry overwrites this row.
            int IDX_Row = m_ThreadParamFAD.xsInfo.IDX_RowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;
            // These three values are gathered during the row and decide the omission in the
            // finally.
            bool IsRowOmitHere = false;     // 出力省略対象の行かどうか
            int nTreeLevelColN = -1;        // 出力省略時に太字を戻す先頭セル列（フォルダ行のみ）
            string strPasswordPrefix = null; // パスワード検査で出力した値

            // 処理件数
            Interlocked.Increment(ref m_nOutputVisited);

            // この行で逆引きに登録した列をクリアする
            m_listReverseLookupColumnsOfRow.Clear();

            // シートへの書き込みをロックする
            long tLockWait = OutputTiming.Start();
            // Time spent waiting for the lock is recorded separately as the Lock phase.
            GetLock_wbv();
            OutputTiming.Add(OutputTiming.Phase.Lock, tLockWait);
            try
            {
                // This is the displayed path without the long-path prefix; rights and file info
                // below use the full path as given.
                string strFullPath_NotPrefix = LongPath.RemovePrefix(strFullPath);

                try
                {
                    // Each section below has its own try. A failure appends a message to the
                    // information cell, and the next section still runs.
                    ListOutputSub_SetCellValueBefore(strFullPath_NotPrefix, nCurrentTreeLevel, IsDirectory, IDX_Row);
                }
                catch (Exception ex) //エラーならば、次を試みるのではなく、次の値を処理する
                {
                    try
                    {
                        string strMessage = Messages.Message(429);
                        FADLog.ReadError(strMessage, ex, 620, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                        range.Value = range.Value + strMessage + InfoText(ex);
                    }
                    catch (Exception ex2)
                    {
                        FADLog.ReadError("", ex2, 629, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    }
                }

                //******************************
                //1)ツリー表示
                //******************************
                string strFileName = "";
                try
                {
                    //親フォルダ名を削除する ex。D:\\AFIs_Template\\004\\004_1 ⇒　004_1
                    if (strFullPath_Parent == "")
                    {
                        // The root row has no parent, so its whole path is the name.
                        strFileName = strFullPath_NotPrefix;
                    }
                    else if (strFullPath_Parent.Substring(strFullPath_Parent.Length - 1) == @"\")
                    {
                        // The name is the part after the parent path. Example: parent D:\data with
                        // D:\data\sub gives sub; a parent ending in a backslash, such as D:\ with
                        // D:\sub, has no separator to skip and also gives sub.
                        strFileName = strFullPath.Substring(strFullPath_Parent.Length);
                    }
                    else
                    {
                        strFileName = strFullPath.Substring(strFullPath_Parent.Length + 1);
                    }

                    if (IsDirectory == true)
                    {
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_IsDirectory].Value = OUTPUT_SYMBOL_ISFOLDER;
                    }
                    else
                    {
                        string Extension = System.IO.Path.GetExtension(strFileName);
                        // GetExtension includes the dot, so report.csv gives csv. A name without
                        // an extension writes nothing here.
                        if (Extension.Length >= 1)
                        {
                            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileExtension].Value = Extension.Substring(1);
                        }
                    }
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileName].Value = strFileName;
                }
                catch (Exception ex) //エラーならば、次を試みるのではなく、次の値を処理する
                {
                    try
                    {
                        string strMessage = Messages.Message(430);
                        FADLog.ReadError(strMessage, ex, 697, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                        range.Value = range.Value + strMessage + InfoText(ex);
                    }
                    catch (Exception ex2)
                    {
                        FADLog.ReadError("", ex2, 706, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    }
                }
                try
                {
                    if (m_ThreadParamFAD.IscheckBoxOutputTree)
                    {
                        int nColumn_TreeLevel;
                        // Levels are 1-based and clamped to 41, then shifted to 0-based: level 1
                        // goes to column 0, and level 41 or deeper goes to column 40.
                        if (nCurrentTreeLevel > MAX_COL_TREELEVEL)
                        {
                            nColumn_TreeLevel = MAX_COL_TREELEVEL;
                        }
                        else
                        {
                            nColumn_TreeLevel = nCurrentTreeLevel;
                        }
                        nColumn_TreeLevel = nColumn_TreeLevel - 1;  //配列なので列番号は0起点
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, nColumn_TreeLevel].Value = strFileName;

                        // フォルダはツリー階層のセルを太字にする（出力省略時は元に戻す）
                        if (IsDirectory == true)
                        {
                            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, nColumn_TreeLevel].Font.Bold = true;
                            // Remembered so the finally can reset the bold on a folder row it
                            // omits.
                            nTreeLevelColN = nColumn_TreeLevel;
                        }
                    }
                }
                catch (Exception ex) //エラーならば、次を試みるのではなく、次の値を処理する
                {
                    try
                    {
                        string strMessage = Messages.Message(431);
                        FADLog.ReadError(strMessage, ex, 747, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                        range.Value = range.Value + strMessage + InfoText(ex);
                    }
                    catch (Exception ex2)
                    {
                        FADLog.ReadError("", ex2, 756, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    }
                }
                
                // Set to the loaded AccessRule when rights are read, so the file-info section
                // reuses it instead of loading again.
                AccessFile aFile = null;

                //******************************
                //2）AccessRule
                //******************************
                try
                {
                    AccessRule aDir = null;
                    if (m_ThreadParamFAD.IscheckBoxOutputAutholity)
                    {
                        // May clear the authority flag for later rows; this row still gets its
                        // rights.
                        LicenceChecked();

                        // 先読み済みの AccessRule があればそれを使い、なければここで取得する
                        if (loaded != null)
                        {
                            // A loading error on a prefetched entry is only logged, and its rule
                            // object is used as it is.
                            aDir = loaded.accessRule;
                            if (loaded.exception != null)
                            {
                                FADLog.ReadError("", loaded.exception, 780, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                            }
                        }
                        else
                        {
                            //AccessRule取得に時間がかかるため、AccessRuleの取得に同意した場合のみ取得する
                            aDir = new AccessRule(LongPath.GetFullPathFix(strFullPath, IsDirectory), IsDirectory);
                            // Inline load for entries without a prefetched rule, such as the root
                            // row. The lock is released around the load and retaken in the finally
                            // even when the load throws, so the outer finally still has a lock to
                            // release.
                            aDir.SetFileSystemInfo(fileSystemInfo);
                            try
                            {
                                try
                                {
                            ReleaseLock_wbv(); // 取得に時間がかかる場合があるので、ロックを解除する
                            aDir.ForceLoad_AccessControl();
                            aDir.ForceLoad_FileInfo();
                        }
                        catch (Exception ex)
                        {
                            FADLog.ReadError("", ex, 799, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        }
                    }
                    finally
                    {
                        GetLock_wbv(); // ロックを再取得する
                    }
                }
                aFile = aDir;

                //******************************
                //2b) アクセス権限の各行を出力する
                //******************************
                {
                    int IDX_cf = 0;
                    long tRuleW = OutputTiming.Start();
                    int nRuleCount = aDir.Count;
                    OutputTiming.Add(OutputTiming.Phase.Rules, tRuleW);
                    // One pass per rule. Each rule's account gets or reuses a column, its code is
                    // appended to that cell, and the column is registered for reverse lookup. A
                    // failing rule only appends a message that names its index and account.
                    for (int IDX_AccessroleRow = 0; IDX_AccessroleRow < aDir.Count; IDX_AccessroleRow++)
                    {
                        string strURAaccount = "";
                        try
                        {
                            strURAaccount = "";
                            FileSystemAccessRule fileSystemAccessRowOfRow = aDir[IDX_AccessroleRow];

                            //親フォルダから継承されていない権限の数を数える
                            if (!fileSystemAccessRowOfRow.IsInherited)
                            {
                                // Counts explicit rules. Zero explicit rules with inheritance
                                // enabled makes the row an omission candidate.
                                IDX_cf++;
                            }

                            strURAaccount = fileSystemAccessRowOfRow.IdentityReference.Value.ToString();
                            int IDX_Column_Autholity = ListOutputSub_SetCellValueNTAccount(strURAaccount);
                            long tAce = OutputTiming.Start();
                            ListOutputSub_SetCellValueAutholity(aDir, IDX_AccessroleRow, fileSystemAccessRowOfRow, IDX_Row, IDX_Column_Autholity);
                            // 逆引き用に行番号を登録する
                            ReverseLookup_Add(IDX_Row, IDX_Column_Autholity);
                            OutputTiming.Add(OutputTiming.Phase.Ace, tAce);
                        }
                        catch (Exception ex)  //エラーならば、次を試みるのではなく、次の値を処理する
                        {
                            try
                            {
                                string strMessage = Messages.Message(432) + IDX_AccessroleRow.ToString() + Messages.Message(433) + strURAaccount + "]";
                                FADLog.ReadError(strMessage, ex, 852, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                                XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                                range.Value = range.Value + strMessage + InfoText(ex);
                            }
                            catch (Exception)
                            {
                                //エラー処理中に再びエラーが発生したならばここでは何もしない。
                            }
                        }
                    }
                    // 権限の継承の状態を出力する
                    if (aDir.AreAccessRulesNotProtected)
                    {
                        // Inheritance enabled: Diff is written when at least one explicit rule
                        // exists; otherwise nothing is written and the row may be omitted.
                        if (IDX_cf > 0)
                        {
                            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_InfelitanceFlg].Value = OUTPUT_SYMBOL_INFELLITANCEFLG_Diff;
                        }
                        else
                        {
                            //すべて継承権限の場合は、出力省略の対象とする。
                            IsRowOmitHere = true;
                        }
                    }
                    else
                    {   //親フォルダから権限を継承していない場合
                        // Inheritance disabled: NInf is written, and IsRowOmitHere stays false, so
                        // the row is not omitted.
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_InfelitanceFlg].Value = OUTPUT_SYMBOL_INFELLITANCEFLG_NInf;
                    }
                }

                    }
                }
                catch (Exception ex)
                {
                    try
                    {   //エラーならば、次を試みるのではなく、次の値を処理する
                        string strMessage = Messages.Message(434);
                        FADLog.ReadError(strMessage, ex, 900, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                        range.Value = range.Value + strMessage + InfoText(ex);
                    }
                    catch (Exception)
                    {
                        //エラー処理中に再びエラーが発生したならばここでは何もしない。
                    }
                }

                long tStat = OutputTiming.Start();
                try
                {
                    // 権限を取得していない場合は、ファイル情報のみ取得する
                    if (aFile == null)
                    {
                        // When no rights were loaded (authority off, or the rights section failed
                        // before aFile was set), only file info is loaded, again with the lock
                        // released around the call.
                        aFile = new AccessFile(LongPath.GetFullPathFix(strFullPath, IsDirectory), IsDirectory);
                        aFile.SetFileSystemInfo(fileSystemInfo);
                        try
                        {
                            try
                            {
                                ReleaseLock_wbv(); // 取得に時間がかかる場合があるので、ロックを解除する
                                aFile.ForceLoad_FileInfo();
                            }
                            catch (Exception ex)
                            {
                                FADLog.ReadError("", ex, 936, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                            }
                        }
                        finally
                        {
                            GetLock_wbv(); // ロックを再取得する
                        }
                    }

                    if (m_ThreadParamFAD.OwnerSettingDisplay)
                    {
                        // 3) 所有者
                        long tOwner = OutputTiming.Start();
                        // The owner comes from the same loaded object as the rights, or from the
                        // file-info-only object.
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_OWNER].Value = aFile.Owner;
                        OutputTiming.Add(OutputTiming.Phase.Owner, tOwner);
                    }

                    //******************************
                    //3a) ファイル属性
                    //******************************
                    {
                        // Attributes use the enum's flag text, for example ReadOnly, Archive.
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileAttributes].Value = aFile.fileAttributes.ToString();
                    }

                    //******************************
                    //4) パスワードの有無の確認（オフラインのファイルは対象外）
                    //******************************
                    if (m_ThreadParamFAD.IsCheckPassword && !IsDirectory
                        && PasswordDetector.IsTarget(strFullPath)
                        && (aFile.fileAttributes & (FileAttributes.Offline | FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) == 0)
                    {
                        // Only file entries accepted by PasswordDetector.IsTarget and carrying
                        // none of the offline or recall attributes are checked, and the lock is
                        // released while the check runs.
                        string strPassword;
                        try
                        {
                            ReleaseLock_wbv(); // 検査に時間がかかる場合があるので、ロックを解除する
                            strPassword = PasswordDetector.OutputText(strFullPath);
                        }
                        finally
                        {
                            GetLock_wbv(); // ロックを再取得する
                        }
                        // A non-null result is appended to the information cell after a space. It
                        // is also kept in strPasswordPrefix so the finally can tell it apart from
                        // error text.
                        if (strPassword != null)
                        {
                            XRange pwRange = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                            string strInformation = Convert.ToString(pwRange.Value);
                            pwRange.Value = string.IsNullOrEmpty(strInformation) ? strPassword : strInformation + " " + strPassword;
                            strPasswordPrefix = strPassword;    // パスワード検査の結果がある行は出力を省略しない
                        }
                    }

                    //******************************
                    //3b) タイムスタンプ
                    //******************************
                    if (m_ThreadParamFAD.IscheckBoxOutputTimeStamp)
                    {
                        // Timestamps are written only when the timestamp option is on.
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_CreationTime].Value = aFile.CreationTime;
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_LastWriteTime].Value = aFile.LastWriteTime;
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_LastAccessTime].Value = aFile.LastAccessTime;
                    }

                    //******************************
                    //3c) Folder Length
                    //******************************
                    if (m_ThreadParamFAD.IscheckBoxOutputSize)
                    {
                        if (IsDirectory)
                        {
                            // A folder row receives its own FolderFileSize here, so each folder
                            // counts itself; the written folder count subtracts this again.
                            folderFileSize_Parent.m_lFolderCount++;
                        }
                        else
                        {
                            // The file size in bytes is written on the file row and added to the
                            // containing folder's byte and file totals.
                            long FileSize = aFile.FileSize;      // bytes表記
                            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_FileLength].Value = FileSize;
                            folderFileSize_Parent.m_lFolderSize += FileSize;    // bytes表記
                            folderFileSize_Parent.m_lFileCount++;
                        }
                    }

                }
                catch (Exception ex)
                {
                    try
                    {
                        string strMessage = Messages.Message(435);
                        FADLog.ReadError(strMessage, ex, 1026, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                        XRange range = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation];
                        range.Value = range.Value + strMessage + InfoText(ex);
                    }
                    catch (Exception ex2)
                    {
                        FADLog.ReadError("", ex2, 1035, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    }
                }
                OutputTiming.Add(OutputTiming.Phase.Stat, tStat);
            }
            catch (Exception ex)
            {
                try
                {
                    FADLog.ReadError("", ex, 1046, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                    // A failure outside the section handlers replaces the information cell with
                    // only this exception's text.
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value = InfoText(ex);
                }
                catch (Exception ex2)
                {
                    FADLog.ReadError("", ex2, 1054, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                }
            }
            finally
            {
                try
                {
                    //######################################################
                    //出力省略
                    //######################################################
                    string strInformation = Convert.ToString(m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value);
                    // パスワード検査の結果以外の情報（エラー等）があるかどうか
                    bool bInfomationOtherThanFile = !string.IsNullOrEmpty(strInformation) && strInformation != strPasswordPrefix;
                    // Omission requires the option to be on, all rules to be inherited, a level
                    // deeper than nKeepLevel and no password text; with strPasswordPrefix null,
                    // this also needs an empty information cell. Example: with nKeepLevel 2, every
                    // level-1 and level-2 row is kept.
                    if (m_ThreadParamFAD.IsOmitInherited & IsRowOmitHere && nCurrentTreeLevel > m_ThreadParamFAD.nKeepLevel && !bInfomationOtherThanFile && strPasswordPrefix == null)
                    {
                        // The row is cleared but counted as omitted, and the row counter stays
                        // where it is.
                        Interlocked.Increment(ref m_nOutputOmitted);
                        // 継承権限
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, 0].EntireRow.ClearContents();
                        // 太字を元に戻す
                        if (nTreeLevelColN >= 0)
                        {
                            // Resets the bold set on the folder's tree cell.
                            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, nTreeLevelColN].Font.Bold = false;
                        }
                        // 逆引きからこの行を除く
                        if (m_ThreadParamFAD.dicReverseLookup != null)
                        {
                            // Undoes this row's reverse-lookup registrations. A column listed
                            // twice does no harm, because SortedSet.Remove of a missing item does
                            // nothing.
                            foreach (int IDX_Column_Autholity in m_listReverseLookupColumnsOfRow)
                            {
                                if (m_ThreadParamFAD.dicReverseLookup.TryGetValue(IDX_Column_Autholity, out SortedSet<int> hashSetRows))
                                {
                                    hashSetRows.Remove(IDX_Row);
                                }
                            }
                        }
                        // 省略したフォルダの集計値は出力しない
                        if (IsDirectory && folderFileSize_Parent != null)
                        {
                            // Marks the folder's own total so its size cells are not written onto
                            // the reused row. Its counts still flow into the parent.
                            folderFileSize_Parent.m_nRowCount = -1;
                        }
                    }
                    //Excelの行の最大値を指定
                    else if (m_ThreadParamFAD.xsInfo.IDX_RowCount >= 99000000)
                    {
                        // Row cap reached: the message goes on this row, the run is flagged as
                        // truncated and cancelled, and the counter is not advanced.
                        m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[IDX_Row, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value = Messages.Message(436) + 99000000.ToString() + ")";
                        IsOutputTruncated = true;
                        // In command-line mode the same notice is also printed to the console with
                        // the sheet name.
                        if (m_host.IsCommandLine)
                            Console.WriteLine(m_ThreadParamFAD.xsInfo.listWorkSheet.Name + ": " + Messages.Message(436) + 99000000.ToString() + ")");
                        CancelOutputThread();
                    }
                    else
                    {
                        // Kept row: count any error text and any password result, then move to the
                        // next row.
                        if (bInfomationOtherThanFile)
                        {
                            Interlocked.Increment(ref m_nOutputErrors);
                        }
                        if (strPasswordPrefix != null)
                        {
                            Interlocked.Increment(ref m_nOutputPassword);
                        }
                            m_ThreadParamFAD.xsInfo.IDX_RowCount++;
                    }
                }
                catch (Exception ex2)
                {
                    FADLog.ReadError("", ex2, 1120, "ListOutputSub_SetCellValue", "D:\\work\\fad-36test1\\FileAuthorityDesigner_v3_dnf45\\FAD\\Core\\AuthorityOutputEngine.cs");
                }
                // Released outside the inner try, so the lock is let go even if the omission logic
                // threw.
                ReleaseLock_wbv();
            }
            OutputTiming.Add(OutputTiming.Phase.Row, tRow);
        }

        /// <summary>
        /// アクセス権限の表記をセルへ出力する
        /// </summary>
        /// <param name="accessRule"></param>
        /// <param name="IDX_AccessroleRow"></param>
        /// <param name="fileSystemAccessRule"></param>
        /// <param name="nRow">Row number to write</param>
        /// <param name="nColumn_Auhtolity">Column number to write</param>
        private void ListOutputSub_SetCellValueAutholity(
            AccessRule accessRule,
            int IDX_AccessroleRow,
            FileSystemAccessRule fileSystemAccessRule,
            int nRow,
            int nColumn_Auhtolity)
        {
            // Builds the code text for one rule and appends it to the account's cell on the row,
            // joined with a semicolon and space when the account already has a code there.
            // Example: an explicit allow Modify rule on a file gives M+, and an inherited allow
            // ReadAndExecute rule for the same account then makes the cell M+; [E+].
            string strController = "";
            string strAccessControl = "";      // 適用先
            string strAssignment = "";        // 割当:Allow(+) /Deny(-)

            // Any type other than Allow is written as -.
            if (fileSystemAccessRule.AccessControlType == AccessControlType.Allow)
            {
                strAssignment = "+";
            }
            else
            {
                strAssignment = "-";
            }

            // For folders, the apply-onto index derived from the inheritance and propagation flags
            // is appended, plus <NoPI> when GetItemApplyOnto sets
            // m_IsApplythesePermissionsToObjects; files append nothing. Example: apply-onto index
            // 0 on an allow Full Control rule gives F+0.
            if (accessRule.IsDirectory)
            {
                ItemApplyOnto itemApplyOnto = accessRule.GetItemApplyOnto_FromFlags(fileSystemAccessRule.InheritanceFlags, fileSystemAccessRule.PropagationFlags);
                strAccessControl = itemApplyOnto.m_nApplyOntoIndex.ToString();
                if (itemApplyOnto.m_IsApplythesePermissionsToObjects)
                {
                    strAccessControl += "<NoPI>";
                }
            }

            // 継承された権限は"[" と"]" の括弧で囲む
            string strBeforRight;
            string strAfterRight;
            // Brackets wrap each code entry, not the whole cell, so one cell can mix explicit and
            // inherited entries.
            if (accessRule[IDX_AccessroleRow].IsInherited)
            {   //継承権限
                strBeforRight = "[";
                strAfterRight = "]";
            }
            else
            {
                strBeforRight = "";
                strAfterRight = "";
            }

            //--------------------------------------
            // アクセス権限：General Rights
            //--------------------------------------
            if (accessRule[IDX_AccessroleRow, AccessRuleType.Generic])
            {
                // Generic rules list each generic right present as GA, GE, GW or GR. Each entry
                // ends with a comma, and the final comma is trimmed below.
                if (accessRule[IDX_AccessroleRow, AccessRuleType.GenericAll])
                {
                    strController += strBeforRight + "GA" + strAssignment + strAccessControl + strAfterRight + ",";
                }
                if (accessRule[IDX_AccessroleRow, AccessRuleType.GenericExecute])
                {
                    strController += strBeforRight + "GE" + strAssignment + strAccessControl + strAfterRight + ",";
                }
                if (accessRule[IDX_AccessroleRow, AccessRuleType.GenericWrite])
                {
                    strController += strBeforRight + "GW" + strAssignment + strAccessControl + strAfterRight + ",";
                }
                if (accessRule[IDX_AccessroleRow, AccessRuleType.GenericRead])
                {
                    strController += strBeforRight + "GR" + strAssignment + strAccessControl + strAfterRight + ",";
                }

                // 汎用権限と併せて設定された特定の権限（Synchronize を除く）
                uint flags = (uint)accessRule[IDX_AccessroleRow].FileSystemRights & GenericSpecificMask & 0xFFEFFFFFu;
                // Bits left after both masks are specific rights carried alongside the generic
                // ones, and they are named by PermissionCell.SpecialNames inside S(...). Example:
                // GenericRead alone leaves 0 and gives only GR+; GenericRead with ReadData keeps
                // the ReadData bit and adds an S+ entry.
                if (flags != 0)
                {
                    // 特権
                    strController += strBeforRight + "S" + strAssignment + strAccessControl + strAfterRight + "(" + PermissionCell.SpecialNames(flags) + "),";
                }
                if (strController.Length > 0)
                {
                    strController = strController.Substring(0, strController.Length - 1);
                    // 末尾の「,」を除く
                }
            }
            //--------------------------------------
            // アクセス権限：特定の権限
            //--------------------------------------
            else
            {
                // Full Control ends the code at F, with no comma and no special details.
                if (accessRule[IDX_AccessroleRow, AccessRuleType.FullControl])
                {
                    // フルコントロール
                    strController += strBeforRight + "F" + strAssignment + strAccessControl + strAfterRight;
                }
                else
                {
                    // Modify hides Read, ReadAndExecute and Write. Otherwise E is preferred over
                    // R, and W can follow either one. Example: read-and-execute plus write gives
                    // E+,W+ once the trailing comma is trimmed.
                    if (accessRule[IDX_AccessroleRow, AccessRuleType.Modify])
                    {
                        strController += strBeforRight + "M" + strAssignment + strAccessControl + strAfterRight + ",";
                    }
                    else
                    {
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ReadAndExecute])
                        {
                            strController += strBeforRight + "E" + strAssignment + strAccessControl + strAfterRight + ",";
                        }
                        else if (accessRule[IDX_AccessroleRow, AccessRuleType.Read])
                        {
                            strController += strBeforRight + "R" + strAssignment + strAccessControl + strAfterRight + ",";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.Write])
                        {
                            strController += strBeforRight + "W" + strAssignment + strAccessControl + strAfterRight + ",";
                        }
                    }

                    //--------------------------------------
                    // アクセス権限：特殊
                    //--------------------------------------
                    if (accessRule[IDX_AccessroleRow, AccessRuleType.Special])     //	特殊権限
                    {
                        // Special rules list their detail rights in parentheses after S, and the
                        // last detail's comma is dropped before the bracket closes. Example:
                        // ReadData and ReadAttributes give S+(RData,RAttr).
                        strController += strBeforRight + "S" + strAssignment + strAccessControl + strAfterRight;

                        // 細目
                        strController += "(";
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ExecuteFile, true])
                        {
                            strController += "ExeFile,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ReadData, true])
                        {
                            strController += "RData,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ReadAttributes, true])
                        {
                            strController += "RAttr,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ReadExtendedAttributes, true])
                        {
                            strController += "RExAttr,";
                        }

                        if (accessRule[IDX_AccessroleRow, AccessRuleType.CreateFiles, true])
                        {
                            strController += "CrtFile,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.AppendData, true])
                        {
                            strController += "AData,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.WriteAttributes, true])
                        {
                            strController += "WAttr,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.WriteExtendedAttributes, true])
                        {
                            strController += "WExAttr,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.DeleteSubdirectoriesAndFiles, true])
                        {
                            strController += "DelSub,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.Delete, true])
                        {
                            strController += "Delete,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ReadPermissions, true])
                        {
                            strController += "RPermi,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.ChangePermissions, true])
                        {
                            strController += "ChgPermi,";
                        }
                        if (accessRule[IDX_AccessroleRow, AccessRuleType.TakeOwnership, true])
                        {
                            strController += "TakeOwn,";
                        }

                        strController = strController.Substring(0, strController.Length - 1);
                        strController += "),";
                    }

                    if (strController.Length > 0)
                    {
                        strController = strController.Substring(0, strController.Length - 1);       // remove the last character ","
                    }
                }
            }

            // 権限の表記がない場合は "N" を設定する
            if (strController.Length == 0)
            {
                // A rule that produced no code is written as N with its sign and apply-onto text,
                // for example N- on a file.
                strController += "N" + strAssignment + strAccessControl;
            }

            XRange stratfictionRange = m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, nColumn_Auhtolity];
            if (stratfictionRange.Value != null)
            {
                // A second rule for the same account on the same row is appended after a semicolon
                // and space instead of replacing the first.
                strController = stratfictionRange.Value.ToString() + "; " + strController;   // 同じアカウントの権限が複数ある場合は連結する
            }
            stratfictionRange.Value = strController;
            stratfictionRange = null;
        }

        /// <summary>
        /// アカウントの出力列を返す。初出のアカウントは見出しを出力する。
        /// </summary>
        /// <param name="strNTAccount_LongName_Original"></param>
        /// <returns></returns>
        private int ListOutputSub_SetCellValueNTAccount(string strNTAccount_LongName_Original)
        {
            // Returns the account's column and allocates one the first time the account is seen.
            // Columns are handed out in first-seen order from 57, keyed by the original account
            // name in htUserSids. Example: the first account gets 57 and the second 58.
            int IDX_Column_Autholity = 0;

            object objSid = m_ThreadParamFAD.htUserSids[strNTAccount_LongName_Original];// Check if it has already been output

            if (objSid == null)
            {   // アカウントが未使用の場合は表記ラベルのアウトプット処理を行う
                // Once 10000 accounts hold columns, any new account shares the overflow column
                // 57+10000. It gets no header and is not added to htUserSids, so it comes back to
                // this branch each time.
                if (m_ThreadParamFAD.htUserSids.Count >= MAX_COL_AUTHOLITY)
                {
                    //列数の上限を超えた場合は、上限の次の列に記録する
                    IDX_Column_Autholity = CONST_OUTPUT_EXCEL_COLUMN_Autholity + MAX_COL_AUTHOLITY;
                }
                else
                {
                    long tAccount = OutputTiming.Start();
                    UserSid userSid = new UserSid();
                    userSid.nColumn = m_ThreadParamFAD.htUserSids.Count;
                    // The stored name is the fixed form from AccountName.ToFixed, built from the
                    // file-server names of this run.
                    userSid.strNTAccount_LongName_Fixed = AccountName.ToFixed(strNTAccount_LongName_Original, m_ThreadParamFAD.strServerName_Fixed, m_ThreadParamFAD.strServerName_FileRoot);
                    m_ThreadParamFAD.htUserSids.Add(strNTAccount_LongName_Original, userSid);

                    IDX_Column_Autholity = CONST_OUTPUT_EXCEL_COLUMN_Autholity + userSid.nColumn;

                    // 見出しには「アカウント名;フルネーム」を出力する
                    AccountProperty ap = AccountDirectory.GetPropertyByAccountCached(userSid.strNTAccount_LongName_Fixed, m_ThreadParamFAD.strServerName_FileRoot);
                    string fullname = string.Empty;
                    // The header is name;fullname, with an empty full name when the lookup returns
                    // no account or no full name.
                    if (ap != null && !string.IsNullOrEmpty(ap.FullName)) fullname = ap.FullName;

                    // Account headers go in row 7, one per allocated column.
                    m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[CONST_OUTPUT_EXCEL_ROW_Title_NTAccountName, IDX_Column_Autholity].Value = userSid.strNTAccount_LongName_Fixed + ";" + fullname;
                    // Output account display (row 7)
                    string strNTAccount_LongName_Fixed = AccountName.ToFixed(strNTAccount_LongName_Original, m_ThreadParamFAD.strServerName_Fixed, m_ThreadParamFAD.strServerName_FileRoot);
                    // The host is told once for each newly allocated column.
                    ThreadDisplayGroupOrUserByNTAccount(null, strNTAccount_LongName_Fixed, IDX_Column_Autholity, m_ThreadParamFAD.strServerName_FileRoot);
                    OutputTiming.Add(OutputTiming.Phase.Account, tAccount);
                }
            }
            else
            {
                IDX_Column_Autholity = CONST_OUTPUT_EXCEL_COLUMN_Autholity + ((UserSid)objSid).nColumn;
            }

            return IDX_Column_Autholity;
        }

        /// <summary>
        /// 対象フォルダによって情報を出力する際の、共通項目（ファイルパス・階層）を出力する。
        /// </summary>
        /// <param name="strFullPath"></param>
        /// <param name="nCurrentTreeLevel"></param>
        /// <param name="IsDirectory"></param>
        private void ListOutputSub_SetCellValueBefore(string strFullPath, int nCurrentTreeLevel, bool IsDirectory, int nRow)
        {
            // Writes the displayed path and the 1-based level; IsDirectory is not used.
            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_FileFullPath].Value = strFullPath;    // the full path
            m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_TreeLevel].Value = nCurrentTreeLevel;   // ツリー表示用に階層を付ける
        }

        /// <summary>
        /// 例外発生時のエラーメッセージを出力する
        /// </summary>
        /// <param name="strFullPath"></param>
        /// <param name="nCurrentTreeLevel"></param>
        /// <param name="IsDirectory"></param>
        /// <param name="ex"></param>
        private void ListOutputSub_SetCellValueOnError(string strFullPath, int nCurrentTreeLevel, bool IsDirectory, Exception ex)
        {
            // Writes a standalone error row at the current counter and counts it as both visited
            // and an error. The counter advances in the finally even when writing fails, so the
            // next entry starts on a fresh row.
            int nRow = m_ThreadParamFAD.xsInfo.IDX_RowCount + m_ThreadParamFAD.xsInfo.ntemplateHeaderRangeRowCount;

            Interlocked.Increment(ref m_nOutputVisited);
            Interlocked.Increment(ref m_nOutputErrors);

            GetLock_wbv();
            try
            {
                string strFullPath_NotPrefix = LongPath.RemovePrefix(strFullPath);
                ListOutputSub_SetCellValueBefore(strFullPath_NotPrefix, nCurrentTreeLevel, IsDirectory, nRow);
                // The information cell is overwritten rather than appended, since this row is
                // newly started.
                m_ThreadParamFAD.xsInfo.listWorkSheet.Cells[nRow, CONST_OUTPUT_EXCEL_COLUMN_Infomation].Value = InfoText(ex);
            }
            finally
            {
                ReleaseLock_wbv();
                m_ThreadParamFAD.xsInfo.IDX_RowCount++;
            }
        }

        // ******************************
        // 逆引き（アカウントの列ごとの行番号）
        // ******************************

        /// <summary>
        /// 指定したアカウントの出力列に、現在の行番号を登録する
        /// </summary>
        /// <param name="nRow">行番号</param>
        /// <param name="nColumn_Auhtolity">アカウントの列番号</param>
        private void ReverseLookup_Add(int nRow, int nColumn_Auhtolity)
        {
            // Records, for each account column, the sorted set of sheet rows on which that account
            // has a rights code. Nothing is recorded when the option is off.
            if (!m_ThreadParamFAD.IscheckBoxOutputReverseLookup)
            {
                return;
            }

            // 列数の上限を超えたアカウントは対象外
            if (nColumn_Auhtolity >= CONST_OUTPUT_EXCEL_COLUMN_Autholity + MAX_COL_AUTHOLITY)
            {
                // The shared overflow column is not indexed.
                return;
            }

            // Creates the set for a column the first time that column is used.
            if (!m_ThreadParamFAD.dicReverseLookup.TryGetValue(nColumn_Auhtolity, out SortedSet<int> hashSetRows))
            {
                hashSetRows = new SortedSet<int>();
                m_ThreadParamFAD.dicReverseLookup.Add(nColumn_Auhtolity, hashSetRows);
            }
            // SortedSet ignores a duplicate row, as when two rules for one account fall on the
            // same row.
            hashSetRows.Add(nRow);
            // Kept so that an omitted row can be removed from these sets again in the finally of
            // ListOutputSub_SetCellValue.
            m_listReverseLookupColumnsOfRow.Add(nColumn_Auhtolity);
        }
    }
}
