using FileAuthorityDesigner.EditingInfo.Adaptor;
using System;
using System.Threading;

namespace FileAuthorityDesigner
{
    /// <summary>noninteractive commands</summary>
    /// <remarks>exit codes : 0 => nothing unexpected, 1 => exception or option error, 2 => invaild input/file,
    /// 3 => output file saved but more files were added while reading,
    /// 4 => the command found something to report (fad-28, see FAD_CLI5_PLAN1.md)<br />
    /// result files are written under the current directory (normally Temp\ of the calling macro)</remarks>
    internal static partial class CommandRunner
    {
        /// <summary>the workbook of the last authority list run, for the /json output right after it</summary>
        [ThreadStatic]
        private static Xlsx.XWorkbook s_lastWorkbook;

        /// <summary>cancellation of the authority list run</summary>
        internal static CancellationToken HostToken = CancellationToken.None;

        /// <summary>receives the latest progress of the authority list run once a second</summary>
        internal static Action<Core.AuthorityListProgress> HostProgress = null;

        /// <summary>run a batch file of editing commands</summary>
        internal static int ExecuteBatch(string[] args)
        {
            // Passing null for both the file system and the account check runs against the real
            // disk and turns tree replacement on.
            return ExecuteBatch(args, null, null);
        }

        /// <summary>run a batch file of editing commands against the given file system and account check
        /// (no tree replacement then)</summary>
        internal static int ExecuteBatch(string[] args, EditingInfo.IFileSystem fileSystem, Func<string, bool> accountExists)
        {
            int iRC = 0;
            // args[0] is the command switch itself. Exactly two elements means one batch file; one
            // element means no file was given, and more than two means extra arguments.
            if (args.Length == 1)
            {
                Console.WriteLine(Lib.Messages.Message(1145));
                iRC = 2;
            }
            else if (args.Length > 2)
            {
                Console.WriteLine(Lib.Messages.Message(1151));
                iRC = 2;
            }
            else if (EditingInfo.BatchTsv.IsBatchFileExtension(args[1]) == false)
            {
                Console.WriteLine(Lib.Messages.Message(11091));
                iRC = 2;
            }
            else
            {
                var editingRoot = new EditingInfo.EditingRoot();
                // Any load failure, whether a batch format error or anything else, ends with exit
                // code 2 and nothing is executed.
                try
                {
                    if (fileSystem == null)
                    {
                        editingRoot.LoadFile(args[1]);
                    }
                    else
                    {
                        editingRoot.LoadFile(args[1], fileSystem, accountExists);
                    }
                }
                catch (EditingInfo.BatchTsvException ex)
                {
                    Console.WriteLine(ex.Message);
                    iRC = 2;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Lib.ExceptionText.OfXmlLoad(ex));
                    iRC = 2;
                }

                if (iRC == 0)
                {
                    var logs = new System.Collections.Generic.List<string>();
                    // Tree replacement is wired in only on the real file system. With an injected
                    // file system the replacement callback is null.
                    EditingInfo.BatchExecutor.Execute(
                        fileSystem ?? RealFileSystem.Instance,
                        editingRoot.Root,
                        x => logs.Add(x),
                        null,
                        (fileSystem == null) ? new Action<string, Action<string>>(ReplaceTreeForBatch) : null);

                    // Success is decided by the collected log lines alone. Any line logged during
                    // execution reports the run as failed, but iRC is not changed by it.
                    if (logs.Count == 0)
                    {
                        FADEventLog.WriteEventLog(320, "", "");    // Log=FAD, Source=Edit, 320=実行成功, 顧客システムで利用
                        Console.WriteLine(Lib.Messages.Message(1091));
                    }
                    else
                    {
                        FADEventLog.WriteEventLog(330, string.Join("\r\n", logs.ToArray()), "");    // Log=FAD, Source=Edit, 330=実行失敗, 顧客システムで利用
                        Console.WriteLine(Lib.Messages.Message(1092));
                        foreach (var strLog in logs)
                        {
                            Console.WriteLine("- " + strLog);
                        }
                    }
                }
            }

            return iRC;
        }

        /// <summary>
        /// Replacement callback for batch runs. Paths are shown without the long-path prefix, and
        /// every failure becomes one log line, so ExecuteBatch reports the run as failed.
        /// </summary>
        internal static void ReplaceTreeForBatch(string path, Action<string> logout)
        {
            // 共通サービスTreeReplaceChildrenへ。結果Undo.csvは書き出さない。
            var options = new Core.TreeApplyOptions();
            options.WriteUndoFile = false;

            var applyResult = Core.TreeReplaceChildren.Apply(Lib.LongPath.RemovePrefix(path), null, CancellationToken.None, options);
            foreach (var kvp in applyResult.Failures)
            {
                logout(Lib.LongPath.RemovePrefix(kvp.Key) + ": " + kvp.Value);
            }
        }

        /// <summary>console progress of the rows read from the input workbooks</summary>
        internal static StartCommand.CommandProgress StartReadingProgress()
        {
            // Snapshot of the global XlsxReader counter, so only rows read since this call are
            // shown. For example, 1,000 at start and 4,500 now shows 3,500.
            long lStart = Xlsx.XlsxReader.RowsRead;
            return StartCommand.CommandProgress.Start(elapsed => string.Format(Lib.Messages.Message(10612),
                StartCommand.CommandProgress.ElapsedText(elapsed),
                string.Format(Lib.Messages.Message(10613), (Xlsx.XlsxReader.RowsRead - lStart).ToString("#,0"))));
        }

        /// <summary>keeps only the latest progress of the authority list run</summary>
        private sealed class LatestProgress : IProgress<Core.AuthorityListProgress>
        {
            /// <summary>
            /// Value is read by the one-second timer callback on a thread-pool thread while Report
            /// writes it. Only the newest report is kept; earlier ones are overwritten.
            /// </summary>
            private volatile Core.AuthorityListProgress m_value;

            public Core.AuthorityListProgress Value
            {
                get { return m_value; }
            }

            public void Report(Core.AuthorityListProgress value)
            {
                m_value = value;
            }
        }
    }
}
