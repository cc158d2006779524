/*
 * Turns the four generic rights bits of a rule into the file-specific rights they stand for, so
 * the result holds only rights a file can carry. HasGenericRights tests whether any generic bit is
 * set. ToSettableRights keeps the file-specific bits already present and adds the mapping of each
 * generic bit set.
 */
using System.Security.AccessControl;

namespace FileAuthorityDesigner.EditingInfo
{
    /// <summary>
    /// 汎用権限（GENERIC_*）を、ファイルに設定できる個別の権限に読み替える
    /// </summary>
    internal static class FileSystemRightsSpec
    {
        private const uint GENERIC_READ = 0x80000000u;
        private const uint GENERIC_WRITE = 0x40000000u;
        private const uint GENERIC_EXECUTE = 0x20000000u;
        private const uint GENERIC_ALL = 0x10000000u;
        /// <summary>
        /// All four generic bits; a rule with none of them needs no mapping.
        /// </summary>
        private const uint GENERIC_MASK = GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | GENERIC_ALL;

        /// <summary>
        /// The file-specific rights each generic right stands for (FILE_GENERIC_READ, _WRITE,
        /// _EXECUTE and FILE_ALL_ACCESS).
        /// </summary>
        private const uint FILE_GENERIC_READ = 0x00120089u;
        private const uint FILE_GENERIC_WRITE = 0x00120116u;
        private const uint FILE_GENERIC_EXECUTE = 0x001200A0u;
        private const uint FILE_ALL_ACCESS = 0x001F01FFu;

        public static bool HasGenericRights(FileSystemRights rights)
        {
            return ((uint)rights & GENERIC_MASK) != 0;
        }

        /// <summary>
        /// Example: GENERIC_EXECUTE | GENERIC_WRITE | GENERIC_READ | Delete gives Modify. Bits
        /// outside FullControl are dropped.
        /// </summary>
        public static FileSystemRights ToSettableRights(FileSystemRights rights)
        {
            uint nRights = (uint)rights;
            // Masking first drops the generic bits themselves and any other bit outside
            // FILE_ALL_ACCESS before the mapped rights are added.
            uint nSettable = nRights & FILE_ALL_ACCESS;
            if ((nRights & GENERIC_READ) != 0)
            {
                nSettable |= FILE_GENERIC_READ;
            }
            if ((nRights & GENERIC_WRITE) != 0)
            {
                nSettable |= FILE_GENERIC_WRITE;
            }
            if ((nRights & GENERIC_EXECUTE) != 0)
            {
                nSettable |= FILE_GENERIC_EXECUTE;
            }
            if ((nRights & GENERIC_ALL) != 0)
            {
                // GENERIC_ALL gives FILE_ALL_ACCESS whatever else is set.
                nSettable |= FILE_ALL_ACCESS;
            }
            // The result holds no generic bit, so HasGenericRights returns false for it.
            return (FileSystemRights)nSettable;
        }
    }
}
