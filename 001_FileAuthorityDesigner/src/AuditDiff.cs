/*
 * Compares two permission outputs, previous and current, and turns their differences into a list
 * of change records, then writes that list either to an xlsx workbook with a readme sheet and a
 * ledger sheet or to a JSON string. Create and CreateJson load both files and pass them on, while
 * ToJson and Create both warn when the two roots differ and both run the same Compare. Compare
 * fills the counters of a shared Result while it appends changes, so the summary counts and the
 * list agree. Write may cap the ledger rows and sets the truncation flag on that same Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// 2時点の権限出力を比較し、差分をExcelまたはJSONで出力する。
    /// </summary>
    internal class AuditDiff
    {
        /// <summary>
        /// Zero-based ledger column indexes in the order of the headers and widths arrays in Write;
        /// COLUMN_Count (11) sets the length of both arrays and of each value row.
        /// </summary>
        private const int COLUMN_No = 0;
        private const int COLUMN_Kind = 1;
        private const int COLUMN_Target = 2;
        private const int COLUMN_FullPath = 3;
        private const int COLUMN_Type = 4;
        private const int COLUMN_Account = 5;
        private const int COLUMN_DisplayName = 6;
        private const int COLUMN_Previous = 7;
        private const int COLUMN_Current = 8;
        private const int COLUMN_Grant = 9;
        private const int COLUMN_Deny = 10;
        private const int COLUMN_Count = 11;

        /// <summary>
        /// 変更の種類
        /// </summary>
        public enum Kind
        {
            Added,
            Removed,
            Changed
        }

        /// <summary>
        /// 変更の対象
        /// </summary>
        public enum Target
        {
            /// <summary>アカウントの権限</summary>
            Authority,
            /// <summary>オーナー</summary>
            Owner,
            /// <summary>継承有効・無効</summary>
            Inheritance,
            /// <summary>ファイル・フォルダーの追加・削除</summary>
            Item
        }

        /// <summary>
        /// 変更1件
        /// </summary>
        private class Change
        {
            /// <summary>
            /// Entry holds the current entry, or the previous entry for a removed item. Previous
            /// and Current hold a permission text, an owner, or an inheritance label, depending on
            /// Target. Grant and Deny are filled only for authority changes.
            /// </summary>
            public Kind Kind;
            public Target Target;
            public AuthorityOutput.Entry Entry;
            public string Account = "";
            public string Previous = "";
            public string Current = "";
            public string Grant = "";
            public bool Deny;
        }

        /// <summary>
        /// 比較結果
        /// </summary>
        public class Result
        {
            public int AuthorityAdded;
            public int AuthorityRemoved;
            public int AuthorityChanged;
            public int OwnerChanged;
            public int InheritanceChanged;
            public int ItemAdded;
            public int ItemRemoved;

            /// <summary>
            /// Sum of all seven counters; Write uses it for the summary's total row and for the
            /// note shown when nothing changed.
            /// </summary>
            public int Total
            {
                get
                {
                    return AuthorityAdded + AuthorityRemoved + AuthorityChanged + OwnerChanged + InheritanceChanged + ItemAdded + ItemRemoved;
                }
            }

            /// <summary>
            /// Warning stays empty when both roots match. IsTruncated is set only by Write, and
            /// IsCancelled only by the early returns in Create, which leave every counter at zero.
            /// </summary>
            public string Warning = "";
            public bool IsTruncated;
            public bool IsCancelled;
        }

        /// <summary>
        /// Same as the overload below, but it cannot be cancelled.
        /// </summary>
        public static Result Create(string strPrevious, string strCurrent, string strOutput, bool IsInherited)
        {
            return Create(strPrevious, strCurrent, strOutput, IsInherited, CancellationToken.None);
        }

        /// <summary>
        /// The token is checked before and after each load and after Compare, but not during Write.
        /// A cancel returns a fresh Result and writes no file, while a cancel after Compare has
        /// finished still writes the workbook.
        /// </summary>
        public static Result Create(string strPrevious, string strCurrent, string strOutput, bool IsInherited, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return new Result { IsCancelled = true };
            }
            AuthorityOutput previous = AuthorityOutput.Load(strPrevious);
            if (token.IsCancellationRequested)
            {
                return new Result { IsCancelled = true };
            }
            AuthorityOutput current = AuthorityOutput.Load(strCurrent);
            if (token.IsCancellationRequested)
            {
                return new Result { IsCancelled = true };
            }
            Result result = new Result();
            // Roots are compared case-insensitively. A mismatch only adds a warning, and entries
            // are still matched by full path.
            if (!string.Equals(previous.Root, current.Root, StringComparison.OrdinalIgnoreCase))
            {
                result.Warning = Messages.Message(10139) + previous.Root + " / " + current.Root;
            }
            List<Change> changes = Compare(previous, current, IsInherited, result);
            if (token.IsCancellationRequested)
            {
                return new Result { IsCancelled = true };
            }
            Write(previous, current, changes, IsInherited, result, strOutput);
            return result;
        }

        /// <summary>
        /// Loads both files with no cancellation check and hands them to ToJson.
        /// </summary>
        internal static string CreateJson(string strPrevious, string strCurrent, bool IsInherited, string strVersion, out Result result)
        {
            AuthorityOutput previous = AuthorityOutput.Load(strPrevious);
            AuthorityOutput current = AuthorityOutput.Load(strCurrent);
            return ToJson(previous, current, IsInherited, strVersion, out result);
        }

        /// <summary>
        /// 既に読み込んだ出力どうしを比較し、結果をJSONで返す。
        /// </summary>
        internal static string ToJson(AuthorityOutput previous, AuthorityOutput current, bool IsInherited, string strVersion, out Result result)
        {
            result = new Result();
            if (!string.Equals(previous.Root, current.Root, StringComparison.OrdinalIgnoreCase))
            {
                result.Warning = Messages.Message(10139) + previous.Root + " / " + current.Root;
            }
            // Fills the counters of result before the summary object below reads them.
            List<Change> changes = Compare(previous, current, IsInherited, result);
            JsonText json = new JsonText();
            // Header properties; a null version is written as an empty string.
            json.BeginObject()
                .Property("schema", "fad/1")
                .Property("command", "diff")
                .Property("fad", strVersion ?? "")
                .Property("includeInherited", IsInherited);
            json.Name("previous").BeginObject()
                .Property("file", previous.FilePath ?? "")
                .Property("root", previous.Root ?? "")
                .Property("outputDate", previous.OutputDate ?? "")
                .EndObject();
            json.Name("current").BeginObject()
                .Property("file", current.FilePath ?? "")
                .Property("root", current.Root ?? "")
                .Property("outputDate", current.OutputDate ?? "")
                .EndObject();
            json.Name("summary").BeginObject()
                .Property("authorityAdded", (long)result.AuthorityAdded)
                .Property("authorityRemoved", (long)result.AuthorityRemoved)
                .Property("authorityChanged", (long)result.AuthorityChanged)
                .Property("ownerChanged", (long)result.OwnerChanged)
                .Property("inheritanceChanged", (long)result.InheritanceChanged)
                .Property("itemAdded", (long)result.ItemAdded)
                .Property("itemRemoved", (long)result.ItemRemoved)
                .EndObject();
            // One object per change, in the order Compare produced them. Grant is not included
            // here.
            json.Name("items").BeginArray();
            foreach (Change change in changes)
            {
                // Enum names are lowercased, so Kind.Added becomes "added" and Target.Inheritance
                // becomes "inheritance".
                json.BeginObject()
                    .Property("kind", change.Kind.ToString().ToLowerInvariant())
                    .Property("target", change.Target.ToString().ToLowerInvariant())
                    .Property("path", change.Entry == null ? "" : (change.Entry.FullPath ?? ""))
                    .Property("isDirectory", change.Entry != null && change.Entry.IsDirectory)
                    .Property("account", change.Account ?? "")
                    .Property("previous", change.Previous ?? "")
                    .Property("current", change.Current ?? "")
                    .Property("deny", change.Deny)
                    .EndObject();
            }
            json.EndArray();
            List<string> warnings = new List<string>();
            if (result.Warning != "")
            {
                warnings.Add(result.Warning);
            }
            // truncated is always false, because every change goes into items and only the Excel
            // ledger caps its rows. count equals the number of items.
            json.Property("count", (long)changes.Count).Property("truncated", false).StringArray("warnings", warnings).EndObject();
            return json.ToString();
        }

        /// <summary>
        /// Walks the current entries first, adding owner, inheritance and authority changes for
        /// each path that exists on both sides. It then walks the previous entries for removed
        /// items, so removed items always come last in the list.
        /// </summary>
        private static List<Change> Compare(AuthorityOutput previous, AuthorityOutput current, bool IsInherited, Result result)
        {
            List<Change> changes = new List<Change>();
            // If either output omitted inherited entries, a path missing on one side may only have
            // been left out. Item additions and removals are therefore reported only when neither
            // side omitted them.
            bool bIsFullCompare = !previous.IsOmitInherited && !current.IsOmitInherited;
            foreach (AuthorityOutput.Entry entry in current.Entries)
            {
                AuthorityOutput.Entry old;
                // A path missing from previous counts as an added item under full compare. It is
                // skipped in every case because there is nothing to compare it with.
                if (!previous.ByPath.TryGetValue(entry.FullPath, out old))
                {
                    if (bIsFullCompare)
                    {
                        changes.Add(new Change { Kind = Kind.Added, Target = Target.Item, Entry = entry });
                        result.ItemAdded++;
                    }
                    continue;
                }
                // Ordinal comparison, so an owner name that differs only in case counts as a
                // change.
                if (!string.Equals(old.Owner, entry.Owner, StringComparison.Ordinal))
                {
                    changes.Add(new Change { Kind = Kind.Changed, Target = Target.Owner, Entry = entry, Previous = old.Owner, Current = entry.Owner });
                    result.OwnerChanged++;
                }
                // The raw flags are compared here. This result is also reused below to report
                // authority changes that would otherwise be filtered out.
                bool bInheritanceIsChanged = !string.Equals(old.InheritanceFlg, entry.InheritanceFlg, StringComparison.Ordinal);
                if (bInheritanceIsChanged)
                {
                    changes.Add(new Change { Kind = Kind.Changed, Target = Target.Inheritance, Entry = entry, Previous = InheritanceText(old.InheritanceFlg), Current = InheritanceText(entry.InheritanceFlg) });
                    result.InheritanceChanged++;
                }
                // Union of account names: current accounts in key order, followed by accounts that
                // exist only in previous, each account listed once.
                List<string> accounts = new List<string>(entry.Authorities.Keys);
                foreach (string strAccount in old.Authorities.Keys)
                {
                    if (!entry.Authorities.ContainsKey(strAccount))
                    {
                        accounts.Add(strAccount);
                    }
                }
                foreach (string strAccount in accounts)
                {
                    string strPreviousPermission;
                    // An account absent on one side leaves that permission null. Both can never be
                    // null, because the account comes from at least one side.
                    old.Authorities.TryGetValue(strAccount, out strPreviousPermission);
                    string strCurrentPermission;
                    entry.Authorities.TryGetValue(strAccount, out strCurrentPermission);
                    if (string.Equals(strPreviousPermission, strCurrentPermission, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Two different texts that SameCellText judges equal for this entry's
                    // directory flag are treated as no change. Only a true result skips the
                    // account.
                    if (strPreviousPermission != null && strCurrentPermission != null && PermissionCell.SameCellText(strPreviousPermission, strCurrentPermission, entry.IsDirectory) == true)
                    {
                        continue;
                    }
                    // When inherited rights are not requested, a change is dropped if neither side
                    // holds a non-inherited grant, unless the inheritance flag changed. For
                    // example, an inherited right whose text changed under an unchanged flag is
                    // skipped, and so is an account newly added with an inherited grant.
                    bool bIsReported = IsInherited || bInheritanceIsChanged || (strPreviousPermission != null && AuthorityText.GetGrant(strPreviousPermission) != AuthorityText.Grant.Inherited) ||
                        (strCurrentPermission != null && AuthorityText.GetGrant(strCurrentPermission) != AuthorityText.Grant.Inherited);
                    if (!bIsReported)
                    {
                        continue;
                    }
                    Change change = new Change { Target = Target.Authority, Entry = entry, Account = strAccount, Previous = strPreviousPermission ?? "", Current = strCurrentPermission ?? "" };
                    // Grant and Deny describe the current permission, and fall back to the
                    // previous one when the account was removed.
                    string strPermission = strCurrentPermission ?? strPreviousPermission;
                    change.Grant = AuthorityText.GrantText(AuthorityText.GetGrant(strPermission));
                    change.Deny = AuthorityText.HasDeny(strPermission);
                    // The kind follows which side is missing: no previous permission means Added,
                    // no current permission means Removed, and both present means Changed.
                    if (strPreviousPermission == null)
                    {
                        change.Kind = Kind.Added;
                        result.AuthorityAdded++;
                    }
                    else if (strCurrentPermission == null)
                    {
                        change.Kind = Kind.Removed;
                        result.AuthorityRemoved++;
                    }
                    else
                    {
                        change.Kind = Kind.Changed;
                        result.AuthorityChanged++;
                    }
                    changes.Add(change);
                }
            }
            foreach (AuthorityOutput.Entry entry in previous.Entries)
            {
                // Paths still present in current were already handled in the first loop.
                if (!bIsFullCompare || current.ByPath.ContainsKey(entry.FullPath))
                {
                    continue;
                }
                changes.Add(new Change { Kind = Kind.Removed, Target = Target.Item, Entry = entry });
                result.ItemRemoved++;
            }
            return changes;
        }

        /// <summary>
        /// Maps "Diff" and "NInf" to their own labels; any other flag value, including null, gets
        /// the default label.
        /// </summary>
        private static string InheritanceText(string strInheritanceFlg)
        {
            switch (strInheritanceFlg)
            {
                case "Diff":
                    return Messages.Message(10150);
                case "NInf":
                    return Messages.Message(10151);
                default:
                    return Messages.Message(10149);
            }
        }

        /// <summary>
        /// The default case covers Kind.Changed.
        /// </summary>
        private static string KindText(Kind kind)
        {
            switch (kind)
            {
                case Kind.Added:
                    return Messages.Message(10129);
                case Kind.Removed:
                    return Messages.Message(10130);
                default:
                    return Messages.Message(10131);
            }
        }

        /// <summary>
        /// The default case covers Target.Item.
        /// </summary>
        private static string TargetText(Target target)
        {
            switch (target)
            {
                case Target.Authority:
                    return Messages.Message(10132);
                case Target.Owner:
                    return Messages.Message(10133);
                case Target.Inheritance:
                    return Messages.Message(10134);
                default:
                    return Messages.Message(10135);
            }
        }

        /// <summary>
        /// The new workbook's first sheet becomes the readme and a second sheet is added for the
        /// ledger. Ledger row 0 holds the headers and changes start at row 1.
        /// </summary>
        private static void Write(AuthorityOutput previous, AuthorityOutput current, List<Change> changes, bool IsInherited, Result result, string strOutput)
        {
            XWorkbook workbook = XWorkbook.New();
            XSheet readme = workbook.Worksheets[0];
            readme.Name = Messages.Message(10121);
            XSheet ledger = workbook.Worksheets.Add();
            ledger.Name = Messages.Message(10122);
            // Data rows are capped one below the limit because the header uses row 0. With
            // 1,200,000 changes, for example, nRows is 999,999, IsTruncated becomes true, and the
            // readme shows the limit 1000000.
            int nLedgerLastRow = 1000000;
            int nRows = Math.Min(changes.Count, nLedgerLastRow - 1);
            result.IsTruncated = changes.Count > nRows;
            // Must keep the same order as the COLUMN_ constants. The first header is the literal
            // "No" and the rest are message texts.
            string[] headers = { "No", Msg(10141), Msg(10142), Msg(10098), Msg(10099), Msg(10096), Msg(10097), Msg(10124), Msg(10125), Msg(10101), Msg(10102) };
            for (int column = 0; column < COLUMN_Count; column++)
            {
                XRange h = ledger.Cells[0, column];
                h.Value = headers[column];
                h.Font.Bold = true;
                h.Font.Color = Color.White;
                h.Interior.Color = AuthorityOutput.HeaderBack;
                h.HorizontalAlignment = XHAlign.Center;
            }
            // Writes in blocks of 5000 rows, each block as one 2D array. For example, 12,000 rows
            // become blocks 0–4999, 5000–9999 and 10000–11999, written to sheet rows 1–5000,
            // 5001–10000 and 10001–12000.
            for (int offset = 0; offset < nRows; offset += 5000)
            {
                int end = Math.Min(nRows, offset + 5000);
                object[,] values = new object[end - offset, COLUMN_Count];
                for (int row = offset; row < end; row++)
                {
                    Change change = changes[row];
                    int rel = row - offset;
                    // The No column is a 1-based sequence over the whole list, not over the block.
                    values[rel, 0] = row + 1;
                    values[rel, 1] = KindText(change.Kind);
                    values[rel, 2] = TargetText(change.Target);
                    values[rel, 3] = change.Entry.FullPath;
                    values[rel, 4] = Msg(change.Entry.IsDirectory ? 10104 : 10105);
                    values[rel, 5] = change.Account;
                    // Looks up the display name in current first, then in previous. Owner,
                    // inheritance and item changes have an empty Account and skip the lookup. A
                    // name found in neither leaves null, which is written as an empty string.
                    string lookupAccount = change.Account;
                    string displayName = "";
                    if (lookupAccount != "" && !current.DisplayNames.TryGetValue(lookupAccount, out displayName))
                    {
                        previous.DisplayNames.TryGetValue(lookupAccount, out displayName);
                    }
                    values[rel, 6] = displayName ?? "";
                    values[rel, 7] = change.Previous;
                    values[rel, 8] = change.Current;
                    values[rel, 9] = change.Grant;
                    // A circle marks a change whose permission includes a deny; otherwise the cell
                    // stays empty.
                    values[rel, COLUMN_Deny] = change.Deny ? "○" : "";
                }
                // The bounds cover rows offset+1 through end and columns 0 through COLUMN_Deny,
                // which matches the array's end-offset rows and 11 columns. Text format is applied
                // before the values so paths and permission strings stay text.
                XRange range = ledger.Cells[offset + 1, 0, end, COLUMN_Deny];
                range.NumberFormat = "@";
                range.Value = values;
            }
            // The filter covers the header and at least one row, even when there are no changes.
            ledger.Cells[0, 0, Math.Max(nRows, 1), COLUMN_Deny].AutoFilter();
            int[] widths = { 7, 9, 18, 60, 10, 25, 18, 16, 16, 16, 7 };
            for (int column = 0; column < COLUMN_Count; column++)
            {
                ledger.Cells[0, column].ColumnWidth = widths[column];
            }
            // Freezes the header row so it stays visible while scrolling.
            ledger.WindowInfo.SplitRows = 1;
            ledger.WindowInfo.FreezePanes = true;

            // Readme layout: a title in row 0, a file table in rows 2–4 (heading, previous,
            // current), a summary heading in row 6, then the summary and the notes.
            XRange c = readme.Cells;
            c[0, 0].Value = Msg(10123);
            c[0, 0].Font.Bold = true;
            c[0, 0].Font.Size = 14;
            c[2, 1].Value = Msg(10126);
            c[2, 2].Value = Msg(10127);
            c[2, 3].Value = Msg(10128);
            c[3, 0, 4, 3].NumberFormat = "@";
            c[3, 0].Value = Msg(10124);
            c[3, 1].Value = previous.FilePath;
            c[3, 2].Value = previous.OutputDate;
            c[3, 3].Value = previous.Root;
            c[4, 0].Value = Msg(10125);
            c[4, 1].Value = current.FilePath;
            c[4, 2].Value = current.OutputDate;
            c[4, 3].Value = current.Root;
            c[2, 0, 2, 3].Font.Bold = true;
            c[3, 0, 4, 0].Font.Bold = true;
            int nRow = 6;
            c[nRow, 0].Value = Msg(10142);
            c[nRow, 1].Value = Msg(10141);
            c[nRow, 2].Value = Msg(10136);
            c[nRow, 0, nRow, 2].Font.Bold = true;
            // One row per counter in the same order as Result, with the total last; the total row
            // is set in bold below.
            object[,] summary = new object[,] {
                { Msg(10132), Msg(10129), result.AuthorityAdded },
                { Msg(10132), Msg(10130), result.AuthorityRemoved },
                { Msg(10132), Msg(10131), result.AuthorityChanged },
                { Msg(10133), Msg(10131), result.OwnerChanged },
                { Msg(10134), Msg(10131), result.InheritanceChanged },
                { Msg(10135), Msg(10129), result.ItemAdded },
                { Msg(10135), Msg(10130), result.ItemRemoved },
                { Msg(10136), "", result.Total }
            };
            // Eight summary rows fill sheet rows 7–14.
            c[nRow + 1, 0, nRow + summary.GetLength(0), 2].Value = summary;
            c[nRow + summary.GetLength(0), 0, nRow + summary.GetLength(0), 2].Font.Bold = true;
            // Leaves one blank row, so the notes start at row 16 (6 + 8 + 2).
            nRow += summary.GetLength(0) + 2;
            // Notes are stacked one per row, and nRow++ moves down only after the cell is written.
            // The first note states whether inherited rights were included.
            c[nRow++, 0].Value = Msg(IsInherited ? 10138 : 10137);
            // Added when either side omitted inherited entries, which is the case where Compare
            // reports no item additions or removals.
            if (previous.IsOmitInherited || current.IsOmitInherited)
            {
                c[nRow++, 0].Value = Msg(10296);
            }
            if (result.Total == 0)
            {
                c[nRow++, 0].Value = Msg(10152);
            }
            if (result.Warning != "")
            {
                c[nRow, 0].Value = result.Warning;
                // The value and the red font go to the same row, because nRow is increased only
                // after the font is set.
                c[nRow++, 0].Font.Color = Color.Red;
            }
            if (result.IsTruncated)
            {
                c[nRow, 0].Value = Msg(10093) + nLedgerLastRow.ToString();
                c[nRow++, 0].Font.Color = Color.Red;
            }
            readme.Cells[0, 0].ColumnWidth = 22;
            readme.Cells[0, 1].ColumnWidth = 60;
            readme.Cells[0, 2].ColumnWidth = 20;
            readme.Cells[0, 3].ColumnWidth = 40;
            readme.Select();

            // A relative output path is resolved against the current directory, and a missing
            // parent directory is created before saving.
            string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(strOutput));
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }
            workbook.SaveAs(strOutput);
        }

        private static string Msg(int nMessageID)
        {
            return Messages.Message(nMessageID);
        }
    }
}
