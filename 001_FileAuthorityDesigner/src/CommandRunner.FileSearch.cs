/*
 * Runs the command-line report commands: audit diff, risk check, file hash, effective access, and
 * the authority list output with its history comparison and /json form. Most commands follow one
 * shape: positional inputs, then "/name value" option pairs, an existence check, then either
 * WriteJson with a lambda that builds the JSON or a run under StartReadingProgress that writes an
 * .xlsx report. The exit codes are 0 for nothing found, 1 for an exception, 2 for invalid input, 3
 * for truncated output and 4 for findings; ExecuteFileHash also returns 5 when the scan reported
 * errors. For the authority list, RunOutputAuthority stores the scanned workbook in s_lastWorkbook
 * so that ExecuteOutputAuthority can build the dir JSON from it straight away. Both
 * ExecuteOutputAuthorityCore and CompareWithHistory use the history file paths held on the command
 * object.
 */
using FileAuthorityDesigner.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FileAuthorityDesigner
{
    internal static partial class CommandRunner
    {
        /// <summary>diff two FAD outputs (fad-19, FileSearchPlan1.md)<br />
        /// result : 0 => no difference, 2 => invalid input, 3 => no difference but truncated, 4 => there are differences</summary>
        internal static int ExecuteAuditDiff(string[] args)
        {
            // Both workbooks are positional (args[1] previous, args[2] current), so fewer than
            // three arguments cannot name them.
            if (args.Length < 3)
            {
                Console.WriteLine(Messages.Message(10167));    // /audit diff : file/folder should be entered
                return 2;
            }
            var strPrevious = args[1];
            var strCurrent = args[2];
            // The default report name carries a second-resolution timestamp under the current
            // directory; /file replaces it.
            var strAuditPath = Path.Combine(Directory.GetCurrentDirectory(),
                "AuditReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            bool IsInherited = false;
            string strJson = null;
            // Options start after the two positional paths and always come as a pair; an option
            // given last without its value fails the pair check and is reported as invalid, giving
            // exit 2.
            for (int iCount = 3; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strAuditPath = args[++iCount];
                }
                else if (strName == "/diffinherited" && (iCount + 1 < args.Length))
                {
                    // Any value other than "true" (in any case) turns the flag off, so
                    // "/diffinherited yes" means false.
                    IsInherited = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/json" && (iCount + 1 < args.Length))
                {
                    strJson = args[++iCount];
                }
                else
                {
                    Console.WriteLine(Messages.Message(1142) + args[iCount]);    // invalid option
                    return 2;
                }
            }

            // Both inputs must exist before the diff is tried, so a mistyped path gives exit 2
            // instead of an exception and exit 1.
            if ((System.IO.File.Exists(strPrevious) == false) || (System.IO.File.Exists(strCurrent) == false))
            {
                Console.WriteLine(Messages.Message(10167));
                return 2;
            }

            // With /json no .xlsx report is written; the JSON carries the diff instead.
            if (strJson != null)
            {
                // An exception thrown inside this lambda is caught by WriteJson, which returns 1,
                // so the JSON branch needs no try of its own.
                return WriteJson(strJson, outcome =>
                {
                    string strVersion = JsonVersion();
                    AuditDiff.Result auditDiffResult;
                    var audit = AuditDiff.CreateJson(Path.GetFullPath(strPrevious), Path.GetFullPath(strCurrent), IsInherited, strVersion, out auditDiffResult);
                    outcome.Count = auditDiffResult.Total;
                    outcome.Warning = auditDiffResult.Warning;
                    // This sets the exit code for the JSON path, which WriteJson returns;
                    // truncation has no code 3 here.
                    outcome.ExitCode = (auditDiffResult.Total > 0) ? 4 : 0;
                    return audit;
                });
            }

            try
            {
                // Resolved before the diff so that the path printed below is the same absolute
                // path that was written.
                strAuditPath = Path.GetFullPath(strAuditPath);    // Excel writes with a \\?\ path otherwise (DD10-3)
                AuditDiff.Result auditDiff;
                using (StartReadingProgress())    // report the rows read while the diff runs (DD13-4)
                {
                    auditDiff = AuditDiff.Create(Path.GetFullPath(strPrevious), Path.GetFullPath(strCurrent),
                        strAuditPath, IsInherited);
                }
                Console.WriteLine(Messages.Message(10166) + auditDiff.Total.ToString() + " : " + strAuditPath);
                // Warning is compared with "", so an empty string means no warning.
                if (auditDiff.Warning != "")
                {
                    Console.WriteLine(auditDiff.Warning);
                }
                // Truncation is checked before the difference count, so a truncated diff returns 3
                // even when it found differences.
                if (auditDiff.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                return (auditDiff.Total == 0) ? 0 : 4;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteAuditDiff", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>rename the saved current outputs as "Partial_" when the output was truncated (DD13-1)</summary>
        internal static void MarkHistoryPartial(StartCommand.OutputAuthorityCommand command)
        {
            // This does nothing when the command is missing, /history is off, or the current
            // history file was never written.
            if ((command == null) || (string.IsNullOrEmpty(command.HistoryFolder) == true)
                || (File.Exists(command.HistoryCurrent) == false))
            {
                return;
            }
            try
            {
                // The file keeps its folder and only gains a "Partial_" prefix, for example
                // list.xlsx becomes Partial_list.xlsx in the same directory.
                string strPartialPath = Path.Combine(Path.GetDirectoryName(command.HistoryCurrent), "Partial_" + Path.GetFileName(command.HistoryCurrent));
                File.Move(command.HistoryCurrent, strPartialPath);
                Console.WriteLine(Messages.Message(10553) + strPartialPath);    // hist unusable -> partial
            }
            catch (Exception ex)
            {
                // A failed rename is only logged, so the caller's exit code stays as it was.
                FADLog.Error("MarkHistoryPartial", ex);
            }
        }

        /// <summary>output the authority status only (for batch/CI), ends with the result code : 0 => succeeded,
        /// 1 => exception, 3 => truncated, 4 => changed against the history (fad-28)</summary>
        internal static int ExecuteOutputAuthority(string[] args, bool licencePassed, string strProductVersion)
        {
            // /json is taken out first because the command-line analyzer in
            // ExecuteOutputAuthorityCore only ever sees the remaining arguments.
            string strJson = TakeOption(ref args, "/json");
            var stdout = Console.Out;
            if (strJson == "-")
            {
                // With "-", everything the run writes through Console.Out goes to stderr until the
                // finally block puts the saved writer back.
                Console.SetOut(Console.Error);    // the log goes to stderr not to corrupt the JSON on stdout
            }
            string strSaved;
            int iResult;
            try
            {
                iResult = ExecuteOutputAuthorityCore(args, licencePassed, strProductVersion, out strSaved);
            }
            finally
            {
                // Restoring the writer in finally keeps stdout right even when the core run
                // throws.
                if (strJson == "-")
                {
                    Console.SetOut(stdout);
                }
            }

            // The JSON is only written when a list file was saved and the run ended with 0, 3 or
            // 4; otherwise the core result is returned unchanged.
            if ((strJson == null) || (strSaved == null) || ((iResult != 0) && (iResult != 3) && (iResult != 4)))
            {
                return iResult;    // no list file was saved (invalid input, licence, exception)
            }

            // The JSON "file" shows the saved path without a \\?\ prefix, while strSaved itself is
            // kept for reading the file back.
            string strFile = JsonPath(strSaved);
            var workbook = s_lastWorkbook;
            // The workbook is taken once and the field cleared, so a later run on this thread
            // cannot report a stale workbook.
            s_lastWorkbook = null;
            // The lambda never sets ExitCode, so iJson is 0 on success and 1 only when WriteJson
            // caught an exception.
            int iJson = WriteJson(strJson, outcome =>
            {
                var authorityOutput = (workbook != null)
                    ? AuthorityOutput.FromWorkbook(workbook, strFile)
                    : AuthorityOutput.Load(strSaved);    // dir over a GUI-saved list re-reads the file (DD12-1)
                authorityOutput.FilePath = strFile;
                outcome.Count = authorityOutput.Entries.Count;
                // The truncated flag in the header follows the core result code 3.
                return DirJsonLines(authorityOutput, JsonVersion(), iResult == 3);
            });
            // A failed JSON write takes precedence over the run's own code 0, 3 or 4.
            if (iJson != 0)
            {
                return iJson;
            }
            return iResult;
        }

        /// <summary>remove one "/name value" pair whatever it's position in the command line (fad-28)</summary>
        internal static string TakeOption(ref string[] args, string strName)
        {
            // Each matching pair is removed, so when the option is given twice the last value
            // wins. The match ignores case, and a trailing name with no value stays in args.
            var remains = new System.Collections.Generic.List<string>();
            string strValue = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], strName, StringComparison.OrdinalIgnoreCase) && (i + 1) < args.Length)
                {
                    strValue = args[++i];
                }
                else
                {
                    remains.Add(args[i]);
                }
            }
            // Writing args back through ref lets the caller pass the shortened array on without
            // the pair.
            args = remains.ToArray();
            return strValue;
        }

        /// <summary>the /dir /v JSON (fad-30, one JSON object per line)</summary>
        internal static string DirJsonLines(AuthorityOutput output, string strVersion, bool IsTruncated)
        {
            // The output is JSON Lines: one header object, then one object per entry on its own
            // line, separated by '\n' with no trailing newline (WriteJson adds one for stdout).
            var build = new System.Text.StringBuilder();
            var header = new Lib.JsonText();
            // Every string property falls back to "" so the header never holds a JSON null.
            header.BeginObject()
                .Property("schema", "fad/1")
                .Property("command", "dir")
                .Property("fad", strVersion ?? "")
                .Property("file", output.FilePath ?? "")
                .Property("root", output.Root ?? "")
                .Property("outputDate", output.OutputDate ?? "")
                .Property("omitInherited", output.IsOmitInherited)
                .Property("count", (long)output.Entries.Count)
                .Property("truncated", IsTruncated)
                .EndObject();
            build.Append(header.ToString());

            foreach (var entry in output.Entries)
            {
                var json = new Lib.JsonText();
                json.BeginObject()
                    .Property("path", entry.FullPath ?? "")
                    .Property("isDirectory", entry.IsDirectory)
                    .Property("owner", entry.Owner ?? "")
                    .Property("inheritance", entry.InheritanceFlg ?? "")
                    .Property("information", entry.Information ?? "");
                // The authorities array is opened by name on the same builder and closed by
                // EndArray below, before the entry object ends.
                json.Name("authorities").BeginArray();
                foreach (var pair in entry.Authorities)
                {
                    // An account with no display name leaves strDisplayName null, which is written
                    // as "".
                    output.DisplayNames.TryGetValue(pair.Key, out var strDisplayName);    // DD16-1
                    json.BeginObject()
                        .Property("account", pair.Key)
                        .Property("displayName", strDisplayName ?? "")
                        .Property("permission", pair.Value ?? "")
                        .Property("grant", AuthorityText.GetGrant(pair.Value).ToString().ToLowerInvariant())
                        .Property("deny", AuthorityText.HasDeny(pair.Value))
                        .EndObject();
                }
                json.EndArray().EndObject();
                build.Append('\n').Append(json.ToString());
            }
            return build.ToString();
        }

        private static int ExecuteOutputAuthorityCore(string[] args, bool licencePassed, string strProductVersion, out string strSaved)
        {
            // strSaved stays null on every failure path, which ExecuteOutputAuthority reads as "no
            // list file was saved".
            strSaved = null;
            StartCommand.OutputAuthorityCommand command = null;
            bool Succeeded = false;
            bool IsTruncated = false;
            try
            {
                // Any other command type, or null, leaves command null and Succeeded false, so the
                // result is exit 1.
                var analyzedCommand = StartCommand.CommandLineAnalyzer.Anayze(args);
                command = analyzedCommand as StartCommand.OutputAuthorityCommand;
                if (command != null)
                {
                    IsTruncated = RunOutputAuthority(command, licencePassed, strProductVersion);
                    Succeeded = true;
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteOutputAuthority", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                // Failed and cancelled runs from RunOutputAuthority both arrive here as exceptions
                // and end as exit 1.
                Succeeded = false;
            }

            if (Succeeded == false)
            {
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
            // A truncated list is still saved and reported, but its history copy is marked partial
            // and no history comparison runs.
            if (IsTruncated)
            {
                Console.WriteLine(Messages.Message(10113));    // incomplete list file => 3
                MarkHistoryPartial(command);    // DD13-1
                strSaved = command.OutputFilePath;
                return 3;
            }
            Console.WriteLine(Messages.Message(1143));    // TASK was succeeded
            strSaved = command.OutputFilePath;
            // CompareWithHistory returns 0 unchanged unless the comparison finds differences (4),
            // truncation (3) or an exception (1).
            return CompareWithHistory(command, 0);    // DD13-1
        }

        private static bool RunOutputAuthority(StartCommand.OutputAuthorityCommand command, bool licencePassed, string strProductVersion)
        {
            // SettingsOf may throw for an out-of-range /level, and ExecuteOutputAuthorityCore
            // catches that as exit 1.
            var settings = SettingsOf(command.Gui);
            settings.LicencePassed = licencePassed;
            settings.ProductVersion = strProductVersion ?? "";
            // History handling is turned off in the settings; the command-line /history path is
            // handled separately by CompareWithHistory.
            settings.KeepHistory = false;
            settings.CommandLine = true;

            // LatestProgress keeps only the newest report, which both the console progress and the
            // host timer read.
            var latest = new LatestProgress();
            Core.AuthorityListResult result;
            StartCommand.CommandProgress progress = StartCommand.CommandProgress.IsEnabled
                ? StartCommand.CommandProgress.Start(elapsed => OutputStatusText(latest.Value, settings))
                : null;
            // The static handler is copied to a local so that the timer callback uses the handler
            // that was set when the run started.
            var hostProgress = HostProgress;
            // The timer first fires after one second and then every second. It skips ticks before
            // the first report and swallows exceptions from the host handler.
            System.Threading.Timer timer = (hostProgress == null) ? null : new System.Threading.Timer(state =>
            {
                var p = latest.Value;
                if (p != null)
                {
                    try
                    {
                        hostProgress(p);
                    }
                    catch (Exception)
                    {
                        // the host's progress handler must not stop the run
                    }
                }
            }, null, 1000, 1000);
            try
            {
                // The run is waited on synchronously, so this method returns only after the scan
                // has finished, failed or been cancelled.
                result = Core.AuthorityListRun.RunAsync(settings, latest, HostToken).GetAwaiter().GetResult();
            }
            finally
            {
                // The timer and the console progress are disposed before the summary line is
                // printed, so no progress tick overwrites it.
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (progress != null)
                {
                    progress.Dispose();
                }
            }

            // The summary is printed for every outcome, including failed and cancelled runs,
            // before the status is checked.
            Console.WriteLine(string.Format(Messages.Message(10369), result.Visited.ToString("#,0"), result.Rows.ToString("#,0")) + CountsText(settings, result.Omitted, result.Errors, result.Password));
            if (result.Message != null)
            {
                Console.WriteLine(result.Message);
            }
            if (result.Status == Core.AuthorityListStatus.Failed)
            {
                // The original error is kept as the inner exception so the log in
                // ExecuteOutputAuthorityCore shows its details.
                throw (result.Error != null) ? new Exception(result.Error.Message, result.Error) : new Exception(Messages.Message(1144));
            }
            // Any status other than Completed and Failed, such as a cancellation through
            // HostToken, is raised as OperationCanceledException.
            if (result.Status != Core.AuthorityListStatus.Completed)
            {
                throw new OperationCanceledException(result.Message ?? Messages.Message(1144));
            }

            // SaveOutput can switch the extension to TSV, so the command keeps the path that was
            // actually written for the JSON and the event log.
            command.OutputFilePath = SaveOutput(result, command.OutputFilePath, command.OutputFileFormat);
            // The field is ThreadStatic, so a JSON request can only pick up the workbook of a run
            // on the same thread.
            s_lastWorkbook = result.Workbook;    // the /v JSON of a dir right after is rebuilt from the scanned workbook (DD12-1)

            string strEventText = Messages.Message(1203) + Path.GetDirectoryName(command.OutputFilePath);
            strEventText += "\r\n" + Messages.Message(1204) + FADLog.FileNameForLog(command.OutputFilePath);
            // Event 710 records the output folder and the file name of the saved list.
            FADEventLog.WriteEventLog(710, strEventText, "");
            return result.IsTruncated;
        }

        /// <summary>the GUI/TSV keys of the authority list command, clamped the way the page does (DD11-2..4)</summary>
        internal static Core.AuthorityListSettings SettingsOf(StartCommand.GuiSettingCommand gui)
        {
            // An out-of-range level throws instead of being clamped, unlike KeepLevel below.
            if ((gui.NumericUpDownOutputTreeLevel < 0) || (gui.NumericUpDownOutputTreeLevel > 9999))
            {
                throw new ArgumentOutOfRangeException("/level", gui.NumericUpDownOutputTreeLevel, null);
            }
            return new Core.AuthorityListSettings
            {
                TargetPath = gui.TargetDirectoryPath,
                TreeLevel = (int)gui.NumericUpDownOutputTreeLevel,
                OutputFile = gui.CheckBoxOutputFile,
                OutputTree = gui.CheckBoxOutputTree,
                OutputTimeStamp = gui.CheckBoxOutputTimeStamp,
                OutputSize = gui.CheckBoxOutputSize && gui.CheckBoxOutputFile,
                OutputAuthority = gui.CheckBoxOutputAutholity,
                ShareFolder = gui.CheckBoxOutputShareFolder,
                AuthoritySort = gui.CheckBoxOutputAutholitySort,
                UserMatrix = gui.CheckBoxOutputUserMatrix,
                ReverseLookup = gui.CheckBoxOutputReverseLookup,
                ReverseLookupInherited = gui.CheckBoxOutputReverseLookupInherited,
                OutputInherited = (gui.CheckBoxOutputOmitInherited == false),  // gui holds the "omit" form, the setting is "output"
                KeepLevel = (int)Math.Max(1, Math.Min(41, gui.NumericUpDownOutputKeepLevel)),
                CheckPassword = gui.CheckBoxOutputPassword,
                ExplorerOrder = gui.CheckBoxOutputExplorerOrder,
                IncludeHidden = gui.CheckBoxOutputHidden,
                ExplorerSheet = gui.CheckBoxOutputExplorerSheet,
                ExplorerNames = gui.CheckBoxOutputExplorerNames,
            };
        }

        /// <summary>save the worker output under the path it asked for.
        /// xlsx outputs over the Excel rows limit are saved as TSV and the returned path is the one that was written (fad-24 P3)<br />
        /// the writes go under result.SheetLock</summary>
        private static string SaveOutput(Core.AuthorityListResult result, string path, FileFormat fileFormat)
        {
            // The timestamp is taken before the lock, so the time logged below includes any wait
            // for SheetLock.
            long lSaveStart = OutputTiming.Start();     // ODD5-1: measure the save under the same OutputTiming key as the GUI (DD12-5)
            lock (result.SheetLock)
            {
                // The target folder is created first, so a /file path into a new folder does not
                // fail on the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if ((fileFormat == FileFormat.UnicodeText) || (fileFormat == FileFormat.TabSeparated))
                {
                    // The boolean tells XTextWriter that the Unicode text format was asked for;
                    // TabSeparated passes false.
                    Xlsx.XTextWriter.Write(result.Workbook, path, (fileFormat == FileFormat.UnicodeText));
                }
                else if (result.Workbook.IsOverExcelLimit)
                {
                    // An xlsx that is over the Excel row limit is written as TSV instead, with
                    // only the extension changed, and the new path is returned to the caller.
                    path = Path.ChangeExtension(path, FileFormatExtension.Of(FileFormat.TabSeparated));
                    Xlsx.XTextWriter.Write(result.Workbook, path, false);
                    // fileFormat is updated so that the timing line below names the format that
                    // was actually written.
                    fileFormat = FileFormat.TabSeparated;
                    Console.WriteLine(Messages.Message(10363) + path);
                    FADLog.Summary(Messages.Message(10363) + path);
                }
                else
                {
                    Xlsx.XlsxWriter.Write(result.Workbook, path);
                }
            }
            // The elapsed ticks are turned into milliseconds; for example 30,000,000 ticks at a
            // frequency of 10,000,000 gives 3000ms.
            FADLog.Summary("OutputTiming: save=" + ((System.Diagnostics.Stopwatch.GetTimestamp() - lSaveStart) * 1000 / System.Diagnostics.Stopwatch.Frequency).ToString() + "ms  " + fileFormat.ToString() + "  " + result.Workbook.Stats());
            return path;
        }

        internal static string OutputStatusText(Core.AuthorityListProgress p, Core.AuthorityListSettings settings)
        {
            if (p == null)
            {
                return "";
            }
            // Elapsed is shown as whole minutes and two-digit seconds, so 125 seconds prints as
            // "2:05".
            string strElapsed = ((int)p.Elapsed.TotalMinutes).ToString() + ":" + p.Elapsed.Seconds.ToString("00");
            // A negative Total means the entries have not been counted yet, so only the visited
            // count is shown, with no percentage or remaining time.
            if (p.Total < 0)        // entry count not looked yet => "scan .../..."
            {
                return string.Format(Messages.Message(10315), strElapsed, p.Visited.ToString("#,0")) + CountsText(settings, p.Omitted, p.Errors, p.Password);
            }
            // Visited can pass Total when files are added during the scan; taking the larger value
            // keeps the percentage at or below 100.
            long lTotal = Math.Max(p.Total, p.Visited);
            string strText = string.Format(Messages.Message(10314), strElapsed, p.Visited.ToString("#,0"), lTotal.ToString("#,0"));
            // The percentage is integer division, for example 250 visited of 1000 gives 25.
            // Math.Max guards against a zero total.
            strText += string.Format(Messages.Message(10611), (p.Visited * 100 / Math.Max(1L, lTotal)).ToString());
            // The remaining time is only estimated after 20 entries and 3 seconds, so that early
            // rates do not give wild estimates.
            if ((p.Visited >= 20) && (p.Elapsed.TotalSeconds >= 3))
            {
                // The remaining time scales the elapsed time by the entries left per entry
                // visited; for example 10 s, 250 visited and 1000 in total gives 10 × 750 / 250 =
                // 30 s.
                strText += Core.RunTexts.Remaining(p.Elapsed.TotalSeconds * (lTotal - p.Visited) / p.Visited);
            }
            return strText + CountsText(settings, p.Omitted, p.Errors, p.Password);
        }

        private static string CountsText(Core.AuthorityListSettings settings, long nOmitted, long nErrors, long nPassword)
        {
            string strText = "";
            // The omitted count only means something when authorities are output with inherited
            // ones left out.
            if (settings.OutputAuthority && (settings.OutputInherited == false))
            {
                strText += string.Format(Messages.Message(10367), nOmitted.ToString("#,0"));
            }
            if (nErrors > 0)
            {
                strText += string.Format(Messages.Message(10368), nErrors.ToString("#,0"));
            }
            if (settings.CheckPassword)
            {
                strText += string.Format(Messages.Message(10451), nPassword.ToString("#,0"));
            }
            return strText;
        }

        /// <summary>/o /history : compare the saved list with the newest older one (DD8-1).<br />
        /// truncated => 3, different => 4</summary>
        internal static int CompareWithHistory(StartCommand.OutputAuthorityCommand command, int iRC)
        {
            // The incoming iRC is passed through unchanged whenever no comparison takes place.
            if ((command == null) || (string.IsNullOrEmpty(command.HistoryFolder) == true))
            {
                return iRC;    // /history is off
            }
            if (command.HistoryPrevious == null)
            {
                Console.WriteLine(Messages.Message(10529) + command.HistoryCurrent);    // no older one to compare
                return iRC;
            }

            string strAuditPath;
            try
            {
                // The audit report is written next to the current history file, not to the current
                // directory.
                strAuditPath = Path.Combine(Path.GetDirectoryName(command.HistoryCurrent),
                    "AuditReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
                Console.WriteLine(Messages.Message(10530) + command.HistoryPrevious);
                AuditDiff.Result auditDiff;
                using (StartReadingProgress())    // report the rows read while the diff runs (DD13-4)
                {
                    // The history comparison always leaves inherited authorities out of the diff.
                    auditDiff = AuditDiff.Create(command.HistoryPrevious, command.HistoryCurrent, strAuditPath, false);
                }
                Console.WriteLine(Messages.Message(10166) + auditDiff.Total.ToString() + " : " + strAuditPath);
                if (auditDiff.Warning != "")
                {
                    Console.WriteLine(auditDiff.Warning);
                }
                if (auditDiff.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                // With no differences the caller's code is kept, so a 0 from the run stays 0.
                return (auditDiff.Total == 0) ? iRC : 4;
            }
            catch (Exception ex)
            {
                FADLog.Error("CompareWithHistory", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>files in current-user-only folders (fad-19, FileSearchPlan1.md DD2-8)<br />
        /// result : 0 => no hit, 2 => invalid input, 3 => no hit but truncated, 4 => there are hits</summary>
        internal static int ExecuteRiskCheck(string[] args)
        {
            // The output file is checked before the options are parsed, unlike the other commands,
            // so a missing file gives exit 2 even when an option is invalid.
            if ((args.Length < 2) || (File.Exists(args[1]) == false))
            {
                Console.WriteLine(Messages.Message(10550));    // risk check : output file should be entered
                return 2;
            }

            string strOutput = args[1];
            string strRiskPath = Path.Combine(Directory.GetCurrentDirectory(),
                "RiskCheck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            bool IsAll = false;
            string strJson = null;
            for (int iCount = 2; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strRiskPath = args[++iCount];
                }
                else if (strName == "/all" && (iCount + 1 < args.Length))
                {
                    // Any value other than "true" turns IsAll off.
                    IsAll = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/json" && (iCount + 1 < args.Length))
                {
                    strJson = args[++iCount];
                }
                else
                {
                    Console.WriteLine(Messages.Message(1142) + args[iCount]);    // invalid option
                    return 2;
                }
            }

            if (strJson != null)
            {
                return WriteJson(strJson, outcome =>
                {
                    string strVersion = JsonVersion();
                    var riskCheckResult = new RiskCheck.Result();
                    // The result object is filled by CreateJson, and its row count becomes the
                    // JSON count and the exit code.
                    var risk = RiskCheck.CreateJson(Path.GetFullPath(strOutput), IsAll, strVersion, riskCheckResult);
                    outcome.Count = riskCheckResult.Rows;
                    outcome.ExitCode = (riskCheckResult.Rows > 0) ? 4 : 0;
                    return risk;
                });
            }

            try
            {
                strRiskPath = Path.GetFullPath(strRiskPath);    // Excel writes with a \\?\ path otherwise (DD10-3)
                RiskCheck.Result riskCheck;
                using (StartReadingProgress())    // report the rows read while the check runs (DD13-4)
                {
                    riskCheck = RiskCheck.Create(Path.GetFullPath(strOutput), strRiskPath, IsAll);
                }
                // With no rows a fixed message is printed instead of the summary text.
                Console.WriteLine(Messages.Message(10531) + " : " + ((riskCheck.Rows == 0) ? Messages.Message(10546) : RiskCheck.SummaryText(riskCheck, null)) + " : " + strRiskPath);
                if (riskCheck.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                return (riskCheck.Rows == 0) ? 0 : 4;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteRiskCheck", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>hash the files of a folder into a workbook, optionally against a /previous one (fad-21)</summary>
        internal static int ExecuteFileHash(string[] args)
        {
            // The target folder is positional; /previous, /quick and /file follow as pairs. This
            // command has no /json option.
            if (args.Length < 2)
            {
                Console.WriteLine(Messages.Message(10527));    // hash : a target folder should be entered
                return 2;
            }

            string strFolder = args[1];
            string strPrevious = null;
            bool IsQuick = false;
            string strHashPath = Path.Combine(Directory.GetCurrentDirectory(),
                "FileHash_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            for (int iCount = 2; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/previous" && (iCount + 1 < args.Length))
                {
                    strPrevious = args[++iCount];
                }
                else if (strName == "/quick" && (iCount + 1 < args.Length))
                {
                    IsQuick = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strHashPath = args[++iCount];
                }
                else
                {
                    Console.WriteLine(Messages.Message(1142) + args[iCount]);    // invalid option
                    return 2;
                }
            }
            // The folder must exist, and /previous must exist when it is given.
            if ((Directory.Exists(strFolder) == false) || ((strPrevious != null) && (File.Exists(strPrevious) == false)))
            {
                Console.WriteLine(Messages.Message(10527));
                return 2;
            }

            try
            {
                // scanning stays null until RunCommand hands over its scan through the callback,
                // and the progress lambda reads it on every tick.
                Core.FileHashScan scanning = null;
                // Until the scan object exists, progress shows the rows read from the input
                // workbooks since this baseline.
                long lRowsStart = Xlsx.XlsxReader.RowsRead;
                string text;    // summary built by FileHashScan.RunCommand and written to stdout
                int iErrors;
                int iRC;
                using (StartCommand.CommandProgress.Start(elapsed => string.Format(Messages.Message(10612),
                    StartCommand.CommandProgress.ElapsedText(elapsed),
                    (scanning != null) ? scanning.ProgressText(null)
                        : string.Format(Messages.Message(10613), (Xlsx.XlsxReader.RowsRead - lRowsStart).ToString("#,0")))))
                {
                    iRC = Core.FileHashScan.RunCommand(strFolder, strPrevious, IsQuick, Path.GetFullPath(strHashPath), scan => scanning = scan, out text, out iErrors);
                }
                Console.WriteLine(text);
                Console.WriteLine(Messages.Message(10394) + Path.GetFullPath(strHashPath));    // xlsx written
                // Changes found outrank errors: iRC > 0 gives 4, else any error gives 5, else 0.
                return (iRC > 0) ? 4 : (iErrors > 0) ? 5 : 0;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteFileHash", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>files a user can access through authority groups (fad-25 DD5-2)<br />
        /// result : 0 => rows written (data or not), 2 => invalid input, 3 => truncated</summary>
        internal static int ExecuteEffectiveAccess(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine(Messages.Message(10194));    // effective access : a user and an output file should be entered
                return 2;
            }

            string strAccount = args[1];
            string strOutput = args[2];
            // The default name includes the account with backslashes replaced, so "DOMAIN\name"
            // becomes "DOMAIN_name" and stays a single file name.
            string strTargetPath = Path.Combine(Directory.GetCurrentDirectory(),
                "EffectiveAccess_" + strAccount.Replace('\\', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            bool IsInherited = false;
            string strJson = null;
            for (int iCount = 3; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strTargetPath = args[++iCount];
                }
                else if (strName == "/accessinherited" && (iCount + 1 < args.Length))
                {
                    IsInherited = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/json" && (iCount + 1 < args.Length))
                {
                    strJson = args[++iCount];
                }
                else
                {
                    Console.WriteLine(Messages.Message(1142) + args[iCount]);    // invalid option
                    return 2;
                }
            }

            if (File.Exists(strOutput) == false)
            {
                Console.WriteLine(Messages.Message(10194));
                return 2;
            }

            // The JSON lambda sets no ExitCode, so the JSON path returns 0 unless WriteJson
            // catches an exception.
            if (strJson != null)
            {
                return WriteJson(strJson, outcome =>
                {
                    string strVersion = JsonVersion();
                    var effectiveAccessResult = new EffectiveAccess.Result();
                    var access = EffectiveAccess.CreateJson(strAccount, Path.GetFullPath(strOutput), IsInherited, strVersion, effectiveAccessResult);
                    outcome.Count = effectiveAccessResult.Rows;
                    outcome.Warning = effectiveAccessResult.Warning;
                    return access;
                });
            }

            try
            {
                strTargetPath = Path.GetFullPath(strTargetPath);    // Excel writes with a \\?\ path otherwise (DD10-3)
                EffectiveAccess.Result access;
                using (StartReadingProgress())    // report the rows read while the scan runs (DD13-4)
                {
                    access = EffectiveAccess.Create(strAccount, Path.GetFullPath(strOutput), strTargetPath, IsInherited);
                }
                Console.WriteLine(Messages.Message(10193) + access.Rows.ToString() + " : " + strTargetPath);
                if (access.Warning != "")
                {
                    Console.WriteLine(access.Warning);
                }
                if (access.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                // Rows found do not lead to exit 4 here; success is 0 whether or not any rows were
                // written.
                return 0;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteEffectiveAccess", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>the version reported as "fad" in the JSON : the informational version of the entry assembly
        /// without its source revision suffix (the assembly version when there is none)</summary>
        internal static string JsonVersion()
        {
            // When there is no entry assembly, for example when called from unmanaged code or a
            // test host, the assembly of CommandRunner is used instead.
            var entry = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(CommandRunner).Assembly;
            var informational = (System.Reflection.AssemblyInformationalVersionAttribute)
                Attribute.GetCustomAttribute(entry, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            string info = (informational != null) ? informational.InformationalVersion
                : entry.GetName().Version.ToString();
            // Only the text before the first '+' is kept, so "1.2.3+abc" becomes "1.2.3"; the
            // check iPlus > 0 keeps a string that starts with '+' whole.
            int iPlus = info.IndexOf('+');    // source revision suffix
            return (iPlus > 0) ? info.Substring(0, iPlus) : info;
        }

        /// <summary>the JSON "file" is the path the user gave — a \\?\ long path is cut to the plain path</summary>
        internal static string JsonPath(string strPath)
        {
            // The UNC form is replaced first; the other order would turn "\\?\UNC\srv\s" into
            // "UNC\srv\s". Null becomes "".
            return (strPath ?? "").Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "");
        }

        /// <summary>a JSON reader in a macro may guess the encoding of stdout wrong, so stdout is written ASCII-only,
        /// non-ASCII as \u escapes — the encoding is unambiguous for every reader.</summary>
        internal static string AsciiJson(string strText)
        {
            var build = new System.Text.StringBuilder(strText.Length);
            foreach (char ch in strText)
            {
                if (ch < 128)
                    build.Append(ch);
                else
                    build.Append("\\u").Append(((int)ch).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
            }
            return build.ToString();
        }

        /// <summary>/json : write the JSON as UTF-8 (no BOM) to the file and print its count and path.
        /// "-" writes the ASCII-only JSON to stdout with no file and no log line (fad-21/JSON①)</summary>
        internal static int WriteJson(string strJson, Func<JsonOutcome, string> make)
        {
            // "-" selects stdout; any other value is a file path.
            bool IsStdout = (strJson == "-");
            try
            {
                var outcome = new JsonOutcome();
                string strText;
                // Reading progress only runs for file output, which keeps stdout free for the JSON
                // when "-" is used.
                if (IsStdout == false)
                {
                    using (StartReadingProgress())
                    {
                        strText = make(outcome);
                    }
                }
                else
                {
                    strText = make(outcome);
                }

                // false means no BOM, so the first byte of the file or stream is the JSON itself.
                var output = new System.Text.UTF8Encoding(false);
                if (IsStdout)
                {
                    strText = AsciiJson(strText);    // see AsciiJson
                    // Writing to the raw stream bypasses Console.Out, which ExecuteOutputAuthority
                    // may have redirected to stderr, and the console's own encoding.
                    using (var stdout = Console.OpenStandardOutput())
                    {
                        // write to the underlying stream directly
                        byte[] bytes = output.GetBytes(strText + "\n");
                        stdout.Write(bytes, 0, bytes.Length);
                    }
                }
                else
                {
                    string strFullPath = Path.GetFullPath(strJson);
                    File.WriteAllText(strFullPath, strText, output);
                    // The printed count is whatever the make lambda stored in outcome.Count.
                    Console.WriteLine("JSON" + " : " + outcome.Count.ToString() + " : " + strFullPath);
                    if (outcome.Warning != "")
                    {
                        Console.WriteLine(outcome.Warning);
                    }
                }
                // The exit code is whatever the lambda set, 0 when it set none.
                return outcome.ExitCode;
            }
            catch (Exception ex)
            {
                FADLog.Error("WriteJson", ex);
                // Errors go to stderr so that a "-" consumer reading stdout never gets partial
                // text mixed with JSON.
                Console.Error.WriteLine(Lib.ExceptionText.Of(ex));
                Console.Error.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>
        /// Filled by the make lambda of WriteJson so that the JSON text and its summary come back
        /// together.
        /// </summary>
        internal sealed class JsonOutcome
        {
            public int Count;
            public int ExitCode;
            /// <summary>
            /// It starts as "" because callers test Warning != "" and never test for null.
            /// </summary>
            public string Warning = "";
        }
    }
}
