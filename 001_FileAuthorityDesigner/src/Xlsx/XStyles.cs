using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// The styles part of a workbook (xl/styles.xml). A style is an index into cellXfs; new
    /// styles are appended, so the indexes already in use never change.
    /// </summary>
    public class XStyles
    {
        private static readonly XNamespace NS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>The styles part of a new workbook: one font, the two fills every file must
        /// have, one empty border and the default style 0.</summary>
        private const string EMPTY_XML =
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/><family val=\"2\"/><scheme val=\"minor\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/></cellXfs>" +
            "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
            "</styleSheet>";

        // child order that the schema asks for inside a font and a border
        private static readonly string[] FONT_ORDER = { "b", "i", "strike", "condense", "extend", "outline", "shadow", "u", "vertAlign", "sz", "color", "name", "family", "charset", "scheme" };
        private static readonly string[] BORDER_ORDER = { "left", "right", "top", "bottom", "diagonal", "vertical", "horizontal" };

        // Built-in number formats that have no numFmt element, by their format code.
        private static readonly Dictionary<string, int> s_builtIn = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "General", 0 }, { "0", 1 }, { "0.00", 2 }, { "#,##0", 3 }, { "#,##0.00", 4 }, { "0%", 9 }, { "0.00%", 10 }, { "@", 49 },
        };

        private readonly XDocument m_doc;
        private readonly List<XElement> m_fonts;
        private readonly List<XElement> m_fills;
        private readonly List<XElement> m_borders;
        private readonly List<XElement> m_xfs;
        // custom number formats: id -> format code
        private readonly Dictionary<int, string> m_numFmts = new Dictionary<int, string>();
        // Derive results by source style and change key, so a change applied cell by cell makes
        // one new style.
        private readonly Dictionary<string, int> m_derived = new Dictionary<string, int>(StringComparer.Ordinal);
        // Import results of the last source, which XlsxTemplate copies cell by cell.
        private XStyles m_importSource;
        private readonly Dictionary<int, int> m_imported = new Dictionary<int, int>();

        public XStyles() : this(Encoding.UTF8.GetBytes(EMPTY_XML))
        {
        }

        public XStyles(byte[] stylesXml)
        {
            using (MemoryStream stream = new MemoryStream(stylesXml))
                m_doc = XDocument.Load(stream);
            m_fonts = Items("fonts", "font");
            m_fills = Items("fills", "fill");
            m_borders = Items("borders", "border");
            m_xfs = Items("cellXfs", "xf");
            foreach (XElement numFmt in Items("numFmts", "numFmt"))
                m_numFmts[(int)numFmt.Attribute("numFmtId")] = (string)numFmt.Attribute("formatCode");
        }

        private List<XElement> Items(string strList, string strItem)
        {
            XElement list = m_doc.Root.Element(NS + strList);
            return list == null ? new List<XElement>() : list.Elements(NS + strItem).ToList();
        }

        /// <summary>The style <paramref name="nStyle"/> with the non-null facets of the change
        /// applied; an equal style already present is reused.</summary>
        public int Derive(int nStyle, XStyleChange change)
        {
            string strKey = nStyle.ToString(CultureInfo.InvariantCulture) + "|" + change.Key();
            int nDerived;
            if (m_derived.TryGetValue(strKey, out nDerived))
                return nDerived;

            XElement xf = new XElement(m_xfs[nStyle]);
            if (change.Bold.HasValue || change.Underline.HasValue || change.FontColor.HasValue || change.FontSize.HasValue)
            {
                XElement font = new XElement(m_fonts[Id(xf, "fontId")]);
                if (change.Bold.HasValue)
                    font.SetElementValue(NS + "b", null);
                if (change.Bold == true)
                    font.Add(new XElement(NS + "b"));
                if (change.Underline.HasValue)
                    font.SetElementValue(NS + "u", null);
                if (change.Underline == true)
                    font.Add(new XElement(NS + "u"));
                if (change.FontSize.HasValue)
                {
                    font.SetElementValue(NS + "sz", null);
                    font.Add(new XElement(NS + "sz", new XAttribute("val", change.FontSize.Value.ToString(CultureInfo.InvariantCulture))));
                }
                if (change.FontColor.HasValue)
                {
                    font.SetElementValue(NS + "color", null);
                    font.Add(ColorElement("color", change.FontColor.Value));
                }
                Order(font, FONT_ORDER);
                xf.SetAttributeValue("fontId", Add("fonts", m_fonts, font));
                xf.SetAttributeValue("applyFont", "1");
            }
            if (change.FillColor.HasValue)
            {
                XElement fill = new XElement(NS + "fill", new XElement(NS + "patternFill", new XAttribute("patternType", "solid"),
                    ColorElement("fgColor", change.FillColor.Value), new XElement(NS + "bgColor", new XAttribute("indexed", "64"))));
                xf.SetAttributeValue("fillId", Add("fills", m_fills, fill));
                xf.SetAttributeValue("applyFill", "1");
            }
            if (change.BorderBottom != null || change.BorderBottomColor.HasValue)
            {
                XElement border = new XElement(m_borders[Id(xf, "borderId")]);
                XElement bottom = border.Element(NS + "bottom");
                if (bottom == null)
                {
                    bottom = new XElement(NS + "bottom");
                    border.Add(bottom);
                    Order(border, BORDER_ORDER);
                }
                // An empty name removes the line.
                if (change.BorderBottom != null)
                    bottom.SetAttributeValue("style", change.BorderBottom.Length > 0 ? change.BorderBottom : null);
                if (change.BorderBottomColor.HasValue)
                {
                    bottom.SetElementValue(NS + "color", null);
                    bottom.Add(ColorElement("color", change.BorderBottomColor.Value));
                }
                xf.SetAttributeValue("borderId", Add("borders", m_borders, border));
                xf.SetAttributeValue("applyBorder", "1");
            }
            if (change.HorizontalAlignment != null)
            {
                // alignment is the first child of an xf
                XElement alignment = xf.Element(NS + "alignment");
                if (alignment == null)
                {
                    alignment = new XElement(NS + "alignment");
                    xf.AddFirst(alignment);
                }
                alignment.SetAttributeValue("horizontal", change.HorizontalAlignment);
                xf.SetAttributeValue("applyAlignment", "1");
            }
            if (change.NumberFormat != null)
            {
                xf.SetAttributeValue("numFmtId", NumFmtId(change.NumberFormat));
                xf.SetAttributeValue("applyNumberFormat", "1");
            }

            nDerived = Add("cellXfs", m_xfs, xf);
            m_derived.Add(strKey, nDerived);
            return nDerived;
        }

        /// <summary>Copies style <paramref name="nStyle"/> of another workbook's styles into
        /// this one, with its font, fill, border and number format, and returns its index
        /// here.</summary>
        public int Import(XStyles src, int nStyle)
        {
            if (!ReferenceEquals(m_importSource, src))
            {
                m_importSource = src;
                m_imported.Clear();
            }
            int nImported;
            if (m_imported.TryGetValue(nStyle, out nImported))
                return nImported;

            XElement xf = new XElement(src.m_xfs[nStyle]);
            xf.SetAttributeValue("fontId", Add("fonts", m_fonts, src.m_fonts[Id(xf, "fontId")]));
            xf.SetAttributeValue("fillId", Add("fills", m_fills, src.m_fills[Id(xf, "fillId")]));
            xf.SetAttributeValue("borderId", Add("borders", m_borders, src.m_borders[Id(xf, "borderId")]));
            string strCode;
            if (src.m_numFmts.TryGetValue(Id(xf, "numFmtId"), out strCode))
                xf.SetAttributeValue("numFmtId", NumFmtId(strCode));
            // The cell style (cellStyleXfs) of the source is not copied; the copy is based on
            // Normal.
            xf.SetAttributeValue("xfId", "0");

            nImported = Add("cellXfs", m_xfs, xf);
            m_imported.Add(nStyle, nImported);
            return nImported;
        }

        public bool IsBold(int nStyle)
        {
            XElement b = m_fonts[Id(m_xfs[nStyle], "fontId")].Element(NS + "b");
            string strVal = b == null ? null : (string)b.Attribute("val");
            return b != null && strVal != "0" && strVal != "false";
        }

        /// <summary>True when the style's number format shows a date or a time.</summary>
        public bool IsDateFormat(int nStyle)
        {
            int nId = Id(m_xfs[nStyle], "numFmtId");
            string strCode;
            if (m_numFmts.TryGetValue(nId, out strCode))
                return IsDateCode(strCode);
            // built-in date and time formats, with the East Asian ones (27-36, 50-58)
            return (nId >= 14 && nId <= 22) || (nId >= 27 && nId <= 36) || (nId >= 45 && nId <= 47) || (nId >= 50 && nId <= 58);
        }

        private static bool IsDateCode(string strCode)
        {
            // Quoted text, escaped characters and bracketed parts ([Red], [$-411]) are skipped;
            // elapsed time ([h]) counts as a date part.
            for (int i = 0; i < strCode.Length; i++)
            {
                char ch = strCode[i];
                if (ch == '"')
                {
                    int nEnd = strCode.IndexOf('"', i + 1);
                    i = nEnd < 0 ? strCode.Length : nEnd;
                }
                else if (ch == '\\' || ch == '_' || ch == '*')
                    i++;
                else if (ch == '[')
                {
                    int nEnd = strCode.IndexOf(']', i);
                    if (nEnd < 0)
                        break;
                    if (strCode.Substring(i + 1, nEnd - i - 1).Trim('h', 'H', 'm', 'M', 's', 'S').Length == 0 && nEnd > i + 1)
                        return true;
                    i = nEnd;
                }
                else if ("yYmMdDhHsS".IndexOf(ch) >= 0)
                    return true;
            }
            return false;
        }

        public byte[] ToBytes()
        {
            foreach (XElement list in m_doc.Root.Elements())
                if (list.Attribute("count") != null)
                    list.SetAttributeValue("count", list.Elements().Count());
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    m_doc.Save(xml);
                return stream.ToArray();
            }
        }

        private static int Id(XElement xf, string strAttribute)
        {
            // A missing id means the first entry.
            XAttribute attribute = xf.Attribute(strAttribute);
            return attribute == null ? 0 : int.Parse(attribute.Value, CultureInfo.InvariantCulture);
        }

        private static XElement ColorElement(string strName, Color color)
        {
            return new XElement(NS + strName, new XAttribute("rgb", color.ToArgb().ToString("X8", CultureInfo.InvariantCulture)));
        }

        private static void Order(XElement element, string[] order)
        {
            // A stable sort: repeated or unknown children keep their order.
            element.ReplaceNodes(element.Elements().OrderBy(e => Array.IndexOf(order, e.Name.LocalName)).ToList());
        }

        /// <summary>The index of an equal item in the list, or of a copy of the item appended to
        /// the list and to its element in the part.</summary>
        private int Add(string strList, List<XElement> items, XElement item)
        {
            for (int i = 0; i < items.Count; i++)
                if (XNode.DeepEquals(items[i], item))
                    return i;
            XElement copy = new XElement(item);
            m_doc.Root.Element(NS + strList).Add(copy);
            items.Add(copy);
            return items.Count - 1;
        }

        private int NumFmtId(string strCode)
        {
            int nId;
            if (s_builtIn.TryGetValue(strCode, out nId))
                return nId;
            foreach (KeyValuePair<int, string> numFmt in m_numFmts)
                if (numFmt.Value == strCode)
                    return numFmt.Key;

            // Custom formats take ids from 164 on; numFmts is the first child of the part.
            nId = Math.Max(163, m_numFmts.Count == 0 ? 0 : m_numFmts.Keys.Max()) + 1;
            XElement list = m_doc.Root.Element(NS + "numFmts");
            if (list == null)
            {
                list = new XElement(NS + "numFmts", new XAttribute("count", 0));
                m_doc.Root.AddFirst(list);
            }
            list.Add(new XElement(NS + "numFmt", new XAttribute("numFmtId", nId), new XAttribute("formatCode", strCode)));
            m_numFmts.Add(nId, strCode);
            return nId;
        }

        /// <summary>What XSheetView draws of style <paramref name="nStyle"/>: the facets an
        /// XStyleChange sets, with the colours resolved through the theme; a facet the style
        /// leaves unset is null.</summary>
        public XStyleChange Facets(int nStyle, XColorResolver colors)
        {
            XElement xf = m_xfs[nStyle];
            XElement font = m_fonts[Id(xf, "fontId")];
            XElement fill = m_fills[Id(xf, "fillId")].Element(NS + "patternFill");
            XElement bottom = m_borders[Id(xf, "borderId")].Element(NS + "bottom");
            XElement alignment = xf.Element(NS + "alignment");
            XElement underline = font.Element(NS + "u");
            XElement size = font.Element(NS + "sz");
            int nFormat = Id(xf, "numFmtId");
            string strFormat;
            if (!m_numFmts.TryGetValue(nFormat, out strFormat))
                strFormat = s_builtIn.FirstOrDefault(pair => pair.Value == nFormat).Key;
            return new XStyleChange
            {
                Bold = IsBold(nStyle),
                Underline = underline != null && (string)underline.Attribute("val") != "none",
                FontColor = colors.Resolve(font.Element(NS + "color")),
                // Only a solid fill is drawn; its colour is the foreground of the pattern.
                FillColor = fill != null && (string)fill.Attribute("patternType") == "solid" ? colors.Resolve(fill.Element(NS + "fgColor")) : null,
                HorizontalAlignment = alignment == null ? null : (string)alignment.Attribute("horizontal"),
                NumberFormat = strFormat,
                BorderBottom = bottom == null ? null : (string)bottom.Attribute("style"),
                BorderBottomColor = bottom == null ? null : colors.Resolve(bottom.Element(NS + "color")),
                FontSize = size == null ? (double?)null : double.Parse((string)size.Attribute("val"), CultureInfo.InvariantCulture)
            };
        }
    }
}
