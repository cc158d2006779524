/*
 * Builds sheets from the first sheet of a template workbook that XlsxReader reads, and runs the
 * optional Transform hook on each template after reading. NewWorkbook makes the template itself
 * the result by dropping its other sheets and defined names. AddSheet copies the template's first
 * sheet, with row height, columns, rows and cells, into an existing workbook and imports each
 * style index into the destination styles. Both end in MakeResult, which sizes the header from the
 * "Header" defined name and resets the window.
 */
using System;

namespace FileAuthorityDesigner.Xlsx;

// テンプレートからシートを生成する
public static class XlsxTemplate
{
	// シート名重複回避の試行回数
	private const int FIX_SHEETNAME_MAX = 100;

	// ファイルを読み込んだ後に行う変換をするアクションを差し込む
	public static Action<XWorkbook, string>? Transform;

	// ファイルを読み込む
	private static XWorkbook ReadTemplate(string strTemplatePath)
	{
		// XLSXファイルを読み込む
		var workbook = XlsxReader.Read(strTemplatePath);
		if (Transform != null) Transform(workbook, strTemplatePath);
		return workbook;
	}

	// 新しいワークブックを作る
	public static Result NewWorkbook(string strTemplatePath, string strSheetName, int nFreezeColumns)
	{
		XWorkbook template = ReadTemplate(strTemplatePath);
		XSheet sheetTemplate = template.Sheets[0];

		// 1つ目以外のシートを削除
		while (template.Sheets.Count > 1) template.Sheets.RemoveAt(1);
		sheetTemplate.Name = strSheetName;
		template.ActiveSheet = sheetTemplate;
		// This runs before DefinedNames is cleared, because MakeResult reads the "Header" name
		// from it.
		Result result = MakeResult(template, sheetTemplate, nFreezeColumns);

		// 定義名は消す
		template.DefinedNames.Clear();
		return result;
	}

	// シートを追加する
	public static Result AddSheet(XWorkbook workbook, string strTemplatePath, string strSheetName, int nFreezeColumns)
	{
		XWorkbook template = ReadTemplate(strTemplatePath);
		XSheet sheetTemplate = template.Sheets[0];
		XSheet sheet = workbook.AddSheet(FixSheetName(workbook, strSheetName));

		// スタイルの情報はコピー先のスタイルの空き領域を使うのでテンプレを直接コピーはできない
		XStyles dstStyles = workbook.Styles;

		// シートの情報
		sheet.DefaultRowHeight = sheetTemplate.DefaultRowHeight;

		// カラム
		foreach (var column in sheetTemplate.Columns)
		{
			sheet.Columns.Add(new XColumn()
			{
				Min = column.Min,
				Max = column.Max,
				Width = column.Width,
				Hidden = column.Hidden,
				Style = column.Style >= 0 ? dstStyles.Import(template.Styles, column.Style) : -1
			});
		}

		// データ行
		for (int nRow = 0; nRow < sheetTemplate.RowCount; nRow++)
		{
			XRow? row = sheetTemplate.GetRow(nRow);
			if (row != null)
			{
				XRow newRow = sheet.GetOrAddRow(nRow);
				newRow.Height = row.Height;
				newRow.Style = row.Style >= 0 ? dstStyles.Import(template.Styles, row.Style) : -1;
				for (int n = 0; n < row.Count; n++)
				{
					int nStyle = row.StyleAt(n);
					// Each cell keeps its column and value, and only its style index is
					// translated.
					newRow.Set(row.ColumnAt(n), row.ValueAt(n), nStyle >= 0 ? dstStyles.Import(template.Styles, nStyle) : -1);
				}
			}
		}
		
		return MakeResult(template, sheet, nFreezeColumns);
	}
	/// <summary>
	/// If "Data" is taken, the candidates tried are "Data(2)", "Data(3)" and so on, up to
	/// FIX_SHEETNAME_MAX attempts.
	/// </summary>
	public static string FixSheetName(XWorkbook workbook, string strName)
	{
		// 同名のシートがあれば後ろに(番号)を付ける
		string strFixName = strName;
		for (int n = 0; n < FIX_SHEETNAME_MAX; n++)
		{
			if (workbook[strFixName] == null) return strFixName;
			strFixName = $"{strName}({n + 2})";
		}
		return strFixName;
	}
	private static Result MakeResult(XWorkbook template, XSheet sheet, int nFreezeColumns)
	{
		var result = new Result();
		result.Sheet = sheet;

		// 定義されている名前
		if (template.DefinedNames.TryGetValue("Header", out string? strHeader))
		{
			// The sheet prefix and "$" signs are stripped, so "Sheet1!$A$1:$D$2" becomes "A1:D2",
			// which gives 2 header rows and 4 header columns.
			string[] itv = strHeader.Substring(strHeader.LastIndexOf('!') + 1).Replace("$", "").Split(':');
			XlsxRef.Parse(itv[0], out int nTop, out int nLeft);
			XlsxRef.Parse(itv[^1], out int nBottom, out int nRight);
			result.HeaderRowCount = nBottom - nTop + 1;
			result.HeaderColumnCount = nRight - nLeft + 1;
		}

		// スクロール位置を先頭に戻し、ヘッダで枠を固定する
		sheet.WindowInfo.ScrollRow = 0;
		sheet.WindowInfo.ScrollColumn = 0;
		// Frozen rows follow the header size, and frozen columns come from the caller; without a
		// Header name, no rows are frozen.
		sheet.WindowInfo.SplitRows = result.HeaderRowCount;
		sheet.WindowInfo.SplitColumns = nFreezeColumns;
		sheet.WindowInfo.FreezePanes = true;
		return result;

	}
	public class Result
	{
		public	XSheet	Sheet;
		public	int		HeaderRowCount;
		public	int		HeaderColumnCount;
	}
}
