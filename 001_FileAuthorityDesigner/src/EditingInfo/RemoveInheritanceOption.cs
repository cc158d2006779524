namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// 継承を無効にするときの、親から継承していた権限の扱い（Windows の「継承のブロック」の［コピー］［削除］）。
    /// </summary>
    public enum RemoveInheritanceOption
    {
        /// <summary>継承していた権限を、明示的な権限としてコピーする。</summary>
        CopyAce,
        /// <summary>継承していた権限を削除する。</summary>
        RemoveAce,
    }
}
