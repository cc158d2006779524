/*
 * Runs the file-hash command twice over a temporary folder: the first run records hashes to a
 * workbook, and the second compares against that workbook after one nested file has changed. The
 * second workbook is then searched for the changed path and that row's status cell is checked. A
 * final run on a folder that does not exist must return 2.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class FileHashTests
	{
		[Fact]
		public void FileChangedSincePreviousRunIsReported()
		{
			SavedList.Init();
			string strRoot = Path.Combine(Path.GetTempPath(), "fad-filehash-" + Guid.NewGuid().ToString("N"));
			string strFolder = Path.Combine(strRoot, "data");
			string strChanged = Path.Combine(strFolder, "sub", "b.txt");
			string strFirst = Path.Combine(strRoot, "first.xlsx");
			string strSecond = Path.Combine(strRoot, "second.xlsx");
			Directory.CreateDirectory(Path.GetDirectoryName(strChanged));
			try {
				File.WriteAllText(Path.Combine(strFolder, "a.txt"), "one");
				File.WriteAllText(strChanged, "two");
				// With no /previous list, the run only records hashes and is expected to return 0.
				Assert.Equal(0, CommandRunner.ExecuteFileHash(new[] { "/filehash", strFolder, "/file", strFirst }));

				File.WriteAllText(strChanged, "two, changed");
				// With /previous set to the first workbook, the one changed file makes this run
				// return 4.
				Assert.Equal(4, CommandRunner.ExecuteFileHash(new[] { "/filehash", strFolder, "/previous", strFirst, "/file", strSecond }));

				XSheet sheet = XlsxReader.Read(strSecond).Sheets[0];
				int nRow = 0;
				// The path match ignores case. If the path is never found, nRow stops at RowCount
				// and the assert below fails on that row.
				while (nRow < sheet.RowCount && !string.Equals(sheet.GetValue(nRow, 0) as string, strChanged, StringComparison.OrdinalIgnoreCase))
					nRow++;
				Assert.Equal(Messages.Message(10437), sheet.GetValue(nRow, 1));

				Assert.Equal(2, CommandRunner.ExecuteFileHash(new[] { "/filehash", Path.Combine(strRoot, "missing") }));
			}
			finally {
				Directory.Delete(strRoot, true);
			}
		}
	}
}
