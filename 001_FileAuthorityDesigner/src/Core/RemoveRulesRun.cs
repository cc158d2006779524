/*
 * Removes every access rule of the given SIDs from a list of files and folders, one target at a
 * time. Per-target outcomes go to onDone, progress goes to the reporter, and totals collect in a
 * FadRunResult. Before each write, Capture stores the target's current DACL as SDDL in an undo
 * file, and folders are also passed to TreeSecurityApply.PreScan with the same undo writer. The
 * undo file is deleted when nothing was written, and a cancelled run that did write something is
 * recorded in the event log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    /// <summary>整理の対象（指定した利用者のアクセスルールをすべて外す）。</summary>
    internal sealed class RemoveTarget
    {
        public string       Path;
        public bool         IsDirectory;
        /// <summary>
        /// SIDs are kept in string form, and each is parsed into a SecurityIdentifier when the
        /// rules are removed.
        /// </summary>
        public List<string> Sids = new List<string>();  // 外す利用者のSID
    }

    /// <summary>
    /// 選択行の整理。指定した利用者のアクセスルールをすべて外す。
    /// 書換え前の権限は元に戻せるよう控え、1件ごとに中断を確かめる。
    /// </summary>
    internal static class RemoveRulesRun
    {
        /// <summary>
        /// The kind name passed to UndoWriter.Create for the undo file.
        /// </summary>
        public const string UndoKind = "remove";

        public static FadRunResult Run(List<RemoveTarget> targets,
                                       Action<int, bool, string> onDone,
                                       IProgress<FadProgress> progress, CancellationToken token)
        {
            // The public overload runs without an afterEach hook.
            return Run(targets, onDone, progress, token, null);
        }

        /// <summary>
        /// afterEach: n 件目の書き込みを試した直後に呼ぶ。
        /// 例外は結果に残して処理を続ける。
        /// </summary>
        internal static FadRunResult Run(List<RemoveTarget> targets,
                                         Action<int, bool, string> onDone,
                                         IProgress<FadProgress> progress, CancellationToken token,
                                         Action<int> afterEach)
        {
            var result = new FadRunResult();
            var reporter = new FadProgressReporter(progress, result);
            reporter.Total = targets.Count;
            result.Total = targets.Count;
            UndoWriter undo = null;
            int nEnded = 0;
            try
            {
                // With no targets, the finally block still sets NotWritten to 0 and records the
                // elapsed time before the result is returned.
                if (targets.Count == 0)
                    return result;

                // RootPath is taken from the first target.
                result.RootPath = TreeSecurityNative.ApiPath(targets[0].Path);
                for (int n = 0; n < targets.Count; n++)
                {
                    // Cancellation is checked only between targets, so a write that has already
                    // started is finished.
                    if (token.IsCancellationRequested)
                    {
                        result.IsCancelled = true;
                        break;
                    }

                    RemoveTarget item = targets[n];
                    string apiPath = TreeSecurityNative.ApiPath(item.Path);
                    reporter.CurrentPath = apiPath;
                    reporter.Tick();

                    bool ok;
                    string reason;
                    try
                    {
                        // A failure while recording the prior state stops the whole run before
                        // this target is written. The target is then counted both as failed and as
                        // not written.
                        if (!Capture(apiPath, item.IsDirectory, ref undo, result, reporter, token))
                        {
                            result.IsCancelled = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.AddFailure(apiPath, Messages.Message(10711) + ex.Message);
                        reporter.Failed++;
                        break;
                    }

                    reason = null;
                    try
                    {
                        // A write failure is recorded with a reason, and the run goes on to the
                        // next target.
                        var rule = new AccessRule(LongPath.GetFullPathFix(item.Path, item.IsDirectory), item.IsDirectory);
                        foreach (string sid in item.Sids)
                            rule.RemoveAllRulesOf(new SecurityIdentifier(sid));
                        rule.SetAccessRuleToSecurity();
                        ok = true;
                        result.Written++;
                        result.LastPath = apiPath;
                        reporter.Succeeded++;
                    }
                    catch (Exception ex)
                    {
                        FADLog.Error("RemoveRulesRun; " + item.Path, ex);
                        ok = false;
                        reason = AccessRule.FailureReason(ex);
                        result.AddFailure(apiPath, reason);
                        reporter.Failed++;
                    }

                    // nEnded counts the targets that were attempted. Example: 10 targets cancelled
                    // before index 4 leave nEnded at 4 and NotWritten at 6.
                    nEnded = n + 1;
                    Call(onDone, n, ok, reason, result);
                    if (afterEach != null)
                    {
                        try { afterEach(n); }
                        catch (Exception ex) { result.AddCallbackError("afterEach: " + ex.Message); }
                    }
                    // Progress is reported once before and once after each target.
                    reporter.Tick();
                }
            }
            finally
            {
                // The undo writer is closed even when an exception leaves the loop, so the undo
                // file is finished before it may be deleted below.
                if (undo != null)
                    undo.Dispose();
                result.NotWritten = Math.Max(0, targets.Count - nEnded);
                result.Elapsed = reporter.Elapsed;
                reporter.Final();
            }

            // With nothing written there is nothing to undo, so the undo file is removed; a failed
            // delete is ignored.
            if (result.Written == 0 && result.UndoFile != null)
            {
                try { File.Delete(result.UndoFile); }
                catch (Exception) { }
                result.UndoFile = null;
            }
            if (result.IsCancelled && result.Written > 0)
                FadRunEventLog.WriteStopped(result);
            return result;
        }

        /// <summary>書換え前の権限を元に戻せる形で控える。</summary>
        private static bool Capture(string apiPath, bool isDirectory, ref UndoWriter undo,
                                    FadRunResult result, FadProgressReporter reporter,
                                    CancellationToken token)
        {
            uint error;
            string sddl = TreeSecurityNative.GetDaclSddl(apiPath, out error);
            // The first target creates the undo file even when its DACL could not be read, storing
            // an empty SDDL, while later unreadable targets are not recorded. In both cases the
            // target is counted as not undoable and is still written.
            if (undo == null)
            {
                undo = UndoWriter.Create(UndoKind, apiPath, isDirectory, sddl ?? "", "");
                result.UndoFile = undo.Path;
            }
            else if (sddl != null)
            {
                undo.WriteItem(apiPath, isDirectory, sddl);
            }
            if (sddl == null)
                result.NotUndoable++;

            if (isDirectory)
            {
                // Returns false when a cancel arrives during the folder's pre-scan, so the caller
                // stops before writing that folder.
                TreeSecurityApply.PreScan(apiPath, undo, result, reporter, token);
                if (token.IsCancellationRequested)
                    return false;
            }
            return true;
        }

        private static void Call(Action<int, bool, string> onDone, int index, bool ok, string reason,
                                 FadRunResult result)
        {
            if (onDone == null)
                return;
            try
            {
                onDone(index, ok, reason);
            }
            catch (Exception ex)
            {
                // 通知先の例外は結果に残し、書込みを止めない。
                result.AddCallbackError("onDone: " + ex.Message);
            }
        }
    }
}
