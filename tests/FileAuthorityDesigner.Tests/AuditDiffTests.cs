/*
 * Saves two lists that differ only in BUILTIN\Users' level on C:\Data (R+1 in the first, M+1 in
 * the second) and runs the audit diff three ways: to JSON, to an xlsx report, and with a missing
 * previous file. The JSON must count one changed authority and show both values, some workbook
 * cell must hold M+1, and the missing input must end with exit code 2. The temp folder is removed
 * in finally.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Xlsx;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class AuditDiffTests
	{
		[Fact]
		public void ChangedPermissionIsReported()
		{
			SavedList.Init();
			string strRoot = Path.Combine(Path.GetTempPath(), "fad-diff-" + Guid.NewGuid().ToString("N"));
			string strPrevious = Path.Combine(strRoot, "previous.xlsx");
			string strCurrent = Path.Combine(strRoot, "current.xlsx");
			string strJson = Path.Combine(strRoot, "diff.json");
			string strReport = Path.Combine(strRoot, "AuditReport.xlsx");
			Directory.CreateDirectory(strRoot);
			try {
				SavedList.Save(strPrevious, new[] { @"BUILTIN\Users;Users" }, new[] { @"C:\Data", "", "R+1" });
				SavedList.Save(strCurrent, new[] { @"BUILTIN\Users;Users" }, new[] { @"C:\Data", "", "M+1" });

				// Both runs over a real change end with exit code 4.
				Assert.Equal(4, CommandRunner.ExecuteAuditDiff(new[] { "/diff", strPrevious, strCurrent, "/json", strJson }));
				string strText = File.ReadAllText(strJson);
				Assert.Contains("\"authorityChanged\":1", strText);
				Assert.Contains("\"previous\":\"R+1\",\"current\":\"M+1\"", strText);

				Assert.Equal(4, CommandRunner.ExecuteAuditDiff(new[] { "/diff", strPrevious, strCurrent, "/file", strReport }));
				bool IsFound = false;
				foreach (XSheet sheet in XlsxReader.Read(strReport).Sheets)
					for (int nRow = 0; nRow < sheet.RowCount; nRow++)
						IsFound |= Array.IndexOf(RowValues(sheet, nRow), "M+1") >= 0;
				Assert.True(IsFound);

				Assert.Equal(2, CommandRunner.ExecuteAuditDiff(new[] { "/diff", Path.Combine(strRoot, "missing.xlsx"), strCurrent }));
			}
			finally {
				Directory.Delete(strRoot, true);
			}
		}

		/// <summary>
		/// A missing row gives an empty array, so the search finds nothing in it.
		/// </summary>
		static object[] RowValues(XSheet sheet, int nRow)
		{
			XRow row = sheet.GetRow(nRow);
			object[] values = new object[row == null ? 0 : row.Count];
			for (int i = 0; i < values.Length; i++)
				values[i] = row.ValueAt(i);
			return values;
		}
	}
}
