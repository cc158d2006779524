/*
 * Finds risky allow permissions in a loaded authority output and reports them as an Excel sheet or
 * as a JSON string. Both paths share BuildRows. It parses each permission cell with
 * PermissionCell.Parse, skips deny ACEs, and skips inherited ACEs on every entry after the first.
 * It keeps at most one row per entry/account pair, graded at the highest level that pair reaches.
 * Accounts are turned into SIDs through SidOf, whose per-call cache holds NTAccount translations
 * and falls back to a table of localized well-known names. Level counts are added into a Result,
 * and Write caps the sheet near one million rows and fills it in 5000-row blocks.
 */
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using ExApply = FileAuthorityDesigner.ExcelApply;

namespace FileAuthorityDesigner
{
    //	出力--risk（ユーザー向け文字列は Messages から解決、ID は 10530–10549）
    //
    //	出力結果の許可ruleを走査し、リスクの高い行だけを “risk.xlsx”（または JSON）に書き出す。
    //	拒否は見ない。継承された許可は、最初の行（ルート）以外では見ない。
    //
    //	---------- リスク区分 ----------
    //	  High   : 広く与えられる主体（Everyone / Authenticated Users / Users / Guests /
    //	           Domain Users など）に与えられた、アクセス許可・所有者の変更権限。
    //	  Middle : 同じ主体に与えられた、書き込み・削除の権限。
    //	  Info   : “全て出力” のときだけ現れる、管理系以外の主体に与えられた
    //	           アクセス許可・所有者の変更権限。
    //
    //	---------- SID と名称 ----------
    //	  名称は地域で呼び名が違うので、SID で照合する。
    //	  SID へ変換できない名称だけは、おぼえている称呼（WellKnownSidOf）で直す。

    /// <summary>危険な許可を洗い出して "risk.xlsx" を作る。</summary>
    internal class RiskCheck
    {
        /// <summary>
        /// Totals filled in by Create or ToJson. Any row that is not High or Middle is counted in
        /// Info. Rows is the number of rows actually written, IsTruncated is set only when the
        /// Excel row cap cuts rows off, and IsCancelled is set only by Create.
        /// </summary>
        public class Result
        {
            public int High;
            public int Middle;
            public int Info;
            public int Rows;
            public bool IsTruncated;
            public bool IsCancelled;
        }

        /// <summary>
        /// One reported entry/account pair. Order is the index at which the row was added; the sort
        /// uses it as a tiebreak, because List.Sort is not stable. Permission keeps the raw cell
        /// text, and IsDirect is true when the ACE that fixed the level was not inherited.
        /// </summary>
        internal class Row
        {
            public Level Level;
            public int Order;
            public AuthorityOutput.Entry Entry;
            public string Account;
            public string Permission;
            public bool IsDirect;
        }

        /// <summary>
        /// The numeric values follow severity, so BuildRows compares levels by casting to int. None
        /// never reaches a Row.
        /// </summary>
        public enum Level
        {
            None = 0,
            Info = 1,
            Middle = 2,
            High = 3,
        }

        /// <summary>
        /// Zero-based sheet rows of the heading block. Data starts at ROW_Header + 1, which is row
        /// 5.
        /// </summary>
        private const int ROW_Title = 0;
        private const int ROW_Output = 1;
        private const int ROW_Note = 2;
        private const int ROW_Summary = 3;
        private const int ROW_Header = 4;
        /// <summary>
        /// Must match the length of the headers and widths arrays in Write, and the matrix columns.
        /// </summary>
        private const int COLUMN_Count = 9;

        /// <summary>
        /// Generic bits are tested directly on the raw mask, so a mask that still carries them
        /// counts without being mapped to specific rights.
        /// </summary>
        private const uint GENERIC_ALL = 0x10000000U;
        private const uint GENERIC_WRITE = 0x40000000U;
        //	総称権限（GENERIC_ALL／GENERIC_WRITE）も書き込みとして数える。
        //	DELETE／FILE_DELETE_CHILD／FILE_APPEND_DATA／FILE_WRITE_DATA。
        private const uint WRITE_BITS = GENERIC_ALL | GENERIC_WRITE | 0x00010046U;
        //	GENERIC_ALL／WRITE_DAC／WRITE_OWNER。
        private const uint CONTROL_BITS = GENERIC_ALL | 0x000C0000U;

