/*
 * Helpers for the account-list worksheet. GetColumnEnd works out the last column for a number of
 * users under a column limit. SortNtAccount sorts the used rows or columns of that sheet by three
 * keys and wraps any failure in an exception carrying message 421.
 */
using System;
using System.Collections;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner;

/// <summary>
/// SpreadGear ワークシートを操作するユーティリティ。
/// </summary>
internal class SpreadGearFunc
{
    /// <summary>
    /// Key indices 0, 1 and 2 are passed to both sort calls, giving a three-level sort.
    /// </summary>
    private const int SortNtAccountKey1 = 0;
    private const int SortNtAccountKey2 = 1;
    private const int SortNtAccountKey3 = 2;

    #region Lets sort the table of user lists in order of accessor account name.
    /// <summary>
    /// ユーザー数と列数の上限から、最終列を求める
    /// </summary>
    public static int GetColumnEnd(Hashtable htUserSids, int nColumn_Start, int nColumnMax)
    {
        int nColumn_Last = 0;


        int nCntUsers = htUserSids.Count;

        // Start 10 with 3 users and a limit of 100 gives 12, 150 users gives 110, and no users
        // gives 9.
        if (htUserSids.Count >= nColumnMax)
        {
            nColumn_Last = nColumn_Start + nColumnMax;
        }
        else
        {
            nColumn_Last = nColumn_Start + nCntUsers - 1;
        }

        return nColumn_Last;
    }
    /// <summary>
    /// SortNtAccount コール先 - NTアカウント付けに並び替える
    /// </summary>
    public static void SortNtAccount(
        FileAuthorityDesigner.Xlsx.XSheetInfo wsInfo,
        XSortOrientation sortOrientation,
        int nRow_Start,
        int nColumn_Start,
        int nColumnEnd
    )
    {
        try
        {
            // The last row is the data row count plus the template header rows. A sort runs only
            // when the range spans more than one row or column; otherwise nothing happens.
            int nRowEnd = wsInfo.IDX_RowCount + wsInfo.ntemplateHeaderRangeRowCount;
            if (sortOrientation == XSortOrientation.Rows && nRow_Start < nRowEnd)
            {
                wsInfo.listWorkSheet.SortRows(
                    nRow_Start,
                    nColumn_Start,
                    nRowEnd,
                    nColumnEnd,
                    [SortNtAccountKey1, SortNtAccountKey2, SortNtAccountKey3]
                );
            }
            else if (sortOrientation == XSortOrientation.Columns && nColumn_Start < nColumnEnd)
            {
                //整列する際に、3階段までキーを使う
                wsInfo.listWorkSheet.SortColumns(
                    nRow_Start,
                    nColumn_Start,
                    nRowEnd,
                    nColumnEnd,
                    [SortNtAccountKey1, SortNtAccountKey2, SortNtAccountKey3]
                );
            }
        }
        catch (Exception ex)
        {
            throw new Exception(Messages.Message(421), ex);
        }
    }
    #endregion
}
