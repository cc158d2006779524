/*
 * Converts between the permission text used in spreadsheet cells and lists of CellAce entries, and
 * compares such entries. Parse splits a cell into ';' segments and hands each to ExplorerCellText
 * first; otherwise it reads ','-separated tokens with s_token, OR-ing tokens with the same key
 * into one entry and normalizing its rights. Format writes entries back out using generic codes,
 * F, or a greedy mix of M/E/R/W plus named special bits. SameCellText parses two cells and
 * compares their inherited and explicit entries separately through SameSet. The s_codes and
 * s_special tables drive both directions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Core;

namespace FileAuthorityDesigner.ExcelApply
{
    // --------------------------------------------------------------------
    // Excelの権限セル <-> フラグ の変換
    // --------------------------------------------------------------------
    // セグメントは ';' 区切り、セグメント内のトークンは ',' 区切り。
    // トークン: [ + 権限名 + (+|-) + 適用先(0-6)? + <NoPI>? + ] + (特別な権限名,...)?
    //   角括弧 [] は継承された権限を表す。
    //   権限名: GA | GE | GW | GR (General)
    //           F | M | E | R | W (Specific)
    //           S (特別な権限: 括弧内に名称を列挙)
    //           N (なし)
    internal static class PermissionCell
    {
        private const uint GENERIC_ALL = 0x10000000;
        private const uint GENERIC_EXECUTE = 0x20000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_MASK = 0xF0000000;

        private const uint SYNCHRONIZE = 0x00100000; // 1048576
        private const uint FULL = 2032127;
        private const uint SPECIFIC_MASK = 0x1F01FF;

        /// <summary>
        /// Brings a rights mask to a canonical form for comparison. With any generic bit set, it
        /// keeps the generic bits plus the specific bits other than SYNCHRONIZE. With all specific
        /// bits set, it returns FULL, which keeps SYNCHRONIZE. Otherwise it only clears
        /// SYNCHRONIZE. In the first two cases any bits outside both masks are dropped. Example:
        /// 0x80100000 (GENERIC_READ with SYNCHRONIZE) becomes 0x80000000, and 0x1F01FF stays FULL.
        /// </summary>
        public static uint Normalize(uint rights)
        {
            if ((rights & GENERIC_MASK) != 0)
            {
                return (rights & GENERIC_MASK) | ((rights & SPECIFIC_MASK & ~SYNCHRONIZE));
            }
            if ((rights & SPECIFIC_MASK) == FULL)
            {
                return FULL;
            }
            return rights & ~SYNCHRONIZE;
        }

        // ------------------------------------------------------------------
        // Excelの権限セル文字列 -> ACE リスト
        // ------------------------------------------------------------------
        public static List<CellAce> Parse(string strCell, bool isDirectory, out string strError)
        {
            // strError stays null on success. On failure it holds the offending token or special
            // name, and the method returns null rather than a partial list.
            strError = null;
            var result = new List<CellAce>();
            // A blank or whitespace cell gives an empty list, meaning no entries rather than an
            // error.
            if (string.IsNullOrWhiteSpace(strCell))
            {
                return result;
            }

            foreach (string strSegment in strCell.Split(';'))
            {
                if (strSegment.Trim().Length == 0)
                {
                    continue;
                }

                // A segment that ExplorerCellText can read is taken whole as one entry and
                // bypasses the token rules and normalization below.
                if (ExplorerCellText.TryParseSegment(strSegment, isDirectory, out var full))
                {
                    result.Add(full);
                    continue;
                }

                // combined merges tokens within this segment only, and order keeps them in
                // first-seen order so the output follows the cell text.
                var combined = new Dictionary<string, CellAce>();
                var order = new List<CellAce>();
                foreach (string strTokenSource in SplitTokens(strSegment))
                {
                    Match m = s_token.Match(strTokenSource);
                    // Brackets must come as a pair: a '[' without a ']', or the reverse, rejects
                    // the token.
                    if (!m.Success || m.Groups[1].Success != m.Groups[6].Success)
                    {
                        strError = strTokenSource.Trim();
                        return null;
                    }

                    bool isInherited = m.Groups[1].Success;
                    bool isDeny = m.Groups[3].Value == "-";
                    string strCode = m.Groups[2].Value.ToUpperInvariant();
                    // The regex limits the code to keys of s_codes, so this lookup cannot miss; S
                    // and N start from zero.
                    uint rights = s_codes[strCode]; // General / Specific / Standard
                    // S needs a parenthesized list of special names, each looked up
                    // case-insensitively in s_special, and any unknown name rejects the whole
                    // cell. Example: "S+0(RData,WAttr)" ORs the bits of both names. Other codes
                    // may not carry a list.
                    if (strCode == "S")
                    {
                        if (!m.Groups[7].Success)
                        {
                            strError = strTokenSource.Trim();
                            return null;
                        }

                        foreach (string strSpecialName in m.Groups[7].Value.Split(','))
                        {
                            uint specialRight = SpecialBit(strSpecialName.Trim());
                            if (specialRight == 0)
                            {
                                strError = strSpecialName.Trim();
                                return null;
                            }

                            rights |= specialRight;
                        }
                    }
                    else if (m.Groups[7].Success)
                    {
                        strError = strTokenSource.Trim();
                        return null;
                    }
                    // The regex accepts the digits 0-7, but directories need 0-6, so a 7 or a
                    // missing digit is rejected; for files, any digit is dropped to -1.
                    int nApplyOnto = m.Groups[4].Success
                        ? int.Parse(m.Groups[4].Value)
                        : -1;
                    if (isDirectory && (nApplyOnto < 0 || nApplyOnto > 6))
                    {
                        strError = strTokenSource.Trim();
                        return null;
                    }
                    if (!isDirectory)
                    {
                        nApplyOnto = -1; // ファイルには適用先がない
                    }

                    // <NoPI> is kept only for directories; on a file token it is accepted and
                    // ignored.
                    CellAce element = new()
                    {
                        IsInherited = isInherited,
                        IsDeny = isDeny,
                        ApplyOnto = nApplyOnto,
                        IsNoPI = isDirectory && m.Groups[5].Success,
                    };

                    string elementKey = (element.IsInherited ? "I" : "E") + element.Key;
                    if (combined.TryGetValue(elementKey, out CellAce? existing))
                    {
                        existing.Rights |= rights;
                        existing.RawRights |= rights;
                        continue;
                    }

                    element.Rights = rights;
                    element.RawRights = rights;
                    combined[elementKey] = element;
                    order.Add(element);
                }

                foreach (CellAce element in order)
                {
                    // Normalization runs once on the merged rights, and RawRights is left as
                    // written.
                    element.Rights = Normalize(element.Rights);
                    result.Add(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Splits on commas outside parentheses, so a special-name list stays with its token.
        /// Example: "S+0(RData,WAttr),R+0" yields "S+0(RData,WAttr)" and "R+0". A stray ')' cannot
        /// drive the depth below zero, and empty or blank pieces are skipped.
        /// </summary>
        private static IEnumerable<string> SplitTokens(string strSegment)
        {
            int nDepth = 0;
            int tokenStart = 0;
            for (int i = 0; i < strSegment.Length; i++)
            {
                char c = strSegment[i];
                if (c == '(')
                {
                    ++nDepth;
                    continue;
                }
                if (c == ')')
                {
                    nDepth = Math.Max(0, nDepth - 1);
                    continue;
                }
                if (c == ',' && nDepth == 0)
                {
                    if (strSegment.Substring(tokenStart, i - tokenStart).Trim().Length > 0)
                    {
                        yield return strSegment.Substring(tokenStart, i - tokenStart);
                    }
                    tokenStart = i + 1;
                }
            }
            if (strSegment.Substring(tokenStart).Trim().Length > 0)
            {
                yield return strSegment.Substring(tokenStart);
            }
        }

        /// <summary>
        /// Case-insensitive lookup in s_special. A result of 0 means the name is unknown, which
        /// Parse treats as an error.
        /// </summary>
        private static uint SpecialBit(string strName)
        {
            foreach (KeyValuePair<string, uint> entry in s_special)
            {
                if (string.Equals(entry.Key, strName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
            return 0;
        }

        // 実行後状態の<NoPI>保持規則。
        public static bool KeepNoPI(bool isOriginalNoPI, int nNewApplyOnto)
        {
            // <NoPI> survives only when the original had it and the new apply-onto value is 1 to
            // 6; a value of 0, a negative value for a file, or 7 and above drops it.
            return isOriginalNoPI && nNewApplyOnto != 0 && nNewApplyOnto >= 0 && nNewApplyOnto < 7;
        }

        /// <summary>
        /// Writes one entry as cell text. The prefix is the sign, followed by the apply-onto digit
        /// and &lt;NoPI&gt; when ApplyOnto is 0 or more. Inherited entries wrap the code and prefix
        /// in brackets, with any special-name list after the ']'. Example: an explicit allow entry
        /// with ApplyOnto 3, IsNoPI set and only GENERIC_READ gives "GR+3&lt;NoPI&gt;".
        /// </summary>
        public static string Format(CellAce ace)
        {
            string prefix = (ace.IsDeny ? "-" : "+") + (ace.ApplyOnto >= 0
                ? ace.ApplyOnto + (ace.IsNoPI ? "<NoPI>" : "")
                : "");
            string open = ace.IsInherited ? "[" : "";
            string close = ace.IsInherited ? "]" : "";

            var parts = new List<string>();
            uint rights = ace.Rights;
            bool hasGeneric = (rights & GENERIC_MASK) != 0;

            if (hasGeneric)
            {
                // Each generic bit becomes its own token, in the order GA, GE, GW, GR.
                if ((rights & GENERIC_ALL) != 0) parts.Add(open + "GA" + prefix + close);
                if ((rights & GENERIC_EXECUTE) != 0) parts.Add(open + "GE" + prefix + close);
                if ((rights & GENERIC_WRITE) != 0) parts.Add(open + "GW" + prefix + close);
                if ((rights & GENERIC_READ) != 0) parts.Add(open + "GR" + prefix + close);

                // General が提供しない Standard/Specific のみ残す
                uint special = (rights & SPECIFIC_MASK) & ~SYNCHRONIZE;
                if (special != 0)
                {
                    parts.Add(open + "S" + prefix + close + "(" + SpecialNames(special) + ")");
                }
                return string.Join(",", parts);
            }

            // A mask with every specific bit set collapses to the single F token.
            if ((rights & SPECIFIC_MASK) == FULL)
            {
                return open + "F" + prefix + close;
            }

            // 可読の最大単位 M/E/R/W を貪欲に拾い、残りを特殊権で書く。
            uint primary = 0;
            const uint modify = 197055;
            const uint execute = 131241;
            const uint read = 131209;
            const uint write = 278;

            // When the whole M mask is present, only M is written. Otherwise E is tried before R,
            // and W is checked on its own.
            if ((rights & modify) == modify) { parts.Add(open + "M" + prefix + close); primary |= modify; }
            else
            {
                if ((rights & execute) == execute) { parts.Add(open + "E" + prefix + close); primary |= execute; }
                else if ((rights & read) == read) { parts.Add(open + "R" + prefix + close); primary |= read; }
                if ((rights & write) == write) { parts.Add(open + "W" + prefix + close); primary |= write; }
            }

            // Bits not covered by the chosen tokens are written as an S list, which names only
            // bits found in s_special.
            uint remainder = rights & ~primary;
            if (remainder != 0)
            {
                parts.Add(open + "S" + prefix + close + "(" + SpecialNames(remainder) + ")");
            }
            // An empty mask is written as N with the prefix.
            if (parts.Count == 0)
            {
                return "N" + prefix; // なし
            }
            return string.Join(",", parts);
        }

        // 特別な権限の可読名を ',' 区切りで返す。
        public static string SpecialNames(uint rights)
        {
            // Lists every s_special entry that shares any bit with rights, in table order, so the
            // output order does not depend on how the bits were set.
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, uint> entry in s_special)
            {
                if ((rights & entry.Value) != 0)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(entry.Key);
                }
            }
            return sb.ToString();
        }

        public static string Format(IEnumerable<CellAce> aces)
        {
            var parts = new List<string>();
            foreach (CellAce ace in aces)
            {
                parts.Add(Format(ace));
            }
            // Entries are joined with "; ", one segment each.
            return string.Join("; ", parts);
        }

        // ACE の集合同値判定。
        public static bool SameSet(IEnumerable<CellAce> a, IEnumerable<CellAce> b)
        {
            var left = new List<CellAce>(a ?? System.Array.Empty<CellAce>());
            var right = new List<CellAce>(b ?? System.Array.Empty<CellAce>());
            // If either side holds entries built from names, rows from the ExplorerView are
            // compared instead of merged masks.
            if (left.Exists(x => x.IsFromName) || right.Exists(x => x.IsFromName))
            {
                return SameAsExplorer(left, right);
            }

            a = left;
            b = right;

            // Merge ignores IsInherited, so a caller that needs that split, such as SameCellText,
            // separates the lists first.
            Dictionary<string, uint> left2 = Merge(a);
            Dictionary<string, uint> right2 = Merge(b);
            // Equal key counts, together with every left key being found on the right, mean both
            // sides hold the same keys.
            if (left2.Count != right2.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, uint> ka in left2)
            {
                if (!right2.TryGetValue(ka.Key, out uint vb) || !SameRights(vb, ka.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Equal masks match. Otherwise both masks need the same non-zero generic bits, and at
        /// least one side must have nothing below them. Example: 0x80000000 and 0x80000089 match,
        /// while 0x80000001 and 0x80000089 do not.
        /// </summary>
        public static bool SameRights(uint a, uint b)
        {
            if (a == b)
            {
                return true;
            }
            return (a & GENERIC_MASK) != 0 && (a & GENERIC_MASK) == (b & GENERIC_MASK)
                && ((a & 0x0FFFFFFF) == 0 || (b & 0x0FFFFFFF) == 0);
        }

        private static bool SameAsExplorer(List<CellAce> a, List<CellAce> b)
        {
            // Apply-onto rows are used when either side has an entry with ApplyOnto of 0 or more.
            bool containerRows = a.Exists(x => x.ApplyOnto >= 0) || b.Exists(x => x.ApplyOnto >= 0);
            var left = RowKeys(a, containerRows);
            var right = RowKeys(b, containerRows);
            if (left.Count != right.Count)
            {
                return false;
            }
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static List<string> RowKeys(List<CellAce> aces, bool isDirectory)
        {
            var keys = new List<string>();
            foreach (ExplorerView.Row row in ExplorerCellText.Rows(aces, isDirectory))
            {
                keys.Add((row.IsDeny ? "D" : "A") + (row.IsInherited ? "I" : "E")
                    + (row.IsNoPI ? "N" : "") + row.AppliesBits + ":" + ((uint)row.Rights).ToString("X8"));
            }
            // Sorting makes the comparison independent of entry order, while duplicate rows still
            // count.
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        // ------------------------------------------------------------------
        // 権限セル文字列の同値判定。継承分と明示分をそれぞれ集合として比較する。
        // いずれかの値を解釈できないときは null。
        public static bool? SameCellText(string strA, string strB, bool isDirectory)
        {
            // The second Parse overwrites strError, which is never read here; only a null result
            // matters.
            string strError;
            List<CellAce>? left = Parse(strA, isDirectory, out strError);
            List<CellAce>? right = Parse(strB, isDirectory, out strError);
            if (left == null || right == null)
            {
                return null; // 解釈できない表記
            }
            var inheritedLeft = new List<CellAce>();
            var explicitLeft = new List<CellAce>();
            var inheritedRight = new List<CellAce>();
            var explicitRight = new List<CellAce>();
            foreach (CellAce ace in left)
            {
                (ace.IsInherited ? inheritedLeft : explicitLeft).Add(ace);
            }
            foreach (CellAce ace in right)
            {
                (ace.IsInherited ? inheritedRight : explicitRight).Add(ace);
            }
            return SameSet(inheritedLeft, inheritedRight) && SameSet(explicitLeft, explicitRight);
        }

        private static Dictionary<string, uint> Merge(IEnumerable<CellAce> aces)
        {
            var result = new Dictionary<string, uint>();
            foreach (CellAce ace in aces)
            {
                // The key combines sign, apply-onto value and NoPI flag, and entries that share it
                // are OR-ed. Example: two "+0" entries holding R and W become one "+0" entry with
                // their union.
                string key = (ace.IsDeny ? "-" : "+") + ace.ApplyOnto + (ace.IsNoPI ? "N" : "");
                result.TryGetValue(key, out uint vExisting);
                result[key] = vExisting | ace.Rights;
            }
            foreach (string k in new List<string>(result.Keys))
            {
                result[k] = Normalize(result[k]); // 正規化後にゼロなら削除
                // Entries such as N tokens, which carry no bits, therefore never count toward a
                // set.
                if (result[k] == 0)
                {
                    result.Remove(k);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps each code to its rights mask. S and N carry zero, and S takes its bits from the
        /// name list. The dictionary is case-insensitive, and Parse also upper-cases the code
        /// first.
        /// </summary>
        private static readonly Dictionary<string, uint> s_codes = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "GA", GENERIC_ALL },
            { "GE", GENERIC_EXECUTE },
            { "GW", GENERIC_WRITE },
            { "GR", GENERIC_READ },
            { "F", FULL },
            { "M", 197055 },
            { "E", 131241 },
            { "R", 131209 },
            { "W", 278 },
            { "S", 0 },
            { "N", 0 },
        };

        /// <summary>
        /// The order of this table fixes the order of names in the SpecialNames output.
        /// </summary>
        private static readonly KeyValuePair<string, uint>[] s_special = new KeyValuePair<string, uint>[]
        {
            new KeyValuePair<string, uint>("ExeFile", 32),
            new KeyValuePair<string, uint>("RData", 1),
            new KeyValuePair<string, uint>("RAttr", 128),
            new KeyValuePair<string, uint>("RExAttr", 8),
            new KeyValuePair<string, uint>("CrtFile", 2),
            new KeyValuePair<string, uint>("AData", 4),
            new KeyValuePair<string, uint>("WAttr", 256),
            new KeyValuePair<string, uint>("WExAttr", 16),
            new KeyValuePair<string, uint>("DelSub", 64),
            new KeyValuePair<string, uint>("Delete", 65536),
            new KeyValuePair<string, uint>("RPermi", 131072),
            new KeyValuePair<string, uint>("ChgPermi", 262144),
            new KeyValuePair<string, uint>("TakeOwn", 524288),
        };

        /// <summary>
        /// Groups: 1 is '[', 2 the code, 3 the sign, 4 the apply-onto digit, 5 &lt;NoPI&gt;, 6 ']',
        /// and 7 the special-name list without its parentheses. Whitespace is allowed between
        /// parts, and IgnoreCase lets codes and &lt;NoPI&gt; be written in lower case.
        /// </summary>
        private static readonly Regex s_token = new Regex(
            @"^\s*(\[)?\s*(GA|GE|GW|GR|F|M|E|R|W|S|N)\s*([+\-])\s*([0-7])?\s*(<NoPI>)?\s*(\])?\s*(?:\(([^)]*)\))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
