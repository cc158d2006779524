using System;
using System.IO;
using System.Linq;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class ExcelApplyPlanTests
	{
		// A plan from a saved list whose folder cannot be read: each cell that would change
		// something becomes an unselected error, so Apply never writes it.
		[Fact]
		public void CellsThatCannotBeCheckedBecomeUnselectedErrors()
		{
			SavedList.Init();
			string strFolder = Path.Combine(Path.GetTempPath(), "fad-plan-" + Guid.NewGuid().ToString("N"));
			string strMissing = Path.Combine(strFolder, "Data");
			string strFile = Path.Combine(strFolder, "list.xlsx");
			Directory.CreateDirectory(strFolder);
			try {
				SavedList.Save(strFile, new[] { "S-1-5-32-545;Users", "S-1-5-99-bad;" },
					new[] { strMissing, "", "M+1", "R+1" },
					new[] { strMissing + "/A", "", "Q+1", "" },
					new[] { strMissing + "/B", "", "", "" });
				ApplyPlan plan = ExcelApplyPlan.Build(strFile, null, null);

				Assert.Equal(2, plan.Rows);
				Assert.Equal(1, plan.SkippedRows);    // nothing edited in row B
				Assert.Equal(2, plan.Accounts);
				Assert.Equal(new[] {
					Messages.Message(10488) + strMissing,
					Messages.Message(10486),
					string.Format(Messages.Message(10485), "Q+1"),
				}, plan.Items.Select(i => i.Error));
				Assert.All(plan.Items, i => { Assert.Equal(ApplyKind.Error, i.Kind); Assert.False(i.IsSelected); });
			}
			finally {
				Directory.Delete(strFolder, true);
			}
		}
	}
}
