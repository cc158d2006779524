/*
 * Stores a cell formula as text without its leading equals sign and adds the sign back in
 * ToString. It also parses the arguments of a HYPERLINK formula. RowLink returns a private
 * subclass that overrides Text, so the HYPERLINK text for a row is built each time Text or
 * ToString is read.
 */
using System;

namespace FileAuthorityDesigner.Xlsx {
    // a literal formula, stored as text following the '=' sign
    public class XFormula {
        private readonly string m_strText;

        public XFormula(string strText) {
            // Only one leading '=' is stripped, and null passes through unchanged, so ToString
            // then gives "=" alone.
            m_strText = strText != null && strText.StartsWith("=") ? strText.Substring(1) : strText;
        }

        /// <summary>
        /// Leaves the text null; the row-link subclass supplies Text itself.
        /// </summary>
        protected XFormula() {
        }

        public virtual string Text {
            get { return m_strText; }
        }

        public override string ToString() {
            return "=" + Text;
        }

        internal static bool ParseHyperlink(string strText, out string strLocation, out string strFriendly) {
            strLocation = null;
            strFriendly = null;
            // The prefix match ignores case, but ")" must be the very last character, so trailing
            // spaces make parsing fail.
            if (strText == null || !strText.StartsWith("HYPERLINK(", StringComparison.OrdinalIgnoreCase) || !strText.EndsWith(")")) {
                return false;
            }
            // Cuts off the 10-character "HYPERLINK(" prefix and the final ")"; e.g.
            // HYPERLINK("#A5",5) leaves "#A5",5.
            string strArgs = strText.Substring(10, strText.Length - 11);
            if (!strArgs.StartsWith("\"")) {
                return false;
            }
            int i = 1;
            var sb = new System.Text.StringBuilder();
            // Reads the first quoted argument, turning a doubled quote into one quote and stopping
            // at the first single quote; an unterminated string runs to the end.
            while (i < strArgs.Length) {
                if (strArgs[i] == '"') {
                    if (i + 1 < strArgs.Length && strArgs[i + 1] == '"') {
                        sb.Append('"');
                        i += 2;
                    } else {
                        break;
                    }
                } else {
                    sb.Append(strArgs[i]);
                    i++;
                }
            }
            strLocation = sb.ToString();
            // i points at the closing quote, so the remainder starts just after it.
            string strRest = i + 1 < strArgs.Length ? strArgs.Substring(i + 1).Trim() : "";
            if (strRest.StartsWith(",")) {
                strRest = strRest.Substring(1).Trim();
                if (strRest.StartsWith("\"") && strRest.EndsWith("\"") && strRest.Length >= 2) {
                    strFriendly = strRest.Substring(1, strRest.Length - 2).Replace("\"\"", "\"");
                } else {
                    // An unquoted second argument, such as a bare number, is kept as written.
                    strFriendly = strRest;
                }
            } else {
                // Without a second argument the friendly name falls back to the location.
                strFriendly = strLocation;
            }
            return true;
        }

        // a link to another row in the same template sheet:
        // =HYPERLINK("#<strSheetPrefix>A<nRow>", <nRow>) - the friendly name is
        // the row number itself
        public static XFormula RowLink(string strSheetPrefix, int nRow) {
            return new XRowLinkFormula(strSheetPrefix, nRow);
        }

        private sealed class XRowLinkFormula : XFormula {
            private readonly string m_strSheetPrefix;
            private readonly int m_nRow;

            public XRowLinkFormula(string strSheetPrefix, int nRow) {
                m_strSheetPrefix = strSheetPrefix;
                m_nRow = nRow;
            }

            public override string Text {
                get {
                    // Invariant culture keeps the digits locale-independent; e.g. prefix "Sheet1!"
                    // and row 12 give HYPERLINK("#Sheet1!A12",12).
                    string strNumber = m_nRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return "HYPERLINK(\"#" + m_strSheetPrefix + "A" + strNumber + "\"," + strNumber + ")";
                }
            }
        }
    }
}
