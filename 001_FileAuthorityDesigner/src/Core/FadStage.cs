namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// The stage a run reports in FadProgress.
    /// </summary>
    internal enum FadStage
    {
        /// <summary>Counting the items (and recording them for undo) before anything is written.</summary>
        Counting,
        Writing,
        Done,
    }

    /// <summary>
    /// How TreeSecurityApply records the DACLs before it changes them (TreeApplyOptions.Capture).
    /// </summary>
    internal enum FadUndoCapture
    {
        /// <summary>The default: each folder's children are listed and recorded as the walk reaches it.</summary>
        Callback,
        /// <summary>The whole tree is recorded before the first write, which also counts it.</summary>
        PreScan,
        /// <summary>Each item is read and recorded just before it is written.</summary>
        BeforeChanged,
        /// <summary>Nothing is recorded; there is no undo.</summary>
        None,
    }

    /// <summary>
    /// What a key does in a dialog that runs work (RunKeyRule.OnKey).
    /// </summary>
    internal enum RunKeyAction
    {
        None,
        RequestCancel,
        Close,
    }
}
