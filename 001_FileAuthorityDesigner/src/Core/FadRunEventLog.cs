/*
 * Builds localized text for apply-stopped, replaced and undo outcomes and writes it to the Windows
 * event log through FADEventLog. Before each write, the event ids it uses are added to
 * FADEventLog's shared dictionary if they are not already there. Writing catches every exception
 * and sends it to the file log, so a logging failure never reaches the caller.
 */
using System;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
    // Writes the outcome of an apply/undo run to the Windows event log.
    internal static class FadRunEventLog
    {
        /// <summary>
        /// Ids of the run events; the first four are registered by EnsureRegistered with a type and
        /// a message number.
        /// </summary>
        public const int EVENT_APPLY_STOPPED = 112;
        public const int EVENT_UNDONE = 113;
        public const int EVENT_UNDO_FAILED = 114;
        public const int EVENT_UNDO_STOPPED = 115;
        /// <summary>
        /// Type values stored in the first slot of each registration entry.
        /// </summary>
        private const int EVENTLOG_ERROR_TYPE = 1;
        private const int EVENTLOG_WARNING_TYPE = 2;
        private const int EVENTLOG_INFORMATION_TYPE = 4;

        public const int EVENT_REPLACED = 130;
        private const int REPLACE_FAILURES_MAX = 10;      // Maximum number of failures written to the log

        private static readonly object s_lock = new object();

        /// <summary>
        /// The lock serializes the check-then-add on the shared dictionary, and ids already present
        /// are skipped, so calling this before every write is harmless.
        /// </summary>
        internal static void EnsureRegistered()
        {
            lock (s_lock)
            {
                Add(EVENT_APPLY_STOPPED, EVENTLOG_WARNING_TYPE, 10700);
                Add(EVENT_UNDONE, EVENTLOG_INFORMATION_TYPE, 10701);
                Add(EVENT_UNDO_FAILED, EVENTLOG_ERROR_TYPE, 10702);
                Add(EVENT_UNDO_STOPPED, EVENTLOG_WARNING_TYPE, 10714);
            }
        }

        /// <summary>
        /// Entry layout is {type, id, message number}; an existing entry for the id is kept as it
        /// is.
        /// </summary>
        private static void Add(int id, int type, int message)
        {
            if (!FADEventLog.dicEventLogData.ContainsKey(id))
            {
                FADEventLog.dicEventLogData.Add(id, new int[] { type, id, message });
            }
        }

        public static void WriteStopped(FadRunResult result)
        {
            // A negative NotWritten and a zero ProtectedOnCancel are left out; paths lose their
            // long-path prefix before being shown.
            string text = Messages.Message(1203) + LongPath.RemovePrefix(result.RootPath ?? "")
                + "\r\n" + Messages.Message(10703) + result.Written.ToString()
                + (result.NotWritten >= 0 ? "\r\n" + Messages.Message(10704) + result.NotWritten.ToString() : "")
                + (result.ProtectedOnCancel > 0 ? "\r\n" + Messages.Message(10713) + result.ProtectedOnCancel.ToString() : "")
                + "\r\n" + Messages.Message(10705) + LongPath.RemovePrefix(result.LastPath ?? "")
                + "\r\n" + Messages.Message(10706) + result.UndoFile;
            Write(EVENT_APPLY_STOPPED, text, result.RootPath);
        }

        public static void WriteReplaced(FadRunResult result)
        {
            string root = LongPath.RemovePrefix(result.RootPath ?? "");
            string text;
            // With no failures only the root line is written.
            if (result.Failures.Count == 0)
            {
                text = Messages.Message(1203) + root;
            }
            else
            {
                string files = "";
                for (int i = 0; i < result.Failures.Count; i++)
                {
                    // At most REPLACE_FAILURES_MAX paths are listed: with 15 failures, the first
                    // 10 are written, followed by one line giving the total of 15.
                    if (i >= REPLACE_FAILURES_MAX)
                    {
                        files += Environment.NewLine + Messages.Message(1052) + result.Failures.Count.ToString() + Messages.Message(1053);
                        break;
                    }
                    files += Environment.NewLine + LongPath.RemovePrefix(result.Failures[i].Key ?? "");
                }
                text = Messages.Message(1050) + Environment.NewLine + Messages.Message(1054) + Environment.NewLine + files;
            }
            Write(EVENT_REPLACED, text, result.RootPath);
        }

        public static void WriteUndone(FadRunResult result)
        {
            string root = LongPath.RemovePrefix(result.RootPath ?? "");
            string text = Messages.Message(1203) + root
                + "\r\n" + Messages.Message(10707) + result.Written.ToString()
                + "\r\n" + Messages.Message(10708) + result.Failed.ToString()
                + (result.IsCancelled && result.NotWritten >= 0 ? "\r\n" + Messages.Message(10715) + result.NotWritten.ToString() : "")
                + (result.IsCancelled ? "\r\n" + Messages.Message(10716) + LongPath.RemovePrefix(result.LastPath ?? "") : "")
                + "\r\n" + Messages.Message(10706) + result.UndoFile;
            // A cancelled undo is logged as stopped, otherwise as done; the not-written count and
            // the last path appear only when cancelled.
            Write(result.IsCancelled ? EVENT_UNDO_STOPPED : EVENT_UNDONE, text, result.RootPath);

            // Failures add a separate error event besides the summary, so an undo with failures
            // writes two entries.
            if (result.Failed > 0)
            {
                string text2 = Messages.Message(1203) + root
                    + "\r\n" + Messages.Message(10708) + result.Failed.ToString() + Messages.Message(10709)
                    + "\r\n" + Messages.Message(10706) + result.UndoFile;
                Write(EVENT_UNDO_FAILED, text2, result.RootPath);
            }
        }

        private static void Write(int id, string text, string path)
        {
            try
            {
                // Registering here means callers never need to call EnsureRegistered themselves.
                EnsureRegistered();
                FADEventLog.WriteEventLog(id, text, LongPath.RemovePrefix(path ?? ""));
            }
            catch (Exception ex)
            {
                // Log writing must never disrupt the run result.
                FADLog.Error("FadRunEventLog " + id.ToString(), ex);
            }
        }
    }
}
