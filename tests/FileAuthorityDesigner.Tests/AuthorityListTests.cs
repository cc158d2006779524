using System;
using System.IO;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// Runs alone, since the commands write to Console.Out, which the tests take over.
	[CollectionDefinition("Console", DisableParallelization = true)]
	public class ConsoleCollection { }

	[Collection("Console")]
	public class AuthorityListTests
	{
		// Under Mono a folder that does exist is refused the same way: the command line gives the
		// target the Windows long-path prefix (\\?\), which makes /tmp/... a relative name there.
		[Fact]
		public void DirOverAMissingFolderFailsWithoutAList()
		{
			SavedList.Init();
			string strMissing = Path.Combine(Path.GetTempPath(), "fad-missing-" + Guid.NewGuid().ToString("N"));
			string strList = strMissing + ".tsv";
			TextWriter output = Console.Out;
			var captured = new StringWriter();
			Console.SetOut(captured);
			int nResult;
			try {
				nResult = CommandRunner.ExecuteOutputAuthority(new[] { "/dir", strMissing, "/file", strList, "/format", "tsv" }, false, "3.5");
			} finally {
				Console.SetOut(output);
			}

			Assert.Equal(1, nResult);
			Assert.Contains(Messages.Message(1137), captured.ToString());    // the target folder is not valid
			Assert.Contains(Messages.Message(1144), captured.ToString());    // task failed
			Assert.False(File.Exists(strList));
		}
	}
}
