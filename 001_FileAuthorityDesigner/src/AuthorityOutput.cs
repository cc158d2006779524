/*
 * Reads a previously written FAD sheet, from an xlsx workbook or tab-separated text, into
 * in-memory path entries with per-account authority strings. Load picks the reader by file
 * extension. Text is split by ParseTabText and copied into a one-sheet workbook named FAD, so
 * FromWorkbook reads both sources the same way, at fixed zero-based cell positions. Entries and
 * ByPath share the same Entry objects, one in sheet order and one keyed by path ignoring case.
 * MarkIncomplete writes the mark that FromWorkbook later reads back into IncompleteMark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner;

/// <summary>
/// 出力済みのファイルアクセス権限情報ブック(xlsx/txt)を、解析済みの情報として扱う。
/// 表示による判断(色・太字)は行わない。
/// </summary>
internal class AuthorityOutput
{
	// FAD ブックの出力時の固定レイアウト
	private const int ROW_ACCOUNTNAME = 7;
	private const int ROW_DATA        = 8;
	private const int COL_FULLPATH    = 41;
	private const int COL_TREELEVEL   = 42;
	private const int COL_ISDIRECTORY = 43;
	private const int COL_OWNER       = 46;
	private const int COL_INHERITANCEFLG = 56;
	private const int COL_AUTHORITY   = 57;
	private const int ROW_OUTPUTDATE  = 1;
	private const int COL_OUTPUTDATE  = 54;
	private const int ROW_OMITINHERITED = 3;
	private const string SYMBOL_ISFOLDER = "F";

	// 1回の読み込みで取得する行数。
	private const int READ_ROWS = 2000;

	public string OutputDate = "";
    public string Root {
        get {
            if ((Entries.Count > 0)) {
                return Entries[0].FullPath;
            } else {
                return "";
            }
        }
    }

	public string IncompleteMark = "";
	public bool IsOmitInherited = false;

	/// <summary>
	/// Writes a label and the mark at zero-based row 4, columns 53 and 54 (BB5 and BC5), and
	/// FromWorkbook reads IncompleteMark from BC5. A null sheet or an empty mark writes nothing.
	/// </summary>
	public static void MarkIncomplete(XSheet ws, string strMark)
	{
		if ((ws is null) || string.IsNullOrEmpty(strMark)) {
			return;
		}
		ws.Cells[4, 53].Value = Messages.Message(11004);
		ws.Cells[4, COL_OUTPUTDATE].Value = strMark;
	}

	// 出力の時点で、権限情報を取らなかったのか、取ったのにライセンスが外れていたのかを区別する
	public static string IncompleteMarkFor(
		bool IsAuthorityRequested,
		bool IsAuthorityStillOn,
		bool IsLicensed,
		bool IsStopped
	)
	{
		// The checks run in this order. Not requested wins over every other case. "Free" needs
		// both unlicensed and authority off. Stopped is checked last, so unlicensed with authority
		// still on and stopped gives "Incomplete:Stopped". An empty result means complete.
		if (! IsAuthorityRequested) {
			return "Incomplete:NoAuthority";
		}
		if ((! IsLicensed) && (! IsAuthorityStillOn)) {
			return "Incomplete:Free";
		}
		if (IsStopped) {
			return "Incomplete:Stopped";
		}
		return "";
	}

	/// <summary>
	/// Any other mark, including "Incomplete:Stopped" and the empty string, gets message 11006.
	/// </summary>
	public static string IncompleteText(string strMark)
	{
		if (strMark == "Incomplete:Free") {
			return string.Format(Messages.Message(11005), 10);
		}
		if (strMark == "Incomplete:NoAuthority") {
			return Messages.Message(11007);
		}
		return Messages.Message(11006);
	}

	public Dictionary<string, Entry> ByPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, string> DisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	public List<Entry> Entries = new List<Entry>();
	public static readonly Color HeaderBack = OutputColors.Header;

	public const string INHERITANCEFLG_DIFF = "Diff";
	public const string INHERITANCEFLG_NINF = "NInf";

	public string FilePath;

	private static readonly char[] s_pathTrailingBlanks = new char[] { ' ', '\t', '\r', '\n' };

	private static string ToText(object value)
	{
		return value is null ? "" : value.ToString().Trim();
	}

	/// <summary>
	/// Every kind of leading whitespace is removed, but at the end only space, tab, CR and LF are
	/// removed, so other trailing whitespace such as a no-break space stays in the path.
	/// </summary>
	internal static string ToPathText(object value)
	{
		return value is null ? "" : value.ToString().TrimStart().TrimEnd(s_pathTrailingBlanks);
	}

	private static object[,] AsArray(object value)
	{
		if (value is object[,] block) {
			return block;
		}
		block = new object[1, 1];
		block[0, 0] = value;
		return block;
	}

	internal static XWorkbook ReadText(string strFilePath)
	{
		XWorkbook wb = new XWorkbook();
		XSheet sheet = wb.AddSheet("FAD");
		wb.ActiveSheet = sheet;
		List<List<string>> lstRows = ParseTabText(File.ReadAllText(strFilePath, Encoding.UTF8));
		for (int i = 0; i <= lstRows.Count - 1; i++) {
			List<string> lstCells = lstRows[i];
			for (int j = 0; j <= lstCells.Count - 1; j++) {
				if (lstCells[j] != "") {
					sheet.Cells[i, j].Value = lstCells[j];
				}
			}
		}
		return wb;
	}

	// RFC 4180。ダブルクォートで囲まれたセル内の改行と `""` を解釈する
	internal static List<List<string>> ParseTabText(string strText)
	{
		List<List<string>> lstRows = new List<List<string>>();
		List<string> lstCells = new List<string>();
		StringBuilder sbValue = new StringBuilder();

		int nPos = 0;
		int nLength = strText.Length;
		// BOM
		if ((nLength > 0) && (strText[0] == '\uFEFF')) {
			nPos = 1;
		}
		bool blCellStart = true;
		while (nPos < nLength) {
			char ch = strText[nPos];
			// A quote opens a value only at the start of a cell. Inside the quotes, "" gives one
			// quote and tabs or line breaks are kept, and text after the closing quote joins the
			// same value.
			if (blCellStart && (ch == '\"')) {
				nPos++;
				while (nPos < nLength) {
					if (strText[nPos] == '\"') {
						if ((nPos + 1 < nLength) && (strText[nPos + 1] == '\"')) {
							sbValue.Append('\"');
							nPos += 2;
							continue;
						}
						nPos++;
						break;
					}
					sbValue.Append(strText[nPos]);
					nPos++;
				}
				blCellStart = false;
			} else if (ch == '\t') {
				lstCells.Add(sbValue.ToString());
				sbValue.Clear();
				blCellStart = true;
				nPos++;
			} else if (ch == '\r' || ch == '\n') {
				lstCells.Add(sbValue.ToString());
				sbValue.Clear();
				lstRows.Add(lstCells);
				lstCells = new List<string>();
				blCellStart = true;
				// CRLF is taken as a single break. A lone CR or LF also ends a row, so an empty
				// line gives a row holding one empty string.
				nPos += (ch == '\r' && nPos + 1 < nLength && strText[nPos + 1] == '\n') ? 2 : 1;
			} else {
				sbValue.Append(ch);
				blCellStart = false;
				nPos++;
			}
		}
		// Keeps a last row that has no line break, while text ending in a break adds no extra row
		// and empty text gives an empty list. Example: a<TAB>"b""c"<CRLF> gives one row [a, b"c].
		if ((sbValue.Length > 0) || (lstCells.Count > 0)) {
			lstCells.Add(sbValue.ToString());
			lstRows.Add(lstCells);
		}
		return lstRows;
	}

	public static AuthorityOutput Load(string strFilePath)
	{
		string ext = Path.GetExtension(strFilePath ?? "").ToLowerInvariant();
		if (ext == ".tsv" || ext == ".txt") {
			return FromWorkbook(ReadText(strFilePath), strFilePath);
		}
		return FromWorkbook(XlsxReader.Read(strFilePath), strFilePath);
	}

	public static AuthorityOutput FromWorkbook(XWorkbook workbook, string strFilePath)
	{
		AuthorityOutput info = new AuthorityOutput();
		info.FilePath = strFilePath;

		XSheet ws = null;
		// Uses the first sheet named exactly FAD, and throws with message 10120 and the path when
		// there is none.
		foreach (XSheet w in workbook.Worksheets) {
			if (w.Name == "FAD") {
				ws = w;
				break;
			}
		}
		if (ws is null) {
			throw new Exception(Messages.Message(10120) + strFilePath);
		}

		// A number is read as an OLE Automation date. Text is reparsed in the current culture, or
		// kept as it is if that fails. Any other value leaves OutputDate empty.
		object date = ws.Cells[ROW_OUTPUTDATE, COL_OUTPUTDATE].Value;
		if (date is double outputDate) {
			info.OutputDate = DateTime.FromOADate(outputDate).ToString("yyyy/MM/dd HH:mm:ss");
		} else if (date is string textDate) {
			info.OutputDate = DateTime.TryParse(
				textDate, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None,
				out DateTime d) ? d.ToString("yyyy/MM/dd HH:mm:ss") : textDate;
		}

		string strOmit = ToText(ws.Cells[3, 53].Value); // BB4
		info.IsOmitInherited = strOmit != "";

		info.IncompleteMark = ToText(ws.Cells[4, COL_OUTPUTDATE].Value);

		XRange ur = ws.UsedRange;
		int lastRow = ur.Row + ur.RowCount - 1;
		int lastCol = ur.Column + ur.ColumnCount - 1;

		// アカウント列(ROW_ACCOUNTNAME 行)に出力された並び順で、列-> アカウント名の対応を作る
		Dictionary<int, string> htAccountByColumn = new Dictionary<int, string>();
		// Starts before COL_AUTHORITY so that, when there are no account headers, blockAuth stays
		// null and no authority cells are read. After the loop it holds the rightmost non-blank
		// header column.
		int nLastAuthorityColumn = COL_INHERITANCEFLG;
		if (lastCol >= COL_AUTHORITY) {
			object[,] aoAccount = AsArray(ws.Cells[ROW_ACCOUNTNAME, COL_AUTHORITY,
				ROW_ACCOUNTNAME, lastCol].Value);
			for (int j = 0; j <= aoAccount.GetUpperBound(1); j++) {
				string strSam = ToText(aoAccount[0, j]);
				if (strSam == "") {
					continue;
				}
				// The header splits at the first semicolon: "abc;Sales;X" gives key "abc" and
				// display "Sales;X", and with no semicolon the display is empty. A repeated key
				// keeps the display of its rightmost column.
				int nSemic = strSam.IndexOf(";");
				string strSid = strSam;
				string strDisplay = "";
				if (nSemic >= 0) {
					strSid = strSam.Substring(0, nSemic);
					strDisplay = strSam.Substring(nSemic + 1);
				}
				htAccountByColumn[COL_AUTHORITY + j] = strSid;
				info.DisplayNames[strSid] = strDisplay;
				nLastAuthorityColumn = COL_AUTHORITY + j;
			}
		}

		for (int nRow = ROW_DATA; nRow <= lastRow; nRow += READ_ROWS) {
			int nEnd = Math.Min(lastRow, nRow + READ_ROWS - 1);
			object[,] block = AsArray(ws.Cells[nRow, COL_FULLPATH,
				nEnd, COL_INHERITANCEFLG].Value);
			object[,] blockAuth = nLastAuthorityColumn >= COL_AUTHORITY ? AsArray(ws.Cells[nRow, COL_AUTHORITY, nEnd, nLastAuthorityColumn].Value) : null;

			for (int i = 0; i <= nEnd - nRow; i++) {
				string strPath = ToPathText(block[i, 0]);
				if ((strPath == "") || (ToText(block[i, 1]) == "")) {
					continue;
				}

				Entry exist;
				// A repeated path only adds its Information text to the first entry: "A" then "B"
				// gives "A B", and text that is already contained is not added again.
				if (info.ByPath.TryGetValue(strPath, out exist)) {
					string strInformation = ToText(block[i, 14]);
					if (strInformation != "" && ! (exist.Information ?? "").Contains(strInformation)) {
						exist.Information = string.IsNullOrEmpty(exist.Information) ? strInformation : exist.Information + " " + strInformation;
					}
					continue;
				}

				Entry entry = new Entry();
				entry.FullPath = strPath;
				// Block offsets: 2 is column 43, 5 is column 46, 14 is column 55 and 15 is column
				// 56.
				entry.IsDirectory = (ToText(block[i, 2]) == SYMBOL_ISFOLDER);
				entry.Owner = ToText(block[i, 5]);
				entry.InheritanceFlg = ToText(block[i, 15]);
				entry.Information = ToText(block[i, 14]);

				if (blockAuth != null) {
					foreach (KeyValuePair<int, string> kv in htAccountByColumn) {
						// Only non-blank cells are stored, so a missing key means that account's
						// cell was blank.
						string strValue = ToText(blockAuth[i, kv.Key - COL_AUTHORITY]);
						if (strValue != "") {
							entry.Authorities[kv.Value] = strValue;
						}
					}
				}

				info.Entries.Add(entry);
				info.ByPath.Add(strPath, entry);
			}
		}

		return info;
	}

	public class Entry
	{
		public Dictionary<string, string> Authorities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public string FullPath;
		public string InheritanceFlg;
		public bool IsDirectory = false;
		public string Owner;
		public string Information;
	}
}
