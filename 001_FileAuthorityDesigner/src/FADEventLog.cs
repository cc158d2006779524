using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// The change history: each event goes to the Windows Application log (source FAD, when
    /// registered and the setting is on) and to log\FADEventlog_yyyyMM.tsv (when that setting is
    /// on), which History.ChangeHistory reads back. Nothing is written with logging off.
    /// A line of the file holds tab-separated: time (yyyy/MM/dd HH:mm:ss), user, event id, type,
    /// operation, operating machine (label 1216), target machine (label 1217, empty without a
    /// path), process id (label 1219), then one column per line of the event text.
    /// </summary>
    internal static class FADEventLog
    {
        public enum EventID
        {
            /// <summary>One applied item of a batch.</summary>
            Information = 300
        }

        public const int EVENT_INTERNAL_ERROR = 900;

        private const int EVENTLOG_ERROR_TYPE = 1;
        private const int EVENTLOG_WARNING_TYPE = 2;
        private const int EVENTLOG_INFORMATION_TYPE = 4;

        private static readonly object s_lock = new object();

        /// <summary>Event id to { type, id, message id of the operation }.</summary>
        public static Dictionary<int, int[]> dicEventLogData = new Dictionary<int, int[]>();

        /// <summary>Registers the events of the program. Ids already present are kept.</summary>
        public static void FADEventLog_init()
        {
            lock (s_lock)
            {
                int[,] events = new int[,]
                {
                    { 110, EVENTLOG_INFORMATION_TYPE, 1163 }, { 111, EVENTLOG_ERROR_TYPE, 1164 },
                    { 120, EVENTLOG_INFORMATION_TYPE, 1165 }, { 130, EVENTLOG_INFORMATION_TYPE, 1167 },
                    { 140, EVENTLOG_INFORMATION_TYPE, 1168 }, { 141, EVENTLOG_ERROR_TYPE, 1169 },
                    { 210, EVENTLOG_INFORMATION_TYPE, 1184 }, { 220, EVENTLOG_INFORMATION_TYPE, 1185 },
                    { 230, EVENTLOG_INFORMATION_TYPE, 1186 }, { 240, EVENTLOG_INFORMATION_TYPE, 1187 },
                    { 250, EVENTLOG_INFORMATION_TYPE, 1188 }, { 260, EVENTLOG_INFORMATION_TYPE, 1191 },
                    { 270, EVENTLOG_INFORMATION_TYPE, 1192 }, { 280, EVENTLOG_INFORMATION_TYPE, 1193 },
                    { (int)EventID.Information, EVENTLOG_INFORMATION_TYPE, 1194 },
                    { 310, EVENTLOG_INFORMATION_TYPE, 1189 }, { 320, EVENTLOG_INFORMATION_TYPE, 1190 },
                    { 321, EVENTLOG_ERROR_TYPE, 1164 }, { 330, EVENTLOG_ERROR_TYPE, 1164 },
                    { 510, EVENTLOG_INFORMATION_TYPE, 1170 }, { 520, EVENTLOG_INFORMATION_TYPE, 1171 },
                    { 710, EVENTLOG_INFORMATION_TYPE, 1172 }, { 720, EVENTLOG_INFORMATION_TYPE, 1173 },
                    { 730, EVENTLOG_INFORMATION_TYPE, 1174 }, { 740, EVENTLOG_INFORMATION_TYPE, 1175 },
                    { 750, EVENTLOG_INFORMATION_TYPE, 1176 }, { 760, EVENTLOG_INFORMATION_TYPE, 1177 },
                    { EVENT_INTERNAL_ERROR, EVENTLOG_ERROR_TYPE, 1178 }
                };
                for (int i = 0; i < events.GetLength(0); i++)
                {
                    if (!dicEventLogData.ContainsKey(events[i, 0]))
                    {
                        dicEventLogData.Add(events[i, 0], new int[] { events[i, 1], events[i, 0], events[i, 2] });
                    }
                }
            }
        }

        public static void WriteEventLog(EventID id, string strText)
        {
            WriteEventLog((int)id, strText, "");
        }

        /// <summary>Writes one event; strPath, when given, names the target and its machine.</summary>
        public static void WriteEventLog(int id, string strText = "", string strPath = "")
        {
            if (!FADLog.IsEnabled)
            {
                return;
            }

            int[] data;
            lock (s_lock)
            {
                if (!dicEventLogData.ContainsKey(EVENT_INTERNAL_ERROR))
                {
                    FADEventLog_init();
                }
                if (!dicEventLogData.TryGetValue(id, out data))
                {
                    data = new int[] { EVENTLOG_INFORMATION_TYPE, id, 0 };
                }
            }

            List<string> columns = new List<string>();
            columns.Add(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
            columns.Add(Environment.UserDomainName + "\\" + Environment.UserName);
            columns.Add(id.ToString());
            columns.Add(((EventLogEntryType)data[0]).ToString());
            columns.Add(Message(data[2]));
            columns.Add(Message(1216) + Environment.MachineName);
            // The target machine is the server of a UNC path, otherwise this PC.
            columns.Add(string.IsNullOrEmpty(strPath) ? "" : Message(1217) + (ServerSidNames.ServerOf(strPath) ?? Environment.MachineName) + " (" + strPath + ")");
            columns.Add(Message(1219) + Process.GetCurrentProcess().Id.ToString());
            foreach (string strLine in (strText ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (strLine.Length > 0)
                {
                    columns.Add(strLine.Replace('\t', ' '));
                }
            }

            if (FADConfig.fadConval == null || FADConfig.fadConval.Evnetlog)
            {
                WriteWindowsEvent(id, (EventLogEntryType)data[0], string.Join("\r\n", columns.GetRange(4, columns.Count - 4).FindAll(s => s.Length > 0).ToArray()));
            }
            if (FADConfig.fadConval == null || FADConfig.fadConval.EvnetlogText)
            {
                WriteText(string.Join("\t", columns.ToArray()));
            }
        }

        private static string Message(int nMessage)
        {
            try
            {
                return nMessage != 0 && Messages.IsInitialized ? Messages.Message(nMessage) : "";
            }
            catch (KeyNotFoundException)
            {
                return "";
            }
        }

        private static void WriteWindowsEvent(int id, EventLogEntryType type, string strBody)
        {
            try
            {
                // Only a registered source: writing to an unregistered one would register it
                // without FAD's message DLL.
                string strCurrent;
                if (EventSourceRegistration.ReadCurrent(out strCurrent))
                {
                    EventLog.WriteEntry(EventSourceRegistration.SourceName, strBody, type, id, 1);
                }
            }
            catch (Exception ex)
            {
                FADLog.Error("FADEventLog.WriteWindowsEvent " + id.ToString(), ex);
            }
        }

        private static void WriteText(string strLine)
        {
            try
            {
                if (FADLog.IsMask)
                {
                    strLine = FADLogMasking.Mask(strLine);
                }
                lock (s_lock)
                {
                    Directory.CreateDirectory(FADLog.LogFolder);
                    string strFile = Path.Combine(FADLog.LogFolder, "FADEventlog_" + DateTime.Now.ToString("yyyyMM") + ".tsv");
                    using (StreamWriter writer = new StreamWriter(strFile, true, new UTF8Encoding(true)))
                    {
                        writer.WriteLine(strLine);
                    }
                }
            }
            catch (Exception ex)
            {
                FADLog.Error(Message(1218), ex);
            }
        }
    }
}
