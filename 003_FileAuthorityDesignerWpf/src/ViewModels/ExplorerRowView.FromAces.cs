namespace FileAuthorityDesigner.Wpf.ViewModels;

using System;
using System.Collections.Generic;

using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

using Messages = FileAuthorityDesigner.Lib.Messages;

/// <summary>The rows themselves: the core ACEs folded the way Explorer's advanced page shows them.</summary>
public sealed partial class ExplorerRowView
{
    /// <summary>One row per folded core row (<see cref="ExplorerView.Group"/>), in its order.</summary>
    public static List<ExplorerRowView> FromAces(List<ExplorerView.Ace> aces, bool IsDirectory)
    {
        List<ExplorerRowView> list = new List<ExplorerRowView>();
        foreach(ExplorerView.Row row in ExplorerView.Group(aces, IsDirectory))
        {
            // Name and domain split as AceRow.FromRule splits them; a bare SID shows its display name.
            string strFull = row.Account ?? "";
            int nBackslash = strFull.IndexOf('\\');
            list.Add(new ExplorerRowView
            {
                Type        = RightsChoices.TypeNames[row.IsDeny ? 1 : 0],
                Account     = strFull,
                DisplayName = nBackslash >= 0
                    ? strFull[(nBackslash + 1)..]
                    : (strFull.StartsWith("S-1-", StringComparison.Ordinal) ? AccountName.ToDisplay(strFull, "", "") : strFull),
                Domain      = nBackslash >= 0 ? strFull[..nBackslash] : "",
                Access      = ExplorerView.AccessText(row),
                Inherited   = row.IsInherited ? Messages.Message(10961) : Messages.Message(10596),
                AppliesTo   = ExplorerView.AppliesToText(row),
                IsInherited = row.IsInherited,
            });
        }
        return list;
    }
}