        /// <summary>
        /// Matched case-insensitively, so a SID written in lower case still counts as broad.
        /// </summary>
        private static readonly HashSet<string> s_broad = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S-1-1-0", "S-1-5-7", "S-1-5-2", "S-1-5-4", "S-1-5-11", "S-1-5-32-545", "S-1-5-32-546"
        };
        /// <summary>
        /// Matched by IsDomainRid against any S-1-5-21- SID, whatever its domain part.
        /// </summary>
        private static readonly int[] s_broadDomainRids = new int[] { 513, 514 };
        /// <summary>
        /// Used only to keep principals out of Info when IsAll is set. High and Middle never
        /// consult it, so a SID that is broad is graded as broad first.
        /// </summary>
        private static readonly HashSet<string> s_admin = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S-1-5-18", "S-1-5-19", "S-1-5-20", "S-1-5-32-544", "S-1-5-32-548", "S-1-5-32-549", "S-1-5-32-551", "S-1-3-0", "S-1-3-1"
        };
        private static readonly int[] s_adminDomainRids = new int[] { 512, 518, 519 };

        // ---------- Excel ----------

        /// <param name="strOutput">出力 Excel のパス</param>
        /// <param name="strReport">出力ファイル（risk.xlsx）</param>
        /// <param name="IsAll">全て出力：管理系以外への Control 権限も報告する</param>
        public static Result Create(string strOutput, string strReport, bool IsAll)
        {
            // No progress and no cancellation, so this overload never sets IsCancelled.
            return Create(strOutput, strReport, IsAll, null, CancellationToken.None);
        }

        /// <summary>
        /// 進捗表示つきの版（GUI）。progress が null なら Create(path,report,bool) と同じ動き。
        /// 進捗は Stage.Reading（読み込み）／Stage.Matching（照合）／Stage.Writing（書出）／Stage.Done
        /// の順で、総量は全行数。照合中は 100 ミリ秒ごとに出すので控えめ。
        /// </summary>
        internal static Result Create(string strOutput, string strReport, bool IsAll,
                                      IProgress<EffectiveAccess.Progress> progress, CancellationToken token)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Total is -1 here because the entry count is not known until the file is loaded.
            Report(progress, EffectiveAccess.Stage.Reading, 0, -1, watch);

            // Loading itself is not cancellable; the token is only checked once it finishes.
            AuthorityOutput output = AuthorityOutput.Load(strOutput);

            var result = new Result();
            if (token.IsCancellationRequested)
            {
                result.IsCancelled = true;
                return result;
            }

            // A null result means the token fired between entries. The rows come back sorted with
            // High first.
            List<Row> rows = BuildRows(output, IsAll, progress, token, watch);
            if (rows == null)
            {
                result.IsCancelled = true;
                return result;
            }

            // Counts are added to a fresh Result, so they match this call only.
            foreach (Row row in rows)
            {
                if (row.Level == Level.High)
                {
                    result.High++;
                }
                else if (row.Level == Level.Middle)
                {
                    result.Middle++;
                }
                else
                {
                    result.Info++;
                }
            }

            Report(progress, EffectiveAccess.Stage.Writing, output.Entries.Count, output.Entries.Count, watch);
            // Write sets Rows and IsTruncated on the same result.
            Write(output, rows, IsAll, result, strReport);
            Report(progress, EffectiveAccess.Stage.Done, output.Entries.Count, output.Entries.Count, watch);
            return result;
        }

        /// <summary>
        /// risk を JSON に組み立てる。Excel にはしない。
        /// 件数は呼び手が渡した result に足し込む。
        /// </summary>
        internal static string CreateJson(string strOutput, bool IsAll, string strVersion, Result result)
        {
            return ToJson(AuthorityOutput.Load(strOutput), IsAll, strVersion, result);
        }

        /// <summary>
        /// 読み込み済みの出力結果から risk を JSON に組み立てる。
        /// </summary>
        internal static string ToJson(AuthorityOutput output, bool IsAll, string strVersion, Result result)
        {
            // With no progress and CancellationToken.None, BuildRows cannot return null here.
            List<Row> rows = BuildRows(output, IsAll, null, CancellationToken.None, null);

            var sb = new JsonText();
            sb.BeginObject()
              .Property("schema", "fad/1")
              .Property("command", "risk")
              .Property("fad", strVersion ?? "")
              .Property("all", IsAll);

            sb.Name("source").BeginObject()
              .Property("file", output.FilePath ?? "")
              .Property("root", output.Root ?? "")
              .Property("outputDate", output.OutputDate ?? "")
              .EndObject();

            sb.Name("items").BeginArray();
            foreach (Row row in rows)
            {
                // Counts are added to the caller's Result, so passing the same Result to two calls
                // sums both runs.
                if (row.Level == Level.High)
                {
                    result.High++;
                }
                else if (row.Level == Level.Middle)
                {
                    result.Middle++;
                }
                else
                {
                    result.Info++;
                }
                string strDisplayName;
                // An account with no display name leaves strDisplayName null, which is written as
                // an empty string.
                output.DisplayNames.TryGetValue(row.Account ?? "", out strDisplayName);
                sb.BeginObject()
                  .Property("level", row.Level.ToString().ToLowerInvariant())
                  .Property("path", row.Entry.FullPath ?? "")
                  .Property("isDirectory", row.Entry.IsDirectory)
                  .Property("account", row.Account ?? "")
                  .Property("displayName", strDisplayName ?? "")
                  .Property("permission", row.Permission ?? "")
                  .Property("direct", row.IsDirect)
                  .EndObject();
            }
            sb.EndArray();

            // JSON has no row cap, so every row is counted and truncated is always false.
            result.Rows = rows.Count;
            result.IsTruncated = false;
            sb.Name("summary").BeginObject()
              .Property("high", result.High)
              .Property("middle", result.Middle)
              .Property("info", result.Info)
              .EndObject();

            sb.Property("count", rows.Count)
              .Property("truncated", false)
              .StringArray("warnings", new string[0])
              .EndObject();
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing when progress is null. Otherwise watch must be non-null, because Elapsed is
        /// read from it.
        /// </summary>
        private static void Report(IProgress<EffectiveAccess.Progress> progress, EffectiveAccess.Stage stage,
                                   long done, long total, System.Diagnostics.Stopwatch watch)
        {
            if (progress != null)
            {
                progress.Report(new EffectiveAccess.Progress
                {
                    Stage = stage, Done = done, Total = total, Elapsed = watch.Elapsed,
                });
            }
        }

        /// <summary>
        /// リスクのある行を決める（Excel も JSON も、ここを通る）。
        /// 照合がキャンセルされたら null。
        /// </summary>
        internal static List<Row> BuildRows(AuthorityOutput output, bool IsAll,
                                            IProgress<EffectiveAccess.Progress> progress,
                                            CancellationToken token, System.Diagnostics.Stopwatch watch)
        {
            var sidCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<Row>();
            // MinValue is a sentinel, so the first entry always reports.
            TimeSpan nextReport = TimeSpan.MinValue;

            for (int n = 0; n < output.Entries.Count; n++)
            {
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (progress != null && watch != null)
                {
                    // Throttles Matching reports to one per 100 ms of elapsed time. For example,
                    // with the last report at 0.12 s and elapsed now 0.25 s, the gap is 130 ms, so
                    // it reports and moves the mark to 0.25 s.
                    if (nextReport == TimeSpan.MinValue || watch.Elapsed - nextReport >= TimeSpan.FromMilliseconds(100))
                    {
                        nextReport = watch.Elapsed;
                        Report(progress, EffectiveAccess.Stage.Matching, n, output.Entries.Count, watch);
                    }
                }

                AuthorityOutput.Entry entry = output.Entries[n];
                foreach (KeyValuePair<string, string> pair in entry.Authorities)
                {
                    string strWarning;
                    // A cell that cannot be parsed returns null and adds no row. The parse warning
                    // is not used here.
                    var ACEs = ExApply.PermissionCell.Parse(pair.Value, entry.IsDirectory, out strWarning);
                    if (ACEs == null)
                    {
                        continue;
                    }

                    Level level = Level.None;
                    bool isDirect = false;
                    string strSid = null;
                    bool didSid = false;
                    foreach (ExApply.CellAce ace in ACEs)
                    {
                        // Only allow ACEs count. Inherited ones count only on entry 0, the root,
                        // so a deeper entry is reported only for what is set on it directly.
                        if (ace.IsDeny || (ace.IsInherited && n != 0))
                        {
                            continue;
                        }
                        // The SID is resolved lazily, once per cell. A cell holding only deny ACEs
                        // or skipped inherited ACEs costs no lookup.
                        if (!didSid)
                        {
                            strSid = SidOf(pair.Key, sidCache);
                            didSid = true;
                        }
                        Level l = LevelOf(strSid, ace.RawRights, IsAll);
                        // A higher level always wins, and at an equal non-zero level an explicit
                        // ACE takes over. For example, inherited High followed by explicit High
                        // gives High with isDirect true. Explicit Middle followed by inherited
                        // High gives High with isDirect false.
                        if ((int)l > (int)level || (l == level && (int)l > 0 && !ace.IsInherited))
                        {
                            level = l;
                            isDirect = !ace.IsInherited;
                        }
                    }

                    if (level != Level.None)
                    {
                        // Order is taken before Add, so it equals the row's insertion index.
                        var row = new Row
                        {
                            Level = level,
                            Order = rows.Count,
                            Entry = entry,
                            Account = pair.Key,
                            Permission = pair.Value,
                            IsDirect = isDirect,
                        };
                        rows.Add(row);
                    }
                }
            }

            // Sorts by level from High down; within a level, rows stay in scan order, which
            // follows entries and then each entry's authorities.
            rows.Sort((a, b) => a.Level != b.Level ? b.Level.CompareTo(a.Level) : a.Order.CompareTo(b.Order));
            return rows;
        }

        /// <summary>
        /// Broad principals get High for any control bit, else Middle for any write bit, and never
        /// Info. GENERIC_ALL is in both masks, so it gives High. For example, rights 0x2 on a broad
        /// SID has no bit of 0x100C0000 but does match 0x00010046, so it gives Middle. Other
        /// principals get Info only when IsAll is set, they are not admin, and they hold a control
        /// bit. A null SID is always None.
        /// </summary>
        internal static Level LevelOf(string strSid, uint rights, bool IsAll)
        {
            if (strSid == null)
            {
                return Level.None;
            }
            if (IsBroad(strSid))
            {
                if ((rights & CONTROL_BITS) != 0)
                {
                    return Level.High;
                }
                if ((rights & WRITE_BITS) != 0)
                {
                    return Level.Middle;
                }
                return Level.None;
            }
            if (IsAll && !IsAdmin(strSid) && (rights & CONTROL_BITS) != 0)
            {
                return Level.Info;
            }
            return Level.None;
        }

        /// <summary>Everyone／Authenticated Users／Users／Guests／Domain Users など、広く与えられる主体か。</summary>
        internal static bool IsBroad(string strSid)
        {
            // Exact match on the fixed list, or any domain SID whose last part is 513 or 514.
            return s_broad.Contains(strSid) || IsDomainRid(strSid, s_broadDomainRids);
        }

        /// <summary>
        /// SYSTEM／サービス／Administrators などの管理系の主体、CREATOR OWNER／CREATOR GROUP、
        /// サービス SID（S-1-5-80-）、Domain Admins などのドメイン管理グループか。
        /// </summary>
        internal static bool IsAdmin(string strSid)
        {
            // Every SID starting with S-1-5-80- counts as admin by prefix alone.
            return s_admin.Contains(strSid) || strSid.StartsWith("S-1-5-80-", StringComparison.OrdinalIgnoreCase) ||
                   IsDomainRid(strSid, s_adminDomainRids);
        }

        /// <summary>
        /// ドメイン内の SID かどうかを、末尾の RID だけで決める。
        /// </summary>
        private static bool IsDomainRid(string strSid, int[] rids)
        {
            // Only S-1-5-21- SIDs are domain SIDs here.
            if (!strSid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int nRid;
            // The RID is the text after the last hyphen. For example, S-1-5-21-0-0-0-513 gives
            // 513, which is in s_broadDomainRids. A tail that does not parse as an int gives
            // false.
            if (!int.TryParse(strSid.Substring(strSid.LastIndexOf('-') + 1), out nRid))
            {
                return false;
            }
            return Array.IndexOf(rids, nRid) >= 0;
        }

        /// <summary>
        /// Results are cached per BuildRows call, and a null result is cached too, so an account
        /// that fails to resolve is not looked up again. Text that starts with S-1- is taken as a
        /// SID as written, without translation.
        /// </summary>
        private static string SidOf(string strAccount, Dictionary<string, string> cache)
        {
            string strSid;
            if (cache.TryGetValue(strAccount, out strSid))
            {
                return strSid;
            }
            strSid = null;

            if (strAccount.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            {
                strSid = strAccount;
            }
            else
            {
                //	まず記載どおりに引き、引けなければ区切りの前を BUILTIN に替えて引く。
                var lookups = new List<string> { strAccount };
                // nSep > 0 means a name that starts with a backslash gets no BUILTIN retry. For
                // example, PC01\Users also tries BUILTIN\Users.
                int nSep = strAccount.IndexOf('\\');
                if (nSep > 0)
                {
                    lookups.Add("BUILTIN" + strAccount.Substring(nSep));
                }
                foreach (string strLookup in lookups)
                {
                    try
                    {
                        // Any exception from Translate is swallowed and the next candidate is
                        // tried. If every candidate fails, strSid stays null.
                        strSid = (new NTAccount(strLookup)).Translate(typeof(SecurityIdentifier)).Value;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (strSid == null)
            {
                // Used only when translation gave nothing, such as a name in another locale or a
                // domain group that cannot be reached.
                strSid = WellKnownSidOf(strAccount);
            }
            cache[strAccount] = strSid;
            return strSid;
        }

        /// <summary>
        /// Maps each localized name to its SID, case-insensitively. If a name were added twice, the
        /// later add would overwrite the earlier one.
        /// </summary>
        private static Dictionary<string, string> MakeWellKnownNames()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Action<string, string[]> add = (strSid, names) =>
            {
                foreach (string strName in names)
                {
                    map[strName] = strSid;
                }
            };
            add("S-1-1-0", new string[] { "Everyone", "Jeder", "Tout le monde", "Todos", "Iedereen", "Tutti", "Wszyscy", "Все" });
            add("S-1-5-11", new string[] { "Authenticated Users", "Authentifizierte Benutzer", "Utilisateurs authentifiés", "Usuarios autentificados", "Usuarios autenticados", "Geverifieerde gebruikers", "Utenti autenticati", "Użytkownicy uwierzytelnieni", "Прошедшие проверку" });
            add("S-1-5-32-545", new string[] { "Users", "Benutzer", "Utilisateurs", "Usuarios", "Gebruikers", "Utenti", "Użytkownicy", "Пользователи", "Người dùng" });
            add("S-1-5-32-546", new string[] { "Guests", "Gäste", "Invités", "Invitados", "Gasten", "Goście", "Гости" });
            add("S-1-5-7", new string[] { "ANONYMOUS LOGON", "ANONYMOUS-ANMELDUNG", "ANONYME ANMELDUNG", "OUVERTURE DE SESSION ANONYME", "INICIO DE SESIÓN ANÓNIMO", "ANONIEME AANMELDING" });
            add("S-1-5-2", new string[] { "NETWORK", "NETZWERK", "RESEAU", "RÉSEAU", "RED", "NETWERK", "RETE", "СЕТЬ" });
            add("S-1-5-4", new string[] { "INTERACTIVE", "INTERAKTIV", "INTERACTIF", "INTERACTIVO", "INTERACTIEF", "INTERATTIVO", "ИНТЕРАКТИВНЫЕ" });
            //	ドメインの SID は分からないので、末尾の RID（513／514）だけが意味を持つ仮の SID にする。
            add("S-1-5-21-0-0-0-513", new string[] { "Domain Users", "Domänen-Benutzer", "Utilisateurs du domaine", "Usuarios del dominio", "Domeingebruikers", "Domain-Benutzer", "Utenti del dominio", "Użytkownicy domeny", "Пользователи домена" });
            // Same placeholder scheme: this SID counts as broad through IsDomainRid with RID 514,
            // not through s_broad.
            add("S-1-5-21-0-0-0-514", new string[] { "Domain Guests", "Domänen-Gäste", "Invités du domaine", "Invitados del dominio", "Domeingasten", "Guest del dominio", "Goście domeny", "Гости домена" });
            return map;
        }

        private static readonly Dictionary<string, string> s_wellKnownNames = MakeWellKnownNames();

        /// <summary>
        /// 区切り（\）より後ろの名称を、おぼえている称呼の表から SID に直す。
        /// 表にない名称は null。
        /// </summary>
        internal static string WellKnownSidOf(string strAccount)
        {
            // Only the part after the last backslash is looked up, after trimming. For example,
            // PC01\Domain Users gives S-1-5-21-0-0-0-513.
            string name = strAccount;
            int n = name.LastIndexOf('\\');
            if (n >= 0)
            {
                name = name.Substring(n + 1);
            }
            string strSid;
            if (!s_wellKnownNames.TryGetValue(name.Trim(), out strSid))
            {
                return null;
            }
            return strSid;
        }

        /// <summary>
        /// Info and None share the default message.
        /// </summary>
        public static string LevelText(Level level)
        {
            switch (level)
            {
            case Level.High:
                return Msg(10537);
            case Level.Middle:
                return Msg(10538);
            default:
                return Msg(10539);
            }
        }

        /// <summary>
        /// The reason column text per level; Info and None share the default.
        /// </summary>
        private static string ReasonText(Level level)
        {
            switch (level)
            {
            case Level.High:
                return Msg(10541);
            case Level.Middle:
                return Msg(10542);
            default:
                return Msg(10543);
            }
        }

        /// <summary>
        /// A null format uses the current culture; N0 adds group separators with no decimals, so
        /// 1234 becomes 1,234.
        /// </summary>
        public static string SummaryText(Result result, IFormatProvider format = null)
        {
            return string.Format(Msg(10545),
                result.High.ToString("N0", format), result.Middle.ToString("N0", format), result.Info.ToString("N0", format));
        }

        private static void Write(AuthorityOutput output, List<Row> rows, bool IsAll, Result result, string strReport)
        {
            // The workbook is built in memory and only touches disk at SaveAs at the end.
            XWorkbook book = XWorkbook.New();
            XSheet sheet = book.Worksheets[0];
            sheet.Name = Msg(10535);

            sheet.Cells[ROW_Title, 0].Value = Msg(10531);
            sheet.Cells[ROW_Title, 0].Font.Bold = true;
            // The output path, root and date are concatenated, so a null part simply becomes
            // empty.
            sheet.Cells[ROW_Output, 0].Value = Msg(10176) + output.FilePath + Msg(10197) + output.Root + Msg(10198) + output.OutputDate;
            // The extra note is added only when IsAll is off, when Info rows are not reported.
            sheet.Cells[ROW_Note, 0].Value = Msg(10544) + (IsAll ? "" : " " + Msg(10533));

            // The header order must match the matrix column indexes below, 0 to 8.
            string[] headers = new string[] { "No", Msg(10536), Msg(10098), Msg(10099), Msg(10096), Msg(10097), Msg(10100), Msg(10547), Msg(10540) };
            for (int n = 0; n < COLUMN_Count; n++)
            {
                XRange cell = sheet.Cells[ROW_Header, n];
                cell.Value = headers[n];
                cell.Font.Bold = true;
                cell.Font.Color = Color.White;
                cell.Interior.Color = AuthorityOutput.HeaderBack;
                cell.HorizontalAlignment = XHAlign.Center;
            }

            int MAX_ROWS = 1000000;
            // The cap leaves room for the heading rows: 1000000 - 4 - 1 = 999,995 data rows, so
            // the last data row lands on zero-based row 999,999.
            int rowCount = Math.Min(rows.Count, MAX_ROWS - ROW_Header - 1);
            result.IsTruncated = rows.Count > rowCount;
            result.Rows = rowCount;

            const int CHUNK = 5000;
            // Rows are written one block at a time, 5000 per block. For example, 12,000 rows are
            // written as 0–5000, 5000–10000 and 10000–12000.
            for (int top = 0; top < rowCount; top += CHUNK)
            {
                int bottom = Math.Min(rowCount, top + CHUNK);
                object[,] matrix = new object[bottom - top, COLUMN_Count];
                for (int n = top; n < bottom; n++)
                {
                    Row row = rows[n];
                    string strDisplayName;
                    output.DisplayNames.TryGetValue(row.Account, out strDisplayName);
                    // The No column is the 1-based position in sorted order, not Row.Order.
                    matrix[n - top, 0] = n + 1;
                    matrix[n - top, 1] = LevelText(row.Level);
                    matrix[n - top, 2] = row.Entry.FullPath;
                    matrix[n - top, 3] = Msg(row.Entry.IsDirectory ? 10104 : 10105);
                    matrix[n - top, 4] = row.Account;
                    matrix[n - top, 5] = strDisplayName ?? "";
                    matrix[n - top, 6] = row.Permission;
                    matrix[n - top, 7] = Msg(row.IsDirect ? 10548 : 10549);
                    matrix[n - top, 8] = ReasonText(row.Level);
                }
                // Block bounds are inclusive. With top 0 and bottom 5000, this covers sheet rows 5
                // through 5004.
                XRange block = sheet.Cells[ROW_Header + 1 + top, 0, ROW_Header + 1 + bottom - 1, COLUMN_Count - 1];
                // The number format is set before the values are assigned.
                block.NumberFormat = "@";
                block.Value = matrix;
            }

            //	重大度の列に色をつける。High は赤、Middle は橙。
            for (int n = 0; n < rowCount; n++)
            {
                // Info rows keep the default font; only High and Middle levels are colored and
                // bolded.
                if (rows[n].Level == Level.Info)
                {
                    continue;
                }
                XRange level = sheet.Cells[ROW_Header + 1 + n, 1];
                level.Font.Color = rows[n].Level == Level.High ? Color.FromArgb(192, 0, 0) : Color.FromArgb(0xC6, 0x59, 0x11);
                level.Font.Bold = true;
            }

            // With zero rows, a fixed empty-result message replaces the counts.
            string strSummary = rowCount == 0 ? Msg(10546) : SummaryText(result);
            if (result.IsTruncated)
            {
                // Appends the cap MAX_ROWS, not the number of rows written.
                strSummary += " " + Msg(10093) + MAX_ROWS.ToString();
            }
            sheet.Cells[ROW_Summary, 0].Value = strSummary;
            sheet.Cells[ROW_Summary, 0].Font.Bold = true;
            if (result.IsTruncated)
            {
                sheet.Cells[ROW_Summary, 0].Font.Color = Color.Red;
            }

            // The filter range always spans at least one data row, so a sheet with no rows still
            // gets a filter on its header.
            sheet.Cells[ROW_Header, 0, ROW_Header + Math.Max(rowCount, 1), COLUMN_Count - 1].AutoFilter();

            // One width per column, in header order.
            int[] widths = new int[] { 7, 8, 60, 10, 28, 18, 18, 12, 60 };
            for (int n = 0; n < COLUMN_Count; n++)
            {
                sheet.Cells[0, n].ColumnWidth = widths[n];
            }
            sheet.WindowInfo.SplitRows = ROW_Header + 1;		// 凍結：見出し行まで
            sheet.WindowInfo.FreezePanes = true;

            // GetFullPath resolves a relative report path against the current directory. The
            // folder is created if it is missing, before saving.
            string folder = Path.GetDirectoryName(Path.GetFullPath(strReport));
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            book.SaveAs(strReport);
        }

        /// <summary>
        /// All user-facing text is resolved through Messages by ID.
        /// </summary>
        private static string Msg(int nMessageID)
        {
            return Messages.Message(nMessageID);
        }
    }
}
