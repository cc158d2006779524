namespace FileAuthorityDesigner.Wpf.Services;

using System.Threading.Tasks;
using System.Windows;
using FileAuthorityDesigner.Wpf.Views;

// Before the host moves on, a page with pending changes asks the user
// whether to apply them, drop them or stay (ConfirmLeaveWindow).
internal static class LeaveGuard
{
    /// <summary>True when the host may move on: nothing pending, applied, or discarded.</summary>
    public static async Task<bool> CanLeaveAsync(Window owner, IPendingChanges changes)
    {
        if (changes == null || !changes.HasPendingChanges)
        {
            return true;
        }

        switch (ConfirmLeaveWindow.Ask(owner, changes.PendingDescription))
        {
            case LeaveChoice.Apply:
                // A failed or refused apply keeps the changes, so the host stays.
                return await changes.ApplyAsync();
            case LeaveChoice.Discard:
                changes.Discard();
                return true;
            default:
                return false;
        }
    }
}
