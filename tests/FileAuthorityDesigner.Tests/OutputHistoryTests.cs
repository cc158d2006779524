/*
 * Saves one workbook three times for the same target, once through a \\?\ path with a trailing
 * separator. It checks that both spellings map to one target and that only the two newest saves
 * are kept, listed newest first. It also checks that an empty folder and a stray file leave
 * Targets unchanged, and that a keep count of 0 saves nothing.
 */
using System;
using System.IO;
using System.Linq;
using FileAuthorityDesigner.History;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The settings (FADConfig) are the program's, so this runs alone with the program's folder tests.
	[Collection("ProgramFolder")]
	public class OutputHistoryTests
	{
		// Each target keeps its newest lists up to the setting, with or without the long-path prefix.
		[Fact]
		public void SavesAreKeptPerTargetNewestFirst()
		{
			SavedList.Init();
			string strRoot = Path.Combine(Path.GetTempPath(), "fad-hist-" + Guid.NewGuid().ToString("N"));
			FADConVal conval = FADConfig.fadConval;
			// The trailing space on the folder is expected to be trimmed. The saved settings are
			// put back in finally.
			FADConfig.fadConval = new FADConVal { OutputHistoryFolder = strRoot + " ", OutputHistoryKeep = 2 };
			try {
				var workbook = SavedList.Make(new[] { "S-1-5-32-545;Users" }, new[] { @"C:\Data", "", "R+1" });
				DateTime time = new DateTime(2024, 4, 1, 9, 0, 0);
				OutputHistory.Save(workbook, @"\\?\C:\Data\", time);
				OutputHistory.Save(workbook, @"C:\Data", time.AddDays(2));
				// This save is older than the one before it, so with a keep of 2 the first save is
				// the one dropped.
				string strNewest = OutputHistory.Save(workbook, @"C:\Data", time.AddDays(1));
				Directory.CreateDirectory(Path.Combine(strRoot, "empty"));
				// A file not written by Save survives the pruning.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(strNewest), "FAD_old.xlsx"), "");

				OutputHistory.Target target = Assert.Single(OutputHistory.Targets());
				Assert.Equal(@"C:\Data", target.Path);
				Assert.Equal(2, target.Count);
				Assert.Equal(time.AddDays(2), target.Latest);
				Assert.Equal(new[] { time.AddDays(2), time.AddDays(1) }, OutputHistory.List(target.Folder).Select(i => i.Time));
				Assert.True(File.Exists(Path.Combine(target.Folder, "FAD_old.xlsx")));

				FADConfig.fadConval.OutputHistoryKeep = 0;    // keeps nothing
				Assert.Null(OutputHistory.Save(workbook, @"C:\Other", time));
			}
			finally {
				FADConfig.fadConval = conval;
				Directory.Delete(strRoot, true);
			}
		}
	}
}
