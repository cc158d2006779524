namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Wires cell links between two sheets both ways.
    /// </summary>
    public static class SheetLinks
    {
        /// <summary>
        /// Link a cell on one sheet and the mirror cell on the other, each to the other.
        /// </summary>
        public static void LinkBoth(
            Xlsx.XSheet fromSheet,
            int nFromRow,
            int nFromColumn,
            Xlsx.XSheet toSheet,
            int nToRow,
            int nToColumn)
        {
            // Each link targets the other cell, so either cell jumps to its mirror.
            fromSheet.AddHyperlink(nFromRow, nFromColumn, Location(toSheet, nToRow, nToColumn));
            toSheet.AddHyperlink(nToRow, nToColumn, Location(fromSheet, nFromRow, nFromColumn));
        }

        /// <summary>
        /// A link target for a cell on a sheet - "'name'!B16", quoting any quote in
        /// the name.
        /// </summary>
        public static string Location(Xlsx.XSheet sheet, int nRow, int nColumn)
        {
            // A quote in the sheet name is doubled so the quoted name stays intact; for example,
            // Bob's becomes 'Bob''s'!B16.
            return "'" + sheet.Name.Replace("'", "''") + "'!"
                + Xlsx.XlsxRef.Cell(nRow, nColumn);
        }
    }
}
