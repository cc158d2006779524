/*
 * Turns a finished MftScanner.Result into display text, a saved workbook and a comparison against
 * an earlier save, and DiskUsageTree keeps the expandable row list that the screens draw. Sizes,
 * percentages and deltas are worked out per record number (frn) from the result's parallel arrays.
 * MakeWorkbook writes one row per node with the path in column 0 and the total in column 1.
 * ReadPrevious reads those two columns back into a lowercased path-to-total map, and DeltaText and
 * PreviousInfo look paths up in that map. Both the writer and the readers depend on
 * SAVE_HEADER_ROW, so data always starts on the row after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FileAuthorityDesigner.DiskUsage;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Core
{
	// Disk usage report logic shared by the UI, CUI and console front ends.
	// Platform code supplies only the file dialog, save summary and error UI.
	internal static class DiskUsageReport
	{
		public const int SAVE_HEADER_ROW = 3; // 0-based: rows 0–2 metadata, row 3 column header

		private static string Msg(int n)
		{
			return Messages.Message(n);
		}


		public static string SizeText(long bytes, IFormatProvider format = null)
		{
			return SizeFormat.Text(bytes, format);
		}

		// ▶ for a folder with children, ▼ while expanded, spaces otherwise
		public static string NameText(MftScanner.Result r, int frn, int nDepth, bool IsExpanded)
		{
			// A node with null Children gets three spaces instead of a marker; at depth 2 the name
			// is preceded by six spaces of indent and then the sign.
			string sign = r.Children[frn] == null ? "   " : (IsExpanded ? "▼ " : "▶ ");
			string name = (frn == MftScanner.VolumeRecordNumber) ? r.Drive + ":\\" : r.Name[frn];
			return new string(' ', nDepth * 3) + sign + name;
		}

		// Used area of the parent. Root: its own used area.
		public static long ParentOnDisk(MftScanner.Result r, int frn)
		{
			// The volume record has no parent entry to index, so it is compared with itself, which
			// makes its ratio 1.
			if (frn == MftScanner.VolumeRecordNumber)
			{
				return r.OnDisk[frn];
			}
			return r.OnDisk[r.Parent[frn]];
		}

		// Share of the parent's used area
		public static double Ratio(MftScanner.Result r, int frn)
		{
			long pd = ParentOnDisk(r, frn);
			// A zero or negative parent size gives 0 instead of dividing by zero.
			return pd <= 0 ? 0 : (double)r.OnDisk[frn] / pd;
		}

		public static string PercentText(MftScanner.Result r, int frn, IFormatProvider format = null)
		{
			long pd = ParentOnDisk(r, frn);
			// With OnDisk 250 under a parent of 1000 this yields "25.0"; an empty parent yields
			// blank text.
			return pd <= 0 ? "" : (r.OnDisk[frn] * 100.0 / pd).ToString("0.0", format);
		}

		// Difference since the previous read. Blank without a previous read.
		public static string DeltaText(MftScanner.Result r, Dictionary<string, long> previous, int frn, IFormatProvider format = null)
		{
			if (previous == null)
			{
				return "";
			}
			long before;
			// Keys are lowercased here in the same way that ReadPrevious lowercases them, so the
			// lookup matches regardless of case; a path missing from the earlier save gets its own
			// message.
			if (!previous.TryGetValue(r.PathOf(frn).ToLowerInvariant(), out before))
			{
				return Msg(10392);
			}
			// Deltas compare Total, not OnDisk; for example 800 now against 1000 before gives d =
			// -200, shown as "-" plus the size of 200, and zero gets no sign.
			long d = r.Total[frn] - before;
			return (d > 0 ? "+" : d < 0 ? "-" : "") + SizeText(Math.Abs(d), format);
		}

		// Post-scan summary text.
		public static string SummaryText(MftScanner.Result r, string strPreviousInfo, IFormatProvider format = null)
		{
			long FRN = MftScanner.VolumeRecordNumber;
			string s = string.Format(Msg(10391),
				r.Drive,
				string.Format(Msg(10428), SizeText(r.OnDisk[FRN], format), SizeText(r.Total[FRN], format)),
				r.Files[FRN].ToString("#,0", format),
				r.Dirs[FRN].ToString("#,0", format),
				(r.Elapsed / 1000.0).ToString("0.0", format));
			if (strPreviousInfo != null)
			{
				s += "\r\n" + strPreviousInfo;
			}
			return s;
		}

		// Previous line: file name + reading date-time + difference.
		public static string PreviousInfo(MftScanner.Result r, Dictionary<string, long> previous, string strFile, DateTime? scannedAt, IFormatProvider format = null)
		{
			long before;
			// A missing root key leaves before at 0, so the whole current total is reported as
			// growth.
			previous.TryGetValue((r.Drive + ":\\").ToLowerInvariant(), out before);
			long d = r.Total[MftScanner.VolumeRecordNumber] - before;
			return string.Format(Msg(10398),
				Path.GetFileName(strFile),
				scannedAt.HasValue ? SizeFormat.Date(scannedAt.Value, "yyyy/MM/dd HH:mm", "g", format) : "-",
				(d >= 0 ? "+" : "-") + SizeText(Math.Abs(d), format));
		}

		// Scan errors with known codes get their own messages.
		public static string ErrorText(Exception error)
		{
			MftScanner.ScanException se = error as MftScanner.ScanException;
			if (se != null && se.ErrorCode == 5)
			{
				return Msg(10389);
			}
			if (se != null && se.ErrorCode == -1)
			{
				return Msg(10390);
			}
			return error.Message;
		}

		public static string DefaultFileName(MftScanner.Result r)
		{
			// Characters that are not valid in a file name are kept out because the drive letter
			// is used without its colon and backslash.
			return "DiskUsage_" + r.Drive + "_" + r.ScannedAt.ToString("yyyyMMdd_HHmmss") + ".xlsx";
		}

		// Title in row 0, drive and date in row 1, column header in row 3,
		// size columns #,##0, rows from row 4, tree in visit order, filter only on the table.
		public static XWorkbook MakeWorkbook(MftScanner.Result r)
		{
			XWorkbook wb = XWorkbook.New();
			XSheet sh = wb.Sheets[0];
			sh.Name = "DiskUsage";
			sh.Cells[0, 0].Value = Msg(10377);
			sh.Cells[0, 0].Font.Bold = true;
			sh.Cells[1, 0].Value = r.Drive + ":";
			sh.Cells[1, 1].Value = r.ScannedAt;
			sh.Cells[1, 1].NumberFormat = "yyyy/mm/dd hh:mm:ss";
			// Column header row (SAVE_HEADER_ROW).
			string[] aTitle = new string[] { Msg(10395), Msg(10396), Msg(10385), Msg(10386), Msg(10397), Msg(10429) };
			for (int c = 0; c < aTitle.Length; c++)
			{
				XRange cell = sh.Cells[SAVE_HEADER_ROW, c];
				cell.Value = aTitle[c];
				cell.Font.Bold = true;
				cell.Font.Color = System.Drawing.Color.White;
				cell.Interior.Color = OutputColors.Header;
			}
			// The tree walk is sequential (preorder), so no parent map or per-node sort array is needed.
			int row = 4; // first data row
			// Children are pushed in reverse, so the first child pops first and rows come out in
			// preorder; for a root with kids [a,b] where a has [c], the rows are root, a, c, b.
			var stack = new Stack<KeyValuePair<int, int>>(); // node, depth
			stack.Push(new KeyValuePair<int, int>((int)MftScanner.VolumeRecordNumber, 0));
			while (stack.Count > 0)
			{
				KeyValuePair<int, int> e = stack.Pop();
				int frn = e.Key;
				sh.Cells[row, 0].Value = (frn == MftScanner.VolumeRecordNumber) ? r.Drive + ":\\" : r.PathOf(frn);
				sh.Cells[row, 1].Value = (double)r.Total[frn];
				sh.Cells[row, 2].Value = (double)r.Files[frn];
				sh.Cells[row, 3].Value = (double)r.Dirs[frn];
				// Column 4 holds the depth, which is not re-read by ReadPrevious.
				sh.Cells[row, 4].Value = (double)e.Value;
				sh.Cells[row, 5].Value = (double)r.OnDisk[frn];
				row++;
				int[] kids = r.Children[frn];
				if (kids != null)
					for (int i = kids.Length - 1; i >= 0; i--)
						stack.Push(new KeyValuePair<int, int>(kids[i], e.Value + 1));
			}
			sh.Cells[0, 0].ColumnWidth = 80;
			sh.Cells[0, 1].ColumnWidth = 18;
			// Math.Max keeps each range at least one row long; the root row is always written, so
			// in practice row - 1 is already at least 4.
			sh.Cells[4, 1, Math.Max(row - 1, 4), 1].NumberFormat = "#,##0";
			sh.Cells[4, 5, Math.Max(row - 1, 4), 5].NumberFormat = "#,##0";
			sh.Cells[0, 5].ColumnWidth = 18;
			// The filter starts on the header row so that the title and drive rows stay outside
			// it.
			sh.Cells[3, 0, Math.Max(row - 1, 4), 5].AutoFilter();
			sh.WindowInfo.SplitRows = 4;
			sh.WindowInfo.FreezePanes = true;
			return wb;
		}

		public static Dictionary<string, long> ReadPrevious(string strFile, out DateTime? scannedAt)
		{
			Dictionary<string, long> dicPrevious;
			// Any extension other than .xlsx is read as tab-separated text with optional quotes
			// around fields.
			if (string.Equals(Path.GetExtension(strFile), ".xlsx", StringComparison.OrdinalIgnoreCase))
			{
				dicPrevious = ReadPrevious(XlsxReader.Read(strFile).Sheets[0], out scannedAt);
			}
			else
			{
				dicPrevious = new Dictionary<string, long>(StringComparer.Ordinal);
				scannedAt = null;
				string[] aLine = File.ReadAllLines(strFile);
				if (aLine.Length > 1)
				{
					string[] aB = aLine[1].Split('\t');
					DateTime d;
					// The scan time sits in the second field of the second line, matching cell
					// [1,1] of the workbook.
					if (aB.Length > 1 && DateTime.TryParse(aB[1].Trim('"'), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
					{
						scannedAt = d;
					}
				}
				for (int i = SAVE_HEADER_ROW + 1; i < aLine.Length; i++)
				{
					string[] a = aLine[i].Split('\t');
					long n;
					// Quotes and thousands separators are stripped first, so "\"1,234\"" parses to
					// 1234; rows that do not parse are skipped.
					if (a.Length > 1 && long.TryParse(a[1].Trim('"').Replace(",", ""), NumberStyles.Any, CultureInfo.InvariantCulture, out n))
					{
						dicPrevious[a[0].Trim('"').ToLowerInvariant()] = n;
					}
				}
			}
			if (dicPrevious.Count == 0)
			{
				// An empty map from either format is treated as an unreadable file.
				throw new InvalidDataException(strFile);
			}
			return dicPrevious;
		}

		public static Dictionary<string, long> ReadPrevious(XSheet sheet, out DateTime? scannedAt)
		{
			var dic = new Dictionary<string, long>(StringComparer.Ordinal);
			scannedAt = null;
			object oB = sheet.Cells[1, 1].Value;
			if (oB is DateTime)
			{
				scannedAt = (DateTime)oB;
			}
			else if (oB is double)
			{
				// A date stored as a number is converted with FromOADate.
				scannedAt = DateTime.FromOADate((double)oB);
			}
			for (int r = SAVE_HEADER_ROW + 1; r < sheet.RowCount; r++)
			{
				string path = sheet.Cells[r, 0].Value as string;
				object val = sheet.Cells[r, 1].Value;
				if (!string.IsNullOrEmpty(path) && val != null)
				{
					// A later row with the same lowercased path overwrites an earlier one.
					dic[path.ToLowerInvariant()] = Convert.ToInt64(val, CultureInfo.InvariantCulture);
				}
			}
			return dic;
		}
	}

	// Shared by both screens: root expanded at start, Expand/Collapse toggles one level.
	internal sealed class DiskUsageTree
	{
		private readonly MftScanner.Result m_result;
		private readonly List<int> m_rows = new List<int>(); // displayed node under each line
		/// <summary>
		/// Depth is recorded only for nodes that have been inserted into m_rows, so DepthOf works
		/// only for nodes that have been displayed.
		/// </summary>
		private readonly Dictionary<int, int> m_depth = new Dictionary<int, int>();
		/// <summary>
		/// Holds record numbers, not row indexes, because row indexes shift on every insert and
		/// removal.
		/// </summary>
		private readonly HashSet<int> m_expanded = new HashSet<int>();

		public DiskUsageTree(MftScanner.Result result)
		{
			m_result = result;
			m_rows.Add((int)MftScanner.VolumeRecordNumber);
			m_depth[(int)MftScanner.VolumeRecordNumber] = 0;
			// The root starts expanded, so its children are already listed when the screen opens.
			Expand(0);
		}

		public MftScanner.Result Result
		{
			get { return m_result; }
		}

		public IList<int> Rows
		{
			get { return m_rows; }
		}

		public int DepthOf(int frn)
		{
			return m_depth[frn];
		}

		public bool IsExpanded(int frn)
		{
			return m_expanded.Contains(frn);
		}

		public bool HasChildren(int frn)
		{
			return m_result.Children[frn] != null; // null when there are no children
		}

		public void Toggle(int nRow)
		{
			if (m_expanded.Contains(m_rows[nRow]))
			{
				Collapse(nRow);
			}
			else
			{
				Expand(nRow);
			}
		}

		public void Expand(int nRow)
		{
			int frn = m_rows[nRow];
			if (m_expanded.Contains(frn))
			{
				return;
			}
			int[] kids = m_result.Children[frn];
			// A node with no children is still marked as expanded, so toggling it again simply
			// unmarks it.
			m_expanded.Add(frn);
			if (kids == null)
			{
				return;
			}
			int d = m_depth[frn] + 1;
			foreach (int k in kids) m_depth[k] = d;
			// Children are inserted directly below the parent row, which keeps m_rows in preorder.
			m_rows.InsertRange(nRow + 1, kids);
		}

		public void Collapse(int nRow)
		{
			int frn = m_rows[nRow];
			if (!m_expanded.Contains(frn))
			{
				return;
			}
			m_expanded.Remove(frn);
			int d = m_depth[frn];
			int i = nRow + 1;
			// Rows deeper than the collapsed node form its contiguous subtree; for rows [root(0),
			// a(1), c(2), b(1)], collapsing row 1 stops at b and removes only c.
			for (; i < m_rows.Count && m_depth[m_rows[i]] > d; i++)
			{
				m_expanded.Remove(m_rows[i]); // collapsed children = "▶"
			}
			m_rows.RemoveRange(nRow + 1, i - nRow - 1);
		}
	}

}
