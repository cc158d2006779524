using System;
using System.IO;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class AuditDiffTests
	{
		// A saved list as the FAD sheet lays it out: the account in row 7 from column 57, one
		// folder in row 8 with its path (41), level (42), folder mark (43), owner (46) and rights.
		static void SaveList(string strPath, string strRights)
		{
			XWorkbook workbook = XWorkbook.New();
			XSheet sheet = workbook.Sheets[0];
			sheet.Name = "FAD";
			sheet.Cells[1, 54].Value = new DateTime(2024, 4, 1, 9, 0, 0);
			sheet.Cells[7, 57].Value = @"BUILTIN\Users;Users";
			sheet.Cells[8, 41].Value = @"C:\Data";
			sheet.Cells[8, 42].Value = 1;
			sheet.Cells[8, 43].Value = "F";
			sheet.Cells[8, 46].Value = @"BUILTIN\Administrators";
			sheet.Cells[8, 57].Value = strRights;
			workbook.SaveAs(strPath);
		}

		[Fact]
		public void ChangedPermissionIsReported()
		{
			lock (typeof(Messages)) {
				if (!Messages.IsInitialized) { Messages.Init(); FADDefine.Init_Dic(); }
			}
			string strRoot = Path.Combine(Path.GetTempPath(), "fad-diff-" + Guid.NewGuid().ToString("N"));
			string strPrevious = Path.Combine(strRoot, "previous.xlsx");
			string strCurrent = Path.Combine(strRoot, "current.xlsx");
			string strJson = Path.Combine(strRoot, "diff.json");
			string strReport = Path.Combine(strRoot, "AuditReport.xlsx");
			Directory.CreateDirectory(strRoot);
			try {
				SaveList(strPrevious, "R+1");
				SaveList(strCurrent, "M+1");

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
