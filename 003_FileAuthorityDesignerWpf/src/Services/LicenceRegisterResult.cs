namespace FileAuthorityDesigner.Wpf.Services;

// Outcome of registering a licence key.
internal enum LicenceRegisterResult
{
    /// <summary>
    /// First member, so a zero or default value means Registered.
    /// </summary>
    Registered,
    InvalidKey,
    CannotWrite,
    Expired,
    UpgradeKey,
}
