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
	public class BatchTests
	{
		// One folder in memory: whatever path the batch opens, it reads and writes this DACL.
		sealed class MemoryFolder : IFileSystem, IFileSystemInfo
		{
			public DirectorySecurity Security = new DirectorySecurity();
			public IFileSystemInfo GetCurrentFileSystemInfo(string path) => this;
			public IFileSystemAccessRule CreateFileSystemAccessRule(object identity, FileSystemRights rights, InheritanceFlags inheritance, PropagationFlags propagation, AccessControlType type)
				=> RealFileSystem.Instance.CreateFileSystemAccessRule(identity, rights, inheritance, propagation, type);
			public IFileSystemSecurity CreateEmptySystemSecurity(string path) => new RealFileSystemSecurity(new DirectorySecurity());
			public string[] GetFilesAndDirectories(string path) => new string[0];
			public bool IsDirectory(string path) => true;
			public IFileSystemSecurity GetAccessControl() => new RealFileSystemSecurity(Security);
			public void SetAccessControl(IFileSystemSecurity security) => Security = (DirectorySecurity)((RealFileSystemSecurity)security).Security;
		}

		[Fact]
		public void BatchFileAddsAndRemovesRules()
		{
			lock (typeof(Messages)) {
				if (!Messages.IsInitialized) { Messages.Init(); FADDefine.Init_Dic(); }
			}
			var folder = new MemoryFolder();
			folder.Security.SetSecurityDescriptorSddlForm("D:(A;;FA;;;SY)(A;;0x1200a9;;;BG)");
			string strFile = Path.Combine(Path.GetTempPath(), "fad-batch-" + Guid.NewGuid().ToString("N") + ".tsv");
			File.WriteAllText(strFile, "# FAD batch v2\r\n"
				+ "add\tC:\\Data\tS-1-5-32-545\tModify\tThis folder, subfolders and files\tAllow\r\n"
				+ "remove\tC:\\Data\tS-1-5-32-546\r\n");
			try {
				Assert.Equal(0, CommandRunner.ExecuteBatch(new[] { "/batch", strFile }, folder, account => true));

				var rules = folder.Security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
				Assert.Contains(rules, r => r.IdentityReference.Value == "S-1-5-18");
				Assert.DoesNotContain(rules, r => r.IdentityReference.Value == "S-1-5-32-546");
				FileSystemAccessRule users = Assert.Single(rules, r => r.IdentityReference.Value == "S-1-5-32-545");
				Assert.Equal(FileSystemRights.Modify, users.FileSystemRights & ~FileSystemRights.Synchronize);
				Assert.Equal(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, users.InheritanceFlags);

				// A change list must be .tsv, .txt or .xml.
				Assert.Equal(2, CommandRunner.ExecuteBatch(new[] { "/batch", Path.ChangeExtension(strFile, ".csv") }, folder, account => true));
			}
			finally {
				File.Delete(strFile);
			}
		}
	}
}
