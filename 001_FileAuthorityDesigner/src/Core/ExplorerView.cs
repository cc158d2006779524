/*
 * Folds raw NTFS access entries into the rows that Explorer's advanced security dialog shows, and
 * gives their localized access and applies-to texts. Group puts entries into buckets by account,
 * allow/deny, inherited/explicit, source and no-propagate, then merges each bucket repeatedly.
 * ToBits, ToIndex and ToFlags convert between inheritance/propagation flags, a three-bit
 * applies-to mask and an index into the applies-to texts. AccessIndexOf and AccessText map rights
 * to one of seven standard choices or to the special entry, and each Row derives its flags back
 * from its mask.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core;

/// <summary>
///     NTFS の ACE 行列を、Explorer の詳細設定の画面と同じに折りたたんで見る（シートと
///     権限セル文字列とが共用する）
/// </summary>
/// <remarks>
///     折りたたみのルール：
///       1. 同じアカウント・許可/拒否・継承/明示 かつ 同じ適用先 の行を、権限の和集合にする（SYNC は除く）
///       2. 同じアカウント・許可/拒否・継承/明示 かつ 同じ権限 の行を、適用先の和集合にする（SYNC は除く）
///     処理は「どちらでも和集合にできなくなるまで繰り返す」
/// </remarks>
public static class ExplorerView
{
    /// <summary>
    ///     適用先のビット（このフォルダー）
    /// </summary>
    public const int APPLY_THIS = 1;

    /// <summary>
    /// The three APPLY_ values are separate bits, so a mask ranges from 0 to 7.
    /// </summary>
    public const int APPLY_SUBFOLDERS = 2;
    public const int APPLY_FILES = 4;
    private const FileSystemRights SYNC = FileSystemRights.Synchronize;

    /// <summary>
    ///     アクセスの選択肢にない権限（特殊なアクセス許可）の番号
    /// </summary>
    public const int SPECIAL_INDEX = 7;

    /// <summary>
    ///     生の ACE 行列を、折りたたんだ行に開く
    /// </summary>
    /// <remarks>
    ///     isDirectory==false（File）は、適用先の概念を持たない
    /// </remarks>
    public static List<Row> Group(IEnumerable<Ace> aces, bool isDirectory)
    {
        // キーの挿入順
        var order = new List<string>();
        // Keys compare ignoring case, so accounts that differ only in case share a bucket. order
        // keeps keys in first-seen order, so the output follows the input.
        var buckets = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);

        foreach (var ace in aces)
        {
            // Synchronize is cleared before comparing, so entries that differ only in it can
            // merge.
            var rights = FileSystemRightsSpec.ToSettableRights(ace.Rights)
                         & ~FileSystemRights.Synchronize;
            if (rights == 0)
            {
                continue; // SYNCHRONIZE だけの行
            }
            // A directory entry with ContainerInherit|ObjectInherit and InheritOnly gives mask 6,
            // which ToIndex later turns into 4.
            var appliesBits = isDirectory ? ToBits(ace.Inheritance, ace.Propagation) : APPLY_THIS;
            if (appliesBits == 0)
            {
                continue; // 適用先のない行
            }
            // NoPropagateInherit は子へ継承する行でだけ意味を持つ
            var isNoPI = isDirectory && (appliesBits & (APPLY_SUBFOLDERS | APPLY_FILES)) != 0
                         && (ace.Propagation & PropagationFlags.NoPropagateInherit) != 0;
            // No-propagate is part of the key, so such entries never merge with ordinary ones and
            // keep their own applies-to text.
            var key = ace.Account + "|" + (ace.IsDeny ? "D" : "A") + "|" + (ace.IsInherited ? "I" : "E") +
                      "|" + ace.InheritedFrom + "|" + (isNoPI ? "N" : "");
            List<Row> bucket;
            if (!buckets.TryGetValue(key, out bucket))
            {
                bucket = new List<Row>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(new Row
            {
                Account = ace.Account,
                IsDeny = ace.IsDeny,
                IsInherited = ace.IsInherited,
                InheritedFrom = ace.InheritedFrom,
                IsNoPI = isNoPI,
                Rights = rights,
                AppliesBits = appliesBits,
            });
        }

        var result = new List<Row>();
        foreach (var key in order)
        {
            var rows = buckets[key];
            // 和集合にできなくなるまで繰り返す
            var changed = true;
            while (changed)
            {
                // The single | runs both passes every round. Example: (Read, mask 1), (Write, mask
                // 1) and (Read|Write, mask 4) become (Read|Write, mask 1) and (Read|Write, mask
                // 4), then (Read|Write, mask 5).
                changed = MergeOnce(rows, true) | MergeOnce(rows, false);
            }
            foreach (var row in rows)
            {
                // Files get -1, which AppliesToText turns into the file-only text.
                row.AppliesToIndex = isDirectory ? ToIndex(row.AppliesBits) : -1;
                result.Add(row);
            }
        }
        return result;
    }

    /// <summary>
    /// Row i absorbs each later row with the same mask (IsSameApplies) or the same rights
    /// (otherwise). j runs downward so that RemoveAt never shifts a row still to be visited. The
    /// field being compared on row i is never the one that gets widened.
    /// </summary>
    private static bool MergeOnce(List<Row> rows, bool IsSameApplies)
    {
        var changed = false;
        for (var i = 0; i < rows.Count; i++)
        {
            for (var j = rows.Count - 1; j > i; j--)
            {
                if (IsSameApplies && rows[i].AppliesBits == rows[j].AppliesBits)
                {
                    rows[i].Rights |= rows[j].Rights;
                }
                else if (!IsSameApplies && rows[i].Rights == rows[j].Rights)
                {
                    rows[i].AppliesBits |= rows[j].AppliesBits;
                }
                else
                {
                    continue;
                }
                rows.RemoveAt(j);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    ///     継承・伝達のフラグから適用先のビットへ
    /// </summary>
    public static int ToBits(InheritanceFlags inheritance, PropagationFlags propagation)
    {
        // Without InheritOnly the entry applies to the object itself; ContainerInherit adds
        // subfolders and ObjectInherit adds files.
        var bits = 0;
        if ((propagation & PropagationFlags.InheritOnly) == 0)
        {
            bits |= APPLY_THIS;
        }
        if ((inheritance & InheritanceFlags.ContainerInherit) != 0)
        {
            bits |= APPLY_SUBFOLDERS;
        }
        if ((inheritance & InheritanceFlags.ObjectInherit) != 0)
        {
            bits |= APPLY_FILES;
        }
        return bits;
    }

    /// <summary>
    ///     適用先のビットから、適用先の文言の番号へ（「このフォルダーのみ」は 0）
    /// </summary>
    public static int ToIndex(int bits)
    {
        // Mask 1 (this folder only) falls to the default and gives 0.
        switch (bits)
        {
            case APPLY_THIS | APPLY_SUBFOLDERS | APPLY_FILES:
                return 1;
            case APPLY_THIS | APPLY_SUBFOLDERS:
                return 2;
            case APPLY_THIS | APPLY_FILES:
                return 3;
            case APPLY_SUBFOLDERS | APPLY_FILES:
                return 4;
            case APPLY_SUBFOLDERS:
                return 5;
            case APPLY_FILES:
                return 6;
        }
        return 0;
    }

    /// <summary>
    /// Reverses ToBits. InheritOnly and NoPropagateInherit are added only when some inheritance bit
    /// is set, so mask 1 gives None/None and drops IsNoPI. Mask 6 with IsNoPI gives
    /// ContainerInherit|ObjectInherit with InheritOnly|NoPropagateInherit.
    /// </summary>
    public static Tuple<InheritanceFlags, PropagationFlags> ToFlags(int bits, bool IsNoPI)
    {
        var inheritance = InheritanceFlags.None;
        var propagation = PropagationFlags.None;
        if ((bits & APPLY_SUBFOLDERS) != 0)
        {
            inheritance |= InheritanceFlags.ContainerInherit;
        }
        if ((bits & APPLY_FILES) != 0)
        {
            inheritance |= InheritanceFlags.ObjectInherit;
        }
        if (inheritance != 0)
        {
            if ((bits & APPLY_THIS) == 0)
            {
                propagation |= PropagationFlags.InheritOnly;
            }
            if (IsNoPI)
            {
                propagation |= PropagationFlags.NoPropagateInherit;
            }
        }
        return Tuple.Create(inheritance, propagation);
    }

    /// <summary>
    ///     アクセスの選択肢の権限（AccessNames と同じ順）
    /// </summary>
    private static readonly FileSystemRights[] s_accessRights =
    {
        FileSystemRights.FullControl,
        FileSystemRights.Modify,
        FileSystemRights.ReadAndExecute,
        FileSystemRights.Read,
        FileSystemRights.Write,
        (FileSystemRights.ReadAndExecute | FileSystemRights.Write) & ~SYNC,
        (FileSystemRights.Read | FileSystemRights.Write) & ~SYNC,
    };

    public static int AccessIndexOf(FileSystemRights rights)
    {
        // Synchronize is cleared on both sides and only an exact match counts. Rights with any
        // extra or missing bit return SPECIAL_INDEX, the last entry of AccessNames.
        var masked = FileSystemRightsSpec.ToSettableRights(rights) & ~FileSystemRights.Synchronize;
        for (var i = 0; i < s_accessRights.Length; i++)
        {
            if (masked == (s_accessRights[i] & ~FileSystemRights.Synchronize))
            {
                return i;
            }
        }
        return SPECIAL_INDEX;
    }

    /// <summary>
    ///     アクセスの選択肢（最後は特殊なアクセス許可）
    /// </summary>
    public static string[] AccessNames
    {
        get
        {
            // There are eight entries: the seven choices in the order of s_accessRights, then the
            // special text at index 7, which is SPECIAL_INDEX.
            return new[] { M(MessageId.COL_FULL_CONTROL), M(MessageId.COL_MODIFY),
                           M(MessageId.COL_READ_AND_EXECUTE), M(MessageId.COL_READ),
                           M(MessageId.COL_WRITE), Join(MessageId.COL_READ_AND_EXECUTE, MessageId.COL_WRITE),
                           Join(MessageId.COL_READ, MessageId.COL_WRITE), M(MessageId.COL_SPECIAL) };
        }
    }

    /// <summary>
    ///     Explorer の「フォルダーの内容の一覧表示 (List Folder Contents)」
    /// </summary>
    public static string ListFolderName
    {
        get { return M(MessageId.COL_LIST_FOLDER); }
    }

    public static string AccessText(FileSystemRights rights, InheritanceFlags inheritance)
    {
        // A Row passes Inheritance derived from its mask, so read-and-execute with mask 2 or 3 (no
        // files) takes the list-folder case.
        var index = AccessIndexOf(rights);
        // サブフォルダーへだけ継承する「読み取りと実行」
        if (index == 2 && inheritance == InheritanceFlags.ContainerInherit)
        {
            return ListFolderName;
        }
        return AccessNames[index];
    }

    public static string AccessText(Row row)
    {
        return AccessText(row.Rights, row.Inheritance);
    }

    /// <summary>
    ///     適用先の文言（nIndex が負のときは File の行）
    /// </summary>
    public static string AppliesToText(int nIndex, bool IsNoPI)
    {
        if (nIndex < 0)
        {
            return M(MessageId.APPLY_FILE_ONLY);
        }
        var array = Messages.MessageArray((int)MessageId.APPLY_ADDRESSES);
        // nIndex indexes APPLY_ADDRESSES directly. The no-propagate text is appended to it, which
        // is the form ParseWith matches.
        var strText = array[nIndex];
        if (IsNoPI)
        {
            strText += M(MessageId.APPLY_NOPI);
        }
        return strText;
    }

    public static string AppliesToText(Row row)
    {
        return AppliesToText(row.AppliesToIndex, row.IsNoPI);
    }

    private static string M(MessageId id)
    {
        return Messages.Message((int)id);
    }

    /// <summary>
    ///     "A, B"（日本語は読点）
    /// </summary>
    private static string Join(MessageId first, MessageId second)
    {
        var separator = Messages.LCID == Messages.ENUM_LCID.JAPANESE ? "、" : ", ";
        return M(first) + separator + M(second);
    }

    /// <summary>
    ///     折りたたむ前の 1 件の ACE
    /// </summary>
    public sealed class Ace
    {
        public string Account;
        public bool IsDeny;
        public bool IsInherited;
        public string InheritedFrom; // 継承元
        public FileSystemRights Rights; // 生の値
        public InheritanceFlags Inheritance;
        public PropagationFlags Propagation;
    }

    /// <summary>
    /// Rights and AppliesBits are the unions built by MergeOnce. Group fills AppliesToIndex only
    /// after merging, using -1 for files.
    /// </summary>
    public sealed class Row
    {
        public string Account;
        public bool IsDeny;
        public bool IsInherited;
        public string InheritedFrom;
        public bool IsNoPI;
        public FileSystemRights Rights; // SYNCHRONIZE を除いた値
        public int AppliesBits;
        public int AppliesToIndex;

        /// <summary>
        /// These are computed from AppliesBits and IsNoPI on every read, so they follow later
        /// changes to the mask.
        /// </summary>
        public InheritanceFlags Inheritance
        {
            get { return ToFlags(AppliesBits, IsNoPI).Item1; }
        }

        public PropagationFlags Propagation
        {
            get { return ToFlags(AppliesBits, IsNoPI).Item2; }
        }
    }
}
