using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// The operation log log\FAD_yyyyMMdd.log beside the executable: one tab-separated line per
    /// entry in the columns of message 10285 (time, level, thread, location, message, exception,
    /// exception message, stack trace). Errors and summaries are always written, details only with
    /// the detailed log on; nothing is written with logging off (Settings > Log). Files older than
    /// KEEP_DAYS are deleted at start. Writing never throws.
    /// </summary>
    internal static class FADLog
    {
        public const int KEEP_DAYS = 60;

        private static readonly object s_lock = new object();
        private static bool s_IsErrorEventLogSet;

        /// <summary>The detailed-log switch; the program sets it from the DEBUG setting at start.</summary>
        public static bool DetailFlag;

        /// <summary>Whether details are logged too. Setting it also sets the DEBUG setting, which is saved with the config.</summary>
        public static bool IsDetail
        {
            get { return DetailFlag; }
            set
            {
                DetailFlag = value;
                if (FADConfig.fadConval != null)
                {
                    FADConfig.fadConval.DEBUG = value;
                }
            }
        }

        /// <summary>The LogEnabled setting; on when no config is loaded.</summary>
        public static bool IsEnabled
        {
            get { return FADConfig.fadConval == null || FADConfig.fadConval.LogEnabled; }
        }

        /// <summary>The LogMask setting: names in log\ are written as codes (FADLogMasking).</summary>
        public static bool IsMask
        {
            get { return FADConfig.fadConval != null && FADConfig.fadConval.LogMask; }
        }

        public static string LogFolder
        {
            get { return Path.Combine(AppFolder.ExeFolder, "log"); }
        }

        /// <summary>The table of masking codes. It is kept outside the log folder, so sending the logs does not send it.</summary>
        public static string MapFile
        {
            get { return Path.Combine(AppFolder.ExeFolder, "FADLogMask.tsv"); }
        }

        /// <summary>Deletes operation logs older than KEEP_DAYS.</summary>
        public static void Init()
        {
            try
            {
                if (Directory.Exists(LogFolder))
                {
                    DateTime dtLimit = DateTime.Now.AddDays(-KEEP_DAYS);
                    foreach (string strFile in Directory.GetFiles(LogFolder, "FAD_*.log"))
                    {
                        if (File.GetLastWriteTime(strFile) < dtLimit)
                        {
                            File.Delete(strFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error("FADLog.Init", ex);
            }
        }

        /// <summary>From now on an unhandled exception is logged and written as an error event (FADEventLog).</summary>
        public static void SetErrorEventLog()
        {
            lock (s_lock)
            {
                if (s_IsErrorEventLogSet)
                {
                    return;
                }
                s_IsErrorEventLogSet = true;
            }
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Exception ex = e.ExceptionObject as Exception;
                Error("UnhandledException", ex);
                FADEventLog.WriteEventLog(FADEventLog.EVENT_INTERNAL_ERROR, ex != null ? ex.GetType().Name + ": " + ex.Message : "", "");
            };
        }

        /// <summary>The first line of a run: version, process and the command line (null for the window).</summary>
        public static void WriteStart(string strCommandLine)
        {
            Summary("Start: FAD " + FADLogMasking.ProductVersion()
                + "  PID " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString()
                + "  CLR " + Environment.Version.ToString()
                + (strCommandLine != null ? "  Command line: " + strCommandLine : ""));
        }

        public static void Error(string strMessage, Exception ex, [CallerMemberName] string strMember = "", [CallerFilePath] string strFile = "", [CallerLineNumber] int nLine = 0)
        {
            Write("Error", Location(strFile, nLine, strMember), strMessage, ex);
        }

        /// <summary>An error with the place given by the caller.</summary>
        public static void ReadError(string strMessage, Exception ex, int nLine, string strMethod, string strSourceFile)
        {
            Write("Error", Location(strSourceFile, nLine, strMethod), strMessage, ex);
        }

        public static void Summary(string strMessage, [CallerMemberName] string strMember = "", [CallerFilePath] string strFile = "", [CallerLineNumber] int nLine = 0)
        {
            Write("Summary", Location(strFile, nLine, strMember), strMessage, null);
        }

        /// <summary>A detail: written only with the detailed log on.</summary>
        public static void Info(string strMessage, [CallerMemberName] string strMember = "", [CallerFilePath] string strFile = "", [CallerLineNumber] int nLine = 0)
        {
            if (IsDetail)
            {
                Write("Info", Location(strFile, nLine, strMember), strMessage, null);
            }
        }

        /// <summary>The file name of a path, as event texts name a saved file.</summary>
        public static string FileNameForLog(string strPath)
        {
            return Path.GetFileName(strPath ?? "");
        }

        /// <summary>
        /// Zips, for support, the environment text and the logs of the last nDays days (operation
        /// logs and change history). With IsMask the names in them are replaced by codes, and
        /// strCreated receives the table of codes, which must not be sent; otherwise it is "".
        /// </summary>
        public static void CreateSupportZip(string strZip, bool IsMask, int nDays, string strEnvironment, out string strCreated)
        {
            strCreated = IsMask ? MapFile : "";
            List<string> files = new List<string>();
            if (Directory.Exists(LogFolder))
            {
                DateTime dtFrom = DateTime.Now.Date.AddDays(-nDays);
                files.AddRange(Directory.GetFiles(LogFolder, "FAD_*.log"));
                files.AddRange(Directory.GetFiles(LogFolder, "FADEventlog_*.tsv"));
                files.RemoveAll(f => File.GetLastWriteTime(f) < dtFrom);
            }

            using (FileStream stream = new FileStream(strZip, FileMode.Create, FileAccess.Write))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                AddText(zip, "environment.txt", strEnvironment ?? "", IsMask);
                foreach (string strFile in files)
                {
                    string strText;
                    lock (s_lock)
                    {
                        using (FileStream log = new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (StreamReader reader = new StreamReader(log, Encoding.UTF8, true))
                        {
                            strText = reader.ReadToEnd();
                        }
                    }
                    AddText(zip, Path.GetFileName(strFile), strText, IsMask);
                }
            }
        }

        private static void AddText(ZipArchive zip, string strName, string strText, bool IsMask)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(strName).Open(), new UTF8Encoding(true)))
            {
                writer.Write(IsMask ? FADLogMasking.Mask(strText) : strText);
            }
        }

        private static string Location(string strFile, int nLine, string strMethod)
        {
            // The caller's path may be a Windows path written on another machine.
            string strName = (strFile ?? "").Substring((strFile ?? "").LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            return strName + ":" + nLine.ToString() + " " + strMethod;
        }

        private static void Write(string strLevel, string strLocation, string strMessage, Exception ex)
        {
            if (!IsEnabled)
            {
                return;
            }
            try
            {
                string strExceptionMessage = "";
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    strExceptionMessage += (inner == ex ? "" : " <- " + inner.GetType().Name + ": ") + inner.Message;
                }
                string strLine = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + strLevel
                    + "\t" + Thread.CurrentThread.ManagedThreadId.ToString() + "\t" + strLocation
                    + "\t" + Field(strMessage) + "\t" + (ex != null ? ex.GetType().FullName : "")
                    + "\t" + Field(strExceptionMessage) + "\t" + Field(ex != null ? ex.StackTrace : "");
                if (IsMask)
                {
                    strLine = FADLogMasking.Mask(strLine);
                }

                lock (s_lock)
                {
                    Directory.CreateDirectory(LogFolder);
                    string strFile = Path.Combine(LogFolder, "FAD_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    bool IsNew = !File.Exists(strFile);
                    using (StreamWriter writer = new StreamWriter(strFile, true, new UTF8Encoding(true)))
                    {
                        if (IsNew && Messages.IsInitialized)
                        {
                            writer.WriteLine(Messages.Message(10285));
                        }
                        writer.WriteLine(strLine);
                    }
                }
            }
            catch (Exception)
            {
                // The log must never break the operation it records.
            }
        }

        /// <summary>One field on one line: tabs become spaces, line breaks " / ".</summary>
        internal static string Field(string strText)
        {
            return (strText ?? "").Replace("\t", " ").Replace("\r\n", " / ").Replace("\n", " / ").Replace("\r", " / ");
        }
    }
}
