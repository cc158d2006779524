/*
 * Finds accounts that appear in a permission output file and meet any chosen condition (disabled,
 * no recent logon, inside an OU, or named by hand), then lists their explicit permission rules and
 * ownerships, removes the rules and reports the results. Analyze loads the output, resolves each
 * account name to a SID, reads directory attributes and builds a Plan of Accounts and the Items
 * that point back to them. Because Items share their Account objects, clearing Account.Selected
 * removes that account's rows from RemovableItems. Either Remove overload writes a result string
 * into each row it tries, and ToJson and Write then report the plan, with or without those
 * results.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Xlsx;
using DColor = System.Drawing.Color;

namespace FileAuthorityDesigner
{
    // OUTPUTで使われているアカウントのうち、条件（無効/未ログオン/OU/手入力）のいずれかに
    //   合致するものを探す（v3.0）。認可の削除は共通部品（RemoveRulesRun/AccessRule/LongPath）を使う。
    internal class UnusedAccount
    {
        /// <summary>
        /// Flags, so one account can carry several reasons at once, e.g. Disabled|NoLogon = 3.
        /// </summary>
        [Flags]
        public enum Reason
        {
            None    = 0,
            Disabled= 1,
            NoLogon = 2,
            InOU    = 4,
            Manual  = 8
        }

        public class Conditions
        {
            public bool Disabled = true;
            public bool NoLogon  = true;
            public int  Days     = 180;
            public string OU      = "";
            public List<string> Manual = new List<string>();  // ユーザー名／フルパス
        }

        /// <summary>
        /// One row per account that matched a reason. Rules and Owners count the Items that Analyze
        /// created for it, and Selected decides whether its rows count as removable.
        /// </summary>
        public class Account
        {
            public string Name;
            public string DisplayName = "";
            public string Sid = "";
            public Reason Reasons;
            public bool   IsDisabled;
            public DateTime? LastLogon;
            public DateTime? Created;
            public string OU = "";
            public string Note = "";
            public int Rules;
            public int Owners;
            public bool Selected = true;
        }

        /// <summary>
        /// Either an explicit, non-inherited permission of an account on one entry, or, when
        /// IsOwner is set, that account's ownership of the entry, with Permission left empty.
        /// Result stays empty until a Remove call fills it.
        /// </summary>
        public class Item
        {
            public AuthorityOutput.Entry Entry;
            public Account   Account;
            public bool      IsOwner;
            public bool      Deny;
            public string    Permission = "";
            public string    Grant = "";
            public string    Result = "";
        }

        /// <summary>
        /// Output of Analyze. Its counts are recomputed from Items and Accounts on every read, so
        /// they follow later changes to Account.Selected.
        /// </summary>
        public class Plan
        {
            public AuthorityOutput Output;
            public Conditions      Conditions;
            public List<Account>   Accounts = new List<Account>();
            public List<Item>      Items = new List<Item>();
            public List<string>    NotFound = new List<string>();

            /// <summary>
            /// Owner rows are never removable, because only access rules are removed. A row also
            /// needs a selected account and a resolved SID.
            /// </summary>
            public bool IsRemovable(Item item)
            {
                return !item.IsOwner && item.Account.Selected && item.Account.Sid != "";
            }

            public List<Item> RemovableItems()
            {
                return Items.FindAll(IsRemovable);
            }

            public int RemovableRules { get { return RemovableItems().Count; } }

            /// <summary>
            /// Counts distinct paths without regard to case, e.g. rows on C:\A and c:\a count once.
            /// This matches how BuildTargets and Remove group rows.
            /// </summary>
            public int RemovablePaths
            {
                get
                {
                    HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Item item in RemovableItems()) paths.Add(item.Entry.FullPath);
                    return paths.Count;
                }
            }

            public int SelectedAccounts
            {
                get { return Accounts.FindAll(delegate (Account a) { return a.Selected; }).Count; }
            }
        }

        public class Result
        {
            public int Removed;
            public int Errors;
            public bool IsTruncated;
        }

        /// <summary>
        /// Domain SIDs whose final RID is below this value are skipped. UF_ACCOUNTDISABLE is the
        /// disabled bit of userAccountControl. The ROW_ values are zero-based sheet rows, so data
        /// starts on row ROW_Header + 1 = 5.
        /// </summary>
        const int RID_FIRST_USER = 1000;
        const int UF_ACCOUNTDISABLE = 2;
        const int ROW_Title = 0;
        const int ROW_Output = 1;
        const int ROW_Note = 2;
        const int ROW_Warning = 3;
        const int ROW_Header = 4;

        /// <summary>
        /// Captures the last sub-authority (the RID) of a domain SID, e.g. S-1-5-21-11-22-33-1105
        /// gives 1105. Any other SID form does not match and is skipped.
        /// </summary>
        static readonly Regex s_regexDomainSid = new Regex(@"^S-1-5-21-\d+-\d+-\d+-(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Makes two passes. The first builds the accounts from Output.DisplayNames, keeping only
        /// those with at least one reason. The second walks every entry and turns each matched
        /// account's explicit rules and ownership into Items.
        /// </summary>
        public static Plan Analyze(string strOutput, Conditions conditions)
        {
            Plan plan = new Plan();
            plan.Conditions = conditions;
            plan.Output = AuthorityOutput.Load(strOutput);

            // The SID of the user running the analysis, so that it can never be listed or
            // stripped.
            string strOwnSid = WindowsIdentity.GetCurrent().User.Value;
            // Manual names are trimmed, blank ones are dropped and duplicates collapse without
            // regard to case.
            HashSet<string> manual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in conditions.Manual)
            {
                if (s.Trim() != "") manual.Add(s.Trim());
            }

            HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Cut-off date for NoLogon: with Days = 180, a date earlier than now minus 180 days
            // qualifies.
            DateTime limit = DateTime.Now.AddDays(-conditions.Days);
            Dictionary<string, Account> byName = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in plan.Output.DisplayNames)
            {
                string strName = pair.Key;
                // "DOM\taro" gives "taro". A name with no backslash gives LastIndexOf = -1, so the
                // whole name is kept.
                string strShort = strName.Substring(strName.LastIndexOf('\\') + 1);
                bool fIsTarget = manual.Contains(strName) || manual.Contains(strShort);
                // Records which manual entry matched, preferring the full name, so that NotFound
                // later lists only entries that matched no name. This happens before SID
                // translation, so a hand-named account that cannot be resolved appears in neither
                // Accounts nor NotFound.
                if (fIsTarget) matched.Add(manual.Contains(strName) ? strName : strShort);

                Account account = new Account();
                account.Name = strName;
                account.DisplayName = pair.Value;
                if (fIsTarget) account.Reasons |= Reason.Manual;

                SecurityIdentifier sid = null;
                try
                {
                    // Translate throws for names it cannot resolve, and such accounts are left out
                    // entirely, even when named by hand.
                    sid = (SecurityIdentifier)new NTAccount(strName).Translate(typeof(SecurityIdentifier));
                }
                catch (Exception)
                {
                    continue;
                }
                if (sid == null) continue;
                Match m = s_regexDomainSid.Match(sid.Value);
                if (!m.Success || int.Parse(m.Groups[1].Value) < RID_FIRST_USER) continue;  // 組み込み等は対象外
                if (sid.Value == strOwnSid) continue;                                        // 分析ツール自身は対象外
                account.Sid = sid.Value;

                // Only a readable user object gets the directory-based reasons. Otherwise the
                // account survives only if it was named by hand, with Note possibly explaining the
                // lookup failure.
                if (ReadDirectory(account))
                {
                    if (conditions.Disabled && account.IsDisabled) account.Reasons |= Reason.Disabled;
                    // Falls back to the creation date, so a never-used account created 200 days
                    // ago still qualifies when Days = 180.
                    DateTime? date = account.LastLogon != null ? account.LastLogon : account.Created;
                    if (conditions.NoLogon && date != null && date.Value < limit) account.Reasons |= Reason.NoLogon;
                    if (conditions.OU != "" && IsInOU(account.OU, conditions.OU)) account.Reasons |= Reason.InOU;
                }

                // Dropped accounts never enter byName, so the second pass ignores their
                // permissions.
                if (account.Reasons == Reason.None) continue;

                plan.Accounts.Add(account);
                byName.Add(account.Name, account);
            }
            foreach (string s in manual)
            {
                if (!matched.Contains(s)) plan.NotFound.Add(s);
            }

            // Second pass: each entry's authorities are looked up by account name in byName.
            foreach (AuthorityOutput.Entry e in plan.Output.Entries)
            {
                foreach (KeyValuePair<string, string> pair in e.Authorities)
                {
                    Account account;
                    if (!byName.TryGetValue(pair.Key, out account)) continue;
                    AuthorityText.Grant grant = AuthorityText.GetGrant(pair.Value);
                    // Inherited permissions are skipped, so only rules set on the entry itself
                    // become rows.
                    if (grant == AuthorityText.Grant.Inherited) continue;
                    plan.Items.Add(new Item { Entry = e, Account = account, Permission = pair.Value,
                        Grant = AuthorityText.GrantText(grant), Deny = AuthorityText.HasDeny(pair.Value) });
                    account.Rules++;
                }
                // Ownership becomes its own row and is counted in Owners, separately from Rules.
                if (e.Owner != "" && byName.TryGetValue(e.Owner, out Account owner))
                {
                    plan.Items.Add(new Item { Entry = e, Account = owner, IsOwner = true });
                    owner.Owners++;
                }
            }

            return plan;
        }

        /// <summary>
        /// Binds to the object by SID and reads only that object (base scope). Returns true only
        /// when it is a user. It returns false, setting Note, when nothing is found or an error is
        /// logged, and false without a Note for a computer or another class. Attributes read before
        /// the class check stays false are kept, but Analyze applies no directory reasons to them.
        /// </summary>
        static bool ReadDirectory(Account account)
        {
            try
            {
                string[] props = new string[] { "objectClass", "userAccountControl", "lastLogonTimestamp", "whenCreated", "distinguishedName" };
                using (DirectoryEntry de = new DirectoryEntry("LDAP://<SID=" + account.Sid + ">"))
                using (DirectorySearcher searcher = new DirectorySearcher(de, "(objectClass=*)", props, SearchScope.Base))
                {
                    SearchResult result = searcher.FindOne();
                    if (result == null) { account.Note = Msg(10318); return false; }

                    bool isUser = false;
                    foreach (object o in result.Properties["objectClass"])
                    {
                        string strClass = o.ToString();
                        if (strClass == "computer") return false;  // コンピュータは対象外
                        if (strClass == "user") isUser = true;
                    }
                    if (result.Properties["userAccountControl"].Count > 0)
                    {
                        // Tests the disabled bit, e.g. 514 (512|2) is disabled and 512 is not.
                        account.IsDisabled = (Convert.ToInt32(result.Properties["userAccountControl"][0]) & UF_ACCOUNTDISABLE) != 0;
                    }
                    if (result.Properties["lastLogonTimestamp"].Count > 0)
                    {
                        // The value is a FILETIME, and 0 means no logon was recorded, so LastLogon
                        // stays null. FromFileTime gives local time, which matches the
                        // DateTime.Now cut-off.
                        long ft = Convert.ToInt64(result.Properties["lastLogonTimestamp"][0]);
                        if (ft > 0) account.LastLogon = DateTime.FromFileTime(ft);
                    }
                    if (result.Properties["whenCreated"].Count > 0)
                    {
                        // Converted to local time so that it compares with the cut-off on the same
                        // basis as LastLogon.
                        account.Created = ((DateTime)result.Properties["whenCreated"][0]).ToLocalTime();
                    }
                    if (result.Properties["distinguishedName"].Count > 0)
                    {
                        string dn = result.Properties["distinguishedName"][0].ToString();
                        // For "CN=Doe\, Jo,OU=Sales,DC=x" the escaped comma is skipped, so OU
                        // becomes "OU=Sales,DC=x".
                        int index = IndexOfParent(dn);
                        account.OU = index >= 0 ? dn.Substring(index + 1) : "";
                    }
                    return isUser;
                }
            }
            catch (Exception e)
            {
                FADLog.Error("UnusedAccount.ReadDirectory; " + account.Name, e);
                account.Note = Msg(10318);
                return false;
            }
        }

        // エスケープ(\)されていない最初の','の位置。その右側が親DN。
        static int IndexOfParent(string strDN)
        {
            // A backslash escapes the next character, so the loop jumps over it. It returns -1
            // when there is no parent, e.g. for a single-component DN.
            for (int i = 0; i < strDN.Length; i++)
            {
                if (strDN[i] == '\\') i++;
                else if (strDN[i] == ',') return i;
            }
            return -1;
        }

        // 比較対象文字列に区切り文字を付けた ",OU=名前," 形式の比較でOUを絞り込む。
        public static bool IsInOU(string strAccountOU, string strOU)
        {
            strOU = strOU.Trim();
            if (strAccountOU == "" || strOU == "") return false;
            if (strOU.Contains("="))
            {
                // CN=などが指定してあるときはDNの比較
                return strAccountOU.Equals(strOU, StringComparison.OrdinalIgnoreCase) ||
                       strAccountOU.EndsWith("," + strOU, StringComparison.OrdinalIgnoreCase);
            }
            return ("," + strAccountOU + ",").IndexOf(",OU=" + strOU + ",", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- JSON（v3.0） ----
        internal static string ToJson(Plan plan, string strVersion)
        {
            JsonText j = new JsonText();
            j.BeginObject()
                .Property("schema", "fad/1").Property("command", "unused").Property("fad", strVersion ?? "");
            j.Name("source").BeginObject()
                .Property("file", plan.Output.FilePath ?? "").Property("root", plan.Output.Root ?? "")
                .Property("outputDate", plan.Output.OutputDate ?? "").EndObject();
            Conditions conditions = plan.Conditions ?? new Conditions();
            j.Name("conditions").BeginObject()
                .Property("disabled", conditions.Disabled)
                .Property("noLogonDays", (long)(conditions.NoLogon ? conditions.Days : 0))
                .Property("ou", conditions.OU ?? "")
                .StringArray("accounts", conditions.Manual).EndObject();
            j.Name("accounts").BeginArray();
            foreach (Account a in plan.Accounts)
            {
                List<string> reasons = new List<string>();
                if ((a.Reasons & Reason.Disabled) != 0) reasons.Add("disabled");
                if ((a.Reasons & Reason.NoLogon) != 0) reasons.Add("noLogon");
                if ((a.Reasons & Reason.InOU) != 0) reasons.Add("inOU");
                if ((a.Reasons & Reason.Manual) != 0) reasons.Add("manual");
                j.BeginObject()
                    .Property("name", a.Name ?? "").Property("displayName", a.DisplayName ?? "")
                    .Property("sid", a.Sid ?? "").StringArray("reasons", reasons)
                    .Property("disabled", a.IsDisabled)
                    .Property("lastLogon", a.LastLogon != null ? a.LastLogon.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null)
                    .Property("created", a.Created != null ? a.Created.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null)
                    .Property("ou", a.OU ?? "").Property("note", a.Note ?? "")
                    .Property("rules", (long)a.Rules).Property("owners", (long)a.Owners)
                    .EndObject();
            }
            j.EndArray();
            j.Name("items").BeginArray();
            foreach (Item item in plan.Items)
            {
                j.BeginObject()
                    .Property("path", item.Entry.FullPath ?? "").Property("isDirectory", item.Entry.IsDirectory)
                    .Property("account", item.Account.Name ?? "").Property("isOwner", item.IsOwner)
                    .Property("permission", item.Permission ?? "").Property("deny", item.Deny)
                    .Property("removable", plan.IsRemovable(item))
                    .EndObject();
            }
            j.EndArray();
            j.Property("count", (long)plan.Accounts.Count).Property("truncated", false)
                .StringArray("warnings", plan.NotFound.Count > 0
                    ? new List<string> { Messages.Message(10337) + string.Join(", ", plan.NotFound.ToArray()) } : new List<string>())
                .EndObject();
            return j.ToString();
        }

        /// <summary>
        /// Joins the labels in a fixed order (disabled, no logon, OU, manual) with the shared
        /// separator message.
        /// </summary>
        public static string ReasonText(Account account)
        {
            List<string> list = new List<string>();
            if ((account.Reasons & Reason.Disabled) != 0) list.Add(Msg(10319));
            if ((account.Reasons & Reason.NoLogon) != 0) list.Add(Msg(10320));
            if ((account.Reasons & Reason.InOU) != 0) list.Add(Msg(10321));
            if ((account.Reasons & Reason.Manual) != 0) list.Add(Msg(10322));
            return String.Join(Msg(10323), list.ToArray());
        }

        /// <summary>
        /// Without a logon time, the placeholder is shown only for a resolved account with no Note,
        /// i.e. one whose directory read gave no timestamp. Unresolved or failed accounts show an
        /// empty cell.
        /// </summary>
        public static string LastLogonText(Account account, IFormatProvider format = null)
        {
            if (!account.LastLogon.HasValue)
            {
                return account.Sid != "" && account.Note == "" ? Msg(10324) : "";
            }
            return SizeFormat.Date(account.LastLogon.Value, "yyyy/MM/dd", "d", format);
        }

        // 一括削除の実行本体。対象パスごとの削除はRemoveRulesRunに任せ、
        // 試行した行（削除・失敗）をdoneに返す。
        internal static FadRunResult Remove(
            Plan plan, IProgress<FadProgress> progress, System.Threading.CancellationToken token,
            out Result result, out List<Item> done)
        {
            List<List<Item>> grouped;
            List<RemoveTarget> targets = BuildTargets(plan, out grouped);
            Result r = new Result();
            List<Item> tried = new List<Item>();
            FadRunResult run = RemoveRulesRun.Run(
                targets,
                delegate (int i, bool ok, string reason)
                {
                    // Counts per row, not per path: a failed path with three accounts adds 3 to
                    // Errors.
                    foreach (Item item in grouped[i])
                    {
                        if (ok) { item.Result = Msg(10214); r.Removed++; }
                        else { item.Result = Msg(10215) + reason; r.Errors++; }
                        tried.Add(item);
                    }
                }, progress, token);
            result = r;
            done = tried;
            return run;
        }

        // 削除対象を対象パスごとに束ねる。groupsには各対象の行が入る。
        internal static List<RemoveTarget> BuildTargets(Plan plan, out List<List<Item>> groups)
        {
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<RemoveTarget> targets = new List<RemoveTarget>();
            groups = new List<List<Item>>();
            foreach (Item item in plan.RemovableItems())
            {
                int n;
                if (!index.TryGetValue(item.Entry.FullPath, out n))
                {
                    n = targets.Count;
                    index.Add(item.Entry.FullPath, n);
                    targets.Add(new RemoveTarget { Path = item.Entry.FullPath, IsDirectory = item.Entry.IsDirectory });
                    groups.Add(new List<Item>());
                }
                targets[n].Sids.Add(item.Account.Sid);
                groups[n].Add(item);
            }
            return targets;
        }

        /// <summary>
        /// Synchronous variant with the same case-insensitive grouping. Each path is opened once,
        /// every listed SID's rules are removed and the result is applied once. Any exception marks
        /// all rows of that path as failed with one reason and counts none of them as removed.
        /// </summary>
        public static Result Remove(Plan plan)
        {
            Result result = new Result();

            // 対象パスごとに、そのパスで削除する行をまとめる
            Dictionary<string, List<Item>> grouped = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            List<string> paths = new List<string>();
            foreach (Item item in plan.RemovableItems())
            {
                List<Item> list;
                if (!grouped.TryGetValue(item.Entry.FullPath, out list))
                {
                    list = new List<Item>();
                    grouped.Add(item.Entry.FullPath, list);
                    paths.Add(item.Entry.FullPath);
                }
                list.Add(item);
            }

            foreach (string strPath in paths)
            {
                List<Item> items = grouped[strPath];
                // Every row in a group shares one path and so, in practice, one entry, so the
                // first row's directory flag serves for all.
                bool fDirectory = items[0].Entry.IsDirectory;
                try
                {
                    AccessRule accessRule = new AccessRule(LongPath.GetFullPathFix(strPath, fDirectory), fDirectory);
                    foreach (Item item in items) accessRule.RemoveAllRulesOf(new SecurityIdentifier(item.Account.Sid));
                    // Called once per path, after every SID of the group has been removed.
                    accessRule.SetAccessRuleToSecurity();
                    foreach (Item item in items)
                    {
                        item.Result = Msg(10214);
                        result.Removed++;
                    }
                }
                catch (Exception e)
                {
                    FADLog.Error("UnusedAccount.Remove; " + strPath, e);
                    string strReason = AccessRule.FailureReason(e);
                    foreach (Item item in items)
                    {
                        item.Result = Msg(10215) + strReason;
                        result.Errors++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a two-sheet workbook: matched accounts, and rows per account. IsRemove only
        /// changes the title text. The result must be non-null even when nothing was removed,
        /// because IsTruncated is written to it.
        /// </summary>
        public static void Write(Plan plan, List<Account> accounts, List<Item> items,
            bool IsRemove, Result result, string strReport)
        {
            XWorkbook workbook = XWorkbook.New();
            XSheet wsAccount = workbook.Worksheets[0]; wsAccount.Name = Msg(10325);
            XSheet wsItems = workbook.Worksheets.Add(); wsItems.Name = Msg(10326);

            string strOutput = Msg(10176) + plan.Output.FilePath + Msg(10197) + plan.Output.Root + Msg(10198) + plan.Output.OutputDate;
            string strCond = ConditionsText(plan.Conditions);

            // ---- 該当アカウント ----
            string strTitle = Msg(10327) + " " + Msg(IsRemove ? 10328 : 10205);
            string[] aheaders = new string[] { "No", Msg(10329), Msg(10330), Msg(10331), Msg(10332), Msg(10333), Msg(10334), "OU", Msg(10132), Msg(10133), "SID", Msg(10335) };
            object[,] avalues = new object[accounts.Count, aheaders.Length];
            for (int i = 0; i < accounts.Count; i++)
            {
                Account a = accounts[i];
                avalues[i, 0] = i + 1;
                // Marks selected accounts in the selection column; unselected ones are left blank.
                avalues[i, 1] = a.Selected ? "○" : "";
                avalues[i, 2] = a.Name;
                avalues[i, 3] = a.DisplayName;
                avalues[i, 4] = ReasonText(a);
                avalues[i, 5] = LastLogonText(a);
                avalues[i, 6] = a.Created != null ? a.Created.Value.ToString("yyyy/MM/dd") : "";
                avalues[i, 7] = a.OU;
                avalues[i, 8] = a.Rules;
                avalues[i, 9] = a.Owners;
                avalues[i, 10] = a.Sid;
                avalues[i, 11] = a.Note;
            }
            int[] awidths = new int[] { 7, 9, 28, 20, 30, 14, 12, 40, 8, 8, 48, 30 };
            WriteSheet(wsAccount, Msg(10336), strOutput, strCond, aheaders, avalues, awidths);
            // Overwrites the warning row left empty by WriteSheet with the unmatched manual names,
            // in red.
            if (plan.NotFound.Count > 0)
            {
                wsAccount.Cells[ROW_Warning, 0].Value = Msg(10337) + string.Join(", ", plan.NotFound.ToArray());
                wsAccount.Cells[ROW_Warning, 0].Font.Color = DColor.Red;
            }

            // ---- アカウントごとの付与 ----
            string[] iheaders = new string[] { "No", Msg(10098), Msg(10099), Msg(10142), Msg(10330), Msg(10100), Msg(10101), Msg(10102), Msg(10207) };
            int iLimit = 1000000;
            // The sheet is held to 1,000,000 rows: 1,000,000 - 4 - 1 = 999,995 data rows, which
            // start at zero-based row 5, so the last is row 999,999.
            int nCount = Math.Min(items.Count, iLimit - ROW_Header - 1);
            result.IsTruncated = items.Count > nCount;
            object[,] ivalues = new object[nCount, iheaders.Length];
            for (int i = 0; i < nCount; i++)
            {
                Item item = items[i];
                ivalues[i, 0] = i + 1;
                ivalues[i, 1] = item.Entry.FullPath;
                ivalues[i, 2] = Msg(item.Entry.IsDirectory ? 10104 : 10105);
                ivalues[i, 3] = Msg(item.IsOwner ? 10133 : 10132);
                ivalues[i, 4] = item.Account.Name;
                ivalues[i, 5] = item.Permission;
                ivalues[i, 6] = item.Grant;
                ivalues[i, 7] = item.Deny ? "○" : "";
                ivalues[i, 8] = item.Result;
            }
            int[] iwidths = new int[] { 7, 60, 10, 10, 28, 14, 16, 7, 30 };
            WriteSheet(wsItems, Msg(10338), strOutput, strTitle, iheaders, ivalues, iwidths);
            List<string> warnings = new List<string>();
            // Warnings are joined on one red line: no rows, error count and truncation limit.
            if (nCount == 0) warnings.Add(Msg(10339));
            if (result.Errors > 0) warnings.Add(Msg(10209) + result.Errors);
            if (result.IsTruncated) warnings.Add(Msg(10093) + iLimit);
            if (warnings.Count > 0)
            {
                wsItems.Cells[ROW_Warning, 0].Value = String.Join(" ", warnings.ToArray());
                wsItems.Cells[ROW_Warning, 0].Font.Color = DColor.Red;
            }

            // Makes the account sheet the active one when the file is opened.
            wsAccount.Select();

            // Creates the report's folder when it is missing, since SaveAs needs it to exist.
            string strDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strReport));
            if (!System.IO.Directory.Exists(strDirectory)) System.IO.Directory.CreateDirectory(strDirectory);
            workbook.SaveAs(strReport);
        }

        /// <summary>
        /// Writes title, source and note rows, then a styled header row and the data below it.
        /// Column widths are set through row 0 cells.
        /// </summary>
        static void WriteSheet(XSheet ws, string strTitle, string strOutput, string strNote,
            string[] headers, object[,] values, int[] widths)
        {
            ws.Cells[ROW_Title, 0].Value = strTitle;
            ws.Cells[ROW_Title, 0].Font.Bold = true;
            ws.Cells[ROW_Output, 0].Value = strOutput;
            ws.Cells[ROW_Note, 0].Value = strNote;

            for (int i = 0; i < headers.Length; i++)
            {
                XRange cell = ws.Cells[ROW_Header, i];
                cell.Value = headers[i];
                cell.Font.Bold = true;
                cell.Font.Color = DColor.White;
                cell.Interior.Color = AuthorityOutput.HeaderBack;
                cell.HorizontalAlignment = XHAlign.Center;
                ws.Cells[0, i].ColumnWidth = widths[i];
            }
            int nRows = values.GetLength(0);
            // Copies values in blocks of 5000 rows, so one block's array is at most 5000 ×
            // columns.
            for (int start = 0; start < nRows; start += 5000)
            {
                int end = Math.Min(nRows, start + 5000);
                object[,] chunk = new object[end - start, headers.Length];
                for (int i = start; i < end; i++)
                {
                    for (int j = 0; j < headers.Length; j++) chunk[i - start, j] = values[i, j];
                }
                // For start = 0, end = 5000 this covers rows 5 to 5004, just below the header on
                // row 4.
                XRange area = ws.Cells[ROW_Header + 1 + start, 0,
                    ROW_Header + end, headers.Length - 1];
                // Text format is applied before the values are written, so the cells use it.
                area.NumberFormat = "@";
                area.Value = chunk;
            }
            ws.Cells[ROW_Header, 0,
                ROW_Header + Math.Max(nRows, 1), headers.Length - 1].AutoFilter();
            // Freezes everything down to and including the header row.
            ws.WindowInfo.SplitRows = ROW_Header + 1;
            ws.WindowInfo.FreezePanes = true;
        }

        /// <summary>
        /// Lists only the active conditions, e.g. the logon check with its day count. An empty OU
        /// and an empty manual list are left out.
        /// </summary>
        public static string ConditionsText(Conditions conditions)
        {
            List<string> list = new List<string>();
            if (conditions.Disabled) list.Add(Msg(10319));
            if (conditions.NoLogon) list.Add(String.Format(Msg(10340), conditions.Days));
            if (conditions.OU != "") list.Add("OU: " + conditions.OU);
            if (conditions.Manual.Count > 0) list.Add(Msg(10322) + ": " + String.Join(", ", conditions.Manual.ToArray()));
            return Msg(10341) + String.Join(Msg(10323), list.ToArray());
        }

        /// <summary>
        /// Looks up a localized message by its number.
        /// </summary>
        static string Msg(int nMessageID)
        {
            return Messages.Message(nMessageID);
        }
    }
}
