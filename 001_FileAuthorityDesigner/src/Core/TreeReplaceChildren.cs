/*
 * Makes everything below a folder take the folder's DACL through one native tree-set walk, while a
 * callback object counts successes and failures as each object is reported. Run checks the root,
 * reads its DACL as SDDL, optionally opens an undo writer, prescans for a total, and then starts
 * the walk. Run and the callback share the FadProgressReporter and the FadRunResult. Apply wraps
 * Run: after a cancel it counts already written items that now hold a protected DACL, deletes the
 * undo file when nothing was written, and logs the outcome only if the walk started. CountBelow is
 * a separate folder and file counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Resets the security of every child below a folder to the folder's own DACL.
    /// </summary>
    /// <remarks>
    /// One tree-set call covers the whole subtree and the callback reports each
    /// object during the walk - before writing, after writing, and on error - which
    /// gives counting, failures and cancelling with no enumeration of our own.
    /// The root itself is not counted; its DACL is the one recorded in the undo file.
    /// </remarks>
    internal static class TreeReplaceChildren
    {
        /// <summary>
        /// The kind string passed to UndoWriter.Create for every undo file written here.
        /// </summary>
        public const string UndoKind = "replace";

        public static FadRunResult Apply(
            string folder,
            IProgress<FadProgress> progress,
            CancellationToken token)
        {
            return Apply(folder, progress, token, null);
        }

        /// <summary>
        /// Runs the reset end to end. Written is the number of children changed.
        /// </summary>
        internal static FadRunResult Apply(
            string folder,
            IProgress<FadProgress> progress,
            CancellationToken token,
            TreeApplyOptions options)
        {
            bool bStarted;
            // Null options become defaults, so an undo file is written unless the caller turns
            // WriteUndoFile off.
            FadRunResult result = Run(folder, progress, token, options ?? new TreeApplyOptions(), out bStarted);
            // Needs the undo file because it rereads it; this only runs when Written > 0, so it
            // never meets the deletion case below.
            if (result.IsCancelled && result.Written > 0 && result.UndoFile != null)
            {
                result.ProtectedOnCancel = CountProtectedOnCancel(result);
            }
            // With nothing written, the undo file is of no use, so it is removed and UndoFile is
            // cleared for the caller.
            if (result.Written == 0 && result.UndoFile != null)
            {
                DeleteQuietly(result.UndoFile);
                result.UndoFile = null;
            }
            // bStarted turns true just before TreeSet, so early returns (not a folder, unreadable
            // DACL, undo or scan failure, cancel before the walk) write no event log entry.
            if (bStarted)
            {
                if (result.IsCancelled)
                {
                    FadRunEventLog.WriteStopped(result);
                }
                else
                {
                    FadRunEventLog.WriteReplaced(result);
                }
            }
            return result;
        }

        private static FadRunResult Run(
            string folder,
            IProgress<FadProgress> progress,
            CancellationToken token,
            TreeApplyOptions options,
            out bool started)
        {
            started = false;
            FadRunResult result = new FadRunResult();
            // The ApiPath form is used for every native call and becomes the RootPath and the
            // first CurrentPath.
            string strRoot = TreeSecurityNative.ApiPath(folder);
            result.RootPath = strRoot;
            FadProgressReporter reporter = new FadProgressReporter(progress, result);
            reporter.CurrentPath = strRoot;

            UndoWriter writer = null;
            try
            {
                // Any answer other than true, including an unknown one, is treated as not a folder
                // and fails the run.
                if (TreeSecurityNative.IsDirectory(strRoot) != true)
                {
                    result.AddFailure(strRoot, Messages.Message(364));
                    reporter.Failed++;
                    return result;
                }
                if (token.IsCancellationRequested)
                {
                    result.IsCancelled = true;
                    return result;
                }

                uint error;
                string strSddl = TreeSecurityNative.GetDaclSddl(strRoot, out error);
                if (strSddl == null)
                {
                    result.AddFailure(strRoot, Messages.Message(10710) + TreeSecurityNative.ErrorText(error));
                    reporter.Failed++;
                    return result;
                }
                // The root's SDDL is parsed once: DaclBytes gives the ACL handed to TreeSet, and
                // the root's protected flag is passed along with it.
                RawSecurityDescriptor rootDescriptor = new RawSecurityDescriptor(strSddl);
                byte[] acl = TreeSecurityApply.DaclBytes(rootDescriptor);
                bool bRootProtected =
                    (rootDescriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;

                if (options.WriteUndoFile)
                {
                    try
                    {
                        // Create receives the root SDDL for both of its SDDL arguments; if it
                        // throws, the run stops before anything is written.
                        writer = UndoWriter.Create(
                            UndoKind, strRoot, true, strSddl, strSddl);
                        result.UndoFile = writer.Path;
                    }
                    catch (Exception ex)
                    {
                        result.AddFailure(strRoot, Messages.Message(10711) + ex.Message);
                        reporter.Failed++;
                        return result;
                    }
                }

                // Total (and capture) from a scan; a scan failure stops the run.
                reporter.Stage = FadStage.Counting;
                long nCount;
                try
                {
                    // The scan also receives the undo writer and the result; any exception from it
                    // ends the run as a failure.
                    nCount = TreeSecurityApply.PreScan(
                        strRoot,
                        writer,
                        result,
                        reporter,
                        token);
                }
                catch (Exception ex)
                {
                    result.AddFailure(strRoot, Messages.Message(10711) + ex.Message);
                    reporter.Failed++;
                    return result;
                }
                if (token.IsCancellationRequested)
                {
                    result.IsCancelled = true;
                    return result;
                }
                // The scan count includes the root, which is never counted as written: 101 scanned
                // gives a total of 100, and 0 scanned is floored to 0.
                reporter.Total = Math.Max(0, nCount - 1);
                reporter.Stage = FadStage.Writing;
                reporter.Tick();

                // Keep a reference: it is a delegate that crosses into native code
                ReplaceCallback callback = new ReplaceCallback(
                    strRoot, options, result, reporter, token);
                // The delegate is held in a local and kept alive past TreeSet, so it cannot be
                // collected while native code may still call it.
                NativeMethods.FnProgress fnCallback = callback.Invoke;
                started = true;
                // The call returns an error code instead of throwing; failures of single objects
                // arrive through the callback.
                uint nTreeError = TreeSecurityNative.TreeSet(
                    strRoot,
                    acl,
                    bRootProtected,
                    2u,
                    fnCallback,
                    6);
                GC.KeepAlive(fnCallback);

                if (callback.Cancelled)
                {
                    result.IsCancelled = true;
                }
                // A walk error is recorded only when nothing else explains it: not cancelled and
                // no per-item failure already present.
                if (nTreeError != 0 && !result.IsCancelled && result.Failures.Count == 0)
                {
                    result.AddFailure(strRoot, TreeSecurityNative.ErrorText(nTreeError));
                    reporter.Failed++;
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception is kept both as a callback error and as a root failure;
                // it does not mark the run as cancelled.
                FADLog.Error("TreeReplaceChildren.Apply", ex);
                result.AddCallbackError(ex.GetType().Name + ": " + ex.Message);
                result.AddFailure(strRoot, ex.Message);
            }
            finally
            {
                if (writer != null)
                {
                    // The writer is disposed on every path, including the early returns, before
                    // totals are taken.
                    writer.Dispose();
                }
                long nTotal = reporter.Total;
                result.Total = nTotal;
                // NotWritten = Total - Written - Failed, floored at 0: with a total of 100, 60
                // written and 5 failed it is 35; a negative Total gives -1.
                result.NotWritten = nTotal >= 0
                    ? Math.Max(0, nTotal - result.Written - result.Failed) : -1;
                result.Elapsed = reporter.Elapsed;
                (reporter as FadProgressReporter).Final();
            }
            return result;
        }

        private static long CountProtectedOnCancel(FadRunResult result)
        {
            // Counts the items that were recorded unprotected in the undo file but now read back
            // as protected. On any exception it records a callback error and returns the count
            // reached so far.
            long count = 0;
            try
            {
                // Build the path list first (cheap, one thread), then fan out
                // GetNamedSecurityInfo + an SDDL parse per path across a bounded pool.
                List<string> paths = new List<string>();
                using (UndoReader reader = new UndoReader(result.UndoFile))
                {
                    for (int i = 0; i < reader.ItemCount; i++)
                    {
                        Dictionary<string, object> item = reader.ReadItem(i);
                        string strPath = JsonLine.GetString(item, "p");
                        string strSddl = JsonLine.GetString(item, "sddl");
                        // Items missing a path or an SDDL, or already protected when recorded, are
                        // left out.
                        if (strPath != null && strSddl != null && !IsProtected(strSddl))
                        {
                            paths.Add(strPath);
                        }
                    }
                }
                Parallel.ForEach(
                    paths,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Min(8, Math.Max(1, Environment.ProcessorCount)) },
                    path =>
                    {
                        uint error;
                        string sddl = TreeSecurityNative.GetDaclSddl(path, out error);
                        // A path whose DACL cannot be read is not counted.
                        if (sddl != null && IsProtected(sddl))
                        {
                            // Interlocked because the lambda runs on several threads at once.
                            Interlocked.Increment(ref count);
                        }
                    });
            }
            catch (Exception ex)
            {
                result.AddCallbackError("ProtectedOnCancel: " + ex.Message);
            }
            return Interlocked.Read(ref count);
        }

        internal static bool IsProtected(string sddl)
        {
            // Reads the DACL flags between "D:" and the first '(' after it: "D:PAI(A;;FA;;;SY)"
            // gives "PAI", so true; "D:AI(...)" gives false; no "D:" gives false.
            int nDacl = sddl.IndexOf("D:", StringComparison.Ordinal);
            if (nDacl < 0)
            {
                return false;
            }
            int nOwner = sddl.IndexOf('(', nDacl);
            string strFlags = nOwner < 0
                ? sddl.Substring(nDacl + 2)
                : sddl.Substring(nDacl + 2, nOwner - nDacl - 2);
            return strFlags.IndexOf('P') >= 0;
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                // A failed delete is only logged at info level and does not change the result.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                FADLog.Info("TreeReplaceChildren: " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Counts the folders and files below a folder - iterative, every access
        /// exception skipped, reparse points not followed.
        /// </summary>
        public static void CountBelow(
            string folder,
            CancellationToken token,
            Action<long, long> report)
        {
            // Iterative walk with an explicit stack. Folders are counted and pushed unless they
            // are reparse points, which are counted but not entered. A folder that cannot start
            // enumerating is skipped. An error during enumeration ends that folder but keeps its
            // counts.
            long nFolders = 0;
            long nFiles = 0;
            Stack<string> pending = new Stack<string>();
            pending.Push(TreeSecurityNative.ApiPath(folder));
            while (pending.Count > 0)
            {
                if (token.IsCancellationRequested)
                {
                    // Cancelling returns at once with no final report.
                    return;
                }
                DirectoryInfo info = new DirectoryInfo(pending.Pop());
                IEnumerator<FileSystemInfo> enumerator;
                try
                {
                    enumerator = info.EnumerateFileSystemInfos().GetEnumerator();
                }
                catch (Exception)
                {
                    continue;
                }
                using (enumerator)
                {
                    while (true)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        FileSystemInfo entry;
                        try
                        {
                            if (!enumerator.MoveNext())
                            {
                                break;
                            }
                            entry = enumerator.Current;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        if ((entry.Attributes & FileAttributes.Directory) != 0)
                        {
                            nFolders++;
                            if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
                            {
                                pending.Push(entry.FullName);
                            }
                        }
                        else
                        {
                            nFiles++;
                        }
                        // Reports whenever the running sum is a multiple of 256 (256, 512, ...),
                        // plus once at the end.
                        if (report != null && ((nFolders + nFiles) & 0xFF) == 0)
                        {
                            report(nFolders, nFiles);
                        }
                    }
                }
            }
            if (report != null)
            {
                report(nFolders, nFiles);
            }
        }

        /// <summary>
        /// The progress callback; every exception is caught and recorded inside it.
        /// </summary>
        private sealed class ReplaceCallback
        {
            /// <summary>
            /// Root key in CompareKey form, matched against each reported object's key.
            /// </summary>
            private readonly string m_rootKey;
            private readonly TreeApplyOptions m_options;
            private readonly FadRunResult m_result;
            private readonly FadProgressReporter m_reporter;
            private readonly CancellationToken m_token;

            /// <summary>
            /// The open branches - folders already counted whose post callback has not
            /// yet arrived.
            /// </summary>
            private readonly Stack<string> m_open = new Stack<string>();
            /// <summary>
            /// Items with a reported failure, so their paired callback is not also
            /// counted as a success.
            /// </summary>
            private readonly HashSet<string> m_failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Set by Cancel and read by Run after TreeSet returns.
            /// </summary>
            public bool Cancelled;

            public ReplaceCallback(
                string root,
                TreeApplyOptions options,
                FadRunResult result,
                FadProgressReporter reporter,
                CancellationToken token)
            {
                m_rootKey = TreeSecurityNative.CompareKey(root);
                m_options = options;
                m_result = result;
                m_reporter = reporter;
                m_token = token;
            }

            public void Invoke(IntPtr pObjectName, uint status, IntPtr pInvokeSetting,
                IntPtr args, int securitySet)
            {
                try
                {
                    // Every exception is caught here, so none leaves the callback into the native
                    // caller.
                    HandleProgress(pObjectName, status, pInvokeSetting, securitySet);
                }
                catch (Exception ex)
                {
                    m_result.AddCallbackError(
                        "FN_PROGRESS: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            private void HandleProgress(
                IntPtr pObjectName, uint status, IntPtr pInvokeSetting, int securitySet)
            {
                // A null name pointer becomes "", which matches neither the root nor anything
                // under it.
                string strPath = pObjectName == IntPtr.Zero
                    ? "" : Marshal.PtrToStringUni(pObjectName);
                string strKey = TreeSecurityNative.CompareKey(strPath);
                bool bRoot = string.Equals(strKey, m_rootKey, StringComparison.OrdinalIgnoreCase);

                m_reporter.CurrentPath = strPath;
                // Phase: a nonzero status gives "error", otherwise a nonzero securitySet gives
                // "post", otherwise "pre".
                Notify(strPath, status, status != 0 ? "error" : securitySet != 0 ? "post" : "pre");

                // Only objects strictly below the root are counted. A root error is recorded
                // separately below, and anything else only gets the notify, cancel check and tick.
                if (!bRoot && IsUnder(strKey, m_rootKey))
                {
                    EnterAncestors(strKey);
                    if (status != 0)
                    {
                        // Add returns false for an object already failed, so repeated errors are
                        // recorded and counted once.
                        if (m_failed.Add(strKey))
                        {
                            m_result.AddFailure(strPath, TreeSecurityNative.ErrorText(status));
                            m_reporter.Failed += 1;
                            // An open folder was counted when its first child opened it; that
                            // count is taken back now that it has failed.
                            if (m_open.Count > 0 && Same(m_open.Peek(), strKey))
                            {
                                m_result.Written--;
                                m_reporter.Succeeded--;
                            }
                        }
                    }
                    else if (securitySet != 0)
                    {
                        // A post callback for the open folder on top closes it without counting it
                        // again, since it was counted when opened. Any other post is counted
                        // unless it already failed.
                        if (m_open.Count > 0 && Same(m_open.Peek(), strKey))
                        {
                            m_open.Pop();
                        }
                        else if (!m_failed.Contains(strKey))
                        {
                            Count(strPath);
                        }
                    }
                }
                else if (bRoot && status != 0 && m_failed.Add(strKey))
                {
                    m_result.AddFailure(strPath, TreeSecurityNative.ErrorText(status));
                    m_reporter.Failed += 1;
                }

                if (m_token.IsCancellationRequested)
                {
                    // Checked after every callback, so cancelling takes effect on the next object
                    // the walk reports.
                    Cancel(pInvokeSetting);
                }
                m_reporter.Tick();
            }

            /// <summary>Closes branches the key is not under and opens its missing ancestors.</summary>
            private void EnterAncestors(string key)
            {
                // Trace with root C:\r and first callback C:\r\a\f.txt: the stack is empty, so
                // nothing is popped. Parent C:\r\a is pushed and counted, and C:\r stops the walk
                // up because IsUnder excludes the root itself. A later post for C:\r\a finds it on
                // top, so HandleProgress pops it instead of counting it.
                while (m_open.Count > 0 && !IsUnder(key, m_open.Peek()) && !Same(key, m_open.Peek()))
                {
                    m_open.Pop();
                }
                if (m_open.Count > 0 && Same(key, m_open.Peek()))
                {
                    return;
                }
                // Ancestors not yet open are opened and counted, outermost first.
                List<string> missing = null;
                // Walks up from the parent until it leaves the root or reaches the top open
                // folder, collecting innermost first.
                for (string parent = Parent(key);
                     parent != null && IsUnder(parent, m_rootKey)
                     && (m_open.Count == 0 || !Same(parent, m_open.Peek()));
                     parent = Parent(parent))
                {
                    if (missing == null)
                    {
                        missing = new List<string>();
                    }
                    missing.Add(parent);
                }
                if (missing == null)
                {
                    return;
                }
                // Pushed outermost first, so the deepest folder ends on top; failed ancestors are
                // still opened but not counted.
                for (int i = missing.Count - 1; i >= 0; i--)
                {
                    m_open.Push(missing[i]);
                    if (!m_failed.Contains(missing[i]))
                    {
                        Count(missing[i]);
                    }
                }
            }

            private void Count(string path)
            {
                m_result.Written++;
                m_result.LastPath = path;
                m_reporter.Succeeded++;
                // An AfterEachItem exception is recorded but leaves the count already made.
                if (m_options.AfterEachItem != null)
                {
                    try
                    {
                        m_options.AfterEachItem(path);
                    }
                    catch (Exception ex)
                    {
                        m_result.AddCallbackError("AfterEachItem: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }

            private void Notify(string path, uint status, string phase)
            {
                if (m_options.OnCallback == null)
                {
                    return;
                }
                try
                {
                    m_options.OnCallback(path, status, phase);
                }
                catch (Exception ex)
                {
                    m_result.AddCallbackError("OnCallback: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            private void Cancel(IntPtr pInvokeSetting)
            {
                Cancelled = true;
                if (pInvokeSetting != IntPtr.Zero)
                {
                    // Writes 4 into the int the pointer refers to; with a null pointer only the
                    // flag is set.
                    Marshal.WriteInt32(pInvokeSetting, 4);
                }
            }

            private static string Parent(string key)
            {
                int n = key.LastIndexOf('\\');
                // "C:\r\a" gives "C:\r"; a key with no backslash, or one only at index 0, gives
                // null and ends the walk up.
                return n > 0 ? key.Substring(0, n) : null;
            }

            private static bool IsUnder(string a, string b)
            {
                // Strictly below: "C:\r\ab" is under "C:\r", but "C:\rx" is not because the prefix
                // ends in a backslash, and the same path fails the length test.
                string prefix = b.EndsWith("\\", StringComparison.Ordinal) ? b : b + "\\";
                return a.Length > prefix.Length
                    && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }

            private static bool Same(string a, string b)
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Options for Apply.
    /// </summary>
    internal sealed class TreeApplyOptions
    {
        public FadUndoCapture Capture;
        /// <summary>
        /// Called once for each counted child; OnCallback is called for every callback, whatever
        /// its phase.
        /// </summary>
        public Action<string> AfterEachItem;
        public Action<string, uint, string> OnCallback;
        public bool WriteUndoFile = true;
        public bool CountTotal = true;
    }
}
