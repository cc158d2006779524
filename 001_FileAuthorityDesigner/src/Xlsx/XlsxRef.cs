/*
 * Converts zero-based row and column numbers to A1 reference text and back, using base-26 letters
 * without a zero digit for columns and one-based digits for rows.
 */
using System;

namespace FileAuthorityDesigner.Xlsx {
    // A1 cell references ("A" .. "XFD")
    public static class XlsxRef {
        public static string Column(int nColumn) {
            string s = "";
            // The letters have no zero digit, hence the n - 1 steps; e.g. column 27 starts at n
            // 28, giving "B" and then "A", so "AB".
            for (int n = nColumn + 1; n > 0; n = (n - 1) / 26) {
                int r = (n - 1) % 26;
                s = (char)('A' + r) + s;
            }
            return s;
        }

        public static string Cell(int nRow, int nColumn) {
            return Column(nColumn) + (nRow + 1).ToString();
        }

        // parses e.g. "AC47" -> nRow = 46, nColumn = 28; nRow = -1 on a
        // column-only reference
        public static void Parse(string strRef, out int nRow, out int nColumn) {
            int i = 0;
            nColumn = 0;
            while (i < strRef.Length && char.IsLetter(strRef[i])) {
                // Letters accumulate the same way: "AB" gives 1*26+2 = 28, and the decrement below
                // yields 27; with no letters, nColumn ends as -1.
                nColumn = nColumn * 26 + (char.ToUpperInvariant(strRef[i]) - 'A' + 1);
                i++;
            }
            nColumn--;
            int nRowPart;
            // NumberStyles.None accepts digits only, so a sign, spaces or trailing text make the
            // row -1.
            nRow = i < strRef.Length && int.TryParse(strRef.Substring(i), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out nRowPart) ? nRowPart - 1 : -1;
        }
    }
}
