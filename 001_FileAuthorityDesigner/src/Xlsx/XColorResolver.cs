using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace FileAuthorityDesigner.Xlsx
{
    /// <summary>
    /// The colours of a workbook's theme, which cells name by index (color theme="n").
    /// </summary>
    public class XColorResolver
    {
        private static readonly XNamespace NS_DRAWING = "http://schemas.openxmlformats.org/drawingml/2006/main";

        /// <summary>
        /// The theme colours in the order of the theme index: lt1, dk1, lt2, dk2, accent1 to 6,
        /// hlink, folHlink. Empty when there is no theme.
        /// </summary>
        public readonly List<Color> ThemeColors = new List<Color>();

        public XColorResolver(byte[] themeXml)
        {
            if (themeXml == null) return;
            XElement scheme;
            using (MemoryStream stream = new MemoryStream(themeXml))
                scheme = XDocument.Load(stream).Root.Element(NS_DRAWING + "themeElements").Element(NS_DRAWING + "clrScheme");
            foreach (XElement entry in scheme.Elements())
            {
                // srgbClr holds the colour itself, sysClr the last value of a system colour.
                XElement color = entry.Element(NS_DRAWING + "srgbClr") ?? entry.Element(NS_DRAWING + "sysClr");
                string strRgb = color == null ? null : (string)color.Attribute("lastClr") ?? (string)color.Attribute("val");
                int nRgb;
                if (strRgb == null || !int.TryParse(strRgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nRgb))
                    nRgb = 0;
                ThemeColors.Add(Color.FromArgb(255, Color.FromArgb(nRgb)));
            }
            // The scheme lists dk1, lt1, dk2, lt2; the index puts the light colour first.
            for (int i = 0; i + 1 < 4 && i + 1 < ThemeColors.Count; i += 2)
            {
                Color dark = ThemeColors[i];
                ThemeColors[i] = ThemeColors[i + 1];
                ThemeColors[i + 1] = dark;
            }
        }

        /// <summary>The colour a colour element of the styles part names: rgb, a theme colour
        /// with its tint, or one of the eight basic indexed colours; null for an automatic or
        /// unknown colour.</summary>
        internal Color? Resolve(XElement color)
        {
            if (color == null) return null;
            int nRgb;
            string strRgb = (string)color.Attribute("rgb");
            if (strRgb != null && int.TryParse(strRgb, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nRgb))
                return Color.FromArgb(255, Color.FromArgb(nRgb));
            int? nTheme = (int?)color.Attribute("theme");
            if (nTheme.HasValue && nTheme.Value < ThemeColors.Count)
            {
                // A negative tint darkens towards black, a positive one lightens towards white.
                Color theme = ThemeColors[nTheme.Value];
                double dTint = (double?)color.Attribute("tint") ?? 0;
                Func<int, int> tint = n => (int)Math.Round(dTint < 0 ? n * (1 + dTint) : n + (255 - n) * dTint);
                return Color.FromArgb(tint(theme.R), tint(theme.G), tint(theme.B));
            }
            int? nIndexed = (int?)color.Attribute("indexed");
            if (nIndexed.HasValue && nIndexed.Value < 16)
                return s_basic[nIndexed.Value % 8];
            return null;
        }

        // indexed colours 0-7 (8-15 repeat them): black, white, red, green, blue, yellow, magenta, cyan
        private static readonly Color[] s_basic = { Color.Black, Color.White, Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta, Color.Cyan };
    }
}
