/*
 * Describes a partial style update in which each null field means the cell keeps its current
 * value. Range setters fill one or more fields and hand the object to the workbook's style
 * derivation. Key renders every field into one string, so changes with equal field values produce
 * equal keys.
 */
using System;
using System.Drawing;

namespace FileAuthorityDesigner.Xlsx {
    // styling delta (null facet: keep the current value of the cell)
    public class XStyleChange {
        public bool? Bold;
        public bool? Underline;
        public Color? FontColor;
        public Color? FillColor;
        public string HorizontalAlignment;
        public string NumberFormat;
        public string BorderBottom;
        public Color? BorderBottomColor;
        public double? FontSize;

        public static string AlignmentName(XHAlign align) {
            switch (align) {
                case XHAlign.Left: return "left";
                case XHAlign.Center: return "center";
                case XHAlign.Right: return "right";
                default: return "general";
            }
        }

        public string Key() {
            // Fields are joined by '|' with empty text for unset values; the font size is
            // formatted in invariant culture, so the key does not vary with locale.
            return Convert.ToString(Bold) + "|" + Convert.ToString(Underline) + "|"
                + (FontColor.HasValue ? FontColor.Value.ToArgb().ToString() : "") + "|"
                + (FillColor.HasValue ? FillColor.Value.ToArgb().ToString() : "") + "|"
                + HorizontalAlignment + "|" + NumberFormat + "|" + BorderBottom + "|"
                + (BorderBottomColor.HasValue ? BorderBottomColor.Value.ToArgb().ToString() : "") + "|"
                + (FontSize.HasValue ? FontSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        }
    }
}
