/*
 * Orders names the way the Windows shell does by calling StrCmpLogicalW, which compares digit runs
 * as numbers, so file2 sorts before file10.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FileAuthorityDesigner.Wpf.Services
{
    // 並び順はエクスプローラの並び（StrCmpLogicalW）に合わせている。
    internal sealed class ExplorerNameComparer : IComparer<string>
    {
        public static readonly ExplorerNameComparer Instance = new ExplorerNameComparer();

        public int Compare(string x, string y)
        {
            // Nulls sort first; two nulls or the same instance are equal.
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            return StrCmpLogicalW(x, y);
        }

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int StrCmpLogicalW(string psz1, string psz2);
    }
}
