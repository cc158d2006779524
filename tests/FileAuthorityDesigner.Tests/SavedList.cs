using System;
using System.IO;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.Tests
{
	// A saved permission list in the FAD sheet's layout: the date in row 1 (column 54), the accounts
	// in row 7 from column 57, entries from row 8 with path (41), level (42), folder mark (43),
	// owner (46), inheritance flag (56) and one rights cell per account.
	static class SavedList
	{
		public static void Init()
		{
			lock (typeof(Messages)) {
				if (!Messages.IsInitialized) { Messages.Init(); FADDefine.Init_Dic(); }
			}
		}

		// rows: path, inheritance flag, then one cell per account ("" for none)
		public static XWorkbook Make(string[] accounts, params string[][] rows)
		{
			XWorkbook workbook = XWorkbook.New();
			XSheet sheet = workbook.Sheets[0];
			sheet.Name = "FAD";
			sheet.Cells[1, 54].Value = new DateTime(2024, 4, 1, 9, 0, 0);
			for (int i = 0; i < accounts.Length; i++) sheet.Cells[7, 57 + i].Value = accounts[i];
			for (int n = 0; n < rows.Length; n++) {
				sheet.Cells[8 + n, 41].Value = rows[n][0];
				sheet.Cells[8 + n, 42].Value = (double)(n == 0 ? 1 : 2);
				sheet.Cells[8 + n, 43].Value = "F";
				sheet.Cells[8 + n, 46].Value = @"BUILTIN\Administrators";
				if (rows[n][1] != "") sheet.Cells[8 + n, 56].Value = rows[n][1];
				for (int i = 2; i < rows[n].Length; i++) if (rows[n][i] != "") sheet.Cells[8 + n, 57 + i - 2].Value = rows[n][i];
			}
			return workbook;
		}

		// Runs a command with Console.Out taken over (tests in the "Console" collection only).
		public static int Run(Func<int> command, out string strText)
		{
			TextWriter output = Console.Out;
			var captured = new StringWriter();
			Console.SetOut(captured);
			try {
				return command();
			} finally {
				Console.SetOut(output);
				strText = captured.ToString();
			}
		}

		public static void Save(string strPath, string[] accounts, params string[][] rows)
		{
			Make(accounts, rows).SaveAs(strPath);
		}
	}
}
