namespace FileAuthorityDesigner.Wpf.ViewModels;

using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

using Messages = FileAuthorityDesigner.Lib.Messages;

/// <summary>One access-control entry row (an editable working copy — changes stay in memory until Save).</summary>
public sealed class AceRow
{
    private Action<AceRow>? m_changed;
    private int m_nTypeIndex;
    private int m_nAccessIndex;
    private int m_nAppliesToIndex;
    /// <summary>
    /// Null means the rights come from the dropdown preset or, at index 7, from the rule itself.
    /// </summary>
    private FileSystemRights? m_detailRights;
    /// <summary>
    /// Null means the rule's own NoPropagateInherit flag applies.
    /// </summary>
    private bool? m_bNoPropagate;

    // the rights an unticked checkbox clears beyond its own (those only the boxes above it grant)
    private const FileSystemRights OWN_FULL = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership | FileSystemRights.Synchronize;
    private const FileSystemRights OWN_MODIFY = FileSystemRights.Delete;
    private const FileSystemRights OWN_EXECUTE = FileSystemRights.ExecuteFile;
    private const FileSystemRights OWN_READ = FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes |
        FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions;
    private const FileSystemRights OWN_WRITE = FileSystemRights.Write;

    public IdentityReference Identity { get; private set; }
    public FileSystemAccessRule Rule { get; private set; }
    /// <summary>Set at creation, normally from the rule's real <see cref="FileSystemAccessRule.IsInherited"/>.</summary>
    public bool IsInheritedRow { get; private set; }
    /// <summary>True for an editable row. Inherited and removed rows are shown, not edited.</summary>
    public bool IsEditable => !IsInheritedRow && !IsRemovedRow;
    /// <summary>True when the row is pending removal. Shown with the account struck through so the user
    /// can see it's gone.</summary>
    public bool IsRemovedRow { get; private set; }

    /// <summary>Makes a row pending removal (struck through).</summary>
    internal static AceRow Removed(FileSystemAccessRule rule, bool IsDirectory)
    {
        // A removed row gets no change callback and is never editable.
        AceRow row = FromRule(rule, IsDirectory, null, false);
        row.IsRemovedRow = true;
        return row;
    }

    /// <summary>Strikethrough for a pending-removal row's account column.</summary>
    public TextDecorationCollection? NameDecorations =>
        IsRemovedRow ? TextDecorations.Strikethrough : null;

    /// <summary>What the Type column shows for a pending row: 削除予定 / 追加予定 / 変更予定 / "".</summary>
    public string PendingText =>
        IsRemovedRow ? Messages.Message(11058) :
        IsAddedRow ? Messages.Message(11059) :
        IsChangedRow ? Messages.Message(11060) : "";

    /// <summary>Whether the rights can be re-picked in the drop-down: not for inherited or removed rows,
    /// nor while the row holds 詳細設定 (custom) rights (index 7).</summary>
    public bool IsAccessEditable => !IsInheritedRow && !IsRemovedRow && m_nAccessIndex != 7;

    /// <summary>The account name as stored in the rule.</summary>
    public string Account       { get; private set; }
    /// <summary>Name shown in the account column: the account name, or a SID's display name.</summary>
    public string DisplayName   { get; private set; }
    /// <summary>Domain part; "" for an account on this computer.</summary>
    public string Domain        { get; private set; }

    /// <summary>Adopts the server-returned name (domain\name). An empty string means "not resolved" and
    /// keeps the current name.</summary>
    internal void UseServerName(string strFull)
    {
        if(string.IsNullOrEmpty(strFull)) return;

        // Splits at the last backslash: "A\B\C" gives the name "C" and the domain "A\B".
        int nBackslash = strFull.LastIndexOf('\\');
        DisplayName = nBackslash >= 0 ? strFull[(nBackslash + 1)..] : strFull;
        Domain = nBackslash >= 0 ? strFull[..nBackslash] : "";
    }
    /// <summary>The Inherited column: 継承あり / なし.</summary>
    public string Inherited => IsInheritedRow ? Messages.Message(10961) : Messages.Message(10596);
    /// <summary>
    /// Type index 0 is Allow and 1 is Deny, matching FromRule and ToRule.
    /// </summary>
    public string Type          => RightsChoices.TypeNames[m_nTypeIndex];
    /// <summary>The access text of the loaded rule.</summary>
    public string Access        { get; private set; }
    public string AppliesTo     { get; private set; }

