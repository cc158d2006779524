namespace FileAuthorityDesigner.Wpf.Services;

using System;
using System.Threading.Tasks;

// The page of the host while nothing can be edited (no folder shown, or
// one still loading): it never has anything pending.
internal sealed class ReadOnlyChanges : IPendingChanges
{
    public static readonly ReadOnlyChanges Instance = new ReadOnlyChanges();

    private ReadOnlyChanges()
    {
    }

    public bool HasPendingChanges => false;

    public string PendingDescription => "";

    public Task<bool> ApplyAsync() => Task.FromResult(true);

    public void Discard()
    {
    }

    // Nothing ever changes, so no handler is kept.
    public event EventHandler? PendingChanged
    {
        add { }
        remove { }
    }
}
