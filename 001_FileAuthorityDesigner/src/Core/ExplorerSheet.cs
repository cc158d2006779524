using System.Collections.Generic;
using System.Security.AccessControl;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core;

/// <summary>
///     Explorer の詳細設定と同じに折りたたんだ権限を見るシート。
///     権限の折りたたみは ExplorerView にある
/// </summary>
public static class ExplorerSheet
{
    public const int ROW_NOTE = 0;
    public const int ROW_HEADER = 1;
    public const int ROW_DATA = 2;
    public const int COL_PATH = 0;
    public const int COL_ACCOUNT = 1;
    public const int COL_TYPE = 2;
    public const int COL_ACCESS = 3;
    public const int COL_INHERITEDFROM = 4;
    public const int COL_APPLIESTO = 5;

    public static string SheetName
    {
        get { return Messages.Message((int)MessageId.EXPLORER_SHEET); }
    }

    /// <summary>
    /// Each authority pair is an account and its cell text. Cells that do not parse add nothing.
    /// </summary>
    internal static List<ExplorerView.Row> RowsOf(AuthorityOutput.Entry entry)
    {
        var list = new List<ExplorerView.Ace>();
        foreach (var pair in entry.Authorities)
        {
            var aces = PermissionCell.Parse(pair.Value, entry.IsDirectory, out _);
            if (aces == null)
            {
                continue;
            }
            foreach (var ace in aces)
            {
                var inheritance = InheritanceFlags.None;
                var propagation = PropagationFlags.None;
                // A negative ApplyOnto leaves both flags None, which Group treats as this folder
                // only.
                if (entry.IsDirectory && ace.ApplyOnto >= 0)
                {
                    var spec = ItemApplyOntoSpec.ToFileSystemType(
                        (ItemApplyOntoType)ace.ApplyOnto, ace.IsNoPI);
                    inheritance = spec.Item1;
                    propagation = spec.Item2;
                }
                list.Add(new ExplorerView.Ace
                {
                    Account = pair.Key,
                    IsDeny = ace.IsDeny,
                    IsInherited = ace.IsInherited,
                    Rights = (FileSystemRights)ace.Rights,
                    Inheritance = inheritance,
                    Propagation = propagation,
                });
            }
        }
        // Group compares account names without regard to case.
        var rows = ExplorerView.Group(list, entry.IsDirectory);
        // 継承された行はまとめて末尾に置く
        var ordered = rows.FindAll(r => !r.IsInherited);
        ordered.AddRange(rows.FindAll(r => r.IsInherited));
        return ordered;
    }

    public sealed class Result
    {
        public XSheet Sheet;
        public int Rows;
        public bool IsTruncated;
    }
}
