namespace FileAuthorityDesigner
{
    /// <summary>
    /// アカウントごとの出力列（htUserSids の値）
    /// </summary>
    internal class UserSid
    {
        /// <summary>
        /// Column offset from the first account column, in the order accounts were first seen.
        /// </summary>
        public int nColumn;
        public string strNTAccount_LongName_Fixed;
    }
}
