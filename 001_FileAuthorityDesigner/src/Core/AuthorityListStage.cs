/*
 * The stages a list run passes through, and how a finished run ended.
 */
namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// 権限一覧の作成の段階。StartRun はテンプレートを読み込むまで（AuthorityListRun が最初に持つ値）
    /// </summary>
    internal enum AuthorityListStage
    {
        StartRun,
        Walking,
        Accounts,
        Finishing,
        Done,
    }

    internal enum AuthorityListStatus
    {
        Completed,
        Cancelled,
        Failed,
    }
}
