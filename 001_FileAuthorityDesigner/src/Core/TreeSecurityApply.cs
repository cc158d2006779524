/*
 * Writes a new DACL to a file, or to a folder and everything below it, optionally saving each
 * item's old DACL for undo and reporting progress as it goes. Apply reads the root's old DACL
 * first. A file is then set directly. A folder may be pre-scanned into the undo writer before its
 * walk is handed to the native tree-set call, with a TreeCallback as the progress callback. That
 * callback counts items and, in Callback mode, captures undo lines by listing folders ahead of the
 * walk. It turns cancellation or an undo-write failure into a cancel request back to the native
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;

namespace FileAuthorityDesigner.Core
{
    internal static class TreeSecurityApply
    {
        /// <summary>
        /// Exceptions raised inside the run are logged and recorded both as a callback error and as
        /// a failure on the root, and the finally block fills in Total, NotWritten and Elapsed on
        /// every return path; a null options object is replaced by defaults.
        /// </summary>
        public static FadRunResult Apply(string path, bool isDirectory, RawSecurityDescriptor newSecurity, TreeApplyOptions options, IProgress<FadProgress> progress, CancellationToken token)
        {
            if (options == null)
            {
                options = new TreeApplyOptions();
            }
            FadRunResult result = new FadRunResult();
            // The normalized, prefixed path is used for every native call and as the root the
            // callback compares each reported path against.
            string apiPath = TreeSecurityNative.ApiPath(path);
            result.RootPath = apiPath;
            FadProgressReporter reporter = new FadProgressReporter(progress, result);
            reporter.CurrentPath = apiPath;
            UndoWriter undo = null;
            CancellationTokenSource countCancel = null;
            try
            {
                // A descriptor without a DACL gives null bytes, which the native wrappers pass on
                // as a null pointer.
                byte[] dacl = DaclBytes(newSecurity);
                // The protected flag picks PROTECTED or UNPROTECTED DACL information in the native
                // set, deciding whether the root keeps inheriting from its parent.
                bool protect = (newSecurity.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
                // Only the DACL section is kept, as the after-state stored beside the before-state
                // in the undo file.
                string afterSddl = newSecurity.GetSddlForm(AccessControlSections.Access);
                if (token.IsCancellationRequested)
                {
                    result.IsCancelled = true;
                    return result;
                }
                // Root capture runs before any write; if the old root DACL cannot be read or the
                // undo file cannot be created, nothing is written and the result carries that
                // failure.
                if (options.Capture != FadUndoCapture.None && !CaptureRoot(apiPath, isDirectory, afterSddl, options, result, out undo))
                {
                    return result;
                }
                if (!isDirectory)
                {
                    WriteFile(apiPath, dacl, protect, result, reporter);
                    return result;
                }
                // PreScan records every item's old DACL before the first write and yields an exact
                // total; a cancel during the scan returns before anything is written.
                if (options.Capture == FadUndoCapture.PreScan)
                {
                    reporter.Stage = FadStage.Counting;
                    long total = PreScan(apiPath, undo, result, reporter, token);
                    if (token.IsCancellationRequested)
                    {
                        result.IsCancelled = true;
                        return result;
                    }
                    reporter.Total = total;
                }
                else if (options.CountTotal)
                {
                    // Without a pre-scan, an optional background count fills in Total as it finds
                    // items; finally cancels it so it does not outlive the run.
                    countCancel = new CancellationTokenSource();
                    FadItemCounter.Start(apiPath, delegate (long n)
                    {
                        reporter.Total = n;
                    }, countCancel.Token);
                }
                reporter.Stage = FadStage.Writing;
                TreeCallback state = new TreeCallback(apiPath, options, undo, result, reporter, token);
                // In Callback mode Begin lists the root's children into the undo file; if that
                // write failed, the run stops here with the failure already recorded.
                if (!state.Begin())
                {
                    return result;
                }
                // The delegate is held in a local and kept alive past the native call so the
                // garbage collector cannot reclaim it while native code still calls it.
                Lib.NativeMethods.FnProgress fnProgress = state.Invoke;
                uint ret = TreeSecurityNative.TreeSet(apiPath, dacl, protect, TreeSecurityNative.TREE_SEC_INFO_SET, fnProgress,
                                                      TreeSecurityNative.ProgressInvokePrePostError);
                GC.KeepAlive(fnProgress);
                state.Finish(ret);
                if (state.Cancelled)
                {
                    result.IsCancelled = true;
                }
                else if (ret != TreeSecurityNative.ERROR_SUCCESS && result.Failures.Count == 0)
                {
                    result.AddFailure(apiPath, TreeSecurityNative.ErrorText(ret));
                    reporter.Failed++;
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("TreeSecurityApply.Apply", ex);

                result.AddCallbackError(ex.GetType().Name + ": " + ex.Message);
                result.AddFailure(apiPath, ex.Message);
            }
            finally
            {
                if (countCancel != null)
                {
                    countCancel.Cancel();
                }
                if (undo != null)
                {
                    undo.Dispose();
                }
                long total = reporter.Total;
                result.Total = total;
                // NotWritten is what the known total leaves after written and failed items,
                // floored at zero; e.g. Total 100, Written 60, Failed 5 gives 35. A negative Total
                // yields -1.
                result.NotWritten = total >= 0 ? Math.Max(0, total - result.Written - result.Failed) : -1;
                result.Elapsed = reporter.Elapsed;
                reporter.Final();
            }
            return result;
        }

        /// <summary>
        /// Reads the root's current DACL as the undo before-state and, when an undo file is wanted,
        /// creates it with both root states; returns false with a failure on the root if either
        /// step fails, leaving undo null.
        /// </summary>
        private static bool CaptureRoot(string apiPath, bool isDirectory, string afterSddl, TreeApplyOptions options, FadRunResult result, out UndoWriter undo)
        {
            undo = null;
            uint error;
            string beforeSddl = TreeSecurityNative.GetDaclSddl(apiPath, out error);
            if (beforeSddl == null)
            {
                result.AddFailure(apiPath, Lib.Messages.Message(10710) + TreeSecurityNative.ErrorText(error));
                return false;
            }

            if (options.WriteUndoFile)
            {
                try
                {
                    undo = UndoWriter.Create("apply", apiPath, isDirectory, beforeSddl, afterSddl);
                    result.UndoFile = undo.Path;
                }
                catch (Exception ex)
                {
                    result.AddFailure(apiPath, Lib.Messages.Message(10711) + ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Single-file path: one direct set, with Total fixed at 1 and exactly one written or one
        /// failed item.
        /// </summary>
        private static void WriteFile(string apiPath, byte[] dacl, bool protect, FadRunResult result, FadProgressReporter reporter)
        {
            reporter.Total = 1;
            uint error = TreeSecurityNative.SetDacl(apiPath, dacl, protect);
            if (error != TreeSecurityNative.ERROR_SUCCESS)
            {
                result.AddFailure(apiPath, TreeSecurityNative.ErrorText(error));
                reporter.Failed = 1;
                return;
            }
            result.Written = 1;
            result.LastPath = apiPath;
            reporter.Succeeded = 1;
        }

        /// <summary>
        /// Serializes only the discretionary ACL in binary form; null when the descriptor has none.
        /// </summary>
        public static byte[] DaclBytes(RawSecurityDescriptor sd)
        {
            if (sd.DiscretionaryAcl == null)
            {
                return null;
            }
            byte[] bin = new byte[sd.DiscretionaryAcl.BinaryLength];
            sd.DiscretionaryAcl.GetBinaryForm(bin, 0);
            return bin;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that counts items and writes each one's old DACL
        /// to the undo writer. The count starts at 1 for the root, which is not visited here, so
        /// the Counted value shown excludes it. An enumeration error is recorded and only cuts that
        /// folder short; a cancel returns the partial count.
        /// </summary>
        internal static long PreScan(string apiPath, UndoWriter undo, FadRunResult result, FadProgressReporter reporter, CancellationToken token)
        {
            long count = 1;
            Stack<string> stack = new Stack<string>();
            stack.Push(apiPath);

            while (stack.Count > 0)
            {
                if (token.IsCancellationRequested)
                {
                    return count;
                }
                DirectoryInfo di = new DirectoryInfo(stack.Pop());
                IEnumerable<FileSystemInfo> entries;
                try
                {
                    entries = di.EnumerateFileSystemInfos();
                }
                catch (Exception ex)
                {
                    result.AddCallbackError("PreScan: " + di.FullName + ": " + ex.Message);
                    continue;
                }
                IEnumerator<FileSystemInfo> e = entries.GetEnumerator();
                while (true)
                {
                    FileSystemInfo fsi;
                    try
                    {
                        if (!e.MoveNext())
                        {
                            break;
                        }
                        fsi = e.Current;
                    }
                    catch (Exception ex)
                    {
                        result.AddCallbackError("PreScan: " + di.FullName + ": " + ex.Message);
                        break;
                    }
                    count++;
                    bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                    uint r;
                    string sddl = TreeSecurityNative.GetDaclSddl(fsi.FullName, out r);
                    if (sddl == null)
                    {
                        // An item whose DACL cannot be read is still counted, but as not undoable.
                        result.NotUndoable++;
                    }
                    else if (undo != null)
                    {
                        undo.WriteItem(fsi.FullName, isDir, sddl);
                    }
                    // Reparse points such as junctions are counted as entries but not descended
                    // into.
                    if (isDir && (fsi.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(fsi.FullName);
                    }
                    reporter.CurrentPath = fsi.FullName;
                    reporter.Counted = count - 1;
                    reporter.Tick();
                }
            }
            return count;
        }

        /// <summary>
        /// Child count above which a listed folder drops its in-memory child map and its children
        /// are read back from the undo file; it only takes effect when an undo writer exists.
        /// </summary>
        internal static int LargeFolderChildren = 10000;

        /// <summary>
        /// Callback state for one native tree-set run. Items are counted as written at their first
        /// pre-call and taken back if an error for the same path follows. An error or post-call for
        /// the root marks it as seen, and a post-call for the root counts it; if none arrives,
        /// Finish counts it.
        /// </summary>
        private sealed class TreeCallback
        {
            /// <summary>
            /// Bit flags stored per listed child: is a directory, and its DACL was protected when
            /// listed.
            /// </summary>
            private const int CHILD_DIRECTORY = 1;
            private const int CHILD_PROTECTED = 2;
            private readonly string m_root;
            private readonly TreeApplyOptions m_options;
            private readonly UndoWriter m_undo;
            private readonly FadRunResult m_result;
            private readonly FadProgressReporter m_reporter;
            private readonly CancellationToken m_token;
            /// <summary>
            /// Folders whose children were listed in Callback mode, keyed by DirKey; an entry is
            /// dropped at that folder's post-call.
            /// </summary>
            private readonly Dictionary<string, ListedFolder> m_children = new Dictionary<string, ListedFolder>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Path of the latest first pre-call, used to spot a repeated pre-call for the same
            /// item and to tie a following error back to it; cleared after each error or post-call.
            /// </summary>
            private string m_lastPre;
            /// <summary>
            /// True once the pre-called item was counted, so an error on it can take the count
            /// back.
            /// </summary>
            private bool m_lastPreCounted;
            /// <summary>
            /// Cap on unread child names remembered per folder; beyond it the folder keeps only an
            /// overflow flag.
            /// </summary>
            private const int UnreadMax = 10000;
            /// <summary>
            /// Set when an undo write fails; the next cancellation check asks the native walk to
            /// stop.
            /// </summary>
            private bool m_cancelPending;
            private bool m_sawRoot;
            /// <summary>
            /// Number of callbacks received; Finish uses it to tell a cancel that happened during
            /// the walk.
            /// </summary>
            public long Calls;
            public bool Cancelled;

            public TreeCallback(string root, TreeApplyOptions options, UndoWriter undo, FadRunResult result, FadProgressReporter reporter, CancellationToken token)
            {
                m_root = root;
                m_options = options;
                m_undo = undo;
                m_result = result;
                m_reporter = reporter;
                m_token = token;
            }

            private bool CaptureByListing { get { return m_options.Capture == FadUndoCapture.Callback; } }

            /// <summary>Returns false when undo capture has already failed and the whole run is cancelled.</summary>
            public bool Begin()
            {
                if (CaptureByListing)
                {
                    CaptureChildren(m_root);
                }
                return !m_cancelPending;
            }

            /// <summary>
            /// A nonzero status is an error on that item, a nonzero securitySet marks the post-call
            /// after the item was set, and anything else is a pre-call; a second pre-call for the
            /// same path is only passed to the hook. Exceptions are caught and recorded so none
            /// escapes into native code.
            /// </summary>
            public void Invoke(IntPtr pObjectName, uint status, IntPtr pInvokeSetting, IntPtr args, int securitySet)
            {
                try
                {
                    Calls++;
                    string path = pObjectName == IntPtr.Zero ? "" : Marshal.PtrToStringUni(pObjectName);
                    bool isRoot = TreeSecurityNative.SamePath(path, m_root);
                    m_reporter.CurrentPath = path;
                    bool ticked = true;

                    if (status != TreeSecurityNative.ERROR_SUCCESS)
                    {
                        Notify(path, status, "error");
                        if (isRoot)
                        {
                            m_sawRoot = true;
                        }
                        else if (m_lastPreCounted && m_lastPre != null && TreeSecurityNative.SamePath(m_lastPre, path))
                        {
                            // The item was counted as written at its pre-call, so the error takes
                            // that count back; e.g. Written 10 after the pre-call becomes 9 while
                            // Failed rises by one.
                            m_result.Written--;
                            m_reporter.Succeeded--;
                        }
                        m_lastPreCounted = false;
                        m_result.AddFailure(path, TreeSecurityNative.ErrorText(status));
                        m_reporter.Failed++;
                        m_lastPre = null;
                        AfterItem(path);
                    }
                    else if (securitySet != 0)
                    {
                        Notify(path, status, "post");
                        if (isRoot)
                        {
                            m_sawRoot = true;
                            Count(path, false);
                        }
                        // A post-call ends the folder's walk, so its listing is no longer needed
                        // by TakeChild or by the cancel check in Finish.
                        m_children.Remove(DirKey(path));
                        m_lastPre = null;
                    }
                    else if (m_lastPre != null && TreeSecurityNative.SamePath(m_lastPre, path))
                    {
                        Notify(path, status, "pre2");
                        ticked = false;
                    }
                    else
                    {
                        Notify(path, status, "pre");
                        m_lastPre = path;
                        m_lastPreCounted = false;
                        // Cancellation is checked before this item is captured or counted.
                        if (m_token.IsCancellationRequested || m_cancelPending)
                        {
                            Cancel(pInvokeSetting);
                            return;
                        }
                        bool captured = Before(path);
                        if (m_cancelPending)
                        {
                            Cancel(pInvokeSetting);
                            return;
                        }
                        // Counted as written now; an item whose old DACL was not captured is also
                        // marked not undoable.
                        Count(path, !captured);
                        m_lastPreCounted = true;
                        AfterItem(path);
                        ticked = false;
                    }
                    // Only the error and post branches check for cancellation here; the pre branch
                    // already did.
                    if (ticked)
                    {
                        if (m_token.IsCancellationRequested || m_cancelPending)
                        {
                            Cancel(pInvokeSetting);
                        }
                    }
                    m_reporter.Tick();
                }
                catch (Exception ex)
                {
                    m_result.AddCallbackError("FN_PROGRESS: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            /// <summary>
            /// Captures the item's old DACL and reports whether it was captured. None captures
            /// nothing; PreScan already holds every item; Callback takes the entry its parent's
            /// listing made, or reads and writes the item on its own. An unprotected folder then
            /// has its own children listed in advance; protected folders are not listed.
            /// </summary>
            private bool Before(string path)
            {
                if (m_options.Capture == FadUndoCapture.None)
                {
                    return false;
                }
                if (m_options.Capture == FadUndoCapture.PreScan)
                {
                    return true;
                }
                int flags;
                bool have = TakeChild(path, out flags);
                if (!have)
                {
                    bool? isDir = TreeSecurityNative.IsDirectory(path);
                    string sddl = ReadSddl(path);
                    if (sddl == null)
                    {
                        return false;
                    }
                    if (!WriteUndo(path, isDir, sddl))
                    {
                        return false;
                    }
                    have = true;
                    // Flags come from the fresh read; e.g. a folder whose SDDL starts "D:PAI("
                    // gets CHILD_DIRECTORY | CHILD_PROTECTED = 3.
                    flags = (isDir == true ? CHILD_DIRECTORY : 0) | (IsProtected(sddl) ? CHILD_PROTECTED : 0);
                }
                if ((flags & CHILD_DIRECTORY) != 0 && (flags & CHILD_PROTECTED) == 0)
                {
                    CaptureChildren(path);
                }
                return have;
            }

            /// <summary>
            /// Looks the item up in its parent folder's listing. A small listing hands out the
            /// stored flags once and removes the entry, so what remains at Finish is children no
            /// pre-call took. A large listing already wrote each readable child to the undo file,
            /// so only the flags are recomputed. False when there is no listing or the child was
            /// not captured there, which leaves the read to Before.
            /// </summary>
            private bool TakeChild(string path, out int flags)
            {
                flags = 0;
                // The parent is everything before the last backslash; a path with none, or with it
                // only at the start, has no parent to look up.
                int cut = path.LastIndexOf('\\');
                if (cut <= 0)
                {
                    return false;
                }
                ListedFolder f;
                if (!m_children.TryGetValue(DirKey(path.Substring(0, cut)), out f))
                {
                    return false;
                }
                if (f.IsLarge)
                {
                    // Already written to the undo file; a name that could not be read there is read once now instead
                    if (f.UnreadOverflow || f.Unread != null && f.Unread.Contains(path))
                    {
                        return false;
                    }
                    if (TreeSecurityNative.IsDirectory(path) == true)
                    {
                        flags = CHILD_DIRECTORY;
                        string sddl = ReadSddl(path);
                        if (sddl != null && IsProtected(sddl))
                        {
                            flags |= CHILD_PROTECTED;
                        }
                    }
                    return true;
                }
                if (!f.Children.TryGetValue(path, out flags))
                {
                    return false;
                }
                f.Children.Remove(path);
                return true;
            }

            /// <summary>
            /// Lists a folder once, writes each child's old DACL to the undo file and records flags
            /// per child. FirstLine is the undo index the first line will get, so a large folder's
            /// lines are FirstLine through FirstLine+LineCount-1. Children whose DACL cannot be
            /// read are remembered as unread and not written. If enumeration cannot start, the
            /// folder stays unlisted and each child is captured on its own later.
            /// </summary>
            private void CaptureChildren(string dir)
            {
                ListedFolder f = new ListedFolder();
                f.FirstLine = m_undo != null ? m_undo.ItemCount : 0;
                Dictionary<string, int> children = f.Children;
                IEnumerator<FileSystemInfo> e;
                try
                {
                    e = new DirectoryInfo(dir).EnumerateFileSystemInfos().GetEnumerator();
                }
                catch (Exception ex)
                {
                    m_result.AddCallbackError("Enumerate: " + dir + ": " + ex.Message);
                    return;
                }
                using (e)
                {
                    while (true)
                    {
                        FileSystemInfo fsi;
                        string child;
                        bool isDir;
                        string sddl;
                        try
                        {
                            if (!e.MoveNext())
                            {
                                break;
                            }
                            fsi = e.Current;
                        }
                        catch (Exception ex)
                        {
                            m_result.AddCallbackError("Enumerate: " + dir + ": " + ex.Message);
                            break;
                        }
                        // The child path is built from the trimmed folder key so exactly one
                        // backslash precedes the name, matching how TakeChild looks it up.
                        child = DirKey(dir) + '\\' + fsi.Name;
                        isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                        sddl = ReadSddl(child);
                        if (sddl == null)
                        {
                            if (f.Unread == null)
                            {
                                f.Unread = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            }
                            // Up to UnreadMax names are kept; past that only the overflow flag is
                            // set, after which TakeChild treats each child of a large folder as
                            // not captured.
                            if (f.Unread.Count < UnreadMax)
                            {
                                f.Unread.Add(child);
                            }
                            else
                            {
                                f.UnreadOverflow = true;
                            }
                            continue;
                        }
                        // An undo write failure stops the listing without registering the folder;
                        // WriteUndo has already set the cancel request.
                        if (!WriteUndo(child, isDir, sddl))
                        {
                            return;
                        }
                        f.LineCount++;
                        if (children != null)
                        {
                            children[child] = (isDir ? CHILD_DIRECTORY : 0) | (IsProtected(sddl) ? CHILD_PROTECTED : 0);
                            // With the default threshold, adding the 10,001st child drops the map;
                            // without an undo writer there is nothing to read back, so the map is
                            // kept.
                            if (children.Count > TreeSecurityApply.LargeFolderChildren && m_undo != null)
                            {
                                // From here the children are read back from the undo file.
                                f.Children = null;
                                children = null;
                            }
                        }
                    }
                }
                m_children[DirKey(dir)] = f;
            }

            // Folder keys are compared without a trailing backslash
            private static string DirKey(string dir)
            {
                // E.g. "\\?\C:\" becomes "\\?\C:".
                return dir.TrimEnd('\\');
            }

            /// <summary>
            /// Null on failure, which is recorded as a callback error with the system error text.
            /// </summary>
            private string ReadSddl(string path)
            {
                uint error;
                string sddl = TreeSecurityNative.GetDaclSddl(path, out error);
                if (sddl == null)
                {
                    m_result.AddCallbackError("GetNamedSecurityInfo: " + path + ": " + TreeSecurityNative.ErrorText(error));
                }
                return sddl;
            }

            /// <summary>
            /// No undo writer means nothing to write, which counts as success. Only the first write
            /// failure is recorded as a failure on its item; every failure sets the cancel request
            /// and returns false.
            /// </summary>
            private bool WriteUndo(string path, bool? isDir, string sddl)
            {
                if (m_undo == null)
                {
                    return true;
                }
                try
                {
                    m_undo.WriteItem(path, isDir, sddl);
                    return true;
                }
                catch (Exception ex)
                {
                    if (!m_cancelPending)
                    {
                        m_result.AddCallbackError("UndoWriter: " + ex.Message);
                        m_result.AddFailure(path, Lib.Messages.Message(10711) + ex.Message);
                        m_reporter.Failed++;
                    }
                    m_cancelPending = true;
                    return false;
                }
            }

            /// <summary>
            /// Reads the DACL flags between "D:" and the first ACE's "(": "D:PAI(A;;FA;;;SY)" gives
            /// "PAI", which holds P, so it is protected; "D:AI(...)" is not; no "D:" at all means
            /// not protected.
            /// </summary>
            private static bool IsProtected(string sddl)
            {
                int d = sddl.IndexOf("D:", StringComparison.Ordinal);
                if (d < 0)
                {
                    return false;
                }
                int p = sddl.IndexOf('(', d);
                string ls = p < 0 ? sddl.Substring(d + 2) : sddl.Substring(d + 2, p - d - 2);
                return ls.IndexOf('P') >= 0;
            }

            /// <summary>
            /// The not-undoable count only moves when a capture mode is on.
            /// </summary>
            private void Count(string path, bool notUndoable)
            {
                m_result.Written++;
                m_result.LastPath = path;
                m_reporter.Succeeded++;
                if (notUndoable && m_options.Capture != FadUndoCapture.None)
                {
                    m_result.NotUndoable++;
                }
            }

            /// <summary>
            /// Hook errors are recorded instead of thrown, since this runs inside the native
            /// callback.
            /// </summary>
            private void AfterItem(string path)
            {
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

            /// <summary>
            /// Hook errors are recorded instead of thrown, since this runs inside the native
            /// callback.
            /// </summary>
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

            /// <summary>
            /// Marks the run cancelled and writes the cancel value into the native invoke setting
            /// so the tree walk stops; a zero pointer only sets the flag.
            /// </summary>
            private void Cancel(IntPtr pInvokeSetting)
            {
                Cancelled = true;
                if (pInvokeSetting != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pInvokeSetting, TreeSecurityNative.ProgressCancelOperation);
                }
            }

            /// <summary>
            /// Re-reads an item's DACL and tells whether it is protected now.
            /// </summary>
            private static bool NowProtected(string path)
            {
                uint error;
                string sddl = TreeSecurityNative.GetDaclSddl(path, out error);
                return sddl != null && IsProtected(sddl);
            }

            /// <summary>
            /// Runs once after the native call. A pending undo failure counts as cancellation. A
            /// root never reported is counted as written when the call succeeded, or was cancelled
            /// after at least one callback. After a cancel in Callback mode, counts listed children
            /// whose DACL was unprotected when listed but is protected now, storing that as
            /// ProtectedOnCancel; read errors there become a callback error.
            /// </summary>
            public void Finish(uint ret)
            {
                if (m_cancelPending)
                {
                    Cancelled = true;
                }
                if (!m_sawRoot)
                {
                    if (ret == TreeSecurityNative.ERROR_SUCCESS || (Cancelled && Calls > 0))
                    {
                        m_result.Written++;
                        m_reporter.Succeeded++;
                        if (m_result.LastPath == null)
                        {
                            m_result.LastPath = m_root;
                        }
                    }
                }
                if (Cancelled && CaptureByListing)
                {
                    long protectedOnCancel = 0;
                    UndoReader r = null;
                    try
                    {
                        foreach (ListedFolder f in m_children.Values)
                        {
                            if (!f.IsLarge)
                            {
                                foreach (KeyValuePair<string, int> child in f.Children)
                                {
                                    if ((child.Value & CHILD_PROTECTED) == 0 && NowProtected(child.Key))
                                    {
                                        protectedOnCancel++;
                                    }
                                }
                                continue;
                            }
                            // A large folder's children are read back from the undo file
                            if (r == null)
                            {
                                r = new UndoReader(m_undo.Path);
                            }
                            // These lines include children the walk had already reached, since
                            // large listings never remove entries.
                            for (long i = 0; i < f.LineCount; i++)
                            {
                                // The undo item index is narrowed to int for the reader.
                                Dictionary<string, object> item = r.ReadItem((int)(f.FirstLine + i));
                                string cp = JsonLine.GetString(item, "p");
                                string csd = JsonLine.GetString(item, "sddl");
                                if (cp != null && csd != null && !IsProtected(csd) && NowProtected(cp))
                                {
                                    protectedOnCancel++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_result.AddCallbackError("ProtectedOnCancel: " + ex.Message);
                    }
                    finally
                    {
                        if (r != null)
                        {
                            r.Dispose();
                        }
                    }
                    m_result.ProtectedOnCancel = protectedOnCancel;
                }
            }

            /// <summary>
            /// Children maps a child path to its flags until the folder grows large, when it
            /// becomes null; Unread and UnreadOverflow hold children whose DACL could not be read;
            /// FirstLine and LineCount locate the folder's lines in the undo file.
            /// </summary>
            private sealed class ListedFolder
            {
                public Dictionary<string, int> Children = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                public HashSet<string> Unread;
                public bool UnreadOverflow;
                public bool IsLarge { get { return Children == null; } }
                public long FirstLine;
                public long LineCount;
            }
        }
    }
}
