namespace FileAuthorityDesigner
{
    /// <summary>
    /// ユーザー一覧の出力先
    /// </summary>
    public enum UserListMode
    {
        ListView,
        SpreadGear,
    }

    /// <summary>
    /// ユーザー一覧の検索の種類
    /// </summary>
    public enum TypeUserListSearchType
    {
        Search,
    }
}
