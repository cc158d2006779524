/*
 * Converts the ACL view display mode between the enum and its two stored settings values, a
 * check-box flag and a view string, and also from a list index. The explorer string outranks the
 * flag, so From(To(mode)) gives back the same mode for all three values.
 */
using System.Collections.Generic;
using FileAuthorityDesigner.Wpf.ViewModels;

namespace FileAuthorityDesigner.Wpf.Services
{
    // ＡＣＬビューの表示モード（3 段）。
    internal enum AclViewMode
    {
        List = 0,
        CheckBoxes = 1,
        Explorer = 2,
    }

    // 設定値との翻訳は一箇所に寄せる。
    internal static class AclViewModes
    {
        public const string ACLVIEW_EXPLORER = "explorer";

        /// <summary>
        /// Any string other than the explorer value, including null, falls through to the flag.
        /// </summary>
        public static AclViewMode From(bool IsCheckBox, string strAclView)
        {
            if (strAclView == ACLVIEW_EXPLORER)
                return AclViewMode.Explorer;
            if (IsCheckBox)
                return AclViewMode.CheckBoxes;
            return AclViewMode.List;
        }

        public static void To(AclViewMode mode, out bool IsCheckBox, out string strAclView)
        {
            IsCheckBox = mode == AclViewMode.CheckBoxes;
            strAclView = mode == AclViewMode.Explorer ? ACLVIEW_EXPLORER : "";
        }

        //    0: 一覧表示 / 1: チェック付き一覧で表示 / 2: エクスプローラと同じ設定で表示
        public static AclViewMode FromIndex(int nIndex)
        {
            switch (nIndex)
            {
                case 1:
                    return AclViewMode.CheckBoxes;
                case 2:
                    return AclViewMode.Explorer;
                default:
                    return AclViewMode.List;
            }
        }
    }
}
