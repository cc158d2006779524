namespace FileAuthorityDesigner.Wpf.ViewModels;

using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

using Messages = FileAuthorityDesigner.Lib.Messages;
using CoreAce = FileAuthorityDesigner.Core.ExplorerView.Ace; // core explorer ACE

/// <summary>Display row of the explorer ACE view (read-only), built from the <c>AceRow</c> list
/// through the core explorer ACEs (<see cref="Build"/>).</summary>
public sealed partial class ExplorerRowView
{
    /// <summary>The UI <c>AceRow</c>s into the core ACE model: rows not pending removal only,
    /// type/rights/Applies-to mapped. <paramref name="IsDirectory"/> decides folder vs file.</summary>
    public static List<ExplorerRowView> Build(IEnumerable<AceRow> rows, bool IsDirectory)
    {
        // Inherited rows are kept and carry their flag. Only pending removals and rows without
        // rights are left out.
        List<CoreAce> aces = new List<CoreAce>();
        foreach(AceRow r in rows)
        {
            // 権限なし (no rights at all) rows are dropped
            if(!r.IsRemovedRow && !r.HasNoRights) aces.Add(ToAce(r.Account, r.TypeIndex, r.IsInheritedRow, r.CurrentRights, r.AppliesToIndex, r.NoPropagate, IsDirectory));
        }
        return FromAces(aces, IsDirectory);
    }

    public string Type          { get; private set; }
    public string Account       { get; private set; }
    public string DisplayName   { get; private set; }
    public string Domain        { get; private set; }
    public string Access        { get; private set; }
    public string Inherited     { get; private set; }
    public string AppliesTo     { get; private set; }
    public bool IsInherited     { get; private set; }

    public override string ToString() => Account ?? "";

    /// <summary>Maps one row's fields to a core ACE; a folder's Applies-to index becomes inheritance /
    /// propagation flags, a file gets none.</summary>
    public static CoreAce ToAce(string strAccount, int nTypeIndex, bool IsInherited,
        FileSystemRights rights, int nAppliesToIndex, bool IsNoPropagate, bool IsDirectory)
    {
        // A file keeps no inheritance and no propagation.
        InheritanceFlags inheritance = InheritanceFlags.None;
        PropagationFlags propagation = PropagationFlags.None;
        if(IsDirectory)
        {
            // Unlike AceRow.ToRule, the flags always come from the index here and never from the
            // rule's original flags.
            RightsChoices.AppliesToFlags(nAppliesToIndex, out inheritance, out propagation);

            // ｢配下にも適用する｣ = NoPropagateInherit
            if(IsNoPropagate && inheritance != InheritanceFlags.None) propagation |= PropagationFlags.NoPropagateInherit;
        }

        return new CoreAce
        {
            Account = strAccount, IsDeny = nTypeIndex != 0, IsInherited = IsInherited,
            Rights = rights, Inheritance = inheritance, Propagation = propagation
        };
    }
}
