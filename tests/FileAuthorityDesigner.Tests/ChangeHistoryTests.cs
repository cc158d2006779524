/*
 * Writes two events through FADEventLog into a program folder redirected to a temp folder, reads
 * them back with ChangeHistory.Load, and checks how each message is split into target, detail,
 * operation, machine and failure flag. The redirect sets APP_CONTEXT_BASE_DIRECTORY, the
 * AppContext value behind BaseDirectory. The finally block clears that value and deletes the
 * folder, so later tests see the real program folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileAuthorityDesigner.History;
using FileAuthorityDesigner.Lib;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// Moves the program's folder (AppContext.BaseDirectory) to a folder of its own, so it runs alone.
	[CollectionDefinition("ProgramFolder", DisableParallelization = true)]
	public class ProgramFolderCollection { }

	[Collection("ProgramFolder")]
	public class ChangeHistoryTests
	{
		[Fact]
		public void EventsWrittenByFADEventLogAreReadBack()
		{
			SavedList.Init();
			string strFolder = Path.Combine(Path.GetTempPath(), "fad-history-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", strFolder + Path.DirectorySeparatorChar);
			try {
				FADEventLog.FADEventLog_init();
				// Event 110 must read back as a success and 111 as a failure. The message's second
				// line becomes Detail. A UNC target's server becomes Machine, while a local path
				// gives this PC's name.
				FADEventLog.WriteEventLog(110, Messages.Message(1203) + @"C:\Data\Sales" + "\r\nAccount : CORP\\jdoe", @"C:\Data\Sales");
				FADEventLog.WriteEventLog(111, Messages.Message(1203) + @"\\fs01\share\HR" + "\r\nAccess is denied.", @"\\fs01\share\HR");

				int nFiles;
				List<ChangeHistory.Entry> entries = ChangeHistory.Load(out nFiles);

				// Both events are written to a single file in the redirected folder.
				Assert.Equal(1, nFiles);
				Assert.Equal(2, entries.Count);
				ChangeHistory.Entry ok = entries.Single(e => e.EventId == 110);
				Assert.Equal(@"C:\Data\Sales", ok.Target);
				Assert.Equal(@"Account : CORP\jdoe", ok.Detail);
				Assert.Equal(Messages.Message(1163), ok.Operation);
				Assert.Equal(Environment.MachineName, ok.Machine);
				Assert.False(ok.IsFailure);
				ChangeHistory.Entry failed = entries.Single(e => e.EventId == 111);
				Assert.Equal(@"\\fs01\share\HR", failed.Target);
				Assert.Equal("Access is denied.", failed.Detail);
				Assert.Equal("fs01", failed.Machine);
				Assert.True(failed.IsFailure);
			}
			finally {
				AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
				Directory.Delete(strFolder, true);
			}
		}
	}
}
