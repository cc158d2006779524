/*
 * Builds a folder holding a plain zip, a password-protected zip decoded from base64 and a text
 * file named .pdf. It walks the folder with PasswordFilesScan, then checks the totals and each
 * file's result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.PasswordCheck;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class PasswordFilesTests
	{
		// "s.txt" encrypted with the password "pw" (ZipCrypto), as zip -P writes it.
		const string ENCRYPTED_ZIP = "UEsDBAoACQAAAIcxjl3l6KJcEgAAAAYAAAAFAAAAcy50eHTgdXvGX8ONvJeg7OAm47g4wpxQSwcI5eiiXBIAAAAGAAAAUEsBAh4DCgAJAAAAhzGOXeXoolwSAAAABgAAAAUAAAAAAAAAAQAAAKSBAAAAAHMudHh0UEsFBgAAAAABAAEAMwAAAEUAAAAAAA==";

		[Fact]
		public void ScanFindsTheEncryptedZipAndTheFakePdf()
		{
			SavedList.Init();
			string strFolder = Path.Combine(Path.GetTempPath(), "fad-password-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			try {
				// The using blocks close the entry and the archive, so plain.zip is complete
				// before the scan.
				using (ZipArchive zip = ZipFile.Open(Path.Combine(strFolder, "plain.zip"), ZipArchiveMode.Create)) {
					using (StreamWriter writer = new StreamWriter(zip.CreateEntry("a.txt").Open())) { writer.Write("open"); }
				}
				File.WriteAllBytes(Path.Combine(strFolder, "locked.zip"), Convert.FromBase64String(ENCRYPTED_ZIP));
				File.WriteAllText(Path.Combine(strFolder, "report.pdf"), "not a pdf");

				PasswordFilesScan scan = new PasswordFilesScan();
				scan.Walk(strFolder, () => false);

				// All three files count as checked. The fake PDF counts as unreadable, not as
				// protected.
				Assert.Equal(3, scan.Checked);
				Assert.Equal(1, scan.Protected);
				Assert.Equal(1, scan.Unreadable);
				// Results are keyed by bare file name, which is unique because all three files sit
				// in one folder.
				var results = scan.ItemsFrom(0).ToDictionary(i => Path.GetFileName(i.Path), i => i.Result);
				Assert.Equal(PasswordDetector.Result.Protected, results["locked.zip"]);
				Assert.Equal(PasswordDetector.Result.NotProtected, results["plain.zip"]);
				Assert.Equal(PasswordDetector.Result.BadFile, results["report.pdf"]);
			}
			finally {
				Directory.Delete(strFolder, true);
			}
		}
	}
}
