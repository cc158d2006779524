/*
 * Loads an .xlsx package from a path or a stream into an XWorkbook. The styles and theme parts are
 * read as bytes, and the shared-string table and workbook relationships are loaded before
 * workbook.xml is walked. Each sheet element in workbook.xml is resolved through its relationship
 * id to a worksheet part, and ReadSheet fills that sheet at once. ReadSheet streams the sheet XML
 * and passes each cell to ReadCell, which converts the value with ConvertValue against the shared
 * strings. All stored row and column indexes are zero-based, and a static row counter is shared
 * across calls and threads.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Xml;

namespace FileAuthorityDesigner.Xlsx;

// *.xlsxを読む
public static class XlsxReader
{
	private const string NS_MAIN	= "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
	private const string NS_REL		= "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

	/// <summary>
	/// Incremented with Interlocked for every row element of every sheet read by any call and never
	/// reset here, so RowsRead is a running total.
	/// </summary>
	private static long s_lRowsRead;
	public static long RowsRead { get => Interlocked.Read(ref s_lRowsRead); }

	// 開く
	public static XWorkbook Read(string strPath)
	{
		// パスのファイルを読み込みモードでオープンする
		// 読み書き可能で共有可能とする
		using (FileStream file = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			return Read(file);
	}

	// 開く
	public static XWorkbook Read(Stream stream)
	{
		// Shared strings and relationships must exist before workbook.xml is walked, because each
		// sheet is parsed as soon as its sheet element is met.
		XWorkbook workbook = new XWorkbook();

		// ワークブック中のZIP形式のデータを構文解析するために用意する
		using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
		{
			// スタイル情報
			ZipArchiveEntry? entry = zip.GetEntry("xl/styles.xml");
			if (entry != null) workbook.Styles = new XStyles(ReadAll(entry));

			// テーマ
			entry = zip.GetEntry("xl/theme/theme1.xml");
			if (entry != null) workbook.ThemeXml = ReadAll(entry);

			// 文字列デーブル
			List<string> listSharedStrings = ReadSharedStrings(zip.GetEntry("xl/sharedStrings.xml"));

			// ブック内のシートのリレーションシップ
			Dictionary<string, string> dicWorkSheets = ReadRelationships(zip.GetEntry("xl/_rels/workbook.xml.rels"));

			// ブック
			using (XmlReader xml = XmlReader.Create(zip.GetEntry("xl/workbook.xml")!.Open()))
			{
				// The reader is advanced by hand: ReadElementContentAsString already moves past a
				// definedName, so the definedName branch must not call Read again or it would skip
				// the next node.
				xml.Read();
				while (!xml.EOF)
				{
					// ブックの名前付けられた文字列
					if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "definedName")
					{
						string? strName = xml.GetAttribute("name");
						string strValue = xml.ReadElementContentAsString();
						// Only the first definition of a name is kept; a later one with the same
						// name attribute is dropped.
						if (strName != null && !workbook.DefinedNames.ContainsKey(strName))
							workbook.DefinedNames.Add(strName, strValue);
					}

					// シート
					else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "sheet")
					{
						string? strSheetName = xml.GetAttribute("name");
						// The id attribute lives in the relationships namespace, so the plain
						// local name alone would not find r:id.
						string? strRelId = xml.GetAttribute("id", NS_REL);
						if (strRelId != null && dicWorkSheets.TryGetValue(strRelId, out string? strSheetPath))
						{
							// A target that starts with "/" is package-absolute and loses its
							// slash, and any other target is relative to xl. For example,
							// "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
							string strPath = strSheetPath.StartsWith("/") ? strSheetPath.Substring(1) : $"xl/{strSheetPath}";
							ZipArchiveEntry? sheet = zip.GetEntry(strPath);
							// The sheet is added even when its part is absent, so it stays empty;
							// a sheet whose id has no relationship is not added at all.
							XSheet xSheet = workbook.AddSheet(strSheetName);
							if (sheet != null)
							{
								// シートの中身
								ReadSheet(sheet, xSheet, listSharedStrings);
							}
						}
						// Attributes were read in place, so this moves the reader off the sheet
						// element.
						xml.Read();
					}
					else xml.Read();
				}
			}
		}
		return workbook;
	}
	/// <summary>
	/// Copies the whole entry into a byte array for parts that are kept as bytes or parsed later.
	/// </summary>
	private static byte[] ReadAll(ZipArchiveEntry entry)
	{
		using (Stream istream = entry.Open())
		using (MemoryStream ostream = new MemoryStream())
		{
			istream.CopyTo(ostream);
			return ostream.ToArray();
		}
	}
	/// <summary>
	/// Maps each relationship Id to its Target, and a repeated Id overwrites the earlier one. A
	/// missing part gives an empty map, so no sheets get loaded.
	/// </summary>
	private static Dictionary<string, string> ReadRelationships(ZipArchiveEntry? entry)
	{
		var dic = new Dictionary<string, string>();
		if (entry == null) return dic;

		using (XmlReader xml = XmlReader.Create(entry.Open()))
		{
			while (xml.Read())
			{
				if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "Relationship")
					dic[xml.GetAttribute("Id")!] = xml.GetAttribute("Target")!;
			}
		}
		return dic;
	}
	/// <summary>
	/// Items are added in document order, so each list index matches the number a type "s" cell
	/// stores. ReadText moves past each item itself, which is why only the else branch calls Read.
	/// </summary>
	private static List<string> ReadSharedStrings(ZipArchiveEntry? entry)
	{
		var list = new List<string>();
		if (entry == null) return list;

		using (XmlReader xml = XmlReader.Create(entry.Open()))
		{
			xml.Read();
			while (!xml.EOF)
			{
				if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "si")
				{
					// 文字列項目
					list.Add(ReadText(xml));
				}
				else xml.Read();
			}
		}
		return list;
	}
	/// <summary>
	/// Joins the text of every t element under the current element, covering plain and rich-text
	/// items, and skips rPh phonetic runs. It leaves the outer reader just past the element, and an
	/// empty element gives "".
	/// </summary>
	private static string ReadText(XmlReader xml)
	{
		StringBuilder sb = new StringBuilder();

		if (xml.IsEmptyElement)
		{
			xml.Read();
			return "";
		}
		using (XmlReader node = xml.ReadSubtree())
		{
			// The first Read puts the subtree reader on the element itself, and the second moves
			// it to the first child.
			node.Read();
			node.Read();
			while (!node.EOF)
			{
				// ふりがな情報は読み飛ばす
				if (node.NodeType == XmlNodeType.Element && node.LocalName == "rPh")
				{
					node.Skip();
				}

				// 文字列
				else if (node.NodeType == XmlNodeType.Element && node.LocalName == "t")
				{
					sb.Append(node.ReadElementContentAsString());
				}
				else node.Read();
			}
		}
		// Once the subtree reader is disposed, the outer reader rests on the end tag, and this
		// Read steps past it.
		xml.Read();
		return sb.ToString();
	}
	private static void ReadSheet(ZipArchiveEntry entry, XSheet sheet, List<string> sharedStrings)
	{
		using (XmlReader xml = XmlReader.Create(entry.Open()))
		{
			// Starting at -1 means a first row with no r attribute gets index 0.
			int nCurrentRow = -1;
			int nLastColumn = -1;
			while (xml.Read())
			{
				// 要素の属性を得ることが目的なので開始要素にだけ反応
				if (xml.NodeType == XmlNodeType.Element)
				{
					switch (xml.LocalName)
					{
						// シートの情報
						case "sheetFormatPr":
							string? defaultRowHeight = xml.GetAttribute("defaultRowHeight");
							// Parsed with the invariant culture, so "15" or "14.4" read the same
							// under any locale.
							if (defaultRowHeight != null) sheet.DefaultRowHeight = double.Parse(defaultRowHeight, CultureInfo.InvariantCulture);
							break;

						// シートウィンドウの枠固定
						case "pane":
							string? strState = xml.GetAttribute("state");
							if (strState == "frozen" || strState == "frozenSplit")
							{
								// xSplit and ySplit are parsed as doubles and truncated, and a
								// missing attribute gives 0.
								sheet.FreezeColumns = (int)ParseDouble(xml.GetAttribute("xSplit"));
								sheet.FreezeRows	= (int)ParseDouble(xml.GetAttribute("ySplit"));
							}
							break;

						// カラム
						case "col":
							var column = new XColumn();
							// min and max are 1-based in the file, so min="1" max="3" is stored as
							// 0..2; a missing style becomes -1.
							column.Min = int.Parse(xml.GetAttribute("min")!) - 1;
							column.Max = int.Parse(xml.GetAttribute("max")!) - 1;
							column.Width = ParseDouble(xml.GetAttribute("width"));
							string? strStyle = xml.GetAttribute("style");
							column.Style = strStyle != null ? int.Parse(strStyle) : -1;
							column.Hidden = xml.GetAttribute("hidden") == "1";
							sheet.Columns.Add(column);
							break;

						// データ行
						case "row":
							// 行番号又は未掲載で前に掲載された行の次行
							int nRow = xml.GetAttribute("r") != null ? int.Parse(xml.GetAttribute("r")!) - 1 : nCurrentRow + 1;
							// For example, r="5" gives index 4, and a following row with no r
							// becomes 5. The column tracking restarts for each row.
							nCurrentRow = nRow;
							nLastColumn = -1;
							Interlocked.Increment(ref s_lRowsRead);

							// 高さや書式の指定がある行だけ作る
							string? strHeight = xml.GetAttribute("ht");
							string? strFormat = xml.GetAttribute("s");
							// A row object is created here only when the height or style is
							// flagged custom; other rows come into being only through their cells.
							if ((strHeight != null && xml.GetAttribute("customHeight") == "1")
							 || (strFormat != null && xml.GetAttribute("customFormat") == "1"))
							{
								var row = sheet.GetOrAddRow(nCurrentRow);
								if (strHeight != null) row.Height = ParseDouble(strHeight);
								// The row style is applied only with customFormat="1", while the
								// height is applied whenever ht is present on a row created here.
								if (strFormat != null && xml.GetAttribute("customFormat") == "1") row.Style = int.Parse(strFormat);
							}
							break;

						// セル
						case "c":
							// ReadCell consumes the cell's children and returns at its closing
							// tag.
							ReadCell(xml, sheet, nCurrentRow, ref nLastColumn, sharedStrings);
							break;

						// セルAutoFilter
						case "autoFilter":
							string? strRef = xml.GetAttribute("ref");
							if (!string.IsNullOrEmpty(strRef))
							{
								// A one-cell ref such as "B2" has no colon, so itv[^1] equals
								// itv[0] and the range covers that single cell.
								string[] itv = strRef.Split(':');
								XlsxRef.Parse(itv[0], out int nTop, out int nLeft);
								XlsxRef.Parse(itv[^1], out int nBottom, out int nRight);
								sheet.AutoFilter = new XRange(sheet, nTop, nLeft, nBottom, nRight);
							}
							break;
					}
				}
			}
		}
	}
	private static void ReadCell(XmlReader xml, XSheet sheet, int nRow, ref int nLastColumn, List<string> sharedStrings)
	{
		// 列番号
		// 位置の属性が記録されていない場合は前の列の次列
		string? strPosition = xml.GetAttribute("r");
		int nColumn;
		// Only the column part of the reference is used, because the row comes from the enclosing
		// row element.
		if (strPosition != null) XlsxRef.Parse(strPosition, out _, out nColumn);
		else nColumn = nLastColumn + 1;
		nLastColumn = nColumn;

		// 型 指定がなければ値は数値
		string? strType = xml.GetAttribute("t");

		// スタイルID
		string? strStyle = xml.GetAttribute("s");
		int nStyle = strStyle != null ? int.Parse(strStyle) : -1;

		// 要素の内容｜要素がない場合や内容がない場合はnull
		object? dynValue = null;

		// 計算式｜計算式がある場合は値より優先する
		string? strFormula = null;

		// 要素が空でない
		if (!xml.IsEmptyElement)
		{
			xml.Read();
			// Stops on the closing c tag, and the Read loop in ReadSheet then moves past it.
			while (!xml.EOF && (xml.NodeType != XmlNodeType.EndElement || xml.LocalName != "c"))
			{
				// 計算式
				if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "f")
				{
					string strText = xml.ReadElementContentAsString();
					// An empty f element counts as no formula.
					strFormula = strText.Length > 0 ? strText : null;
				}

				// 値
				else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "v")
				{
					dynValue = ConvertValue(strType, xml.ReadElementContentAsString(), sharedStrings);
				}

				// インライン文字列
				else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "is")
				{
					dynValue = ReadText(xml);
				}
				else xml.Read();
			}
		}
		// A formula replaces any cached value from v, so only the XFormula is stored.
		if (strFormula != null) dynValue = new XFormula(strFormula);
		// Such cells are not stored and create no row.
		if (dynValue == null && nStyle < 0) return;	// 値もスタイルもなし

		XRow row = sheet.GetOrAddRow(nRow);
		if (dynValue != null) row.SetValue(nColumn, dynValue);
		if (nStyle >= 0) row.SetStyle(nColumn, nStyle);
	}
	/// <summary>
	/// For "s", the number indexes the shared strings, and an out-of-range index gives "". For "b",
	/// only "1" is true. The default branch covers a missing type and "n", parsing for example
	/// "1.5E3" as 1500, while empty text gives null.
	/// </summary>
	private static object? ConvertValue(string? strType, string strV, List<string> sharedStrings)
	{
		switch (strType)
		{
			case "s":	// 文字列
				int n = int.Parse(strV);
				return n < sharedStrings.Count ? sharedStrings[n] : "";

			case "b":	// ブール値
				return (strV == "1") ? true : false;

			case "str":
			case "inlineStr":	// 文字列
			case "e":			// エラー
				return strV;

			default:	// 数値
				return strV.Length > 0 ? double.Parse(strV, NumberStyles.Float, CultureInfo.InvariantCulture) : null;
		}
	}
	/// <summary>
	/// A missing or empty string gives 0.
	/// </summary>
	private static double ParseDouble(string? str) => !string.IsNullOrEmpty(str) ? double.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture) : 0f;
}
