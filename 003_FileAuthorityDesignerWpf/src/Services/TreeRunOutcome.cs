namespace FileAuthorityDesigner.Wpf.Services;

using FileAuthorityDesigner.Core;

// Outcome of a tree run, covering both the batch run and its undo.
// Result is null when nothing ran; Undone says which the non-null
// Result belongs to. Summary holds the message for the run.
internal sealed class TreeRunOutcome
{
    public FadRunResult? Result;
    /// <summary>
    /// Meaningful only when Result is non-null: true means Result came from the undo, false from
    /// the batch run.
    /// </summary>
    public bool Undone;
    public string? Summary;
}
