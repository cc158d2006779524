using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
  // Extends the AUTHORITY output file's security (DACL) with orphan SIDs.
  //
  // AUTHORITY writes a partner perspective file as:
  //   Type No FullPath Owner Authority       (tab separated)
  // where an orphan SID shows up twice:
  //   1. in Owner:     an orphan SID remains as the object owner (not removed)
  //   2. in Authority: "<SID>(<permission>) " - the SID keeps access rights
  //                    after the account is deleted (can be removed)
  //
  // A "domain SID" here is S-1-5-21-<a>-<b>-<c>-<rid>.
  // -513 (DOMAIN USERS) is a fixed RID, used to build a comparison SID in the
  //   same domain as the SID being checked.
  //
  // Delete criteria: Deleted only. Resolved / Unknown are not removable.
  // Deleted is concluded when the translation fails (cannot identify) but the
  // same domain answers for -513 (the domain DC is alive, the SID is not).
  internal class OrphanSid
  {
    public enum Status
    {
      Deleted, // the SID fails, but -513 of its domain translates
      Unknown, // the SID and -513 of its domain both fail (might be a DC failure)
      Resolved, // translated normally
    }

    public class SidInfo
    {
      public string Sid;
      public Status Status;
      public int Rules; // grants in Authority column
      public int Owners; // rows having it as the owner
    }

    // One row of the work list. Entry, Sid and IsOwner together decide
    // whether the row can be removed. Permission, Grant, Deny and Result make
    // both the screen (DataGridView) and the report ("SID" sheet) from the
    // same rows, so the columns in XLSX are identical.
    public class Item
    {
      public AuthorityOutput.Entry Entry;
      public string Sid;
      public bool IsOwner;
      public bool Deny;

      public string Permission = "";    // raw permission text as in AUTHORITY (ex. F(i rwx))
      public string Grant = "";         // Authority SID access rights
      public string Result = "";        // "removed" or the failure reason
    }

    public class Plan
    {
      public AuthorityOutput Output;
      public List<Item> Items = new List<Item>();
      /// <summary>
      /// Keys keep the case they were first seen in, but Item.Sid is upper-cased, so IsRemovable
      /// and StatusText only find their entry because the comparer ignores case.
      /// </summary>
      public Dictionary<string, SidInfo> Sids = new Dictionary<string, SidInfo>(StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// Both counts are recomputed over all items on every read.
      /// </summary>
      public int RemovableRules
      { get { int n = 0; foreach (Item Item in Items) if (IsRemovable(Item)) n++; return n; } }
      public int RemovablePaths
      { get {
        HashSet<string> Paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Item Item in Items) if (IsRemovable(Item)) Paths.Add(Item.Entry.FullPath);
        return Paths.Count;
      } }

      // Delete criteria: Deleted only. Not removed by owner, Resolved or Unknown
      public bool IsRemovable(Item item)
      { return !item.IsOwner && Sids[item.Sid].Status == Status.Deleted; }
    }

    public class Result
    {
      public int Items;
      public int Removed;
      public int Errors;
      public bool IsTruncated;
    }

    const string RID_DOMAIN_USERS = "-513";
    /// <summary>
    /// Only domain-form SIDs match: three sub-authorities plus a RID. Well-known and local SIDs
    /// never become items.
    /// </summary>
    static readonly Regex s_regexDomainSid = new Regex(@"^S-1-5-21-\d+-\d+-\d+-\d+$", RegexOptions.IgnoreCase);

    // XLSX layout - the first four rows are title, output, note and warning
    const int ROW_Title = 0;
    const int ROW_Output = 1;
    const int ROW_Note = 2;
    const int ROW_Warning = 3;
    const int ROW_Header = 4;
    const int COLUMN_No = 0;
    const int COLUMN_FullPath = 1;
    const int COLUMN_Type = 2;
    const int COLUMN_Target = 3; // whether the SID is the owner or was granted
    const int COLUMN_Sid = 4;
    const int COLUMN_Status = 5;
    const int COLUMN_Permission = 6;
    const int COLUMN_Grant = 7;
    const int COLUMN_Deny = 8;
    const int COLUMN_Result = 9;
    const int COLUMN_Count = 10;

    /// <summary>
    /// One item per explicit domain-SID grant and one per domain-SID owner. Translation runs here,
    /// at most twice per distinct SID, so analysis contacts the domain.
    /// </summary>
    public static Plan Analyze(string strOutput)
    {
      Plan plan = new Plan();
      plan.Output = AuthorityOutput.Load(strOutput);
      foreach (AuthorityOutput.Entry Entry in plan.Output.Entries)
      {
        foreach (KeyValuePair<string, string> Authority in Entry.Authorities)
        {
          if (!s_regexDomainSid.IsMatch(Authority.Key)) continue;

          AuthorityText.Grant Grant = AuthorityText.GetGrant(Authority.Value);
          // Only explicit entries are counted; an inherited entry is removed on its parent, so it
          // is neither listed nor counted in Rules.
          if (Grant == AuthorityText.Grant.Inherited) continue; // Inherits without own access rights

          plan.Items.Add(new Item
          {
            Entry = Entry,
            Sid = Authority.Key.ToUpper(),
            Permission = Authority.Value,
            Grant = AuthorityText.GrantText(Grant),
            Deny = AuthorityText.HasDeny(Authority.Value),
          });
          // The first sight of a SID decides its status; later rows with the same SID in any case
          // reuse it.
          GetSidInfo(plan, Authority.Key).Rules++;
        }

        if (s_regexDomainSid.IsMatch(Entry.Owner))
        {
          // Owner rows are listed for the report only; IsRemovable always rejects them.
          plan.Items.Add(new Item { Entry = Entry, Sid = Entry.Owner.ToUpper(), IsOwner = true });
          GetSidInfo(plan, Entry.Owner).Owners++;
        }
      }

      return plan;
    }

    static SidInfo GetSidInfo(Plan plan, string strSid)
    {
      SidInfo Info;
      if (plan.Sids.TryGetValue(strSid, out Info) == false)
      {
        Info = new SidInfo { Sid = strSid.ToUpper(), Status = CheckStatus(strSid) };
        plan.Sids.Add(strSid, Info);
      }

      return Info;
    }

    // Each SID is checked once per plan; the result is kept in plan.Sids.
    static Status CheckStatus(string strSid)
    {
      // Any successful translation counts as alive, whatever domain answered.
      if (CanTranslate(strSid)) return Status.Resolved;

      // An unexpected error must not rate a live account as deleted. Only
      // a reachable domain (-513) may turn the failure into Deleted
      string Domain = strSid.Substring(0, strSid.LastIndexOf('-')) + RID_DOMAIN_USERS;
      // The RID is cut at the last dash and -513 appended, e.g. S-1-5-21-10-20-30-1105 becomes
      // S-1-5-21-10-20-30-513. The regex guarantees a dash, so LastIndexOf is never -1.
      return CanTranslate(Domain) ? Status.Deleted : Status.Unknown;
    }

    static bool CanTranslate(string strSid)
    {
      // Every exception counts as failure, a mapping failure and an unreachable domain alike;
      // CheckStatus tells them apart through the -513 probe.
      try { new System.Security.Principal.SecurityIdentifier(strSid).Translate(typeof(System.Security.Principal.NTAccount)); return true; }
      catch (Exception) { return false; }
    }

    // Write the file DACL (when IsRemove is true) and the report.
    //
    // Returns the outcome (Removed / Errors are filled only when IsRemove is
    // true); per item results remain in Item.Result.
    public static Result Execute(Plan plan, bool IsRemove, string strReport)
    {
      // Removal runs before Write so Item.Result and Result.Errors are filled in when the report
      // is built.
      Result Result = IsRemove ? Remove(plan) : new Result();
      Result.Items = plan.Items.Count;
      // The report lists every item, not just the removable ones.
      Write(plan, plan.Items, IsRemove, Result, strReport);
      return Result;
    }

    // The orphan rows that -remove would act on.
    public static List<Item> RemovableItems(Plan plan)
    { return plan.Items.FindAll(plan.IsRemovable); }

    // Delete the removable rows through the in-process RemoveRules library
    // and record their outcome. The caller saves plan.Output.
    //
    // result and done receive what RemoveRulesRun.Run delivers through its
    // per-target callback.
    internal static Core.FadRunResult Remove(Plan plan,
      IProgress<Core.FadProgress> progress, System.Threading.CancellationToken token,
      out Result result, out List<Item> done)
    {
      List<List<Item>> Groups;
      // Groups[i] lines up with Targets[i]; the callback's index refers to both.
      List<Core.RemoveTarget> Targets = BuildTargets(plan, out Groups);
      Result Counts = new Result();
      List<Item> Tried = new List<Item>();

      Core.FadRunResult Code = Core.RemoveRulesRun.Run(Targets,
        delegate(int i, bool Ok, string reason)
        {
          foreach (Item Item in Groups[i])
          {
            if (Ok)
            {
              // Counts are per item, so one failed path adds one error for each of its SIDs.
              Item.Result = Msg(10214);
              Counts.Removed++;
            }
            else
            {
              Item.Result = Msg(10215) + reason;
              Counts.Errors++;
            }

            Tried.Add(Item);
          }
        }, progress, token);

      result = Counts;
      done = Tried;
      return Code;
    }

    // The orphan rows that -remove would act on, grouped per target path
    // (one RemoveTarget per path covers all of its rows).
    internal static List<Core.RemoveTarget> BuildTargets(Plan plan, out List<List<Item>> groups)
    {
      Dictionary<string, int> Index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      List<Core.RemoveTarget> Targets = new List<Core.RemoveTarget>();
      groups = new List<List<Item>>();
      foreach (Item Item in RemovableItems(plan))
      {
        int i;
        if (Index.TryGetValue(Item.Entry.FullPath, out i) == false)
        {
          // The index is taken before the Add so it points at the new target; groups is appended
          // in the same step to keep both lists aligned.
          i = Targets.Count;
          Index.Add(Item.Entry.FullPath, i);
          Targets.Add(new Core.RemoveTarget { Path = Item.Entry.FullPath, IsDirectory = Item.Entry.IsDirectory });
          groups.Add(new List<Item>());
        }

        Targets[i].Sids.Add(Item.Sid);
        groups[i].Add(Item);
      }

      return Targets;
    }

    // Remove the removable rows in this process, on the caller's thread.
    public static Result Remove(Plan plan)
    {
      Result Result = new Result();

      // Group the rows per file, so each file's DACL is written once.
      Dictionary<string, List<Item>> Groups = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
      // Paths keeps first-seen order, so files are written in item order rather than dictionary
      // order.
      List<string> Paths = new List<string>();
      foreach (Item Item in RemovableItems(plan))
      {
        List<Item> Group;
        if (Groups.TryGetValue(Item.Entry.FullPath, out Group) == false)
        {
          Group = new List<Item>();
          Groups.Add(Item.Entry.FullPath, Group);
          Paths.Add(Item.Entry.FullPath);
        }

        Group.Add(Item);
      }

      foreach (string strPath in Paths)
      {
        List<Item> Group = Groups[strPath];
        // All rows of a group share one path, so the first row's IsDirectory stands for the group.
        bool IsDirectory = Group[0].Entry.IsDirectory;
        try
        {
          AccessRule Rule = new AccessRule(FileAuthorityDesigner.Lib.LongPath.GetFullPathFix(strPath, IsDirectory), IsDirectory);
          foreach (Item Item in Group)
            Rule.RemoveAllRulesOf(new System.Security.Principal.SecurityIdentifier(Item.Sid));
          // The DACL is written once after every SID is dropped in memory. A failure here leaves
          // the whole path unchanged and marks all its rows failed.
          Rule.SetAccessRuleToSecurity();

          // Rows are marked removed only after the write succeeded.
          foreach (Item Item in Group)
          {
            Item.Result = Msg(10214);
            Result.Removed++;
          }
        }
        catch (Exception e)
        {
          FADLog.Error("OrphanSid.Remove; " + strPath, e);
          foreach (Item Item in Group)
          {
            Item.Result = Msg(10215) + AccessRule.FailureReason(e);
            Result.Errors++;
          }
        }
      }

      return Result;
    }
    internal static string ToJson(Plan plan, string strVersion)
    {
      JsonText Out = new JsonText();
      Out.BeginObject()
         .Property("schema", "fad/1")
         .Property("command", "orphan")
         .Property("fad", strVersion ?? "");
      Out.Name("source").BeginObject()
         .Property("file", plan.Output.FilePath ?? "")
         .Property("root", plan.Output.Root ?? "")
         .Property("outputDate", plan.Output.OutputDate ?? "")
         .EndObject();
      Out.Name("sids").BeginArray();
      foreach (SidInfo Info in plan.Sids.Values)
      {
        Out.BeginObject().Property("sid", Info.Sid ?? "")
           .Property("status", Info.Status.ToString().ToLowerInvariant())
           .Property("rules", (long)Info.Rules)
           .Property("owners", (long)Info.Owners)
           .EndObject();
      }
      Out.EndArray();
      Out.Name("items").BeginArray();
      foreach (Item Item in plan.Items)
      {
        Out.BeginObject()
           .Property("path", Item.Entry.FullPath ?? "")
           .Property("isDirectory", Item.Entry.IsDirectory)
           .Property("sid", Item.Sid ?? "")
           .Property("isOwner", Item.IsOwner)
           .Property("permission", Item.Permission ?? "")
           .Property("deny", Item.Deny)
           .Property("removable", plan.IsRemovable(Item))
           .EndObject();
      }
      Out.EndArray();
      Out.Name("summary").BeginObject()
         .Property("removableRules", (long)plan.RemovableRules)
         .Property("removablePaths", (long)plan.RemovablePaths)
         .EndObject();
      // The JSON carries every item with no row cap, so truncated is written as false.
      Out.Property("count", (long)plan.Items.Count)
         .Property("truncated", false)
         .StringArray("warnings", new string[0])
         .EndObject();
      return Out.ToString();
    }
    public static string StatusText(Plan plan, Item item)
    { return StatusText(plan.Sids[item.Sid].Status); }

    static string StatusText(Status status)
    {
      switch (status)
      {
        case Status.Deleted: return Msg(10210);
        case Status.Unknown: return Msg(10211);
        default: return Msg(10212);
      }
    }

    // Result - the XLSX written by -orphan: the item sheet plus the "SID"
    // sheet. Each row is one item, ordered like the screen, with the same
    // columns.
    public static void Write(Plan plan, List<Item> items, bool IsRemove, Result result, string strReport)
    {
      XWorkbook Book = XWorkbook.New();
      XSheet SEC1 = Book.Worksheets[0];
      SEC1.Name = Msg(10201);

      XSheet SID = Book.Worksheets.Add();
      SID.Name = "SID";

      // Rows 0 (title), 1 (output), 2 (note) and 3 (warning) come before the header.
      SEC1.Cells[ROW_Title, 0].Value = Msg(10202);
      SEC1.Cells[ROW_Title, 0].Font.Bold = true;
      SEC1.Cells[ROW_Output, 0].Value = Msg(10176) + plan.Output.FilePath +
        Msg(10197) + plan.Output.Root + Msg(10198) + plan.Output.OutputDate;
      SEC1.Cells[ROW_Note, 0].Value = Msg(10203) + " " + Msg(IsRemove ? 10204 : 10205);

      string[] Header = new string[] {
        "No", Msg(10098), Msg(10099), Msg(10142),
        "SID", Msg(10206), Msg(10100), Msg(10101), Msg(10102), Msg(10207) };
      for (int i = 0; i < COLUMN_Count; i++)
      {
        XRange Cell = SEC1.Cells[ROW_Header, i];
        Cell.Value = Header[i];
        Cell.Font.Bold = true;
        Cell.Font.Color = Color.White;
        Cell.Interior.Color = AuthorityOutput.HeaderBack;
        Cell.HorizontalAlignment = XHAlign.Center;
      }

      // The sheet holds at most MaxRow rows, the header above uses five of them
      // (rows 0-4: title, output, note, warning, header)
      const int MaxRow = 1000000;
      // Five rows (0-4) precede the data, so at most 999,995 items fit; with 1,000,003 items the
      // last 8 are dropped and IsTruncated is set.
      int maxData = MaxRow - 4 - 1;

      int nData = Math.Min(items.Count, maxData);
      result.IsTruncated = items.Count > nData;

      // Write the rows through one Value assignment per block.
      const int Block = 5000;
      for (int offset = 0; offset < nData; offset += Block)
      {
        int nEnd = Math.Min(nData, offset + Block);

        // Rows are sent as one 2-D array per block of up to 5,000, rather than cell by cell.
        object[,] Values = new object[nEnd - offset, COLUMN_Count];
        for (int i = offset; i < nEnd; i++)
        {
          Item Item = items[i];
          int nRow = i - offset;
          // No is the 1-based position in items, not the AUTHORITY line number.
          Values[nRow, 0] = i + 1; // No
          Values[nRow, 1] = Item.Entry.FullPath;
          Values[nRow, 2] = Msg(Item.Entry.IsDirectory ? 10104 : 10105); // folder / file
          Values[nRow, 3] = Msg(Item.IsOwner ? 10133 : 10132); // owner / authority
          Values[nRow, 4] = Item.Sid;
          Values[nRow, 5] = StatusText(plan, Item);
          Values[nRow, 6] = Item.Permission; // raw FileSystemRights text, never translated
          Values[nRow, 7] = Item.Grant;
          Values[nRow, 8] = Item.Deny ? "○" : "";
          Values[nRow, 9] = Item.Result;
        }

        // The end row is inclusive: offset 0 and nEnd 5000 cover rows 5 through 5004.
        XRange Block_ = SEC1.Cells[ROW_Header + 1 + offset, COLUMN_No, ROW_Header + nEnd, COLUMN_Count - 1];
        // Text format is set before the values, so paths, SIDs and permission text are stored as
        // typed, not reinterpreted by the spreadsheet.
        Block_.NumberFormat = "@";
        Block_.Value = Values;
      }

      List<string> Warnings = new List<string>();
      if (nData == 0) Warnings.Add(Msg(10208)); // no orphan SID
      // Errors is nonzero only when removal ran.
      if (result.Errors > 0) Warnings.Add(Msg(10209) + result.Errors);
      if (result.IsTruncated) Warnings.Add(Msg(10093) + MaxRow);

      if (Warnings.Count > 0)
      {
        SEC1.Cells[ROW_Warning, 0].Value = string.Join(" ", Warnings.ToArray());
        SEC1.Cells[ROW_Warning, 0].Font.Color = Color.Red;
      }

      // Math.Max keeps at least one row under the header, so the filter range stays valid when
      // there are no items.
      SEC1.Cells[ROW_Header, COLUMN_No, ROW_Header + Math.Max(nData, 1),
        COLUMN_Count - 1].AutoFilter();

      int[] Widths = new int[] { 7, 60, 10, 10, 50, 18, 14, 16, 7, 30 };
      for (int i = 0; i < COLUMN_Count; i++)
        SEC1.Cells[0, i].ColumnWidth = Widths[i];

      // Freezes rows 0-4, keeping title, notes and header in view.
      SEC1.WindowInfo.SplitRows = 5;
      SEC1.WindowInfo.FreezePanes = true;

      // SID list (SID / status / rules / owners)
	  string[] headerSid = new string [] { "SID", Msg(10206), Msg(10132), Msg(10133) };
      for (int i = 0; i < headerSid.Length; i++)
      {
        XRange Cell = SID.Cells[0, i];
        Cell.Value = headerSid[i];
        Cell.Font.Bold = true;
        Cell.Font.Color = Color.White;
        Cell.Interior.Color = AuthorityOutput.HeaderBack;
      }

      int nSidRow = 1;
      foreach (SidInfo Info in plan.Sids.Values)
      {
        SID.Cells[nSidRow, 0].Value = Info.Sid;
        SID.Cells[nSidRow, 1].Value = StatusText(Info.Status);
        SID.Cells[nSidRow, 2].Value = Info.Rules;
        SID.Cells[nSidRow, 3].Value = Info.Owners;
        nSidRow++;
      }
      
      // The note is placed one blank row below the last SID.
      SID.Cells[nSidRow + 1, 0].Value = Msg(10213);

      SID.Cells[0, 0].ColumnWidth = 50;
      SID.Cells[0, 1].ColumnWidth = 22;
      SID.Cells[0, 2].ColumnWidth = 10;
      SID.Cells[0, 3].ColumnWidth = 10;

      // Open the report on the item sheet
      SEC1.Select();

      // GetFullPath resolves a relative report path against the current directory before its
      // folder is created.
      string strFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strReport));
      if (Directory.Exists(strFolder) == false) Directory.CreateDirectory(strFolder);
      Book.SaveAs(strReport);
    }

    static string Msg(int nMessageID)
    { return Messages.Message(nMessageID); }
  }
}
