/*
 * Converts between the applies-to choice a folder entry shows (an ItemApplyOntoType index plus the
 * "apply these permissions to objects and/or containers within this container only" flag) and the
 * InheritanceFlags and PropagationFlags of a file-system rule. In one direction, flags pass
 * through ExplorerView.ToBits and ExplorerView.ToIndex to an index, which
 * GetItemApplyOnto_FromIndex range-checks. In the other, s_appliesBits turns an index into bits
 * for ExplorerView.ToFlags. The enum, the table and the wording of message 1088 must stay in the
 * same order.
 */
using System;
using System.Security.AccessControl;
using FileAuthorityDesigner.Core;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// 適用先。番号は適用先の文言（メッセージ 1088）の並び
    /// </summary>
    internal enum ItemApplyOntoType
    {
        /// <summary>
        /// The position of each member is its number: (int) of a member indexes s_appliesBits and
        /// is stored in m_nApplyOntoIndex, so inserting or reordering members changes what every
        /// stored index means.
        /// </summary>
        ThisFolderOnly,
        ThisFolderSubfoldersAndFiles,
        ThisFolderAndSubfolders,
        ThisFolderAndFiles,
        SubfoldersAndFilesOnly,
        SubfoldersOnly,
        FilesOnly,
        /// <summary>
        /// Has the same bits as ThisFolderOnly (APPLY_THIS); GetItemApplyOnto_FromFlags gives it to
        /// every file.
        /// </summary>
        ThisObjectOnly,
    }

    /// <summary>
    /// 適用先の番号と「これらのアクセス許可を、このコンテナーの中にあるオブジェクトやコンテナーにのみ適用する」
    /// </summary>
    internal struct ItemApplyOnto
    {
        /// <summary>
        /// Within 0..7 when built by GetItemApplyOnto_FromIndex, which checks the range against
        /// s_appliesBits.
        /// </summary>
        public int m_nApplyOntoIndex;
        /// <summary>
        /// Set from NoPropagateInherit in GetItemApplyOnto_FromFlags; it is kept apart from the
        /// index, not folded into it.
        /// </summary>
        public bool m_IsApplythesePermissionsToObjects;
    }

    /// <summary>
    /// 適用先と、継承・伝達のフラグとの変換
    /// </summary>
    internal static class ItemApplyOntoSpec
    {
        /// <summary>
        /// Applies-to bits of ExplorerView by ItemApplyOntoType. This object only is the item
        /// itself, like this folder only.
        /// </summary>
        private static readonly int[] s_appliesBits =
        {
            ExplorerView.APPLY_THIS,
            ExplorerView.APPLY_THIS | ExplorerView.APPLY_SUBFOLDERS | ExplorerView.APPLY_FILES,
            ExplorerView.APPLY_THIS | ExplorerView.APPLY_SUBFOLDERS,
            ExplorerView.APPLY_THIS | ExplorerView.APPLY_FILES,
            ExplorerView.APPLY_SUBFOLDERS | ExplorerView.APPLY_FILES,
            ExplorerView.APPLY_SUBFOLDERS,
            ExplorerView.APPLY_FILES,
            ExplorerView.APPLY_THIS,
        };

        public static ItemApplyOnto GetItemApplyOnto_FromIndex(int nApplyOntoIndex, bool IsApplythesePermissionsToObjects)
        {
            // Eight indexes are valid (0–7); -1 or 8, for example, throws with message 1002
            // followed by the number.
            if (nApplyOntoIndex < 0 || nApplyOntoIndex >= s_appliesBits.Length)
            {
                throw new Exception(Lib.Messages.Message(1002) + nApplyOntoIndex.ToString());
            }
            ItemApplyOnto itemApplyOnto = new ItemApplyOnto();
            itemApplyOnto.m_nApplyOntoIndex = nApplyOntoIndex;
            itemApplyOnto.m_IsApplythesePermissionsToObjects = IsApplythesePermissionsToObjects;
            return itemApplyOnto;
        }

        /// <summary>
        /// 継承・伝達のフラグから適用先へ。ファイルは常に「このオブジェクトのみ」
        /// </summary>
        public static ItemApplyOnto GetItemApplyOnto_FromFlags(bool IsDirectory, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
        {
            // A file ignores its flags entirely and is always "this object only".
            if (!IsDirectory)
            {
                return GetItemApplyOnto_FromIndex((int)ItemApplyOntoType.ThisObjectOnly, false);
            }
            int nBits = ExplorerView.ToBits(inheritanceFlags, propagationFlags);
            // InheritOnly without any inheritance applies to nothing, so it has no applies-to.
            if (nBits == 0)
            {
                throw new Exception(Lib.Messages.Message(1004) + inheritanceFlags.ToString() + " propagationFlags = " + propagationFlags.ToString());
            }
            // ToIndex gives the index for the bits, and NoPropagateInherit travels separately as
            // the second value.
            return GetItemApplyOnto_FromIndex(ExplorerView.ToIndex(nBits),
                (propagationFlags & PropagationFlags.NoPropagateInherit) != 0);
        }

        /// <summary>
        /// 適用先から継承・伝達のフラグへ
        /// </summary>
        public static Tuple<InheritanceFlags, PropagationFlags> ToFileSystemType(ItemApplyOntoType itemApplyOntoType, bool IsNoPI)
        {
            // There is no range check here, so a value cast from an int outside 0..7 throws
            // IndexOutOfRangeException.
            return ExplorerView.ToFlags(s_appliesBits[(int)itemApplyOntoType], IsNoPI);
        }
    }
}
