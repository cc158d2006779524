using System;
using System.Globalization;

namespace FileAuthorityDesigner
{
    /// <summary>
    /// Sizes and dates as shown in lists and reports.
    /// </summary>
    internal static class SizeFormat
    {
        private static readonly string[] s_units = new string[] { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// A byte count in the largest unit of 1024 that keeps it at 1 or more: "512 B", "1.5 KB",
        /// "12 GB". Up to two decimals below 10, one below 100, none above.
        /// </summary>
        public static string Text(long bytes, IFormatProvider format = null)
        {
            double dValue = bytes;
            int nUnit = 0;
            while (Math.Abs(dValue) >= 1024 && nUnit < s_units.Length - 1)
            {
                dValue /= 1024;
                nUnit++;
            }
            string strFormat = nUnit == 0 || Math.Abs(dValue) >= 100 ? "#,0" : Math.Abs(dValue) >= 10 ? "0.#" : "0.##";
            return dValue.ToString(strFormat, format) + " " + s_units[nUnit];
        }

        /// <summary>
        /// With no format provider (files, Excel), the fixed pattern in the invariant culture, e.g.
        /// "yyyy/MM/dd HH:mm"; with one (the screen), the standard pattern ("g", "G", "d") of that
        /// culture.
        /// </summary>
        public static string Date(DateTime value, string strFixed, string strStandard, IFormatProvider format = null)
        {
            return format == null
                ? value.ToString(strFixed, CultureInfo.InvariantCulture)
                : value.ToString(strStandard, format);
        }
    }
}
