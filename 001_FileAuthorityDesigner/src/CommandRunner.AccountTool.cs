using FileAuthorityDesigner.Lib;
using System;
using System.Collections.Generic;
using System.IO;

namespace FileAuthorityDesigner
{
    /// <summary>cleanup command-line commands (/sid orphan, /account unused) : write the confirm list first and act against
    /// the listed accounts only when /remove is true (fad-28, see FAD_CLI5_PLAN1.md)</summary>
    internal static partial class CommandRunner
    {
        /// <summary>orphan SIDs in an authority workbook (fad-24 P10a, SIDクリーンアップ①/③) : analyze into the
        /// standard confirm workbook first and remove the orphan SIDs only when /remove is true and the licence is
        /// enterprise.<br />
        /// /json reports the analysis as one object and removes nothing. The output file passes
        /// through Path.GetFullPath before it is written (ODD6-1, DD35-1)</summary>
        internal static int ExecuteOrphanSid(string[] args, Func<bool> isEnterprise)
        {
            // args[1] is the authority list. Options start at index 2.
            if (args.Length < 2)
            {
                Console.WriteLine(Messages.Message(10223));    // orphan SID : an authority list file should be entered
                return 2;
            }
            string strOutput = args[1];
            string strTargetPath = Path.Combine(Directory.GetCurrentDirectory(),
                "DeletedAccounts_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            bool Remove = false;
            string strJson = null;
            for (int iCount = 2; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strTargetPath = args[++iCount];
                }
                else if (strName == "/remove" && (iCount + 1 < args.Length))
                {
                    Remove = (args[++iCount].ToLower() == "true");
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
                Console.WriteLine(Messages.Message(10223));
                return 2;
            }
            // Checked before any work, so /remove true without an enterprise licence ends with 2
            // even when nothing would be removed. A null check counts as not enterprise.
            if (Remove && ((isEnterprise == null) || isEnterprise() == false))
            {
                Console.WriteLine(Messages.Message(10225));    // removal requires an enterprise license
                return 2;
            }

            if (strJson != null)
            {
                // JSON and removal exclude each other; the pair is reported as an invalid option.
                if (Remove)
                {
                    Console.WriteLine(Messages.Message(1142) + "/json /remove true");
                    return 2;
                }
                return WriteJson(strJson, outcome =>
                {
                    string strVersion = JsonVersion();
                    var sidPlan = OrphanSid.Analyze(Path.GetFullPath(strOutput));
                    outcome.Count = sidPlan.Items.Count;
                    outcome.ExitCode = (sidPlan.Items.Count > 0) ? 4 : 0;
                    return OrphanSid.ToJson(sidPlan, strVersion);
                });
            }

            try
            {
                strTargetPath = Path.GetFullPath(strTargetPath);    // Excel writes with a \\?\ path otherwise (DD10-3)
                OrphanSid.Result sidResult;
                using (StartReadingProgress())    // report the rows read while the analysis runs (DD13-4)
                {
                    // Analysis and removal run in one step. With Remove false, only the confirm
                    // workbook is written.
                    sidResult = OrphanSid.Execute(OrphanSid.Analyze(Path.GetFullPath(strOutput)), Remove, strTargetPath);
                }
                string strMessage = Messages.Message(10224) + sidResult.Items.ToString();    // count is always in the 10224 position
                if (Remove)
                {
                    strMessage += Messages.Message(10222) + sidResult.Removed.ToString();
                }
                Console.WriteLine(strMessage + " : " + strTargetPath);
                // Errors take precedence: 1 even when truncated.
                if (sidResult.Errors > 0)
                {
                    Console.WriteLine(Messages.Message(10209) + sidResult.Errors.ToString());    // != 0 -> 1
                    return 1;
                }
                if (sidResult.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                // After a removal the result is 0 even when items were found. Without /remove,
                // found items give 4.
                return (Remove || (sidResult.Items == 0)) ? 0 : 4;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteOrphanSid", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }

        /// <summary>authority accounts matching /disabled true, /days N, /accounts list or /ou (fad-24 P10b,
        /// UnusedAccount.cs) : analyze into the standard confirm workbook first and remove the matched
        /// accounts only when /remove is true and the licence is enterprise.<br />
        /// /json reports the analysis as one object and removes nothing. The output file passes
        /// through Path.GetFullPath before it is written (ODD6-1, DD35-1), the same as /sid</summary>
        internal static int ExecuteUnusedAccount(string[] args, Func<bool> isEnterprise)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Messages.Message(10223));
                return 2;
            }
            string strOutput = args[1];
            string strTargetPath = Path.Combine(Directory.GetCurrentDirectory(),
                "UnusedAccounts_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            bool Remove = false;
            var conditions = new UnusedAccount.Conditions();
            string strJson = null;
            for (int iCount = 2; iCount < args.Length; iCount++)
            {
                string strName = args[iCount].ToLower();
                if (strName == "/file" && (iCount + 1 < args.Length))
                {
                    strTargetPath = args[++iCount];
                }
                else if (strName == "/remove" && (iCount + 1 < args.Length))
                {
                    Remove = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/disabled" && (iCount + 1 < args.Length))
                {
                    conditions.Disabled = (args[++iCount].ToLower() == "true");
                }
                else if (strName == "/days" && (iCount + 1 < args.Length) && int.TryParse(args[iCount + 1], out int iDays) && (iDays >= 0))
                {
                    // /days takes an integer >= 0. 0 turns the no-logon condition off and keeps
                    // the default Days. A negative or non-numeric value falls to the
                    // invalid-option branch.
                    iCount++;
                    conditions.NoLogon = (iDays > 0);
                    conditions.Days = (iDays > 0) ? iDays : conditions.Days;
                }
                else if (strName == "/ou" && (iCount + 1 < args.Length))
                {
                    // A blank value trims to "" and leaves the OU condition unset in the check
                    // below.
                    conditions.OU = args[++iCount].Trim();
                }
                else if (strName == "/accounts" && (iCount + 1 < args.Length))
                {
                    // Split on ';' or ',' and trimmed, with blanks dropped: "a; b,,c" gives a, b
                    // and c.
                    foreach (string strAccount in args[++iCount].Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (strAccount.Trim() != "")
                        {
                            conditions.Manual.Add(strAccount.Trim());
                        }
                    }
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
                Console.WriteLine(Messages.Message(10223));
                return 2;
            }
            // At least one of the four conditions is required; /remove alone is not enough.
            if (conditions.Disabled == false && conditions.NoLogon == false && conditions.OU == "" && conditions.Manual.Count == 0)
            {
                Console.WriteLine(Messages.Message(10355));    // unused account : at least one condition should be entered
                return 2;
            }
            if (Remove && ((isEnterprise == null) || isEnterprise() == false))
            {
                Console.WriteLine(Messages.Message(10225));    // removal requires an enterprise license
                return 2;
            }

            if (strJson != null)
            {
                if (Remove)
                {
                    Console.WriteLine(Messages.Message(1142) + "/json /remove true");
                    return 2;
                }
                return WriteJson(strJson, outcome =>
                {
                    string strVersion = JsonVersion();
                    var analysis = UnusedAccount.Analyze(Path.GetFullPath(strOutput), conditions);
                    outcome.Count = analysis.Accounts.Count;
                    outcome.ExitCode = (analysis.Accounts.Count > 0) ? 4 : 0;
                    return UnusedAccount.ToJson(analysis, strVersion);
                });
            }

            try
            {
                strTargetPath = Path.GetFullPath(strTargetPath);    // Excel writes with a \\?\ path otherwise (DD10-3)
                UnusedAccount.Plan plan;
                UnusedAccount.Result unusedResult;
                string strMessage;
                using (StartReadingProgress())    // report the rows read while the analysis runs (DD13-4)
                {
                    plan = UnusedAccount.Analyze(Path.GetFullPath(strOutput), conditions);
                    // With /remove the workbook lists only the removable items; otherwise it lists
                    // every matched item.
                    var written = Remove ? plan.RemovableItems() : plan.Items;
                    // Without /remove no removal runs, and a fresh Result is written and checked
                    // below.
                    unusedResult = Remove ? UnusedAccount.Remove(plan) : new UnusedAccount.Result();
                    UnusedAccount.Write(plan, plan.Accounts, written, Remove, unusedResult, strTargetPath);
                    strMessage = string.Format(Messages.Message(10356), plan.Accounts.Count, plan.Items.Count);
                    if (Remove)
                    {
                        strMessage += Messages.Message(10222) + unusedResult.Removed.ToString();
                    }
                }
                Console.WriteLine(strMessage + " : " + strTargetPath);
                // Names from /accounts that were not found are printed, but do not change the exit
                // code.
                if (plan.NotFound.Count > 0)
                {
                    Console.WriteLine(Messages.Message(10337) + string.Join(", ", plan.NotFound.ToArray()));
                }
                if (unusedResult.Errors > 0)
                {
                    Console.WriteLine(Messages.Message(10209) + unusedResult.Errors.ToString());
                    return 1;
                }
                if (unusedResult.IsTruncated)
                {
                    Console.WriteLine(Messages.Message(10113));
                    return 3;
                }
                // After a removal the result is 0 even when accounts matched. Without /remove,
                // matches give 4.
                return (Remove || (plan.Accounts.Count == 0)) ? 0 : 4;
            }
            catch (Exception ex)
            {
                FADLog.Error("ExecuteUnusedAccount", ex);
                Console.WriteLine(Lib.ExceptionText.Of(ex));
                Console.WriteLine(Messages.Message(1144));    // TASK was failed
                return 1;
            }
        }
    }
}
