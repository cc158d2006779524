/*
 * Points the application's base directory at a temporary folder so that the undo file lands there.
 * It writes one root and one child item, reads them back with UndoReader and checks each item's
 * path and SDDL.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Core;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The undo files go to undo\ beside the program, so the program's folder is moved.
	[Collection("ProgramFolder")]
	public class UndoTests
	{
		[Fact]
		public void UndoFileGivesBackPathsAndSddl()
		{
			const string ROOT = @"\\?\C:\Data\R&D";
			// Both paths carry the \\?\ prefix and "&", and the child adds non-ASCII text, spaces
			// and angle brackets; all of it must come back unchanged.
			const string CHILD = @"\\?\C:\Data\R&D\報告 <2024>.txt";
			const string ROOT_SDDL = "D:PAI(A;OICI;FA;;;SY)(A;OICI;0x1301bf;;;AU)";
			const string CHILD_SDDL = "D:AI(A;ID;FA;;;SY)(A;ID;0x1301bf;;;AU)";
			string strFolder = Path.Combine(Path.GetTempPath(), "fad-undo-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", strFolder + Path.DirectorySeparatorChar);
			try {
				// Read while the writer still holds the file, as a cancelled run does.
				using (UndoWriter writer = UndoWriter.Create("apply", ROOT, true, ROOT_SDDL, "D:PAI(A;OICI;FA;;;SY)")) {
					writer.WriteItem(CHILD, false, CHILD_SDDL);
					using (UndoReader reader = new UndoReader(writer.Path)) {
						Assert.Equal(ROOT, reader.RootPath);
						// The root given to Create is item 0 and the child is item 1, giving two.
						Assert.Equal(2, reader.ItemCount);
						Assert.Equal(ROOT, JsonLine.GetString(reader.ReadItem(0), "p"));
						Assert.Equal(ROOT_SDDL, JsonLine.GetString(reader.ReadItem(0), "sddl"));
						Assert.Equal(CHILD, JsonLine.GetString(reader.ReadItem(1), "p"));
						Assert.Equal(CHILD_SDDL, JsonLine.GetString(reader.ReadItem(1), "sddl"));
					}
				}
			}
			finally {
				// Setting the value to null removes the base-directory override before the folder
				// is deleted.
				AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
				Directory.Delete(strFolder, true);
			}
		}
	}
}
