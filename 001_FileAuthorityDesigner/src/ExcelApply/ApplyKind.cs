namespace FileAuthorityDesigner.ExcelApply
{
    /// <summary>
    /// What applying one ApplyItem does: a permission of the account added, changed or removed, the
    /// inheritance changed, or nothing because the item is in error.
    /// </summary>
    enum ApplyKind
    {
        Add,
        Change,
        Remove,
        Inheritance,
        Error,
    }
}
