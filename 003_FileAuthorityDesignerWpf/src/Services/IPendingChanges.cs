namespace FileAuthorityDesigner.Wpf.Services;

using System.Threading.Tasks;

// A page whose settings wait for Apply would lose them if the user left
// it, so the host asks the active page before it moves on.
public interface IPendingChanges
{
    bool HasPendingChanges { get; }
    // One line that names what would be lost, for the prompt.
    string PendingDescription { get; }
    /// <summary>
    /// Returns a bool so the host learns whether applying went through before it moves on.
    /// </summary>
    Task<bool> ApplyAsync();
    /// <summary>
    /// Drops the pending settings without applying them.
    /// </summary>
    void Discard();
    event System.EventHandler? PendingChanged;
}

// What the user chose when leaving a page with pending changes.
public enum LeaveChoice { Apply, Discard, Cancel }
