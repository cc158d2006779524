/*
 * Runs CommandRunner's account commands (risk check, effective access, orphaned SIDs, unused
 * accounts) against a permission list written as tab-separated text into a fresh temp folder. Each
 * command's Console.Out is captured, and the test checks the exit code, a Messages text and, where
 * /file is given, that the report exists. The constructor sets up the shared message tables and
 * creates the folder, and Dispose deletes the folder and everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The account jobs read a saved permission list: here a tab-separated one in the FAD sheet's
	// layout (accounts in row 7 from column 57, entries from row 8: path 41, level 42, folder 43).
	[Collection("Console")]
	public class AccountToolTests : IDisposable
	{
		/// <summary>
		/// A new GUID for each test instance keeps one test's list and reports apart from
		/// another's.
		/// </summary>
		readonly string m_strFolder = Path.Combine(Path.GetTempPath(), "fad-account-" + Guid.NewGuid().ToString("N"));

		public AccountToolTests()
		{
			// Locking on the Messages type and checking IsInitialized means the Init calls run
			// only once, even when test classes in other collections start at the same time.
			lock (typeof(Messages)) {
				if (!Messages.IsInitialized) { Messages.Init(); FADDefine.Init_Dic(); }
			}
			Directory.CreateDirectory(m_strFolder);
		}

		public void Dispose()
		{
			Directory.Delete(m_strFolder, true);
		}

		// accounts: header texts; rows: path, then one cell per account ("" for none)
		string SavedList(string[] accounts, params string[][] rows)
		{
			// Cells are held by row and then by column in sorted maps, so they can be set in any
			// order and laid out as a grid afterwards.
			var cells = new SortedDictionary<int, SortedDictionary<int, string>>();
			Action<int, int, string> set = (r, c, v) => {
				if (!cells.ContainsKey(r)) cells[r] = new SortedDictionary<int, string>();
				cells[r][c] = v;
			};
			set(1, 54, "2025/01/02 03:04:05");
			// Account headers go in row 7, one column each starting at 57; two accounts fill
			// columns 57 and 58.
			for (int i = 0; i < accounts.Length; i++) set(7, 57 + i, accounts[i]);
			// Data row n is sheet row 8 + n. The first row gets level 1 and the others level 2,
			// and every row has F in column 43.
			for (int n = 0; n < rows.Length; n++) {
				set(8 + n, 41, rows[n][0]);
				set(8 + n, 42, n == 0 ? "1" : "2");
				set(8 + n, 43, "F");
				// rows[n][i] for i from 1 is account i - 1's permission, so it goes in column 57 +
				// i - 1. An empty string leaves the cell unset.
				for (int i = 1; i < rows[n].Length; i++) if (rows[n][i] != "") set(8 + n, 57 + i - 1, rows[n][i]);
			}
			var text = new StringBuilder();
			// Writes rows 0 to 8 + rows.Length, one past the last data row. With two rows that is
			// rows 0 to 10, and row 10 is blank.
			for (int r = 0; r <= 8 + rows.Length; r++) {
				// 58 + accounts.Length cells cover columns 0 to 57 + accounts.Length, so the last
				// column is always empty.
				var line = new string[58 + accounts.Length];
				for (int c = 0; c < line.Length; c++) line[c] = "";
				if (cells.ContainsKey(r)) foreach (var kv in cells[r]) line[kv.Key] = kv.Value;
				text.Append(string.Join("\t", line)).Append("\r\n");
			}
			string strPath = Path.Combine(m_strFolder, "list.tsv");
			File.WriteAllText(strPath, text.ToString(), Encoding.UTF8);
			return strPath;
		}

		/// <summary>
		/// The original writer is restored in finally, so a command that throws cannot leave later
		/// tests writing into the capture.
		/// </summary>
		static string Run(Func<int> command, out int nResult)
		{
			TextWriter output = Console.Out;
			var captured = new StringWriter();
			Console.SetOut(captured);
			try {
				nResult = command();
			} finally {
				Console.SetOut(output);
			}
			return captured.ToString();
		}

		[Fact]
		public void RiskFindsFullControlOfEveryone()
		{
			string strList = SavedList(new[] { "Everyone;", @"BUILTIN\Administrators;" },
				new[] { @"C:\Data", "F+1", "F+1" },
				new[] { @"C:\Data\Sales", "[F+1]", "[F+1]" });
			string strReport = Path.Combine(m_strFolder, "risk.xlsx");
			int nResult;
			// Everyone has F+1 and inherited [F+1], so the printed summary must match SummaryText
			// for exactly one High finding.
			string strText = Run(() => CommandRunner.ExecuteRiskCheck(new[] { "/risk", strList, "/file", strReport }), out nResult);

			Assert.Equal(4, nResult);
			Assert.Contains(RiskCheck.SummaryText(new RiskCheck.Result { High = 1 }, null), strText);
			Assert.True(File.Exists(strReport));
		}

		[Fact]
		public void AccessForBuiltinUsersListsItsRowsAndWarnsWithoutAD()
		{
			string strList = SavedList(new[] { @"BUILTIN\Users;", @"CORP\sales;" },
				new[] { @"C:\Data", "E+1", "" },
				new[] { @"C:\Data\Sales", "", "M+1" });
			string strReport = Path.Combine(m_strFolder, "access.xlsx");
			int nResult;
			// Users has E+1 only on C:\Data, so message 10193 must be followed by a count of 1.
			string strText = Run(() => CommandRunner.ExecuteEffectiveAccess(new[] { "/access", @"BUILTIN\Users", strList, "/file", strReport }), out nResult);

			Assert.Equal(0, nResult);
			Assert.Contains(Messages.Message(10193) + "1 : ", strText);    // one row: C:\Data
			Assert.Contains(Messages.Message(10179) + @"BUILTIN\Users", strText);    // no groups from AD
		}

		[Fact]
		public void OrphanReportsAnUnresolvableDomainSid()
		{
			string strList = SavedList(new[] { "S-1-5-21-1004336348-1177238915-682003330-1105;" },
				new[] { @"C:\Data", "M+1" });
			string strReport = Path.Combine(m_strFolder, "orphan.xlsx");
			int nResult;
			string strText = Run(() => CommandRunner.ExecuteOrphanSid(new[] { "/sid", strList, "/file", strReport }, () => false), out nResult);

			Assert.Equal(4, nResult);
			Assert.Contains(Messages.Message(10224) + "1", strText);
			Assert.True(File.Exists(strReport));
		}

		// Disabled accounts and no logon for 180 days are on unless turned off.
		[Fact]
		public void UnusedWithoutAConditionRefuses()
		{
			string strList = SavedList(new[] { @"CORP\sales;" }, new[] { @"C:\Data", "M+1" });
			int nResult;
			// Turning off both default conditions leaves nothing to search for, so the command
			// stops with exit code 2 and message 10355.
			string strText = Run(() => CommandRunner.ExecuteUnusedAccount(new[] { "/account", strList, "/disabled", "false", "/days", "0" }, () => true), out nResult);

			Assert.Equal(2, nResult);
			Assert.Contains(Messages.Message(10355), strText);
		}

		[Fact]
		public void OrphanRemoveNeedsEnterprise()
		{
			string strList = SavedList(new[] { "S-1-5-21-1004336348-1177238915-682003330-1105;" },
				new[] { @"C:\Data", "M+1" });
			int nResult;
			// GlobalPIDValues stays at the Free edition, so /remove true is refused with exit code
			// 2 and message 10225.
			string strText = Run(() => CommandRunner.ExecuteOrphanSid(new[] { "/sid", strList, "/remove", "true" }, () => false), out nResult);

			Assert.Equal(2, nResult);
			Assert.Contains(Messages.Message(10225), strText);
		}
	}
}
