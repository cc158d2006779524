using System;
using System.Linq;
using FileAuthorityDesigner.ExcelApply;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The rights cells of a list edited in Excel, as ExcelApply reads and writes them.
	public class PermissionCellTests
	{
		public PermissionCellTests()
		{
			SavedList.Init();
		}

		// A cell that cannot be read gives no ACEs and names the part at fault.
		[Theory]
		[InlineData("X+1", "X+1")]                      // unknown code
		[InlineData("M+1,[F+1", "[F+1")]                // one bracket only
		[InlineData("S+1", "S+1")]                      // S without its names
		[InlineData("S+1(RData,Foo)", "Foo")]           // unknown special name
		[InlineData("R+1(RData)", "R+1(RData)")]        // names after another code
		[InlineData("R+", "R+")]                        // a folder needs its "apply to"
		[InlineData("R+7", "R+7")]                      // and one of 0 to 6
		public void UnreadableCellNamesItsFault(string strCell, string strFault)
		{
			string strError;
			Assert.Null(PermissionCell.Parse(strCell, true, out strError));
			Assert.Equal(strFault, strError);
		}

		[Fact]
		public void TokensOfOneKindMergeAndFilesHaveNoApplyTo()
		{
			string strError;
			var aces = PermissionCell.Parse("R+1, W+1; [F+1]", true, out strError);
			Assert.Equal(new[] { "+0002019F/1", "+001F01FF/1" }, aces.Select(a => a.Key));
			Assert.Equal(new[] { false, true }, aces.Select(a => a.IsInherited));
			CellAce file = Assert.Single(PermissionCell.Parse("M+3<NoPI>", false, out strError));
			Assert.Equal("+000301BF/-1", file.Key);
			// Order does not count, and explicit and inherited ACEs are compared apart.
			Assert.True(PermissionCell.SameCellText("W+1,R+1", "R+1;W+1", true));
			Assert.False(PermissionCell.SameCellText("[R+1]", "R+1", true));
			Assert.Null(PermissionCell.SameCellText("R+1", "Q+1", true));
		}

		// What Format writes reads back as the same rights.
		[Theory]
		[InlineData(0x001F01FFu, 1, "F+1")]
		[InlineData(0x000701BFu, 3, "M+3,S+3(ChgPermi)")]        // M takes in E, R and W; the rest by name
		[InlineData(0x000201BFu, 0, "E+0,W+0")]
		[InlineData(0x90000020u, 4, "GA+4,GR+4,S+4(ExeFile)")]
		[InlineData(0u, 2, "N+2")]
		public void FormattedRightsReadBack(uint rights, int nApplyOnto, string strText)
		{
			Assert.Equal(strText, PermissionCell.Format(new CellAce { Rights = rights, ApplyOnto = nApplyOnto }));
			string strError;
			var aces = PermissionCell.Parse(strText, true, out strError);
			Assert.Equal(rights, aces.Aggregate(0u, (n, a) => n | a.Rights));
		}
	}
}
