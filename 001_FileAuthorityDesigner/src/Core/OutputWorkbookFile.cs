/*
 * Picks the writer for an output workbook: text when the name ends in .tsv in any case or the
 * workbook exceeds Excel's limits, XLSX otherwise.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// 出力ブックのファイル書き出し。拡張子が .tsv のとき、または Excel の行列の上限を超えるときは
	/// テキストで、それ以外は XLSX で書く
	/// </summary>
	internal static class OutputWorkbookFile
	{
		public static void Write(XWorkbook workbook, string strFileName)
		{
			if (string.Equals(Path.GetExtension(strFileName), ".tsv", StringComparison.OrdinalIgnoreCase)
				|| workbook.IsOverExcelLimit)
			{
				XTextWriter.Write(workbook, strFileName, false);
			}
			else
			{
				XlsxWriter.Write(workbook, strFileName);
			}
		}
	}
}
