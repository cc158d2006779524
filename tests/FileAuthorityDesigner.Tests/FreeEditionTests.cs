using System;
using System.Collections.Generic;
using System.IO;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.ExcelApply;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class FreeEditionTests
	{
		// The mark a list run leaves on the sheet decides whether the saved list may be applied: a
		// list cut by the Free edition, made without permissions or stopped is refused as a whole
		// (its missing permissions would read as removals), while a plan of chosen cells still runs.
		[Theory]
		[InlineData(true, false, false, false, 11005)]    // unlicensed, permission output switched off on the way
		[InlineData(false, false, false, true, 11007)]    // no permissions asked for, even when also stopped
		[InlineData(true, false, true, true, 11006)]      // licensed but stopped
		[InlineData(true, true, false, false, 0)]         // unlicensed, still under the limit: complete
		public void IncompleteListIsRefusedForAFullApply(bool IsRequested, bool IsStillOn, bool IsLicensed, bool IsStopped, int nMessage)
		{
			SavedList.Init();
			string strFile = Path.Combine(Path.GetTempPath(), "fad-free-" + Guid.NewGuid().ToString("N") + ".xlsx");
			var workbook = SavedList.Make(new[] { "S-1-5-32-545;Users" }, new[] { "/nonexistent/Data", "", "" });
			AuthorityOutput.MarkIncomplete(workbook.Sheets[0], AuthorityOutput.IncompleteMarkFor(IsRequested, IsStillOn, IsLicensed, IsStopped));
			workbook.SaveAs(strFile);
			try {
				if (nMessage == 0) {
					Assert.Equal(1, ExcelApplyPlan.Build(strFile, null, null).SkippedRows);
					return;
				}
				var ex = Assert.Throws<InvalidOperationException>(() => ExcelApplyPlan.Build(strFile, null, null));
				Assert.Equal(nMessage == 11005 ? string.Format(Messages.Message(11005), 10) : Messages.Message(nMessage), ex.Message);
				Assert.Empty(ExcelApplyPlan.Build(strFile, null, new HashSet<string>(), null, null).Items);
			}
			finally {
				File.Delete(strFile);
			}
		}

		[Fact]
		public void UnlicensedOperationIsRefusedWithTheNotice()
		{
			SavedList.Init();
			var notices = new List<string>();
			Assert.False(LicensedOperations.Check(LicensedOperation.Write, null, notices.Add));
			Assert.False(LicensedOperations.Check(LicensedOperation.Write, () => false, null));
			Assert.True(LicensedOperations.Check(LicensedOperation.Write, () => true, notices.Add));
			Assert.Equal(new[] { LicensedOperations.NoticeText() }, notices);
		}
	}
}
