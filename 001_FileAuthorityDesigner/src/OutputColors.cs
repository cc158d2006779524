/*
 * Fixed HTML colours for formatting output, with GroupOrUser choosing a row tint from the kind of
 * account.
 */
using System.Drawing;

namespace FileAuthorityDesigner;

/// <summary>
/// 出力情報テーブル・text形式の整形で使う色。
/// </summary>
public static class OutputColors
{
    // 見出し 1F4E78、行罫線 D9E1F2、グループ DDEBF7、ユーザー E8E3F3
    public static readonly Color Header = ColorTranslator.FromHtml("#1F4E78");

    public static readonly Color Group = ColorTranslator.FromHtml("#DDEBF7");
    public static readonly Color Rule = ColorTranslator.FromHtml("#1F4E78");
    public static readonly Color RowRule = ColorTranslator.FromHtml("#D9E1F2");
    public static readonly Color User = ColorTranslator.FromHtml("#E8E3F3");

    // ユーザーとグループ以外は色を付けない。ユーザーを先に判定する。
    internal static Color GroupOrUser(Lib.AccountProperty account)
    {
        // A null account, or one that is neither user nor group, gets Color.Empty; an account
        // flagged as both gets the user colour.
        if (account is null)
        {
            return Color.Empty;
        }
        if (account.IsUser)
        {
            return OutputColors.User;
        }
        if (account.IsGroup)
        {
            return OutputColors.Group;
        }
        return Color.Empty;
    }
}
