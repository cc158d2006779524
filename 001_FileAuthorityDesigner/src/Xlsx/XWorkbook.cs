using System;
using System.Collections.Generic;
using System.IO;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// The in-memory workbook: sheets, styles, theme and defined names.
    /// </summary>
    public class XWorkbook
    {
        public readonly List<XSheet> Sheets = new List<XSheet>();
        public XStyles Styles = new XStyles();
        /// <summary>
        /// Backs Intern, and grows for the life of the workbook.
        /// </summary>
        private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The theme part, kept byte for byte. When null, no theme part is
        /// written.</summary>
        public byte[] ThemeXml;
        /// <summary>The active sheet, written to bookViews; null means the first sheet.</summary>
        public XSheet ActiveSheet;
        // The colour resolver, built on first use.
        private XColorResolver m_colors;

        /// <summary>The file's colour information, parsed from the theme once per
        /// workbook and kept.</summary>
        public XColorResolver Colors
        {
            get
            {
                // Built from ThemeXml on first access and kept. Replacing ThemeXml afterwards does
                // not rebuild it.
                if (m_colors == null)
                    m_colors = new XColorResolver(ThemeXml);
                return m_colors;
            }
        }

        /// <summary>True when a sheet holds more rows than Excel can open.</summary>
        public bool IsOverExcelLimit
        {
            // XlsxWriter checks this before anything is written and refuses the save.
            get { return Sheets.Exists(delegate(XSheet s) { return s.LastUsedRow >= 1048576; }); }
        }

        /// <summary>A new workbook with one sheet, ready to fill in.</summary>
        public static XWorkbook New()
        {
            XWorkbook workbook = new XWorkbook();
            // May be null when the resource is missing; the workbook is then saved without a theme
            // part.
            workbook.ThemeXml = DefaultThemeXml();
            workbook.AddSheet("Sheet1");
            return workbook;
        }

        private static byte[] s_defaultTheme;

        /// <summary>
        /// The stock Office theme from the assembly's resources, loaded once; null
        /// when the resource is missing.
        /// </summary>
        public static byte[] DefaultThemeXml()
        {
            // A missing resource is not cached, so each call looks again. The loaded array is one
            // instance, handed to every workbook made by New.
            if (s_defaultTheme == null)
            {
                using (Stream stock = typeof(XWorkbook).Assembly.GetManifestResourceStream("FileAuthorityDesigner.Xlsx.theme1.xml"))
                {
                    if (stock == null) return null;
                    using (MemoryStream bytes = new MemoryStream())
                    {
                        stock.CopyTo(bytes);
                        s_defaultTheme = bytes.ToArray();
                    }
                }
            }
            return s_defaultTheme;
        }

        /// <summary>
        /// A new view on each access; it reads Sheets live.
        /// </summary>
        public XWorksheets Worksheets { get { return new XWorksheets(this); } }

        /// <summary>Saves the workbook as xlsx.</summary>
        public void SaveAs(string strPath)
        {
            XlsxWriter.Write(this, strPath);
        }

        /// <summary>
        /// Equal strings of this workbook share one instance. Strings longer than
        /// this are returned as given.
        /// </summary>
        public const int INTERN_MAX_LENGTH = 40;

        public string Intern(string str)
        {
            // A null str throws here. Example: two equal 10-character strings from different cells
            // both come back as the first instance.
            if (str.Length > INTERN_MAX_LENGTH) return str;

            string str2;
            if (m_strings.TryGetValue(str, out str2))
                return str2;

            m_strings.Add(str, str);
            return str;
        }

        /// <summary>
        /// One line of what the workbook holds, for a diagnostic: the counts of rows,
        /// cells and values by kind.
        ///
        /// <para><c>same instance</c> counts strings equal to one seen before that
        /// are that very instance; <c>chars</c> counts the characters of every
        /// string and formula, once per cell.</para>
        /// </summary>
        public string Stats()
        {
            long nRows = 0, nCells = 0, nStrings = 0, nDoubles = 0, nDates = 0, nFormulas = 0, nOther = 0, nSameInstance = 0, nChars = 0;
            Dictionary<string, object> seen = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (XSheet sheet in Sheets)
            {
                for (int r = 0; r < sheet.RowCount; r++)
                {
                    XRow row = sheet.GetRow(r);
                    if (row == null) continue;
                    nRows++;
                    for (int i = 0; i < row.Count; i++)
                    {
                        object v = row.ValueAt(i);
                        nCells++;
                        if (v is string)
                        {
                            string s = (string)v;
                            nStrings++;
                            nChars += s.Length;
                            object first;
                            if (seen.TryGetValue(s, out first)) { if (object.ReferenceEquals(first, s)) nSameInstance++; }
                            else seen.Add(s, s);
                        }
                        else if (v is double) nDoubles++;
                        else if (v is DateTime) nDates++;
                        else if (v is XFormula) { nFormulas++; nChars += ((XFormula)v).Text.Length; }
                        else if (v != null) nOther++;
                    }
                }
            }
            return "rows=" + nRows + " cells=" + nCells + " string=" + nStrings +
                "(distinct " + seen.Count + ", same instance " + nSameInstance +
                ", chars " + nChars + ") double=" + nDoubles +
                " date=" + nDates + " formula=" + nFormulas + " other=" + nOther;
        }

        public XSheet AddSheet(string strName)
        {
            XSheet sheet = new XSheet(this, strName);
            Sheets.Add(sheet);
            return sheet;
        }

        public XSheet this[string strName]
        {
            get
            {
                foreach (XSheet sheet in Sheets)
                    if (String.Equals(sheet.Name, strName, StringComparison.OrdinalIgnoreCase))
                        return sheet;
                return null;
            }
        }
        public readonly Dictionary<string, string> DefinedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The worksheets of a workbook as a collection; Add creates a new sheet
    /// with the next free default name.
    /// </summary>
    public sealed class XWorksheets : System.Collections.Generic.IEnumerable<XSheet>
    {
        private readonly XWorkbook m_workbook;
        internal XWorksheets(XWorkbook workbook) { m_workbook = workbook; }

        public int Count { get { return m_workbook.Sheets.Count; } }
        public XSheet this[int nIndex] { get { return m_workbook.Sheets[nIndex]; } }

        public XSheet Add()
        {
            // Starts at Count + 1 and steps past names in use: with "Sheet1" and "Sheet3" it tries
            // 3, then returns "Sheet4". Names are compared exactly, unlike the indexer.
            int n = m_workbook.Sheets.Count + 1;
            while (m_workbook.Sheets.Exists(delegate(XSheet s) { return s.Name == "Sheet" + n; }))
                n++;
            XSheet sheet = m_workbook.AddSheet("Sheet" + n);
            m_workbook.ActiveSheet = sheet;   // the new sheet becomes active
            return sheet;
        }

        public System.Collections.Generic.IEnumerator<XSheet> GetEnumerator() { return m_workbook.Sheets.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