    public int TypeIndex
    {
        get => m_nTypeIndex;
        // A negative index is ignored, and the current type stays.
        set { if(value != m_nTypeIndex && value >= 0) { m_nTypeIndex = value; Notify(); } }
    }

    public int AccessIndex
    {
        get => m_nAccessIndex;
        set
        {
            if(value == m_nAccessIndex || value < 0) return;

            // 詳細設定 (7) is a display for arbitrary rights — selecting it by hand has nothing to pick
            if(value == 7) return;

            m_nAccessIndex = value;
            m_detailRights = null; // a manual pick replaces any custom (詳細設定) rights
            Notify();
        }
    }

    /// <summary>The rights this entry grants — the detail rights when set, else the dropdown's preset,
    /// else (詳細設定) the settable part of the rule's own rights.</summary>
    public FileSystemRights CurrentRights =>
        m_detailRights ??
        (m_nAccessIndex != 7
            ? RightsChoices.AccessRights[m_nAccessIndex]
            : FileSystemRightsSpec.ToSettableRights(Rule.FileSystemRights));

    /// <summary>True when the row has no rights at all (Synchronize aside).</summary>
    public bool HasNoRights => (CurrentRights & ~FileSystemRights.Synchronize) == 0;

    /// <summary>｢配下にも適用する｣ (NoPropagateInherit): the value set by <see cref="SetEntry"/>, else the rule's own flag.</summary>
    public bool NoPropagate => m_bNoPropagate ?? (Rule.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0;

    /// <summary>Re-points the row at exact rights / inheritance — the detail edit path. No-op on
    /// inherited rows. <paramref name="IsNoPropagate"/> sets the row's NoPropagateInherit choice.</summary>
    public void SetEntry(int nTypeIndex, FileSystemRights rights, int nAppliesToIndex, bool IsNoPropagate)
    {
        if(IsInheritedRow) return;

        m_nTypeIndex = nTypeIndex;
        m_detailRights = rights;
        // keep the dropdown in sync — an arbitrary rights set has no preset and shows as 詳細設定
        m_nAccessIndex = RightsChoices.AccessIndexOf(rights);
        m_nAppliesToIndex = nAppliesToIndex;
        m_bNoPropagate = IsNoPropagate;
        Notify();
    }

    /// <summary>The basic-permission checkboxes. Ticking one adds its rights; unticking one removes its
    /// own rights and the extra rights of the boxes that build on it (e.g. unticking 読み取り also drops
    /// what 読み取りと実行, 変更 and 完全制御 add). The basic-preset dropdown follows the ticks.</summary>
    public bool IsFullControl
    {
        get => Has(FileSystemRights.FullControl);
        set => SetBox(value, FileSystemRights.FullControl, OWN_FULL);
    }

    public bool IsModify
    {
        get => Has(FileSystemRights.Modify);
        set => SetBox(value, FileSystemRights.Modify, OWN_FULL | OWN_MODIFY);
    }

    public bool IsReadAndExecute
    {
        get => Has(FileSystemRights.ReadAndExecute);
        set => SetBox(value, FileSystemRights.ReadAndExecute, OWN_FULL | OWN_MODIFY | OWN_EXECUTE);
    }

    public bool IsRead
    {
        get => Has(FileSystemRights.Read);
        set => SetBox(value, FileSystemRights.Read, OWN_FULL | OWN_MODIFY | OWN_EXECUTE | OWN_READ);
    }

    public bool IsWrite
    {
        get => Has(FileSystemRights.Write);
        set => SetBox(value, FileSystemRights.Write, OWN_FULL | OWN_MODIFY | OWN_WRITE);
    }

    /// <summary>Whether 特殊なアクセス許可 currently holds rights, i.e. some of the current rights are not
    /// covered by any fully held basic preset: 完全制御 (FullControl) / 変更 (Modify) /
    /// 読み取りと実行 (ReadAndExecute) / 読み取り (Read) / 書き込み (Write).</summary>
    public bool IsSpecial
    {
        get
        {
            FileSystemRights presetUnion = 0;
            foreach(FileSystemRights preset in new[] { FileSystemRights.FullControl, FileSystemRights.Modify,
                FileSystemRights.ReadAndExecute, FileSystemRights.Read, FileSystemRights.Write })
                if(Has(preset)) presetUnion |= preset;
            // Example: Read | Delete holds the Read preset, but Delete is covered by no held
            // preset, so this is true.
            return ((int)CurrentRights & ~(int)FileSystemRights.Synchronize & ~(int)presetUnion) != 0;
        }
    }

    private bool Has(FileSystemRights mask)
    {
        // Synchronize is dropped from the mask, so a preset counts as held whether or not
        // Synchronize is set.
        mask &= ~FileSystemRights.Synchronize;
        return (CurrentRights & mask) == mask;
    }

    /// <summary>The rights on disk, recorded by <see cref="SetOriginal"/>; null when the row has no
    /// counterpart on disk.</summary>
    private bool m_bOriginalKnown;
    private FileSystemRights? m_originalRights;

    /// <summary>Records what's on disk now (after loading, and after Save — saved rows are no longer pending).</summary>
    internal void SetOriginal(FileSystemRights? rights)
    {
        // The known flag separates "never recorded" from "recorded as null" (no counterpart on
        // disk). Before this call, a row is neither added nor changed.
        m_bOriginalKnown = true;
        m_originalRights = rights;
    }

    /// <summary>True for an editable row with no counterpart on disk, shown 追加予定.</summary>
    public bool IsAddedRow => !IsInheritedRow && !IsRemovedRow && m_bOriginalKnown && m_originalRights is null;

    /// <summary>True for an editable row whose rights differ from what's on disk, shown 変更予定.</summary>
    public bool IsChangedRow
    {
        get
        {
            if(IsInheritedRow || IsRemovedRow || !m_bOriginalKnown || m_originalRights is null) return false;
            // Synchronize is ignored, so a difference in Synchronize alone is not shown as a
            // change.
            return (((int)m_originalRights.Value & ~(int)FileSystemRights.Synchronize)
                    != ((int)CurrentRights & ~(int)FileSystemRights.Synchronize));
        }
    }

    /// <summary>Whether this checkbox's state changed vs the rights on disk. Drives the changed tint.</summary>
    private bool ChangedFrom(FileSystemRights mask)
    {
        if(IsInheritedRow || !m_bOriginalKnown || m_originalRights is null) return false;

        mask &= ~FileSystemRights.Synchronize;

        // Reads as (held on disk) != (held now). == and != have equal precedence and bind left to
        // right.
        return (m_originalRights.Value & mask) == mask != Has(mask);
    }

    public bool IsFullControlChanged => ChangedFrom(FileSystemRights.FullControl);
    public bool IsModifyChanged => ChangedFrom(FileSystemRights.Modify);
    public bool IsReadAndExecuteChanged => ChangedFrom(FileSystemRights.ReadAndExecute);
    public bool IsReadChanged => ChangedFrom(FileSystemRights.Read);
    public bool IsWriteChanged => ChangedFrom(FileSystemRights.Write);

    /// <summary>The 変更済 marker shown beside a tinted checkbox.</summary>
    public string ChangedText => Messages.Message(11030);

    private void SetBox(bool IsOn, FileSystemRights mask, FileSystemRights clear)
    {
        // No-op when the box already matches. Ticking a box that a larger held preset already
        // covers changes nothing.
        if(IsInheritedRow || IsOn == Has(mask)) return;

        // Example: unticking Write on Modify clears Write, Delete and the Full Control extras,
        // which leaves ReadAndExecute.
        FileSystemRights rights = IsOn
            ? CurrentRights | mask
            : CurrentRights & ~(clear & ~FileSystemRights.Synchronize);

        // Synchronize is always put back, so an edited entry never loses it.
        m_detailRights = rights | FileSystemRights.Synchronize;
        // keep the basic-preset dropdown in sync with the ticks: a tick that completes a preset
        // switches to it, anything else shows 詳細設定
        m_nAccessIndex = RightsChoices.AccessIndexOf(m_detailRights.Value);
        Notify();
    }

    /// <summary>Index into <see cref="AppliesToNames"/> (drives the Applies-to dropdown).</summary>
    public int AppliesToIndex
    {
        get => m_nAppliesToIndex;
        set { if(value != m_nAppliesToIndex && value >= 0) { m_nAppliesToIndex = value; Notify(); } }
    }

    /// <summary>The Applies-to dropdown's items — the folder set for a folder, the file set otherwise.</summary>
    public string[] AppliesToNames { get; private set; }

    private void Notify() => m_changed?.Invoke(this);

    public override string ToString() => Account ?? "";

    /// <summary>Wraps a loaded rule as an editable row, inherited as the rule says.</summary>
    public static AceRow FromRule(FileSystemAccessRule rule, bool IsDirectory, Action<AceRow>? changed) =>
        FromRule(rule, IsDirectory, changed, rule.IsInherited);

    /// <summary>Wraps a rule as an editable row with an explicit inherited flag.</summary>
    public static AceRow FromRule(FileSystemAccessRule rule, bool IsDirectory, Action<AceRow>? changed, bool IsInherited)
    {
        // Name shown = the rule's stored account name ('\' separator; a raw S-1-… SID when unresolved)
        string strFull = rule.IdentityReference.Value;
        // The first backslash splits domain and name here, and a SID without one goes through
        // AccountName.ToDisplay.
        int nBackslash = strFull.IndexOf('\\');

        return new AceRow
        {
            Identity = rule.IdentityReference, Rule = rule, IsInheritedRow = IsInherited,
            Account     = strFull,
            DisplayName = nBackslash >= 0
                ? strFull[(nBackslash + 1)..]
                : (strFull.StartsWith("S-1-", StringComparison.Ordinal)
                    ? AccountName.ToDisplay(strFull, "", "")
                    : strFull),
            Domain      = nBackslash >= 0 ? strFull[..nBackslash] : "",
            m_changed   = changed,
            m_nTypeIndex   = rule.AccessControlType == AccessControlType.Allow ? 0 : 1,
            m_nAccessIndex = RightsChoices.AccessIndexOf(rule.FileSystemRights),
            m_nAppliesToIndex = IsDirectory ? RightsChoices.AppliesToIndexOf(rule.InheritanceFlags, rule.PropagationFlags) : 0,
            AppliesToNames = IsDirectory ? RightsChoices.FolderAppliesToNames : RightsChoices.FileAppliesToNames,
            Access      = Core.ExplorerView.AccessText(rule.FileSystemRights, rule.InheritanceFlags),
            // a file's column is a bare 該当なし
            AppliesTo   = IsDirectory ? RightsText.AppliesTo(rule.InheritanceFlags, rule.PropagationFlags)
                                      : Messages.Message(10962) // 該当なし
        };
    }

    /// <summary>Rebuilds a <see cref="FileSystemAccessRule"/> from the current fields. The rule's own
    /// inheritance is kept unless Applies-to or NoPropagate changed; a file gets no inheritance flags.</summary>
    public FileSystemAccessRule ToRule(bool IsDirectory)
    {
        AccessControlType acType = m_nTypeIndex == 0 ? AccessControlType.Allow : AccessControlType.Deny;
        FileSystemRights rights = CurrentRights;
        // The rule's own flags are kept unless the user changed Applies-to or NoPropagate. Only
        // then are the flags rebuilt from the index.
        InheritanceFlags inheritance = Rule.InheritanceFlags;
        PropagationFlags propagation = Rule.PropagationFlags;
        if(!IsDirectory)
        {
            inheritance = InheritanceFlags.None;
            propagation = PropagationFlags.None;
        }
        else if(m_nAppliesToIndex != RightsChoices.AppliesToIndexOf(Rule.InheritanceFlags, Rule.PropagationFlags) ||
            NoPropagate != ((Rule.PropagationFlags & PropagationFlags.NoPropagateInherit) != 0))
        {
            RightsChoices.AppliesToFlags(m_nAppliesToIndex, out inheritance, out propagation);

            // ｢配下にも適用する｣ = NoPropagateInherit; only meaningful when Applies-to isn't "none"
            if(NoPropagate && inheritance != InheritanceFlags.None) propagation |= PropagationFlags.NoPropagateInherit;
        }

        // Rights pass through unstripped
        return new FileSystemAccessRule(Identity, rights, inheritance, propagation, acType);
    }
}
