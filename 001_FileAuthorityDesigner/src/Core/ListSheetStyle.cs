/*
 * Applies the formatting shared by the list sheets: header colors, a thin bottom rule under detail
 * rows, an auto filter and frozen top rows. Each method stands alone and changes only style or
 * window settings, never cell values.
 */
using System.Drawing;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// 一覧シートに共通の見た目（ヘッダの太字・配色、区切り線、先頭行固定、オートフィルタ）。
    /// </summary>
    public static class ListSheetStyle
    {
        public static void Header(XRange header)
        {
            // The header gets bold white text, the shared header fill and centered alignment.
            header.ChangeStyle(new XStyleChange
            {
                Bold             = true,
                FontColor        = Color.White,
                FillColor        = OutputColors.Header,
                HorizontalAlignment = XStyleChange.AlignmentName(XHAlign.Center),
            });
        }

        /// <summary>明細行（[nRow1..nRow2]、[nColumn1..nColumn2]の範囲）の下罫線。</summary>
        public static void RowRule(XSheet sheet, int nRow1, int nRow2, int nColumn1, int nColumn2)
        {
            // An inverted row or column range is ignored instead of being styled.
            if (nRow2 < nRow1 || nColumn2 < nColumn1) return;
            sheet.Cells[nRow1, nColumn1, nRow2, nColumn2].ChangeStyle(new XStyleChange
                                                                      {
                                                                          BorderBottom = "thin",
                                                                          BorderBottomColor = OutputColors.RowRule,
                                                                      });
        }

        /// <summary>ヘッダ行からデータ末尾（少なくとも1行分は確保）までオートフィルタを掛ける。</summary>
        public static void AutoFilter(XSheet sheet, int nHeaderRow, int nRowEnd, int nColumn1, int nColumnEnd)
        {
            // Example: a header on row 3 with no data (nRowEnd 3) still filters rows 3 to 4, so
            // the range always reaches at least one row below the header.
            sheet.Cells[nHeaderRow, nColumn1, System.Math.Max(nRowEnd, nHeaderRow + 1), nColumnEnd].AutoFilter();
        }

        /// <summary>ヘッダ行（0-based）を含めて先頭から固定する。</summary>
        public static void FreezeBelow(XSheet sheet, int nHeaderRow)
        {
            // The scroll position is reset to the top-left so that the frozen area starts at row
            // 0. With nHeaderRow 0, only the first row is frozen.
            sheet.WindowInfo.ScrollRow = 0;
            sheet.WindowInfo.ScrollColumn = 0;
            sheet.WindowInfo.SplitRows = nHeaderRow + 1;
            sheet.WindowInfo.FreezePanes = true;
        }
    }
}
