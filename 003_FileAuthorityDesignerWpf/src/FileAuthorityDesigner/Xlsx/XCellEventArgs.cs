using System;
using System.Windows.Forms;
using System.Security.AccessControl;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// Identifies one worksheet cell for an event. Row and Column are zero-based, as XSheet.Cells
    /// takes them, and are fixed when the object is constructed.
    /// </summary>
    public sealed class XCellEventArgs : EventArgs
    {
        public readonly XSheet Sheet;       // ワークシート
        public readonly Int32 Row;          // 行番号        (The lower bound is 0) - (下限は0)
        public readonly Int32 Column;       // 列番号        (The lower bound is 0) - (下限は0)

        //------------------------------
        //                              - (コンストラクタ)
        //------------------------------
        public XCellEventArgs(XSheet sheet, Int32 nRow, Int32 nColumn)
        {
            Sheet = sheet
                ;
            Row = nRow
                ;
            Column = nColumn
                ;
        }
    }
}
