/*
 * Orders file-system entries by name the way the Windows shell does, after optionally dropping
 * hidden and system entries. Arrange filters with IsHiddenOrSystem and then sorts with
 * CompareNames, without ever changing the caller's array.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FileAuthorityDesigner.Core;

/// <summary>
///     Explorer 相当の並びへそろえる（数字は数値として比較する）
/// </summary>
public static class ExplorerOrder
{
    /// <summary>
    /// Windows shell comparison in which runs of digits compare as numbers, so "file2" sorts before
    /// "file10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string psz1, string psz2);

    /// <summary>
    ///     Explorer と同じ比較（同順のときは文字コード順）
    /// </summary>
    public static int CompareNames(string x, string y)
    {
        // Nulls sort first. Names that StrCmpLogicalW calls equal fall back to ordinal order, so
        // the order does not depend on the input order.
        if (ReferenceEquals(x, y))
        {
            return 0;
        }
        if (x == null)
        {
            return -1;
        }
        if (y == null)
        {
            return 1;
        }
        var n = StrCmpLogicalW(x, y);
        return n != 0 ? n : string.CompareOrdinal(x, y);
    }

    public static bool IsHiddenOrSystem(FileSystemInfo info)
    {
        // An entry whose attributes cannot be read counts as visible and is kept.
        try
        {
            return (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    ///     必要ならば隠し/システムを除き、Explorer 相当の並びにする（元の配列は変えない）
    /// </summary>
    public static T[] Arrange<T>(T[] items, bool IsExplorerOrder, bool IsIncludeHidden)
        where T : FileSystemInfo
    {
        if (items == null)
        {
            return null;
        }
        var result = items;
        if (!IsIncludeHidden)
        {
            result = Array.FindAll(result, i => !IsHiddenOrSystem(i));
        }
        if (IsExplorerOrder)
        {
            // Without filtering, result is still the caller's array, so it is cloned before the
            // in-place sort; with neither option the input itself is returned.
            if (ReferenceEquals(result, items))
            {
                result = (T[])items.Clone();
            }
            Array.Sort(result, (a, b) => CompareNames(a.Name, b.Name));
        }
        return result;
    }
}
