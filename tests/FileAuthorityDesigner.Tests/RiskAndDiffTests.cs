using System;
using System.IO;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The /risk and /diff rules on saved lists, read from their JSON.
	public class RiskAndDiffTests : IDisposable
	{
		readonly string m_strFolder = Path.Combine(Path.GetTempPath(), "fad-rules-" + Guid.NewGuid().ToString("N"));

		public RiskAndDiffTests()
		{
			SavedList.Init();
			Directory.CreateDirectory(m_strFolder);
		}

		public void Dispose()
		{
			Directory.Delete(m_strFolder, true);
		}

		string Json(Func<string, int> command, int nExpected)
		{
			string strJson = Path.Combine(m_strFolder, Guid.NewGuid().ToString("N") + ".json");
			Assert.Equal(nExpected, command(strJson));
			return File.ReadAllText(strJson);
		}

		// Broad accounts: control rights are high, write rights middle, read nothing; a domain
		// group counts by its RID. Others count only with /all, and never administrators. Deny is
		// not looked at, nor inherited rights below the root.
		[Fact]
		public void RiskLevelsFollowTheAccountAndTheRights()
		{
			string strList = Path.Combine(m_strFolder, "list.xlsx");
			SavedList.Save(strList,
				new[] { "Everyone;", "S-1-5-21-1-2-3-513;Domain Users", @"BUILTIN\Users;", "S-1-5-21-1-2-3-1105;jdoe", "S-1-5-21-1-2-3-512;Domain Admins" },
				new[] { @"C:\Data", "", "W+1", "S+1(ChgPermi)", "[M+1]", "F+1", "F+1" },
				new[] { @"C:\Data\A", "", "F-1;[F+1]", "", "R+1", "", "" });

			string strText = Json(f => CommandRunner.ExecuteRiskCheck(new[] { "/risk", strList, "/json", f }), 4);
			Assert.Contains("\"summary\":{\"high\":1,\"middle\":2,\"info\":0}", strText);
			strText = Json(f => CommandRunner.ExecuteRiskCheck(new[] { "/risk", strList, "/all", "TRUE", "/json", f }), 4);
			Assert.Contains("\"summary\":{\"high\":1,\"middle\":2,\"info\":1}", strText);
			Assert.Contains("\"level\":\"info\",\"path\":\"C:\\\\Data\",\"isDirectory\":true,\"account\":\"S-1-5-21-1-2-3-1105\"", strText);
		}

		// Changes of inherited rights alone are left out unless /diffinherited is true, or the
		// entry's own inheritance changed; the same rights written in another order are no change.
		[Fact]
		public void InheritedChangesCountOnlyWhenAskedFor()
		{
			string strPrevious = Path.Combine(m_strFolder, "previous.xlsx");
			string strCurrent = Path.Combine(m_strFolder, "current.xlsx");
			string[] accounts = { "S-1-5-32-545;Users", "S-1-5-21-1-2-3-1105;jdoe" };
			SavedList.Save(strPrevious, accounts,
				new[] { @"C:\Data", "", "[R+1]", "R+1,W+1" },
				new[] { @"C:\Data\A", "", "[R+1]", "" });
			SavedList.Save(strCurrent, accounts,
				new[] { @"C:\Data", "", "[M+1]", "W+1;R+1" },
				new[] { @"C:\Data\A", "NInf", "[M+1]", "" });

			string strText = Json(f => CommandRunner.ExecuteAuditDiff(new[] { "/diff", strPrevious, strCurrent, "/json", f }), 4);
			Assert.Contains("\"authorityChanged\":1,\"ownerChanged\":0,\"inheritanceChanged\":1", strText);
			Assert.Contains("\"path\":\"C:\\\\Data\\\\A\",\"isDirectory\":true,\"account\":\"S-1-5-32-545\"", strText);
			strText = Json(f => CommandRunner.ExecuteAuditDiff(new[] { "/diff", strPrevious, strCurrent, "/diffinherited", "True", "/json", f }), 4);
			Assert.Contains("\"authorityChanged\":2,\"ownerChanged\":0,\"inheritanceChanged\":1", strText);
		}
	}
}
