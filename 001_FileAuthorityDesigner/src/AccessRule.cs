/*
 * Applies the edited root security to disk with progress reporting and cancellation, and returns a
 * run result. In plain mode it snapshots the on-disk state, freezes the edited descriptor, and
 * hands both path and descriptor to TreeSecurityApply.Apply. It then writes one event entry for
 * the root: a diff when anything was written, the first failure otherwise, plus a stop record when
 * the run was cancelled. Merged mode skips the tree apply and wraps the older single-root
 * SetAccessRuleToSecurity in a one-item result.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;

#nullable disable
namespace FileAuthorityDesigner
{
    // フォルダまたはファイルの権限を管理するクラスです。
    internal partial class AccessRule : AccessFile
    {
        /// <summary>
        /// 権限を適用する
        /// </summary>
        public FileAuthorityDesigner.Core.FadRunResult SetAccessRuleToSecurity(
            System.IProgress<FileAuthorityDesigner.Core.FadProgress> progress,
            System.Threading.CancellationToken token)
        {
            return SetAccessRuleToSecurity(progress, token, null);
        }

        internal FileAuthorityDesigner.Core.FadRunResult SetAccessRuleToSecurity(
            System.IProgress<FileAuthorityDesigner.Core.FadProgress> progress,
            System.Threading.CancellationToken token,
            FileAuthorityDesigner.Core.TreeApplyOptions options)
        {
            if (this.MergedSecurity != null)
            {
                // Merged/ACE-interleaved mode is a root-only transform and does not write the
                // target tree; keep it on the existing single-root path.
                return this.SetAccessRuleToSecurityBatch(progress);
            }

            FileAuthorityDesigner.Core.FadRunResult result;
            AccessRule before;
            System.Security.AccessControl.RawSecurityDescriptor desired;

            // A failure while reading either state ends the run with a single root failure and
            // event 111, before anything is written.
            try
            {
                // The pre-apply snapshot and the descriptor to write come from the security
                // this dialog produced.
                before = new AccessRule(
                    FileAuthorityDesigner.Lib.LongPath.GetFullPathFix(this.m_strFullPath, this.m_IsDirectory),
                    this.m_IsDirectory);
                // Loaded eagerly, so the snapshot is the on-disk state before the apply writes.
                before.ForceLoad_AccessControl();

                System.Security.AccessControl.ObjectSecurity objectSecurity =
                    this.m_IsDirectory
                        ? (System.Security.AccessControl.ObjectSecurity)this.directorySecurity
                        : this.fileSecurity;
                // The binary copy freezes the edited security, including owner and protection
                // flags, for the whole apply.
                desired = new System.Security.AccessControl.RawSecurityDescriptor(
                    objectSecurity.GetSecurityDescriptorBinaryForm(), 0);
            }
            catch (System.Exception ex)
            {
                result = new FileAuthorityDesigner.Core.FadRunResult();
                result.RootPath = this.m_strFullPath;
                result.AddFailure(this.m_strFullPath, FailureReason(ex));
                this.WriteEventLogSafe(111, ex.Message);
                return result;
            }

            result = FileAuthorityDesigner.Core.TreeSecurityApply.Apply(
                FileAuthorityDesigner.Lib.LongPath.GetFullPathFix(this.m_strFullPath, this.m_IsDirectory),
                this.m_IsDirectory, desired, options, progress, token);

            // Root-only event info log: exactly one per apply operation.
            if (result.Written > 0)
            {
                try
                {
                    // Diffs the on-disk snapshot against this object's in-memory security rather
                    // than re-reading the written tree.
                    string log = BuiltApplyEventLogString(before, this);
                    if (log != "")
                    {
                        log = FileAuthorityDesigner.Lib.Messages.Message(1203)
                            + before.m_strFullPath + "\r\n" + log;
                        this.WriteEventLogSafe(110, log);
                    }
                }
                catch (System.Exception ex)
                {
                    FADLog.Error("AccessRule.SetAccessRuleToSecurity(progress)", ex);
                }
            }
            else if (result.Failures.Count > 0 && !result.IsCancelled)
            {
                // Root write failed categorically (could not even start).
                this.WriteEventLogSafe(111, result.Failures[0].Value);
            }

            // Cancellation is recorded even when some items were already written.
            if (result.IsCancelled)
            {
                FileAuthorityDesigner.Core.FadRunEventLog.WriteStopped(result);
            }

            return result;
        }

        private FileAuthorityDesigner.Core.FadRunResult SetAccessRuleToSecurityBatch(
            System.IProgress<FileAuthorityDesigner.Core.FadProgress> progress)
        {
            FileAuthorityDesigner.Core.FadRunResult result = new FileAuthorityDesigner.Core.FadRunResult();
            result.RootPath = this.m_strFullPath;
            FileAuthorityDesigner.Core.FadProgressReporter reporter =
                new FileAuthorityDesigner.Core.FadProgressReporter(progress, result);
            // The single root is the only item, so progress runs from 0 to 1.
            reporter.Total = 1;
            reporter.CurrentPath = this.m_strFullPath;

            try
            {
                // Exceptions become a failure entry carrying the innermost message instead of
                // propagating to the caller.
                this.SetAccessRuleToSecurity();
                result.Written = 1;
                result.LastPath = this.m_strFullPath;
                reporter.Succeeded = 1;
            }
            catch (System.Exception ex)
            {
                result.AddFailure(this.m_strFullPath, FailureReason(ex));
                reporter.Failed = 1;
            }

            result.Total = 1;
            result.NotWritten = 0;
            result.Elapsed = reporter.Elapsed;
            reporter.Final();
            return result;
        }

        internal void AddRuleInMemory(FileSystemAccessRule rule)
        {
            this.AddFileSystemRights(rule);
        }

        /// <summary>
        /// Event-log failures are sent to FADLog instead of propagating, so logging never changes
        /// the run result.
        /// </summary>
        private void WriteEventLogSafe(int id, string text)
        {
            try
            {
                FADEventLog.WriteEventLog(id, text, this.m_strFullPath);
            }
            catch (System.Exception ex)
            {
                FADLog.Error("AccessRule.WriteEventLog " + id.ToString(), ex);
            }
        }


        /// <summary>
        /// Null in plain mode. It is set by InitEx and replaced after each merged apply.
        /// </summary>
        protected FileAuthorityDesigner.EditingInfo.MergedSecurity MergedSecurity { get; private set; }

        /// <summary>
        /// Shared by all instances and indexed by (int)AccessRuleType, so it must be filled in enum
        /// order before any indexer or cache conversion runs.
        /// </summary>
        public static List<AccessRuleMapping> Mappings = new List<AccessRuleMapping>();
    }
}
