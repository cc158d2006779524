/*
 * Runs one pass of collecting users and groups on a dedicated background thread and returns the
 * outcome as a UserListResult instead of throwing. RunAsync starts the thread; Run calls Prepare
 * to build the parameters and workbook, then Search, which enumerates WinNT children, LDAP results
 * or well-known prefixes depending on the settings. Each account found is written as a sheet row
 * and copied into an in-memory entry list that EntriesFrom hands out. Lookups reached through
 * IUserMatrixHost can run on the thread pool and are tracked by a counter that WaitAccounts
 * drains. Sheet writes are serialized on m_sheetLock, and a timer reports progress snapshots every
 * 150 ms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Threading;
using System.Threading.Tasks;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// ユーザー一覧取得の 1 回分の走行。
    /// 旧 UserList.UserListSearch（Thread + UserListWorker + callback）の責務を
    /// データと CancellationToken で持つ型へ置き換える。
    ///
    /// 走行状態（メーター・ResultSheet・走査済み順位）はすべて UserListRun が所有する。
    /// 結果は <see cref="UserListResult"/> で返し、スレッド越しに UI のメンバーを書かない。
    /// 走行スレッド上の例外は <see cref="UserListStatus.Failed"/> で返し、呼出側へ伝播させない。
    /// </summary>
    internal sealed class UserListRun : IUserMatrixHost
    {
        /// <summary>
        /// One hour (3600 seconds). WaitAccounts uses it only when no cancel is requested, and the
        /// same number appears in the timeout message.
        /// </summary>
        private const int TIMEOUT_SECOUND = 60 * 60;
        /// <summary>
        /// キャンセル受領後、残アカウント照会の自然終了を待つ上限。
        /// 到達しても照会中のスレッドは止めない。
        /// </summary>
        private const int CANCEL_WAIT_MILLISECONDS = 10000;
        /// <summary>UI が Progress で受け取るスナップショットの間隔。</summary>
        public static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(150);
        /// <summary>起動中の一覧取得（プロセス内 1 つ）。</summary>
        private static int s_nRunning;

        /// <summary>
        /// Captured once at construction; Prepare copies most values into m_param and Search reads
        /// IsDomain directly.
        /// </summary>
        private readonly UserListSettings m_settings;
        /// <summary>
        /// Shared state of the run, including the sheet info whose IDX_RowCount counts the rows
        /// written so far, and the thread-pool counter for pending lookups.
        /// </summary>
        private readonly ThreadParamUserList_SearchAccount m_param = new ThreadParamUserList_SearchAccount();
        /// <summary>ResultSheet（xsInfo.listWorkSheet）とシートを書く UserMatrixSheet 系への共有シリアル化ロック。</summary>
        private readonly object m_sheetLock = new object();

        /// <summary>
        /// Created in Prepare, so Sort and the IUserMatrixHost callbacks are only usable once Run
        /// has reached that point.
        /// </summary>
        private UserMatrixSheet m_userMatrix;
        private XWorkbook m_workbook;
        /// <summary>
        /// Stored at the start of Run so IsCancelRequested, WaitAccounts and Report can check
        /// cancellation without the token being passed to them.
        /// </summary>
        private CancellationToken m_token;
        /// <summary>
        /// Written by the run thread and read by the timer callback in Report; volatile so each
        /// snapshot sees the latest stage.
        /// </summary>
        private volatile UserListStage m_stage;
        private OrderedCompletion m_ordered;
        /// <summary>
        /// Set only by Sort and copied into result.IsSorted, so a sort requested from outside while
        /// the run is in progress is also reported.
        /// </summary>
        private bool m_IsSorted;

        /// <summary>走行中に確定したエントリ（行順）。AddUserList_Sub から追加され、<see cref="EntriesFrom"/> で差分を返す。</summary>
        private readonly List<UserListEntry> m_entries = new List<UserListEntry>();
        /// <summary>経過時間計測。起動から検索終了までを測る。</summary>
        private readonly Stopwatch m_watch = new Stopwatch();

        public UserListRun(UserListSettings settings)
        {
            m_settings = settings;
        }

        /// <summary>
        /// <paramref name="nStart"/> 以降のエントリの写しを返す。
        /// </summary>
        public List<UserListEntry> EntriesFrom(int nStart)
        {
            // The lock is needed because AddUserList_Sub appends on the run thread while a caller
            // may read here at the same time. Example: with 5 entries, nStart 3 returns entries 3
            // and 4, and nStart 5 or more returns an empty list. A negative nStart makes GetRange
            // throw.
            lock (m_entries)
            {
                if (nStart >= m_entries.Count)
                    return new List<UserListEntry>();
                return m_entries.GetRange(nStart, m_entries.Count - nStart);   // 新しいリストで返す写し
            }
        }

        /// <summary>
        /// 走行を開始する。すでに別の <see cref="UserListRun"/> が走行中なら
        /// <see cref="InvalidOperationException"/> を投げる。
        /// </summary>
        public Task<UserListResult> RunAsync(IProgress<UserListProgress> progress, CancellationToken token)
        {
            // Sets the static flag to 1 only if it is 0. A second call while any instance is
            // running throws before a thread is created.
            if (Interlocked.CompareExchange(ref s_nRunning, 1, 0) != 0)
                throw new InvalidOperationException("UserListRun is already running.");

            // Connects the dedicated thread to a Task. Exceptions from Run are caught below, so
            // the task always completes with a result and never faults from them.
            var completion = new TaskCompletionSource<UserListResult>();
            var worker = new Thread(() =>
            {
                UserListResult result;
                try
                {
                    result = Run(progress, token);
                }
                catch (Exception ex)   // 走行中の例外は Failed として返す
                {
                    FADLog.Error("UserListRun", ex);
                    result = new UserListResult { Status = UserListStatus.Failed, Error = ex };
                }
                finally
                {
                    // The flag is cleared before the result is set, so code continuing from the
                    // task can start a new run at once.
                    Interlocked.Exchange(ref s_nRunning, 0);
                }
                completion.TrySetResult(result);
            })
            { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            // A background thread, so a run that has not finished does not keep the process alive
            // at exit.
            worker.Start();
            return completion.Task;
        }

        /// <summary>
        /// 結果シートを並べ替える。シートの共有ロック下で行う。
        /// </summary>
        public void Sort()
        {
            // Uses the same lock as ReadEntry and WriteAccount, so rows are not reordered while a
            // pending lookup writes into a header cell.
            lock (m_sheetLock)
            {
                m_userMatrix.Sort(true);
                m_IsSorted = true;
            }
        }

        private UserListResult Run(IProgress<UserListProgress> progress, CancellationToken token)
        {
            m_token = token;
            // The lock is put into the result because lookups can still be writing after
            // WaitAccounts stops waiting at the cancel limit. Code that uses the workbook
            // afterwards can serialize with those writes.
            var result = new UserListResult { SheetLock = m_sheetLock };
            // Started before Prepare, so Elapsed includes creating the workbook.
            m_watch.Start();
            Prepare();

            // The first callback fires immediately, then one fires every ReportInterval on a pool
            // thread. No timer is created when there is no progress sink.
            var nTimer = progress != null
                ? new Timer(_ => Report(progress), null, TimeSpan.Zero, ReportInterval)
                : null;

            try
            {
                // A failed search is captured rather than rethrown, so WaitAccounts still runs and
                // the queued lookups are cancelled and drained before the result is built.
                Exception searchException = null;
                try
                {
                    Search();
                }
                catch (Exception ex)
                {
                    FADLog.Error("", ex);
                    searchException = ex;
                }
                // Stopped before waiting for lookups, so result.Elapsed covers only preparation
                // and enumeration.
                m_watch.Stop();

                bool isCancelled = token.IsCancellationRequested;
                m_stage = UserListStage.Accounts;
                // forceRelease is true after a cancel or a failed search, which limits the wait to
                // CANCEL_WAIT_MILLISECONDS. A non-null return means the one-hour timeout was hit.
                var accountResult = WaitAccounts(isCancelled || searchException != null);
                if (accountResult != null)
                {
                    result.Message = accountResult;
                    // A timeout is reported as Cancelled, with the timeout text in Message.
                    isCancelled = true;
                }
                // Catches a cancel that arrived during the wait, unless the search had already
                // failed.
                if (!isCancelled && searchException == null && token.IsCancellationRequested)
                    isCancelled = true;

                result.Found = m_param.xsInfo.IDX_RowCount;
                result.Elapsed = m_watch.Elapsed;

                // Failed takes precedence over Cancelled, which takes precedence over Completed. A
                // Failed result carries no workbook.
                if (searchException != null)
                {
                    result.Status = UserListStatus.Failed;
                    result.Error = searchException;
                }
                else if (isCancelled)
                {
                    result.Status = UserListStatus.Cancelled;
                    // A cancelled run keeps its partial rows: the sheet is formatted under the
                    // lock but not sorted.
                    lock (m_sheetLock)
                        m_userMatrix.Format();
                    result.Workbook = m_workbook;
                }
                else
                {
                    // The stage is set first so the timer can show the finishing phase while Sort
                    // runs.
                    m_stage = UserListStage.Finishing;
                    Sort();
                    result.Status = UserListStatus.Completed;
                    result.Workbook = m_workbook;
                }
                result.IsSorted = m_IsSorted;

                FADLog.Info($"UserListRun: {result.Status} found={result.Found} {(long)result.Elapsed.TotalMilliseconds}ms");
                return result;
            }
            finally
            {
                // Runs even if an exception escapes, so the final report always shows Done.
                m_stage = UserListStage.Done;
                if (nTimer != null)
                {
                    // Timer.Dispose(WaitHandle) signals once the callbacks already running have
                    // finished. Waiting up to 1 second keeps a late callback from arriving after
                    // the final report below.
                    using (var done = new ManualResetEvent(false))
                    {
                        if (nTimer.Dispose(done))
                            done.WaitOne(1000);
                    }
                    // A last snapshot with stage Done and the final counts, sent only when a timer
                    // existed, which means progress was supplied.
                    Report(progress);
                }
            }
        }

        /// <summary>
        /// 走行引数を組み立て、結果シートを作る。
        /// </summary>
        private void Prepare()
        {
            var s = m_settings;

            // Fresh sheet info and counter each run, so nothing carries over from earlier state
            // held in m_param.
            m_param.xsInfo = new XSheetInfo();
            m_param.m_ThreadPoolParam = new ThreadPoolParam();
            m_param.strServerName_Fixed = s.DomainOrMachineName;
            // A null search word becomes an empty string, which SearchUser_LDAP and IsWinNTMatch
            // treat as matching every account.
            m_param.strNTAccount_samAccountName = s.SearchWord ?? "";
            m_param.strFilterOU = s.FilterOU ?? "";
            m_param.blSearch_Option = s.SearchByAccount;
            m_param.typeUserListSearchType = TypeUserListSearchType.Search;
            m_param.userListMode = UserListMode.SpreadGear;
            m_param.IsContainComputer = s.IsContainComputer;
            m_param.IscheckBoxGroup = s.Group;
            m_param.IscheckBoxUser = s.User;
            m_param.IscheckBoxOther = s.Other;
            m_param.IscheckBoxWellKnown = s.WellKnown;
            m_param.IsDiplayPath = s.DisplayPath;
            m_param.IsDiplayDetail = s.DisplayDetail;
            m_param.IsBoxUserMatrix = s.UserMatrix;
            m_param.LicencePassed = s.LicencePassed;
            m_param.xsInfo.IDX_RowCount = 0;
            m_param.nMaxRow = s.MaxRow;
            m_param.htUserSids = new Hashtable();
            m_ordered = new OrderedCompletion(
                null,
                ex => FADLog.Error("OrderedDisplayGroupOrUser", ex));

            // アカウント照会はスレッドプールを多く使うため、ワーカースレッドの最小数を 64 にする
            ThreadPool.GetMinThreads(out var workerThreads, out var completionPortThreads);
            // Only raises the minimum and never lowers it, leaving completion-port threads
            // unchanged. The setting is process-wide and is not restored after the run.
            if (workerThreads < 64)
                ThreadPool.SetMinThreads(64, completionPortThreads);

            // The sheet and its header row and column counts come from the template; ReadEntry
            // shifts every row position by that header row count.
            XlsxTemplate.Result template = XlsxTemplate.NewWorkbook(
                OutputTemplate.Path(Messages.Message(1031)), Messages.Message(1030), 3);
            m_workbook = template.Sheet.Workbook;
            m_param.xsInfo.listWorkSheet = template.Sheet;
            m_param.xsInfo.ntemplateHeaderRangeRowCount = template.HeaderRowCount;
            m_param.xsInfo.ntemplateHeaderRangeColCount = template.HeaderColumnCount;

            // The run passes itself as the host, so account lookups come back through the
            // IUserMatrixHost members below.
            m_userMatrix = new UserMatrixSheet(m_param, "", this, FADConfig.fadConval.CLRRMV);
            m_userMatrix.WriteConditions(s.ServerNameFixed, s.MaxRow);
        }

        /// <summary>キャンセルが要求されたかどうか。</summary>
        private bool IsCancelRequested => m_token.IsCancellationRequested;

        private void Search()
        {
            GC.Collect();

            // A workgroup uses the WinNT provider, and only groups and users. A domain uses LDAP,
            // which can also include other objects and computers. Well-known accounts are added
            // after either branch.
            if ((!m_settings.IsDomain))   // ワークグループ
            {
                if (m_param.IscheckBoxGroup || m_param.IscheckBoxUser)
                    SearchUser_WINNT();
            }
            else   // ドメイン
            {
                if (m_param.IscheckBoxGroup || m_param.IscheckBoxUser || m_param.IscheckBoxOther || m_param.IsContainComputer)
                    SearchUser_LDAP();
            }

            if (m_param.IscheckBoxWellKnown)
                SearchUser_WellKnow();
        }

        private void SearchUser_LDAP()
        {
            // Returns at once if an earlier step has already reached the row limit.
            if (m_param.IsMaxRowOver) return;
            if (m_param.strNTAccount_samAccountName.Length == 0)
                SearchUser_LDAP_Sub("");
            else
                SearchUser_LDAP_Sub(m_param.strNTAccount_samAccountName);
        }

        private void SearchUser_LDAP_Sub(string strSearch)
        {
            // The LDAP searcher is given the maximum row count as well as the path built from the
            // OU filter.
            using (var ldap = new LdapSearcher(AccountDirectory.GetLdapPath("" /* サーバー名 */, m_param.strFilterOU), m_param.nMaxRow))
            {
                ldap.SetPropertiesToLoad(GetLDAPPropertiesToLoad());
                // The account word is matched by the LDAP filter, so unlike WinNT and well-known
                // entries these results are not filtered again in code.
                ldap.SetFilterAccountMatch(
                    m_param.IscheckBoxGroup, m_param.IscheckBoxOther, m_param.IscheckBoxUser, m_param.IsContainComputer,
                    strSearch, m_param.blSearch_Option);
                using (var results = ldap.FindAll())
                {
                    foreach (SearchResult sr in results)
                    {
                        // Cancellation is checked for each result; returning inside the using
                        // blocks still disposes the results and the searcher.
                        if (IsCancelRequested)
                            return;
                        // Loads this result into the current-account fields of m_param, which the
                        // next call turns into a row.
                        m_param.ConvertCadD_NTAccountPropertyAD(sr);
                        AddUserList_Sub();
                        if (m_param.IsMaxRowOver)   // 最大行数に達したら終了
                            return;
                    }
                }
            }
        }

        private string[] GetLDAPPropertiesToLoad()
        {
            string[] props;
            // The most detailed option wins: the UserMatrix option loads members as well, ahead of
            // the detail display option.
            if (m_param.IsBoxUserMatrix)   // UserMatrix（SID,Description,Member）
                props = AccountDirectory.GetLdapProperties(AccountPropertyLoad.Group_SID_Description_Member);
            else if (m_param.IsDiplayDetail)   // 詳細情報（SID,Description）
                props = AccountDirectory.GetLdapProperties(AccountPropertyLoad.Group_SID_Description);
            else   // 通常（SID）
                props = AccountDirectory.GetLdapProperties(AccountPropertyLoad.Group_SID);
            return WithLogonProperties(props);
        }

        /// <summary>useraccountcontrol / lastlogontimestamp を読み込み属性に加えて返す。</summary>
        internal static string[] WithLogonProperties(string[] properties)
        {
            // Works on a copy, so the caller's array is unchanged. Example:
            // {"objectSid","UserAccountControl"} becomes
            // {"objectSid","UserAccountControl","lastlogontimestamp"}, because the duplicate check
            // ignores case and new items are appended in order.
            var list = new List<string>(properties);
            var extra = new[] { "useraccountcontrol", "lastlogontimestamp" };
            for (int i = 0; i < extra.Length; i++)
            {
                string item = extra[i];
                if (!list.Exists(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase)))
                    list.Add(item);
            }
            return list.ToArray();
        }

        private void SearchUser_WINNT()
        {
            if (m_param.IsMaxRowOver) return;
            if ((!m_param.IscheckBoxGroup) && (!m_param.IscheckBoxUser)) return;

            // The root comes from ServerNameFixed in the settings, not from the value copied into
            // m_param.
            using (var de = new DirectoryEntry(AccountDirectory.GetWinNTRoot(m_settings.ServerNameFixed)))
            {
                // SchemaFilter limits the enumerated children to the selected classes; with both
                // flags set, groups and users are both returned.
                if (m_param.IscheckBoxGroup)
                    de.Children.SchemaFilter.Add("Group");
                if (m_param.IscheckBoxUser)
                    de.Children.SchemaFilter.Add("User");

                foreach (DirectoryEntry child in de.Children)
                {
                    if (IsCancelRequested)
                        break;
                    m_param.ConvertCadD_NTAccountPropertyNT(child);
                    // WinNT children are matched by substring in code, because no name filter is
                    // applied to the enumeration here.
                    AddUserList_Sub_StartWith_ForWinNT_WellKnown_OnSearch();
                    if (m_param.IsMaxRowOver)   // 最大行数に達したら終了
                        return;
                }
            }
        }

        private void SearchUser_WellKnow()
        {
            if (m_param.IsMaxRowOver) return;

            foreach (string key in AccountName.WellKnownPrefixes.Keys)
            {
                if (IsCancelRequested)
                    break;
                var strNTAccount_Domain_Name_ObjectClass = AccountName.WellKnownPrefixes[key];
                // Prefixes whose value is BUILTIN are skipped; the others are converted with their
                // key and substring-matched like WinNT entries.
                if ((strNTAccount_Domain_Name_ObjectClass).ToString() == "BUILTIN")
                    continue;

                m_param.ConvertCadD_NTAccountPropertyWellKnown(strNTAccount_Domain_Name_ObjectClass.ToString(), key);
                AddUserList_Sub_StartWith_ForWinNT_WellKnown_OnSearch();
                if (m_param.IsMaxRowOver)   // 最大行数に達したら終了
                    break;
            }
        }

        private void AddUserList_Sub_StartWith_ForWinNT_WellKnown_OnSearch()
        {
            if (IsWinNTMatch(m_param.strNTAccount_samAccountName, m_param.m_cad_NTAccountProperty.SamAccountName))   // 部分一致検索
                AddUserList_Sub();
        }

        /// <summary>
        /// 検索語が空か、アカウント名が検索語を含む（大文字小文字を区別しない）とき true を返す。
        /// </summary>
        internal static bool IsWinNTMatch(string strSearchWord, string strSamAccountName)
        {
            // An empty word matches without reading the account name. Example: word "adm" and
            // account "DomainAdmins" give IndexOf 6, so the result is true. A null account name
            // with a non-empty word throws.
            return strSearchWord == "" || strSamAccountName.IndexOf(strSearchWord, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void AddUserList_Sub()
        {
            // Zero-based position of the new row, before any header offset.
            int nPos = m_param.xsInfo.IDX_RowCount;
            // 行を追加し、書き込まれた内容をエントリとして読む
            m_userMatrix.AddRow(nPos);
            // The entry is read back from the cells AddRow wrote, so the list matches the sheet
            // rather than m_param.
            var entry = ReadEntry(nPos);
            lock (m_entries)
                m_entries.Add(entry);
            // The count moves on only after the row and its entry exist, so the next call writes
            // to the following position.
            m_param.xsInfo.IDX_RowCount++;
        }

        /// <summary>
        /// 行の並び順用の値・グループまたはユーザー・アカウント・氏名・
        /// 説明・パス・無効・最終ログオンを読む。
        /// xsInfo.listWorkSheet は照会結果の書き込み（WriteAccount）と共有するため、ロック下で読む。
        /// </summary>
        private UserListEntry ReadEntry(int nPos)
        {
            var entry = new UserListEntry { Position = nPos };
            lock (m_sheetLock)
            {
                XSheet listWorkSheet = m_param.xsInfo.listWorkSheet;
                // Example: with 3 header rows, position 0 reads sheet row 3. Columns 0 to 7 hold
                // the fixed fields in the order listed above.
                int nRow = nPos + m_param.xsInfo.ntemplateHeaderRangeRowCount;
                // The raw cell values are kept as sort keys, while the display fields are
                // converted to text.
                entry.SortKey0 = listWorkSheet.Cells[nRow, 0].Value;
                entry.SortKey1 = listWorkSheet.Cells[nRow, 1].Value;   // グループまたはユーザー
                entry.SortKey2 = listWorkSheet.Cells[nRow, 2].Value;   // アカウント
                entry.GroupOrUser = UserListEntry.Text(entry.SortKey1);
                entry.Account = UserListEntry.Text(entry.SortKey2);
                entry.Name = UserListEntry.Text(listWorkSheet.Cells[nRow, 3].Value);   // 氏名
                entry.Description = UserListEntry.Text(listWorkSheet.Cells[nRow, 4].Value);   // 説明
                entry.Path = UserListEntry.Text(listWorkSheet.Cells[nRow, 5].Value);   // パス
                entry.Disabled = UserListEntry.Text(listWorkSheet.Cells[nRow, 6].Value);   // 無効
                entry.LastLogon = UserListEntry.Text(listWorkSheet.Cells[nRow, 7].Value);   // 最終ログオン
            }
            return entry;
        }

        /// <summary>
        /// 残アカウント照会が終わるまで待つ（旧 Desisionend）。
        /// <paramref name="forceRelease"/> またはキャンセル要求時は照会を打ち切り、最大 <see cref="CANCEL_WAIT_MILLISECONDS"/> 待つ。
        /// タイムアウトに達したときはメッセージを返す。
        /// </summary>
        private string WaitAccounts(bool forceRelease)
        {
            // The counter rises when a lookup is queued and falls in WriteAccount, or in
            // LookupOnPool when a lookup is skipped.
            var tpp = m_param.m_ThreadPoolParam;
            // Both limits are measured from the start of this wait, not from the moment a cancel
            // arrives. A cancel that comes after 10 seconds of waiting therefore returns on its
            // first check.
            var forced = Stopwatch.StartNew();
            while (tpp.GetCounter() > 0)
            {
                if (forceRelease || m_token.IsCancellationRequested)
                {
                    // Queued lookups see this flag and skip their work; lookups already running
                    // finish. Returning after the limit can leave the counter above zero.
                    tpp.SetIsCancel();
                    if (forced.ElapsedMilliseconds >= CANCEL_WAIT_MILLISECONDS)
                        return null;
                }
                else if (forced.Elapsed.TotalSeconds >= TIMEOUT_SECOUND)
                {
                    // After an hour without a cancel, pending lookups are stopped and the timeout
                    // text is returned for result.Message.
                    tpp.SetIsCancel();
                    return Messages.Message(1019) + Environment.NewLine + TIMEOUT_SECOUND.ToString() + Messages.Message(1020);
                }
                // Polls every 100 ms until the counter reaches zero or below.
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>走行状態のスナップショットを UI に送る。</summary>
        private void Report(IProgress<UserListProgress> progress)
        {
            if (progress == null)
                return;
            // Errors are only logged, because this runs on a timer thread where an unhandled
            // exception would end the process.
            try
            {
                var p = new UserListProgress();
                p.Stage = m_stage;
                p.Found = m_param.xsInfo.IDX_RowCount;
                // Negative counter values are shown as 0.
                p.PendingAccounts = m_param.m_ThreadPoolParam != null
                    ? Math.Max(0, m_param.m_ThreadPoolParam.GetCounter())
                    : 0;
                p.Elapsed = m_watch.Elapsed;
                p.IsCancelRequested = m_token.IsCancellationRequested;
                progress.Report(p);
            }
            catch (Exception ex)
            {
                FADLog.Error("UserListRun.Report", ex);
            }
        }

        // === IUserMatrixHost ===

        object IUserMatrixHost.SheetLock => m_sheetLock;

        /// <summary>
        /// Only the DN is set, so LookupOnPool takes the DN branch and the account name stays null.
        /// </summary>
        void IUserMatrixHost.LookupColumnByCN(string strLDAP_DN_Full, int nColumn)
        {
            LookupAccount(new AccountLookup
            {
                strLDAP_DN_Full = strLDAP_DN_Full,
                nColumn = nColumn,
                strServerName_FileRoot = ""
            });
        }

        /// <summary>
        /// The DN stays null, which makes LookupOnPool look up by account name and server.
        /// </summary>
        void IUserMatrixHost.LookupColumnByNTAccount(string strNTAccount_LongName_Fixed, int nColumn, string strServerName_FileRoot)
        {
            LookupAccount(new AccountLookup
            {
                strNTAccount_LongName_Fixed = strNTAccount_LongName_Fixed,
                nColumn = nColumn,
                strServerName_FileRoot = strServerName_FileRoot
            });
        }

        /// <summary>
        /// アカウントの照会を依頼する。<see cref="DebugSwitch.IsAsynchronous"/> のときはスレッドプールで照会し、
        /// シートへの書き込みは依頼した順に反映する（OrderedCompletion。旧 UserList の objectForDisplayList）。
        /// それ以外はこのスレッドで照会する。
        /// </summary>
        private void LookupAccount(AccountLookup lookup)
        {
            try
            {
                if (DebugSwitch.IsAsynchronous)
                {
                    // The ticket is taken before queuing, so each write slot follows the order of
                    // the requests even if the lookups finish in another order.
                    lookup.ticket = m_ordered.Begin();
                    ThreadPool.QueueUserWorkItem(state => LookupOnPool((AccountLookup)state), lookup);
                    m_param.m_ThreadPoolParam.AddCounter();
                    return;
                }
                // The synchronous path has no ticket, so LookupOnPool writes on this thread at
                // once.
                LookupOnPool(lookup);
            }
            catch (Exception exScheduleOk)
            {
                // The ticket is completed without a write first, so later ordered writes are not
                // held behind a lookup that will never run.
                FADLog.Error("", exScheduleOk);
                CompleteTicketWithoutWrite(lookup);
                try
                {
                    WriteAccount(lookup, exScheduleOk);
                    lock (m_sheetLock)
                    {
                        // Overwrites row 6 of the column with the scheduling error, after
                        // WriteAccount has written the header for it.
                        m_param.xsInfo.listWorkSheet.Cells[6, lookup.nColumn].Value = string.Concat(
                            "Error; ThreadDisplayGroupOrUser_Sub; Message=", exScheduleOk.Message, "; StackTrace=", exScheduleOk.StackTrace);
                    }
                }
                catch (Exception exWrite)
                {
                    FADLog.Error("", exWrite);
                }
            }
        }

        private void LookupOnPool(AccountLookup lookup)
        {
            // Skipped lookups still release their ticket and decrement the counter here, because
            // WriteAccount is not called for them.
            if (m_param.m_ThreadPoolParam.GetIsCancel())
            {
                CompleteTicketWithoutWrite(lookup);
                m_param.m_ThreadPoolParam.SubtractCounter();
                return;
            }
            Exception exLookup = null;
            try
            {
                // A null DN selects lookup by account name; both branches use cached lookups.
                if (lookup.strLDAP_DN_Full == null)   // アカウント名で照会（キャッシュあり）
                {
                    lookup.property = AccountDirectory.GetPropertyByAccountCached(
                        lookup.strNTAccount_LongName_Fixed,
                        lookup.strServerName_FileRoot);
                    // A missing account is logged but still written, so WriteAccount receives a
                    // null property and no exception.
                    if (lookup.property == null)
                        FADLog.Error("", new Exception(Messages.Message(1033) + lookup.strNTAccount_LongName_Fixed));
                }
                else   // 識別名で照会（キャッシュあり）
                {
                    lookup.property = AccountDirectory.GetPropertyByDNCached(lookup.strLDAP_DN_Full);
                    if (lookup.property == null)
                        FADLog.Error("", new Exception(Messages.Message(1034) + lookup.strNTAccount_LongName_Fixed));
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
                // The error is kept and passed to WriteAccount, so it is reported in the sheet as
                // well as logged.
                exLookup = ex;
            }

            // An asynchronous lookup hands its write to OrderedCompletion, which runs the writes
            // in ticket order.
            if (lookup.ticket != null)   // 依頼順に書き込む
                m_ordered.Complete(lookup.ticket, () => WriteAccount(lookup, exLookup));
            else   // 同期照会はその場で書き込む
            {
                try { WriteAccount(lookup, exLookup); }
                catch (Exception exWrite) { FADLog.Error("", exWrite); }
            }
        }

        private void CompleteTicketWithoutWrite(AccountLookup lookup)
        {
            // Accepts a null lookup or ticket. Clearing the ticket stops a second completion of
            // the same one.
            var ticket = lookup != null ? lookup.ticket : null;
            if (ticket == null)
                return;
            lookup.ticket = null;
            // Completing with no action frees the slot without writing to the sheet.
            m_ordered.Complete(ticket, null);
        }

        /// <summary>
        /// 照会済みアカウントの情報をシートに書き込む（旧 CallBackDisplayGroupOrUser）。
        /// 書き込みの成否にかかわらず照会カウンターを減らす。
        /// </summary>
        private void WriteAccount(AccountLookup lookup, Exception param_ex)
        {
            Monitor.Enter(m_sheetLock);
            try
            {
                // The header is written from whichever is present, the property or the exception.
                AccountColumns.WriteHeader(
                    m_param.xsInfo.listWorkSheet, lookup.nColumn, lookup.property, param_ex,
                    FADConfig.fadConval.CLRRMV, lookup.strNTAccount_LongName_Fixed);

                // Row 7 receives the resolved long name only on success, with no exception and a
                // non-null property.
                if (param_ex == null && lookup.property != null)
                    m_param.xsInfo.listWorkSheet.Cells[7, lookup.nColumn].Value = lookup.property.LongNameFixed;
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
                try
                {
                    // Fallback error text in row 6, still written under the lock taken above.
                    m_param.xsInfo.listWorkSheet.Cells[6, lookup.nColumn].Value = string.Concat(
                        "Error; CallBackDisplayGroupOrUser; Message=", ex.Message, "; StackTrace=", ex.StackTrace);
                }
                catch (Exception exCell)
                {
                    FADLog.Error("", exCell);
                }
            }
            finally
            {
                // Exits only if the lock is held, since Enter is called outside the try block.
                if (Monitor.IsEntered(m_sheetLock))
                    Monitor.Exit(m_sheetLock);
                // Decrements in finally, so a failed write still counts as finished; WaitAccounts
                // depends on this to reach zero.
                m_param.m_ThreadPoolParam.SubtractCounter();
            }
        }

        /// <summary>アカウント照会 1 件分の引数と結果。</summary>
        private sealed class AccountLookup
        {
            /// <summary>
            /// The sheet column whose header cells receive the result.
            /// </summary>
            public int nColumn;
            /// <summary>
            /// When not null, LookupOnPool looks up by this DN instead of by account name.
            /// </summary>
            public string strLDAP_DN_Full;
            public string strNTAccount_LongName_Fixed;
            public string strServerName_FileRoot;
            public AccountProperty property;
            /// <summary>
            /// Set only on the asynchronous path, and cleared by CompleteTicketWithoutWrite once it
            /// has been used.
            /// </summary>
            public OrderedCompletion.Ticket ticket;   // null = 同期で書き込む
        }
    }
}
