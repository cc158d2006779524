/*
 * Names the operations that need a license; with default values, BatchApply is 0 and
 * WriteAndRollback 9.
 */
namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// ライセンスが必要な操作
    /// </summary>
    internal enum LicensedOperation
    {
        BatchApply,
        EditResident,
        EnableInheritance,
        ManageUnusedAccount,
        MasterCreate,
        OwnerChange,
        Replace,
        ToneIcon,
        Write,
        WriteAndRollback,
    }
}
