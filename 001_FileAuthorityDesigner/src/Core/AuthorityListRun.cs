/*
 * Runs one permission-list export to an xlsx workbook on its own background thread, and a static
 * flag blocks a second run until the first one's thread ends. RunAsync starts the thread, which
 * calls Run: Prepare copies the settings into the shared parameter object, a counter task
 * estimates the total item count, a timer reports progress, and Walk builds the workbook and lets
 * the engine traverse the tree. Account lookups the engine or the users sheet requests come back
 * through the host callbacks; they run on the thread pool and are written to the headers in
 * request order through OrderedCompletion tickets. Every sheet write takes one shared lock, which
 * also goes to callers for Save and WriteForOpen. After the walk, Run drains pending lookups, then
 * finishes, finishes as cancelled, or reports failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// One AuthorityList output run.
    /// Caller supplies settings/progress/cancellation; this class owns scanning,
    /// sheet creation, account callbacks, finishing, cancel cleanup, and save/open preparation.
    /// </summary>
    internal sealed class AuthorityListRun : IAuthorityOutputHost, IUserMatrixHost
    {
        /// <summary>
        /// WaitAccounts compares elapsed seconds against this value when the run is not cancelled,
        /// and also prints it in the timeout message.
        /// </summary>
        private const int TIMEOUT_SECOUND = 3600;
        /// <summary>
        /// Once cancellation is set, WaitAccounts keeps polling for at most this many milliseconds
        /// (10 s). Lookups still running after that are left behind, and Run goes on without them.
        /// </summary>
        private const int CANCEL_WAIT_MILLISECONDS = 10 * 1000;
        /// <summary>
        /// Users-sheet column that SetHyperLinkToCell links each FAD-sheet account column to.
        /// </summary>
        private const int CONST_USERLIST_EXCEL_COLUMN_strNTAccount_LongName_Fixed = 2;
        /// <summary>
        /// Progress timer period. The first report fires at once because Run passes a zero due
        /// time.
        /// </summary>
        public static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// 0 when idle and 1 while a run's thread is alive. RunAsync sets it by compare-exchange,
        /// and the thread's finally block clears it.
        /// </summary>
        private static int s_nRunning = 0;

        private readonly AuthorityListSettings m_settings;
        /// <summary>
        /// Single parameter object shared by the engine, the lookup callbacks and the finishing
        /// steps; Prepare fills it before the engine is created.
        /// </summary>
        private readonly AuthorityOutputParam m_param = new AuthorityOutputParam();

        private AuthorityOutputEngine m_engine;
        private UserMatrixSheet m_userMatrix;
        /// <summary>
        /// Guards every workbook write from the walk thread, the pool lookups, finishing, the
        /// history thread and Save. The same object goes out through SheetLock and
        /// result.SheetLock, so saves made after the run still serialize with late writers.
        /// </summary>
        private readonly object m_sheetLock = new object();
        private XWorkbook m_workbook;

        private CancellationToken m_token;
        /// <summary>
        /// Internal stop flag set to 1 by RequestCancel. IsCancelRequested combines it with the
        /// caller's token; it is written with Interlocked and read with Volatile so other threads
        /// see the change.
        /// </summary>
        private int m_nCancel;
        /// <summary>
        /// Volatile because the progress timer reads it on a pool thread while the run thread
        /// changes it.
        /// </summary>
        private volatile AuthorityListStage m_stage;
        /// <summary>
        /// Requested authority option as taken from the settings, passed to IncompleteMarkFor next
        /// to the parameter object's own flag.
        /// </summary>
        private bool m_IsAuthorityRequested = true;
        /// <summary>
        /// Written by the engine through OnCurrentPath and read by the timer in Report.
        /// </summary>
        private volatile string m_strCurrentPath = "";
        /// <summary>
        /// Hands out tickets in the order lookups are requested, so the header writes follow that
        /// order even when the pool finishes lookups out of order.
        /// </summary>
        private OrderedCompletion m_ordered;
        private readonly Stopwatch m_watch = new Stopwatch();
        /// <summary>
        /// Stays -1 until the counter task finishes a full count, which keeps the progress total
        /// indeterminate. After that it holds the count plus one.
        /// </summary>
        private long m_nTotal = -1;

        /// <summary>
        /// Private, so a run exists only through RunAsync.
        /// </summary>
        private AuthorityListRun(AuthorityListSettings settings)
        {
            m_settings = settings;
        }

        public static Task<AuthorityListResult> RunAsync(AuthorityListSettings settings, IProgress<AuthorityListProgress> progress, CancellationToken token)
        {
            // Arguments are checked before the running flag is taken, so bad settings never leave
            // the flag set.
            if (settings == null || string.IsNullOrEmpty(settings.TargetPath))
            {
                throw new ArgumentException("TargetPath");
            }
            // Atomically moves the flag from 0 to 1. Any other caller sees 1 and throws until this
            // run's thread clears it.
            if (System.Threading.Interlocked.CompareExchange(ref s_nRunning, 1, 0) != 0)
            {
                throw new InvalidOperationException("AuthorityListRun is already running.");
            }

            AuthorityListRun run = new AuthorityListRun(settings);
            TaskCompletionSource<AuthorityListResult> completion = new TaskCompletionSource<AuthorityListResult>();
            // The whole run happens on this dedicated thread. The returned task never faults: any
            // exception from Run becomes a Failed result carrying the exception.
            Thread thread = new Thread(() =>
            {
                AuthorityListResult result;
                try
                {
                    result = run.Run(progress, token);
                }
                catch (Exception ex)
                {
                    FADLog.Error("AuthorityListRun", ex);
                    result = new AuthorityListResult { Status = AuthorityListStatus.Failed, Error = ex };
                }
                finally
                {
                    // The flag is cleared before the task completes, so a continuation on the
                    // returned task can already start a new run.
                    System.Threading.Interlocked.Exchange(ref s_nRunning, 0);
                }
                completion.TrySetResult(result);
            });
            // A background thread does not keep the process alive. The raised priority applies to
            // the walk and finishing work done on this thread.
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.AboveNormal;
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// A null result passes a null workbook, which gives the InvalidOperationException below. A
        /// Failed result has no workbook set, so it fails the same way.
        /// </summary>
        public static void Save(AuthorityListResult result, string strFileName)
        {
            Save(result == null ? null : result.Workbook, result == null ? null : result.SheetLock, strFileName);
        }

        public static void Save(XWorkbook workbook, object sheetLock, string strFileName)
        {
            if (workbook == null)
            {
                throw new InvalidOperationException(Messages.Message(2011));
            }
            // The workbook is written to disk under the sheet lock, so the file never captures a
            // half-done write from a lookup or from the history-save thread.
            Monitor.Enter(sheetLock);
            try
            {
                OutputWorkbookFile.Write(workbook, strFileName);
            }
            finally
            {
                Monitor.Exit(sheetLock);
            }
        }

        /// <summary>
        /// Null-result handling is the same as in the Save overload.
        /// </summary>
        public static string WriteForOpen(AuthorityListResult result, string strPrefixFileName)
        {
            return WriteForOpen(result == null ? null : result.Workbook, result == null ? null : result.SheetLock, strPrefixFileName);
        }

        public static string WriteForOpen(XWorkbook workbook, object sheetLock, string strPrefixFileName)
        {
            // Temporary copies for opening go into a fixed FAD_Open folder under the user's temp
            // path. CreateDirectory does nothing if the folder already exists.
            string strDirectoryFullName = Path.Combine(Path.GetTempPath(), "FAD_Open");
            Directory.CreateDirectory(strDirectoryFullName);

            //	古い一時ファイル（1日以上前に書き出されたファイル）を片付ける
            //	ブックを閉じていない Excel が掴んでいる等で削除できないファイルは後日の起動時に片付ける
            foreach (string path in Directory.GetFiles(strDirectoryFullName, "*.xlsx"))
            {
                try
                {
                    // Only files whose last write time is more than one day before now are
                    // deleted. Files that cannot be deleted are skipped silently and tried again
                    // on a later call.
                    if (File.GetLastWriteTime(path) < DateTime.Now.AddDays(-1))
                    {
                        File.Delete(path);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // The file name is the prefix plus the local time to the second. For example, prefix
            // "List" gives List_yyyyMMdd_HHmmss.xlsx, with the digits filled in.
            string strFileName = Path.Combine(strDirectoryFullName, strPrefixFileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            Save(workbook, sheetLock, strFileName);
            return strFileName;
        }

        /// <summary>Do the legacy FAD_Open.frmOpenApplication.OutputData output.</summary>
        private AuthorityListResult Run(IProgress<AuthorityListProgress> progress, CancellationToken token)
        {
            // The token is kept in a field because the callbacks, Report and WaitAccounts read it
            // from other threads.
            m_token = token;
            AuthorityListResult result = new AuthorityListResult();
            // The lock is attached first, so every result, failed ones included, carries it.
            result.SheetLock = m_sheetLock;
            m_watch.Start();

            Prepare();
            // Prepare has normalized the path by now; the result shows it without the long-path
            // prefix.
            result.TargetPath = LongPath.RemovePrefix(m_param.strFullPath);

            // A separate source that stops only the counter task. It is cancelled right after the
            // walk, and again in finally for the exception paths.
            CancellationTokenSource cancellationStop = new CancellationTokenSource();
            StartCounter(cancellationStop.Token);

            Timer reporter = null;
            if (progress != null)
            {
                // The timer callback runs on a pool thread, which is why the fields Report reads
                // are volatile or read with Interlocked.
                reporter = new Timer(state => Report(progress), null, TimeSpan.Zero, ReportInterval);
            }

            try
            {
                Exception exWalk = null;
                try
                {
                    // Walk errors are caught here instead of leaving Run, so pending lookups are
                    // still drained and the counts still filled before the Failed result is built.
                    Walk();
                }
                catch (Exception ex)
                {
                    FADLog.Error("", ex);
                    exWalk = ex;
                }

                cancellationStop.Cancel();
                m_watch.Stop();

                bool IsCancelled = IsCancelRequested;
                // When the engine truncated the output, only the caller's token counts as
                // cancellation. A stop set through RequestCancel then does not turn a truncated
                // output into a cancelled one.
                if (m_engine != null && m_engine.IsOutputTruncated)
                {
                    result.IsTruncated = true;
                    IsCancelled = m_token.IsCancellationRequested;
                }

                m_stage = AuthorityListStage.Accounts;
                // Passing true after a cancel or a walk error limits the drain to
                // CANCEL_WAIT_MILLISECONDS. A non-null return means the one-hour timeout hit; its
                // message goes into the result, and the run is treated as cancelled.
                string strWaitMessage = WaitAccounts(IsCancelled || exWalk != null);
                if (strWaitMessage != null) { result.Message = strWaitMessage; IsCancelled = true; }
                // A token cancelled during the drain after a clean walk also makes the run
                // cancelled.
                if (!IsCancelled && exWalk == null && m_token.IsCancellationRequested) { IsCancelled = true; }
                FillCounts(result);

                // A failed result gets no workbook, so Save and WriteForOpen on it throw.
                if (exWalk != null)
                {
                    result.Status = AuthorityListStatus.Failed;
                    result.Error = exWalk;
                }
                else if (IsCancelled)
                {
                    result.Status = AuthorityListStatus.Cancelled;
                    m_stage = AuthorityListStage.Finishing;
                    FinishCancelled();
                    result.Workbook = m_workbook;
                }
                else
                {
                    m_stage = AuthorityListStage.Finishing;
                    // Finish returns whether the reverse-lookup sheet was truncated. That is
                    // combined with the walk's truncation, so either one marks the result as
                    // truncated.
                    if (Finish(result.IsTruncated)) { result.IsTruncated = true; }
                    result.Status = AuthorityListStatus.Completed;
                    result.Workbook = m_workbook;

                    string strIncompleteMark = AuthorityOutput.IncompleteMarkFor(m_IsAuthorityRequested, m_param.IscheckBoxOutputAutholity, m_param.LicencePassed, result.IsTruncated);
                    // An empty mark means the output is complete and the sheet is left unmarked.
                    if (strIncompleteMark != "")
                    {
                        lock (m_sheetLock)
                        {
                            AuthorityOutput.MarkIncomplete(m_param.xsInfo.listWorkSheet, strIncompleteMark);
                        }
                    }
                    // History is saved only for a completed output that was not truncated.
                    if (!result.IsTruncated)
                    {
                        SaveOutputHistory();
                    }
                }
                LogSummary(result);
                return result;
            }
            finally
            {
                cancellationStop.Cancel();
                // Done is set before the final report, so the last progress message shows the end
                // state.
                m_stage = AuthorityListStage.Done;
                if (reporter != null)
                {
                    using (var wait = new ManualResetEvent(false))
                    {
                        // Dispose with a wait handle returns true when the handle will be signaled
                        // after running callbacks end. Waiting up to one second keeps a late timer
                        // tick from racing the final report below.
                        if (reporter.Dispose(wait)) { wait.WaitOne(1000); }
                    }
                    Report(progress);
                }
            }
        }

        private void Prepare()
        {
            AuthorityListSettings settings = m_settings;

            m_param.xsInfo = new XSheetInfo();
            m_param.m_ThreadPoolParam = new ThreadPoolParam();
            // The engine always gets the normalized, long-path-prefixed target.
            m_param.strFullPath = EngineTargetPath(settings.TargetPath);
            m_param.nTreeLevel = settings.TreeLevel;
            m_param.IscheckBoxOutputFile = settings.OutputFile;
            m_param.IscheckBoxOutputAutholity = settings.OutputAuthority;
            m_IsAuthorityRequested = settings.OutputAuthority;
            // Options below that depend on authority output start as false and are switched on
            // only inside the OutputAuthority branch.
            m_param.IscheckBoxOutputAutholitySort = false;
            m_param.IscheckBoxOutputUserMatrix = false;
            m_param.IscheckBoxOutputShareFolder = false;
            m_param.IscheckBoxOutputReverseLookup = false;
            m_param.IscheckBoxOutputReverseLookupInherited = false;
            m_param.dicReverseLookup = null;
            // Inherited entries are omitted only when authority output is on and inherited output
            // is off.
            m_param.IsOmitInherited = settings.OutputAuthority && !settings.OutputInherited;
            m_param.nKeepLevel = settings.KeepLevel;
            m_param.strServerName_FileRoot = NetShares.GetServerName(m_param.strFullPath);
            m_param.LicencePassed = settings.LicencePassed;

            if (settings.OutputAuthority)
            {
                m_param.IscheckBoxOutputAutholitySort = settings.AuthoritySort;
                m_param.IscheckBoxOutputShareFolder = settings.ShareFolder;
                if (settings.ReverseLookup)
                {
                    m_param.IscheckBoxOutputReverseLookup = true;
                    m_param.IscheckBoxOutputReverseLookupInherited = settings.ReverseLookupInherited;
                    // The map is created only when reverse lookup is on. OutputReverseLookup
                    // treats a null map as "nothing to write".
                    m_param.dicReverseLookup = new Dictionary<int, SortedSet<int>>();
                }
                if (settings.UserMatrix)
                {
                    m_param.IscheckBoxOutputUserMatrix = true;
                    // The users-sheet parameters share the main ThreadPoolParam, so one pending
                    // counter and one cancel flag cover lookups for both sheets.
                    ThreadParamUserList param_ta = new ThreadParamUserList();
                    param_ta.htUserSids = new Hashtable();
                    param_ta.LicencePassed = m_param.LicencePassed;
                    param_ta.IsDiplayPath = true;
                    param_ta.IsDiplayDetail = true;
                    param_ta.IsBoxUserMatrix = true;
                    param_ta.IsContainComputer = true;
                    param_ta.xsInfo = new XSheetInfo();
                    param_ta.m_ThreadPoolParam = m_param.m_ThreadPoolParam;
                    m_param.m_ThreadParamUserMatrix = param_ta;
                }
            }

            // Size output is effective only when files are listed too.
            m_param.IscheckBoxOutputSize = settings.OutputSize && settings.OutputFile;
            m_param.IscheckBoxOutputTimeStamp = settings.OutputTimeStamp;
            m_param.IsCheckPassword = settings.CheckPassword;
            m_param.IsExplorerOrder = settings.ExplorerOrder;
            m_param.IsIncludeHidden = settings.IncludeHidden;
            m_param.IscheckBoxOutputTree = settings.OutputTree;
            m_param.htUserSids = new Hashtable();
            m_param.strServerName_Fixed = NetServers.GetFixedNameFromFullPath(m_param.strFullPath);
            m_param.strServerName_FileRoot = NetShares.GetServerName(m_param.strFullPath);
            m_param.OwnerSettingDisplay = FADConfig.fadConval.OwnerSettingDisplay;
            // Account and owner caches are reset per run, so names resolved in an earlier run do
            // not carry into this one.
            AccessRuleMappingTable.EnsureMappings();
            SidNameCache.Clear();
            SidNameCache.Server = ServerSidNames.SidServerOf(m_param.strFullPath, true);
            AccessFile.ClearOwnerCache();
            AccountDirectory.ClearFailedLdap();
            // The engine gets this object as its host, which routes path updates, cancel requests
            // and account lookups back here.
            m_engine = new AuthorityOutputEngine(m_param, this);
            // No start action is passed; errors raised by deferred writes go to the log.
            m_ordered = new OrderedCompletion(null, ex => FADLog.Error("OrderedDisplayGroupOrUser", ex));

            int minWorker, minIOC;
            ThreadPool.GetMinThreads(out minWorker, out minIOC);
            // Raises the pool's minimum worker count to 64 when it is lower, so many queued
            // lookups can start at once without waiting for gradual thread injection. It is never
            // lowered and stays raised after the run.
            if (minWorker < 64) { ThreadPool.SetMinThreads(64, minIOC); }
        }

        /// <summary>The path in the same display format as fad-36 Cfm01 (no \\?\\UNC\, no trailing back slash).</summary>
        internal static string TargetPathText(string strPath)
        {
            // A null path becomes empty. A trailing backslash is trimmed only when the text is
            // longer than three characters, so a drive root like C:\ keeps it while C:\Data\
            // becomes C:\Data.
            string strPlain = LongPath.RemovePrefix(strPath ?? "");
            if (strPlain.Length > 3 && strPlain.EndsWith("\\")) { strPlain = strPlain.TrimEnd('\\'); }
            return strPlain;
        }

        internal static string EngineTargetPath(string strPath)
        {
            // Trims first and then adds the long-path prefix, so the text form and the engine form
            // always describe the same folder.
            return LongPath.AddPrefix(TargetPathText(strPath));
        }

        private void Walk()
        {
            //	FAD_Open.frmOpenApplication.OutputData old order: CreateColmunHead -> WriteOutputCondition / WriteOutputLegend -> digging -> sort.
            GC.Collect();
            OutputTiming.Reset();
            // Creates the workbook from the output template, and the first sheet becomes the main
            // list sheet.
            XlsxTemplate.Result template = XlsxTemplate.NewWorkbook(OutputTemplate.Path(Messages.Message(420)), Messages.Message(419), 20);
            m_workbook = template.Sheet.Workbook;
            SetSheet(m_param.xsInfo, template);
            // Header cells are written under the sheet lock, like every other sheet write.
            lock (m_sheetLock)
            {
                XSheet ws = m_param.xsInfo.listWorkSheet;
                // Condition block: the target, run time and tree level go in column 54 of rows
                // 0–2. The keep-level row is written only when inherited entries are omitted.
                ws.Cells[0, 54].Value = LongPath.RemovePrefix(m_param.strFullPath);
                ws.Cells[1, 54].Value = DateTime.Now;
                ws.Cells[2, 54].Value = m_param.nTreeLevel;
                if (m_param.IsOmitInherited)
                {
                    ws.Cells[3, 53].Value = Messages.Message(10295);
                    ws.Cells[3, 54].Value = m_param.nKeepLevel;
                }
                ws.Cells[0, 28].Value = AccountDirectory.ThisPCMachineName;
                ws.Cells[1, 28].Value = AccountDirectory.ThisPCDomainName;
                ws.Cells[1, 2].Value = "(Ver. " + m_settings.ProductVersion + ")";
                LegendSheet.Write(ws);
            }

            // The users sheet exists only when Prepare set up the user matrix, which requires
            // authority output.
            if (m_param.IscheckBoxOutputUserMatrix)
            {
                ThreadParamUserList param_tu = m_param.m_ThreadParamUserMatrix;
                XlsxTemplate.Result users = XlsxTemplate.AddSheet(m_workbook, OutputTemplate.Path(Messages.Message(1031)), Messages.Message(1030), 3);
                SetSheet(param_tu.xsInfo, users);
                // The users sheet gets this object as its host, so its own account lookups come
                // back through LookupColumnByCN and LookupColumnByNTAccount.
                m_userMatrix = new UserMatrixSheet(param_tu, m_param.strServerName_FileRoot, this, FADConfig.fadConval.CLRRMV);
                m_userMatrix.WriteConditions(m_param.strServerName_Fixed, 1000000m);
            }

            // The stage switches just before traversal, so progress shows Walking only while the
            // engine walks.
            m_stage = AuthorityListStage.Walking;
            // Blocks until the traversal ends. Account lookups it triggers may still be pending
            // when it returns; Run drains them afterwards.
            m_engine.Walk();
            FADLog.Summary(OutputTiming.WalkText());
        }

        /// <summary>
        /// The header row count stored here is the row offset SetHyperLinkToCell uses on the users
        /// sheet.
        /// </summary>
        private static void SetSheet(XSheetInfo sheetInfo, XlsxTemplate.Result result)
        {
            sheetInfo.listWorkSheet = result.Sheet;
            sheetInfo.ntemplateHeaderRangeRowCount = result.HeaderRowCount;
            sheetInfo.ntemplateHeaderRangeColCount = result.HeaderColumnCount;
        }

        /// <summary>Post-processing after lookup completion: reverse lookup, sort (FILE-003A), and FAIL-004A link creation.</summary>
        private bool Finish(bool IsTruncated)
        {
            long tick = OutputTiming.Start();
            // Reverse lookup runs before sorting and linking, and its truncation flag is what
            // Finish returns.
            bool IsReverseLookupTruncated = OutputReverseLookup();
            OutputTiming.Add(OutputTiming.Phase.ReverseLookup, tick);
            if (m_param.IscheckBoxOutputAutholitySort)
            {
                tick = OutputTiming.Start();
                SortNtAccount();
                OutputTiming.Add(OutputTiming.Phase.Sort, tick);
            }
            // Links are skipped for a truncated output unless authority sort is on; with sort on
            // they are always made.
            if (!IsTruncated || m_param.IscheckBoxOutputAutholitySort)
            {
                tick = OutputTiming.Start();
                SetHyperLinkToCell();
                OutputTiming.Add(OutputTiming.Phase.HyperLink, tick);
            }
            // The explorer sheet and the explorer names are written after sorting and linking.
            WriteExplorerSheet();
            WriteExplorerNames();
            FADLog.Summary(OutputTiming.PostText());
            return IsReverseLookupTruncated;
        }

        private void WriteExplorerSheet()
        {
            // Both this option and authority output must be on. Errors are logged and do not fail
            // the run.
            if (!m_settings.ExplorerSheet) { return; }
            if (!m_param.IscheckBoxOutputAutholity) { return; }
            lock (m_sheetLock)
            {
                try
                {
                    // On the command line, a truncated explorer sheet prints its sheet name and
                    // the limit to the console.
                    var result = ExplorerSheet.Write(m_workbook, 1000000);
                    if (result.IsTruncated && m_settings.CommandLine)
                    {
                        Console.WriteLine(result.Sheet.Name + ": " + Messages.Message(11172) + 1000000.ToString());
                    }
                }
                catch (Exception ex)
                {
                    FADLog.Error("ExplorerSheet", ex);
                }
            }
        }

        private void FinishCancelled()
        {
            // Nothing to finish when the run was cancelled before Walk created the workbook and
            // the list sheet.
            if (m_workbook == null || m_param == null || m_param.xsInfo == null || m_param.xsInfo.listWorkSheet == null) { return; }
            // Reverse lookup is still written, but its truncation flag is ignored because the mark
            // below always treats a cancelled output as truncated.
            OutputReverseLookup();
            if (m_param.IscheckBoxOutputAutholitySort)
            {
                // The caller decides through this callback whether a cancelled output is still
                // sorted. With no callback there is no sort, but links are made whenever the sort
                // option is on.
                Func<bool> ask = m_settings.AskSortAfterCancel;
                if (ask != null && ask()) { SortNtAccount(); }
                SetHyperLinkToCell();
            }
            WriteExplorerSheet();
            WriteExplorerNames();
            // Passing true always asks for the mark of a truncated output.
            string strIncompleteMark = AuthorityOutput.IncompleteMarkFor(m_IsAuthorityRequested, m_param.IscheckBoxOutputAutholity, m_param.LicencePassed, true);
            if (strIncompleteMark != "")
            {
                lock (m_sheetLock)
                {
                    AuthorityOutput.MarkIncomplete(m_param.xsInfo.listWorkSheet, strIncompleteMark);
                }
            }
        }

        private void WriteExplorerNames()
        {
            // Like WriteExplorerSheet, this needs its own option plus authority output. Errors are
            // logged, not thrown.
            if (!m_settings.ExplorerNames) { return; }
            if (!m_param.IscheckBoxOutputAutholity) { return; }
            if (m_param.xsInfo == null || m_param.xsInfo.listWorkSheet == null) { return; }
            lock (m_sheetLock)
            {
                try
                {
                    ExplorerCellText.RewriteFadSheet(m_param.xsInfo.listWorkSheet);
                    ExplorerCellText.AddLegendNote(m_workbook);
                }
                catch (Exception ex)
                {
                    FADLog.Error("ExplorerNames", ex);
                }
            }
        }

        private bool OutputReverseLookup()
        {
            // Returns false, meaning not truncated, when reverse lookup was never set up.
            if (!m_param.IscheckBoxOutputReverseLookup || m_param.dicReverseLookup == null) { return false; }

            Monitor.Enter(m_sheetLock);
            try
            {
                AccountDepartment dic_acc = new AccountDepartment();
                // The account-department lookup is passed as a delegate so the sheet writer can
                // resolve each account as it needs it.
                var result = ReverseLookupSheet.Write(m_param.xsInfo.listWorkSheet, m_param.dicReverseLookup,
                    m_param.IscheckBoxOutputReverseLookupInherited, 1000000, dic_acc.Get);
                if (result.IsTruncated && m_settings.CommandLine)
                {
                    Console.WriteLine(result.Sheet.Name + ": " + Messages.Message(10093) + result.RowMax.ToString());
                }
                return result.IsTruncated;
            }
            catch (Exception ex)
            {
                // Errors are wrapped in a localized message. From Finish this leaves Run and
                // reaches the thread's catch in RunAsync, giving a Failed result without a
                // workbook.
                throw new Exception(Messages.Message(10094), ex);
            }
            finally
            {
                Monitor.Exit(m_sheetLock);
            }
        }

        private void SortNtAccount()
        {
            try
            {
                // Account columns start at 57; the end column comes from the collected account
                // SIDs.
                int nColumnEnd = SpreadGearFunc.GetColumnEnd(m_param.htUserSids, 57, 10000);
                SpreadGearFunc.SortNtAccount(m_param.xsInfo, XSortOrientation.Columns, 5, 57, nColumnEnd);
            }
            catch (Exception ex)
            {
                throw new Exception(Messages.Message(421), ex);
            }
            // The users sheet is sorted too, so its rows keep matching the account-column order
            // that SetHyperLinkToCell relies on.
            if (m_param.IscheckBoxOutputUserMatrix)
            {
                m_userMatrix.Sort(true);
            }
        }

        private void SetHyperLinkToCell()
        {
            Monitor.Enter(m_sheetLock);
            try
            {
                if (m_param.IscheckBoxOutputUserMatrix)
                {
                    ThreadParamUserList param_tu = m_param.m_ThreadParamUserMatrix;
                    // The i-th account column (57 + i) is linked at row 7 with users-sheet row
                    // headerRows + i, column 2. For example, with a three-row header, column 57
                    // pairs with row 3 and column 58 with row 4. This relies on users-sheet rows
                    // matching the account-column order.
                    for (int i = 0; i < m_param.htUserSids.Count; i++)
                    {
                        SheetLinks.LinkBoth(m_param.xsInfo.listWorkSheet, 7,
                            57 + i,
                            param_tu.xsInfo.listWorkSheet,
                            param_tu.xsInfo.ntemplateHeaderRangeRowCount + i,
                            CONST_USERLIST_EXCEL_COLUMN_strNTAccount_LongName_Fixed);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Messages.Message(441), ex);
            }
            finally
            {
                Monitor.Exit(m_sheetLock);
            }
        }

        private void SaveOutputHistory()
        {
            try
            {
                // All checks happen before the thread starts, so a skipped history save costs
                // nothing.
                if (!m_settings.KeepHistory) { return; }
                if (History.OutputHistory.Keep <= 0) { return; }
                if (m_workbook == null || m_workbook.IsOverExcelLimit) { return; }
                if (string.IsNullOrEmpty(m_param.strFullPath)) { return; }
                // Fields are copied to locals so the thread does not depend on this run object.
                XWorkbook workbook = m_workbook;
                string strTarget = m_param.strFullPath;
                DateTime date = DateTime.Now;
                object sheetLock = m_sheetLock;
                var thread = new Thread(() =>
                {
                    // The history copy is written under the sheet lock, so a Save or WriteForOpen
                    // the caller starts right away waits until this copy is done.
                    Monitor.Enter(sheetLock);
                    try
                    {
                        string strPath = History.OutputHistory.Save(workbook, strTarget, date);
                        if (strPath != null) { FADLog.Summary(Messages.Message(10587) + strPath); }
                    }
                    catch (Exception ex)
                    {
                        FADLog.Error("OutputHistory.Save", ex);
                    }
                    finally
                    {
                        Monitor.Exit(sheetLock);
                    }
                });
                thread.IsBackground = true;
                // A background thread, so a history save still running does not keep the process
                // alive.
                thread.Start();
            }
            catch (Exception ex)
            {
                FADLog.Error("SaveOutputHistory", ex);
            }
        }

        /// <summary>
        /// Wait for queued account lookups until the pending account count returns to 0.
        /// When cancelled, request cancellation of the lookups and wait at most CANCEL_WAIT_MILLISECONDS.
        /// Otherwise, if the wait exceeds TIMEOUT_SECOUND (3600 s = 1 hour), force cancellation and return the timeout message.
        /// (fad-36 frmOpenApplication.frmOpenApplication_FormClosing + AccessControlList.WAIT_THREAD_ALL)
        /// </summary>
        private string WaitAccounts(bool IsCancelled)
        {
            ThreadPoolParam pool = m_param.m_ThreadPoolParam;
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 100 ms until every queued lookup has written or been dropped. The
            // counter is shared by both sheets' lookups.
            while (pool.GetCounter() > 0)
            {
                if (IsCancelled || m_token.IsCancellationRequested)
                {
                    // Setting the pool cancel flag makes lookups that have not started skip their
                    // directory access in LookupOnPool. For example, after a cancel at time zero
                    // the loop gives up after about 100 polls (10 s) and returns null.
                    pool.SetIsCancel();
                    if (sw.ElapsedMilliseconds >= CANCEL_WAIT_MILLISECONDS) { return null; }
                }
                else if (sw.Elapsed.TotalSeconds >= TIMEOUT_SECOUND)
                {
                    pool.SetIsCancel();
                    // The timeout also sets the cancel flag before returning, so later lookups are
                    // dropped. The message is the two localized parts around the number 3600.
                    return Messages.Message(1019) + Environment.NewLine + TIMEOUT_SECOUND.ToString() + Messages.Message(1020);
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// FAIL-028A: background traversal that counts files and folders, like legacy frmCounter.DispCount().
        /// Aggregate the same targets, levels, and file/folder scope as Walk and use for progress display's total.
        /// Counting failure does not fail output; progress display just stays indeterminate.
        /// </summary>
        private void StartCounter(CancellationToken token)
        {
            // The count walks the plain path with DirectoryInfo and mirrors the walk's tree level
            // and file option.
            string strRoot = LongPath.RemovePrefix(m_param.strFullPath);
            bool IsFile = m_param.IscheckBoxOutputFile;
            int nMaxLevel = m_param.nTreeLevel;
            Task.Run(() =>
            {
                long count = 0;
                Stack<KeyValuePair<DirectoryInfo, int>> stack = new Stack<KeyValuePair<DirectoryInfo, int>>();
                // The root is level 1.
                stack.Push(new KeyValuePair<DirectoryInfo, int>(new DirectoryInfo(strRoot), 1));
                while (stack.Count > 0)
                {
                    if (token.IsCancellationRequested) { return; }
                    KeyValuePair<DirectoryInfo, int> entry = stack.Pop();
                    // Folders at level nMaxLevel or deeper are not opened. With nMaxLevel 3, the
                    // root (1) and its subfolders (2) are listed, so items down to level 3 are
                    // counted.
                    if (entry.Value >= nMaxLevel) { continue; }
                    try
                    {
                        foreach (FileSystemInfo fsi in entry.Key.EnumerateFileSystemInfos())
                        {
                            if (token.IsCancellationRequested) { return; }
                            FileAttributes attr = fsi.Attributes;
                            bool IsDirectory = (attr & FileAttributes.Directory) != 0;
                            // Folders always count; files count only when file output is on.
                            if (IsDirectory || IsFile) { count++; }
                            DirectoryInfo di = fsi as DirectoryInfo;
                            // Reparse points such as junctions are counted but not entered, so
                            // link loops cannot make the count repeat.
                            if (IsDirectory && di != null && (attr & FileAttributes.ReparsePoint) == 0)
                            {
                                stack.Push(new KeyValuePair<DirectoryInfo, int>(di, entry.Value + 1));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //	Counting only provides progress display info. Do not stop counting due to ACL / temporary access errors.
                        //	(fad-36 frmCounter.DispCount Catch Exception; log-only path)
                        if (FADLog.IsDetail) { FADLog.Info("AuthorityListRun.Counter: " + ex.Message); }
                    }
                }
                // Adds one for the root itself. The value is stored once, only after a full count;
                // a cancelled count leaves the total at -1.
                Interlocked.Exchange(ref m_nTotal, count + 1);
            });
        }

        /// <summary>
        /// Runs on the timer thread and once more at the end of Run. It reads the engine counters
        /// with Interlocked because the engine threads update them.
        /// </summary>
        private void Report(IProgress<AuthorityListProgress> progress)
        {
            if (progress == null) { return; }
            try
            {
                AuthorityListProgress report = new AuthorityListProgress();
                report.Stage = m_stage;
                report.CurrentPath = LongPath.RemovePrefix(m_strCurrentPath ?? "");
                AuthorityOutputEngine engine = m_engine;
                if (engine != null)
                {
                    report.Visited = Interlocked.Read(ref engine.m_nOutputVisited);
                    report.Omitted = Interlocked.Read(ref engine.m_nOutputOmitted);
                    report.Errors = Interlocked.Read(ref engine.m_nOutputErrors);
                    report.Password = Interlocked.Read(ref engine.m_nOutputPassword);
                }
                long nTotal = Interlocked.Read(ref m_nTotal);
                // The total is never shown below the visited count. For example, a count of 500
                // with 520 visited reports 520.
                report.Total = nTotal < 0 ? -1 : Math.Max(nTotal, report.Visited);
                report.Rows = m_param.xsInfo.IDX_RowCount;
                // Clamped at zero because the pending counter can briefly dip below zero when a
                // queued lookup finishes before AddCounter runs.
                report.PendingAccounts = m_param.m_ThreadPoolParam != null ? Math.Max(0, m_param.m_ThreadPoolParam.GetCounter()) : 0;
                report.Elapsed = m_watch.Elapsed;
                report.IsCancelRequested = m_token.IsCancellationRequested;
                progress.Report(report);
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so one bad report does not escape the timer
                // callback.
                FADLog.Error("AuthorityListRun.Report", ex);
            }
        }

        /// <summary>
        /// Copies the engine counters after the drain, so they include everything the walk did.
        /// </summary>
        private void FillCounts(AuthorityListResult result)
        {
            if (m_engine != null)
            {
                result.Visited = Interlocked.Read(ref m_engine.m_nOutputVisited);
                result.Omitted = Interlocked.Read(ref m_engine.m_nOutputOmitted);
                result.Errors = Interlocked.Read(ref m_engine.m_nOutputErrors);
                result.Password = Interlocked.Read(ref m_engine.m_nOutputPassword);
            }
            result.Rows = m_param.xsInfo.IDX_RowCount;
            result.Elapsed = m_watch.Elapsed;
        }

        private void LogSummary(AuthorityListResult result)
        {
            FADLog.Info("Output: " + m_param.strFullPath + "  " + result.Elapsed.TotalMilliseconds.ToString("0") + "ms"
                + "  items=" + result.Visited + "  rows=" + result.Rows + "  omitted=" + result.Omitted + "  errors=" + result.Errors + "  status=" + result.Status.ToString() + " (FAD.Wpf)");
        }

        #region IAuthorityOutputHost

        public object SheetLock
        {
            // The lock handed to the engine through the host interface; the same object is placed
            // in the result.
            get { return m_sheetLock; }
        }

        void IAuthorityOutputHost.OnCurrentPath(string strFullPath)
        {
            // Only stores the path. Report strips the long-path prefix when it reads it.
            m_strCurrentPath = strFullPath;
        }

        void IAuthorityOutputHost.OnNewAccount(string strNTAccount_LongName_Fixed, int nColumn_Auhtolity, string strServerName_FileRoot)
        {
            // Each new account column the engine finds starts a FAD-sheet header lookup.
            LookupAccount(new AccountLookup
            {
                IsFadSheet = true,
                strNTAccount_LongName_Fixed = strNTAccount_LongName_Fixed,
                nColumn = nColumn_Auhtolity,
                strServerName_FileRoot = strServerName_FileRoot
            });
        }

        void IAuthorityOutputHost.RequestCancel()
        {
            // Sets only the internal flag; the caller's token is untouched.
            Interlocked.Exchange(ref m_nCancel, 1);
        }

        bool IAuthorityOutputHost.IsCancelRequested
        {
            get { return IsCancelRequested; }
        }

        bool IAuthorityOutputHost.IsCommandLine
        {
            get { return m_settings.CommandLine; }
        }

        private bool IsCancelRequested
        {
            // True when either the internal flag or the caller's token asks to stop.
            get { return Volatile.Read(ref m_nCancel) != 0 || m_token.IsCancellationRequested; }
        }

        #endregion

        #region IUserMatrixHost

        void IUserMatrixHost.LookupColumnByCN(string strLDAP_DN_Full, int nColumn)
        {
            // A DN-based users-sheet lookup. The non-null DN selects the DN branch in
            // LookupUserMatrixAccount, and the server name is left empty.
            LookupAccount(new AccountLookup
            {
                IsFadSheet = false,
                strLDAP_DN_Full = strLDAP_DN_Full,
                nColumn = nColumn,
                strServerName_FileRoot = ""
            });
        }

        void IUserMatrixHost.LookupColumnByNTAccount(string strNTAccount_LongName_Fixed, int nColumn, string strServerName_FileRoot)
        {
            // The DN stays null here, which selects the NT-account branch in
            // LookupUserMatrixAccount.
            LookupAccount(new AccountLookup
            {
                IsFadSheet = false,
                strNTAccount_LongName_Fixed = strNTAccount_LongName_Fixed,
                nColumn = nColumn,
                strServerName_FileRoot = strServerName_FileRoot
            });
        }

        /// <summary>
        /// Port of the old AccessList.* async version: in normal mode, get the account on the thread pool and reflect it in the sheet in order via OrderedCompletion (FAIL-008A / 014A).
        /// When DebugSwitch.IsAsynchronous is false, the lookup runs inline on the calling thread.
        /// </summary>
        private void LookupAccount(AccountLookup lookup)
        {
            try
            {
                if (DebugSwitch.IsAsynchronous)
                {
                    // The ticket is taken on the calling thread before queuing, so write order
                    // equals call order whatever order the pool finishes in.
                    lookup.ticket = m_ordered.Begin();
                    ThreadPool.QueueUserWorkItem(state => LookupOnPool((AccountLookup)state), lookup);
                    m_param.m_ThreadPoolParam.AddCounter();
                }
                else
                {
                    // Without async mode there is no ticket, so LookupOnPool writes directly on
                    // this thread.
                    LookupOnPool(lookup);
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
                // The ticket is released without a write, so later tickets are not blocked; the
                // error is then written to row 6 of the account's column.
                CompleteTicketWithoutWrite(lookup);
                try
                {
                    WriteAccount(lookup, ex);
                    Monitor.Enter(m_sheetLock);
                    try
                    {
                        //	old DisplayExMessageAccessList.ThreadDisplayGroupOrUser_Sub error event
                        m_param.xsInfo.listWorkSheet.Cells[6, lookup.nColumn].Value =
                            "Error; ThreadDisplayGroupOrUser_Sub; Message=" + ex.Message + "; StackTrace=" + ex.StackTrace;
                    }
                    finally
                    {
                        Monitor.Exit(m_sheetLock);
                    }
                }
                catch (Exception ex2)
                {
                    FADLog.Error("", ex2);
                }
            }
        }

        /// <summary>Account lookup + column composition in the thread pool (old AccessList.ThreadDisplayGroupOrUser / ThreadAccountChain).</summary>
        private void LookupOnPool(AccountLookup lookup)
        {
            // After the pool cancel flag is set, a queued lookup skips directory access. It
            // releases its ticket and decrements the counter itself, because WriteAccount, which
            // normally decrements it, is not called.
            if (m_param.m_ThreadPoolParam.GetIsCancel())
            {
                CompleteTicketWithoutWrite(lookup);
                m_param.m_ThreadPoolParam.SubtractCounter();
                return;
            }
            Exception exLookup = null;
            try
            {
                // Lookup errors are kept and passed to the write step, so the header shows the
                // error instead of staying blank.
                if (lookup.IsFadSheet) { LookupFadSheetAccount(lookup); }
                else { LookupUserMatrixAccount(lookup); }
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
                exLookup = ex;
            }
            if (lookup.ticket != null)
            {
                //	In fad-36 the order marker is set even when the fetch fails, so that it does not block subsequently ordered fetches.
                m_ordered.Complete(lookup.ticket, () => WriteAccount(lookup, exLookup));
            }
            else
            {
                try
                {
                    // The no-ticket path writes at once and only logs write errors.
                    WriteAccount(lookup, exLookup);
                }
                catch (Exception ex)
                {
                    FADLog.Error("", ex);
                }
            }
        }

        private void CompleteTicketWithoutWrite(AccountLookup lookup)
        {
            // The field is cleared before completing, so a second call for the same lookup does
            // nothing. The null action means no write is done.
            if (lookup != null && lookup.ticket != null)
            {
                OrderedCompletion.Ticket ticket = lookup.ticket;
                lookup.ticket = null;
                m_ordered.Complete(ticket, null);
            }
        }

        /// <summary>The account acquisition part of old ThreadDisplayGroupOrUser.</summary>
        private void LookupFadSheetAccount(AccountLookup lookup)
        {
            if (m_param.IscheckBoxOutputUserMatrix)
            {
                //	Users-sheet access requires member information, so obtain the full property.
                lookup.property = AccountDirectory.GetPropertyByAccount(AccountPropertyLoad.Group_SID_Description_Member, lookup.strNTAccount_LongName_Fixed, m_param.strServerName_FileRoot);
                if (lookup.property == null) { FADLog.Error("", new Exception(Messages.Message(442) + lookup.strNTAccount_LongName_Fixed)); }
                // Column keys are prepared on the pool thread, before the ordered write adds the
                // users-sheet row.
                if (m_userMatrix != null) { m_userMatrix.PrepareColumnKeys(lookup.property); }
            }
            else
            {
                //	Cached no-member lookup (fad-36 D_CODE013). Repeated occurrences of the same account hit only once.
                lookup.property = AccountDirectory.GetPropertyByAccountCached(lookup.strNTAccount_LongName_Fixed, m_param.strServerName_FileRoot);
                if (lookup.property == null) { FADLog.Error("", new Exception(Messages.Message(443) + lookup.strNTAccount_LongName_Fixed)); }
            }
        }

        /// <summary>The account acquisition part of old ThreadAccountChain.</summary>
        private void LookupUserMatrixAccount(AccountLookup lookup)
        {
            if (lookup.strLDAP_DN_Full == null)
            {
                // The NT-account branch uses the server name passed in by the users sheet, not the
                // run's root server.
                lookup.property = AccountDirectory.GetPropertyByAccountCached(lookup.strNTAccount_LongName_Fixed, lookup.strServerName_FileRoot);
                if (lookup.property == null) { FADLog.Error("", new Exception(Messages.Message(1033) + lookup.strNTAccount_LongName_Fixed)); }
            }
            else
            {
                lookup.property = AccountDirectory.GetPropertyByDNCached(lookup.strLDAP_DN_Full);
                if (lookup.property == null) { FADLog.Error("", new Exception(Messages.Message(1034) + lookup.strNTAccount_LongName_Fixed)); }
            }
        }

        /// <summary>
        /// Reflect the acquisition results into the column header. Acquire after the output ticket and reflect in order on a single thread (old AccessList.*_CallBack).
        /// </summary>
        private void WriteAccount(AccountLookup lookup, Exception param_ex)
        {
            // Writes to both sheets run under the sheet lock, one at a time.
            Monitor.Enter(m_sheetLock);
            try
            {
                if (lookup.IsFadSheet) { WriteFadSheetAccount(lookup, param_ex); }
                else { WriteUserMatrixAccount(lookup, param_ex); }
            }
            catch (Exception ex)
            {
                FADLog.Error("", ex);
                try
                {
                    //	old DisplayExMessageAccessList.CallBackDisplayGroupOrUserMsg / CallBackAccountChainMsg error event
                    m_param.xsInfo.listWorkSheet.Cells[6, lookup.nColumn].Value = "Error; CallBackDisplayGroupOrUser; Message=" + ex.Message + "; StackTrace=" + ex.StackTrace;
                }
                catch (Exception ex2)
                {
                    FADLog.Error("", ex2);
                }
            }
            finally
            {
                // The counter is decremented on every path, success or error. It balances one
                // AddCounter per lookup, so WaitAccounts sees zero only after the last write.
                if (Monitor.IsEntered(m_sheetLock)) { Monitor.Exit(m_sheetLock); }
                m_param.m_ThreadPoolParam.SubtractCounter();
            }
        }

        private void WriteFadSheetAccount(AccountLookup lookup, Exception param_ex)
        {
            // A null property or a passed exception is handed to WriteHeader, which decides how
            // the header shows the failure.
            AccountColumns.WriteHeader(m_param.xsInfo.listWorkSheet, lookup.nColumn, lookup.property, param_ex, FADConfig.fadConval.CLRRMV, lookup.strNTAccount_LongName_Fixed);

            if (m_param.IscheckBoxOutputUserMatrix)
            {
                //	Users sheet: add this account's row in ticket order.
                ThreadParamUserList param_tu = m_param.m_ThreadParamUserMatrix;
                // These shared fields are AddRow's inputs. That works because WriteAccount runs
                // under the sheet lock and in ticket order, one account at a time.
                param_tu.strNTAccount_LongName_Fixed = lookup.strNTAccount_LongName_Fixed;
                param_tu.m_cad_NTAccountProperty = lookup.property;
                param_tu.strServerName_Fixed = m_param.strServerName_Fixed;
                // The row index is the column's offset from the first account column: column 57
                // gives row index 0, column 60 gives 3.
                int nColumnIndex = lookup.nColumn - 57;
                m_userMatrix.AddRow(nColumnIndex);
                // The users-sheet row count goes up by one per added account.
                param_tu.xsInfo.IDX_RowCount++;
            }
        }

        private void WriteUserMatrixAccount(AccountLookup lookup, Exception param_ex)
        {
            ThreadParamUserList param_tu = m_param.m_ThreadParamUserMatrix;
            AccountColumns.WriteHeader(param_tu.xsInfo.listWorkSheet, lookup.nColumn, lookup.property, param_ex, FADConfig.fadConval.CLRRMV, lookup.strNTAccount_LongName_Fixed);
            // The long name in row 7 is written only when the lookup succeeded and returned a
            // property.
            if (param_ex == null && lookup.property != null)
            {
                param_tu.xsInfo.listWorkSheet.Cells[7, lookup.nColumn].Value = lookup.property.LongNameFixed;
            }
        }

        #endregion

        /// <summary>Parameters bundled at the start of output header account lookup. List members and processing per path follow fad-36 AccessList.ThreadDisplayGroupOrUser_Tag.</summary>
        private sealed class AccountLookup
        {
            public bool IsFadSheet;                 //	true:FAD sheet header (FAD works), false:users sheet header (UMAT works)
            public int nColumn;                     //	Output column number (on the FAD sheet when not user access, on the users sheet for UMAT)
            public string strLDAP_DN_Full;          //	Only if no-member information and LDAP
            /// <summary>
            /// Account name used for NT-account lookups and error messages.
            /// </summary>
            public string strNTAccount_LongName_Fixed;
            /// <summary>
            /// Server the account lookup is made against; empty for DN lookups.
            /// </summary>
            public string strServerName_FileRoot;
            public AccountProperty property;        //	Acquisition result (in the no-member context the result of the no-member acquisition)
            /// <summary>
            /// Null in synchronous mode, and also after CompleteTicketWithoutWrite has released it.
            /// </summary>
            public OrderedCompletion.Ticket ticket;
        }
    }
}
