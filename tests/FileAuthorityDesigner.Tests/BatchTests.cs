/*
 * Runs CommandRunner.ExecuteBatch against MemoryFolder, an IFileSystem that returns one in-memory
 * DirectorySecurity for every path, so the rules a batch adds or removes can be read straight from
 * it. The first test applies a valid add and remove and checks the resulting DACL. The second
 * feeds a list full of faulty lines and checks that each error is printed with its line number and
 * the DACL is unchanged. ExecuteBatch's last argument is a predicate on account names, and an
 * account it rejects makes that line an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	[Collection("Console")]
	public class BatchTests
	{
		// One folder in memory: whatever path the batch opens, it reads and writes this DACL.
		sealed class MemoryFolder : IFileSystem, IFileSystemInfo
		{
			/// <summary>
			/// Each test sets this from SDDL before the run. SetAccessControl replaces it with the
			/// security the batch built, which is what the assertions read.
			/// </summary>
			public DirectorySecurity Security = new DirectorySecurity();
			/// <summary>
			/// Every path maps to this one object, so the path column in a batch line never selects
			/// a different folder.
			/// </summary>
			public IFileSystemInfo GetCurrentFileSystemInfo(string path) => this;
			public IFileSystemAccessRule CreateFileSystemAccessRule(object identity, FileSystemRights rights, InheritanceFlags inheritance, PropagationFlags propagation, AccessControlType type)
				=> RealFileSystem.Instance.CreateFileSystemAccessRule(identity, rights, inheritance, propagation, type);
			/// <summary>
			/// New security starts from an empty DirectorySecurity, not from the current one.
			/// </summary>
			public IFileSystemSecurity CreateEmptySystemSecurity(string path) => new RealFileSystemSecurity(new DirectorySecurity());
			/// <summary>
			/// No children, so nothing below the folder is visited.
			/// </summary>
			public string[] GetFilesAndDirectories(string path) => new string[0];
			public bool IsDirectory(string path) => true;
			public IFileSystemSecurity GetAccessControl() => new RealFileSystemSecurity(Security);
			/// <summary>
			/// The casts expect the RealFileSystemSecurity wrapping a DirectorySecurity that
			/// GetAccessControl and CreateEmptySystemSecurity hand out.
			/// </summary>
			public void SetAccessControl(IFileSystemSecurity security) => Security = (DirectorySecurity)((RealFileSystemSecurity)security).Security;
		}

		[Fact]
		public void BatchFileAddsAndRemovesRules()
		{
			SavedList.Init();
			var folder = new MemoryFolder();
			// Starts with LocalSystem (SY) and a BUILTIN\Guests (BG) allow entry. The batch then
			// adds Users (S-1-5-32-545) and removes Guests (S-1-5-32-546).
			folder.Security.SetSecurityDescriptorSddlForm("D:(A;;FA;;;SY)(A;;0x1200a9;;;BG)");
			string strFile = Path.Combine(Path.GetTempPath(), "fad-batch-" + Guid.NewGuid().ToString("N") + ".tsv");
			// After the version header, an add line gives action, path, account SID, rights,
			// inheritance as text, and Allow. A remove line gives only path and account.
			File.WriteAllText(strFile, "# FAD batch v2\r\n"
				+ "add\tC:\\Data\tS-1-5-32-545\tModify\tThis folder, subfolders and files\tAllow\r\n"
				+ "remove\tC:\\Data\tS-1-5-32-546\r\n");
			try {
				Assert.Equal(0, CommandRunner.ExecuteBatch(new[] { "/batch", strFile }, folder, account => true));

				var rules = folder.Security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
				Assert.Contains(rules, r => r.IdentityReference.Value == "S-1-5-18");
				Assert.DoesNotContain(rules, r => r.IdentityReference.Value == "S-1-5-32-546");
				FileSystemAccessRule users = Assert.Single(rules, r => r.IdentityReference.Value == "S-1-5-32-545");
				// Synchronize is masked off because the stored rule may carry it alongside Modify.
				// The inheritance text must become container plus object inherit.
				Assert.Equal(FileSystemRights.Modify, users.FileSystemRights & ~FileSystemRights.Synchronize);
				Assert.Equal(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, users.InheritanceFlags);

				// A change list must be .tsv, .txt or .xml.
				Assert.Equal(2, CommandRunner.ExecuteBatch(new[] { "/batch", Path.ChangeExtension(strFile, ".csv") }, folder, account => true));
			}
			finally {
				File.Delete(strFile);
			}
		}

		// Every faulty line is named with its number, and then nothing runs, not even the good lines.
		[Fact]
		public void ListWithErrorsNamesEachLineAndAppliesNothing()
		{
			SavedList.Init();
			// The folder's only entry. It must be the exact SDDL after the run, which shows that
			// no line was applied.
			const string SDDL = "D:(A;;FA;;;SY)";
			var folder = new MemoryFolder();
			folder.Security.SetSecurityDescriptorSddlForm(SDDL);
			string strFile = Path.Combine(Path.GetTempPath(), "fad-batch-" + Guid.NewGuid().ToString("N") + ".txt");
			string[] lines = {
				"# FAD batch v2",
				"# mode: sideways",
				"add\tC:\\Data\tS-1-5-32-545\tModify\t2\tAllow",
				"move\tC:\\Data",
				"remove\tC:\\Data",
				"add\tC:\\Data\tS-1-5-32-545\tReadish\t2\tAllow",
				"add\tC:\\Data\tS-1-5-32-545\tRead\t\tAllow",
				"add\tC:\\Data\tS-1-5-32-545\tRead\t9\tAllow",
				"add\tC:\\Data\tS-1-5-32-545\tRead\t2\tMaybe",
				"inherit\tC:\\Data",
				"noinherit\tC:\\Data",
				"remove\tData\tS-1-5-32-545",
				"remove\tC:\\Data\tCORP\\ghost",
				"remove\tC:\\Data\t ",
			};
			object[][] errors = {
				new object[] { 2, string.Format(Messages.Message(11090), "sideways") },
				new object[] { 4, string.Format(Messages.Message(11082), "move") },
				new object[] { 5, string.Format(Messages.Message(11081), 3) },
				new object[] { 6, string.Format(Messages.Message(11083), "Readish") },
				new object[] { 7, string.Format(Messages.Message(11146), @"C:\Data") },
				new object[] { 8, string.Format(Messages.Message(11084), "9") },
				new object[] { 9, string.Format(Messages.Message(11085), "Maybe") },
				new object[] { 11, string.Format(Messages.Message(11089), @"C:\Data", 10) },
				new object[] { 12, string.Format(Messages.Message(11086), "Data") },
				new object[] { 13, string.Format(Messages.Message(11088), @"CORP\ghost") },
				new object[] { 14, Messages.Message(11087) },
			};
			try {
				File.WriteAllLines(strFile, lines);
				string strText;
				// Exit code 2, and message 11095 carries the count of eleven errors.
				Assert.Equal(2, SavedList.Run(() => CommandRunner.ExecuteBatch(new[] { "/batch", strFile }, folder, account => account != @"CORP\ghost"), out strText));
				Assert.Contains(string.Format(Messages.Message(11095), errors.Length), strText);
				foreach (object[] error in errors)
					Assert.Contains(string.Format(Messages.Message(11079), error), strText);
				Assert.Equal(SDDL, folder.Security.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

				File.WriteAllLines(strFile, new[] { "", lines[2] });    // no header
				Assert.Equal(2, SavedList.Run(() => CommandRunner.ExecuteBatch(new[] { "/batch", strFile }, folder, account => true), out strText));
				Assert.Contains(string.Format(Messages.Message(11079), 2, Messages.Message(11080)), strText);
				// A list with nothing but a line break ends with exit code 2 and message 11092.
				File.WriteAllText(strFile, "\r\n");
				Assert.Equal(2, SavedList.Run(() => CommandRunner.ExecuteBatch(new[] { "/batch", strFile }, folder, account => true), out strText));
				Assert.Contains(Messages.Message(11092), strText);
			}
			finally {
				File.Delete(strFile);
			}
		}
	}
}
