using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// Replaces the names in log text (folders and files, servers, accounts, this PC, user and
    /// domain) with codes such as D0001. The table of codes (FADLog.MapFile) stays on this PC and
    /// gives every name the same code each time.
    /// </summary>
    internal static class FADLogMasking
    {
        private static readonly object s_lock = new object();
        /// <summary>Original name (case-insensitive) to code; null until the table is read.</summary>
        private static Dictionary<string, string> s_codes;
        private static Regex s_names;

        // Account prefixes that name no one, left as they are.
        private static readonly HashSet<string> s_wellKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BUILTIN", "AUTHORITY", "SERVICE", "NT AUTHORITY", "NT SERVICE", "APPLICATION PACKAGE AUTHORITY"
        };

        /// <summary>The version of the running program, e.g. "3.1.0+5f3a" (build metadata after '+').</summary>
        public static string ProductVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(FADLogMasking).Assembly;
            AssemblyInformationalVersionAttribute info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return info != null ? info.InformationalVersion : assembly.GetName().Version?.ToString();
        }

        /// <summary>The text with every name replaced by its code.</summary>
        public static string Mask(string strText)
        {
            if (string.IsNullOrEmpty(strText))
            {
                return strText;
            }
            lock (s_lock)
            {
                Load();
                return s_names.Replace(strText, MaskMatch);
            }
        }

        private static string MaskMatch(Match m)
        {
            if (m.Groups["root"].Success)
            {
                // A path keeps its drive and separators: C:\D0001\D0002, \\D0003\D0004.
                StringBuilder sb = new StringBuilder();
                sb.Append(m.Groups["server"].Success ? "\\\\" + Code(m.Groups["server"].Value, "Server") : m.Groups["root"].Value);
                foreach (Capture element in m.Groups["element"].Captures)
                {
                    // Spaces after a name (before a following word) stay outside its code.
                    string strName = element.Value.TrimEnd();
                    sb.Append('\\').Append(strName.Length > 0 ? Code(strName, "Folder / file") : "").Append(element.Value.Substring(strName.Length));
                }
                return sb.Append(m.Groups["end"].Success ? "\\" : "").ToString();
            }
            if (m.Groups["account"].Success)
            {
                return s_wellKnown.Contains(m.Groups["domain"].Value)
                    ? m.Value
                    : Code(m.Groups["domain"].Value, "Domain / PC") + "\\" + Code(m.Groups["account"].Value, "Account");
            }
            return Code(m.Value, "Name");
        }

        private static string Code(string strName, string strKind)
        {
            string strCode;
            if (!s_codes.TryGetValue(strName, out strCode))
            {
                strCode = "D" + (s_codes.Count + 1).ToString("0000");
                s_codes.Add(strName, strCode);
                try
                {
                    bool IsNew = !File.Exists(FADLog.MapFile);
                    using (StreamWriter writer = new StreamWriter(FADLog.MapFile, true, new UTF8Encoding(true)))
                    {
                        if (IsNew && Messages.IsInitialized)
                        {
                            writer.WriteLine(Messages.Message(10286));
                        }
                        writer.WriteLine(strCode + "\t" + strKind + "\t" + strName);
                    }
                }
                catch (Exception)
                {
                    // The code is still used in this run; the table only misses it.
                }
            }
            return strCode;
        }

        private static void Load()
        {
            if (s_codes != null)
            {
                return;
            }
            s_codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FADLog.MapFile))
                {
                    foreach (string strLine in File.ReadAllLines(FADLog.MapFile, Encoding.UTF8))
                    {
                        string[] parts = strLine.Split('\t');
                        if (parts.Length >= 3 && Regex.IsMatch(parts[0], "^D[0-9]{4,}$") && !s_codes.ContainsKey(parts[2]))
                        {
                            s_codes.Add(parts[2], parts[0]);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable table starts again from D0001.
            }

            // This PC, the user and the domain, as whole words.
            List<string> names = new List<string>();
            foreach (string strName in new string[] { Environment.MachineName, Environment.UserName, Environment.UserDomainName })
            {
                if (!string.IsNullOrEmpty(strName) && !names.Contains(Regex.Escape(strName)))
                {
                    names.Add(Regex.Escape(strName));
                }
            }
            // A name in a path may hold single spaces; two spaces, or a space before another drive, end it.
            const string ELEMENT = @"(?:[^\\/:*?""<>|\t\r\n ]|(?<! ) (?! |[A-Za-z]:\\))+";
            s_names = new Regex(
                @"(?<root>(?<!\w)[A-Za-z]:|\\\\(?<server>[^\\/:*?""<>|\t\r\n ]+))(?:\\(?<element>" + ELEMENT + @"))*(?<end>\\(?!\\))?"
                + @"|(?<![\w\\:.$-])(?<domain>[\w.-]+)\\(?<account>[\w.$-]+)"
                + (names.Count > 0 ? @"|\b(?:" + string.Join("|", names.ToArray()) + @")\b" : ""),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
