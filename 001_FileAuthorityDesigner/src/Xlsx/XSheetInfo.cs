/*
 * Bundles three integer fields and one XSheet reference as plain data without logic.
 */
namespace FileAuthorityDesigner.Xlsx {
    public class XSheetInfo {
        public int IDX_RowCount;
        public int ntemplateHeaderRangeRowCount;
        public int ntemplateHeaderRangeColCount;
        public XSheet listWorkSheet;
    }
}
