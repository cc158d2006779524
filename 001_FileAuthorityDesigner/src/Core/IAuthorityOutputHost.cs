namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// AuthorityOutputEngine が走査中に使う呼出し側の窓口（シートのロック・進捗・アカウント照会・中止）
    /// </summary>
    internal interface IAuthorityOutputHost
    {
        /// <summary>
        /// Every write to the output sheets is made while holding this lock.
        /// </summary>
        object SheetLock { get; }

        void OnCurrentPath(string strFullPath);

        /// <summary>
        /// An account got its column for the first time.
        /// </summary>
        void OnNewAccount(string strNTAccount_LongName_Fixed, int nColumn_Auhtolity, string strServerName_FileRoot);

        void RequestCancel();

        bool IsCancelRequested { get; }

        bool IsCommandLine { get; }
    }
}
