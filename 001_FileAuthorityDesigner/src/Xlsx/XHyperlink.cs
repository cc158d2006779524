namespace FileAuthorityDesigner.Xlsx {
    // hyperlink of one cell
    public class XHyperlink {
        /// <summary>
        /// Zero-based sheet coordinates. Column shifts with XSheet.InsertColumns.
        /// </summary>
        public int Row;
        public int Column;
        public string Location; // link target
    }
}
