/*
 * Checks how arguments are parsed and refused. CommandLineAnalyzer.Anayze throws
 * NotSupportedException with a Messages text followed by the bad option or its position, returns a
 * GuiSettingCommand for /GuiSetting, and returns null when no command is given.
 * CommandProgress.TakeOption removes /progress pairs and stores their value. The account and diff
 * commands end with exit code 2 on a bad option and write no output file.
 */
using System;
using System.IO;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.StartCommand;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	[Collection("Console")]
	public class CommandLineTests
	{
		public CommandLineTests()
		{
			SavedList.Init();
		}

		// Each bad option names itself or its 1-based place in the message.
		[Theory]
		[InlineData(new[] { "/dir", "D", "/bogus", "1" }, 1142, "/bogus")]
		[InlineData(new[] { "/dir", "D", "/list", "yes" }, 1140, "4")]
		[InlineData(new[] { "/dir", "D", "/level", "two" }, 1139, "4")]
		[InlineData(new[] { "/dir", "D", "/format", "csv" }, 1138, "4")]
		[InlineData(new[] { "/dir", "D", "/file" }, 1141, "4")]
		[InlineData(new[] { "/dir", "D", "/file", @"\\srv" }, 10317, @"\\srv")]
		[InlineData(new[] { "/dir", "D", "/history", "h", "/file", "a.xlsx" }, 10528, "")]
		public void BadOptionIsRefused(string[] args, int nMessage, string strPlace)
		{
			// Places count from 1 over the whole array, so the value after an option at index 2 is
			// place 4. /history combined with /file appends nothing.
			var ex = Assert.Throws<NotSupportedException>(() => CommandLineAnalyzer.Anayze(args));
			Assert.Equal(Messages.Message(nMessage) + strPlace, ex.Message);
		}

		[Fact]
		public void OptionsMatchInAnyCaseAndTheLastOneWins()
		{
			// Option names match in any case. /list appears twice and the later TRUE wins, and
			// /level 2.5 is kept as a decimal.
			var gui = Assert.IsType<GuiSettingCommand>(CommandLineAnalyzer.Anayze(new[] { "/LIST", "false", "/GuiSetting", "/level", "2.5", "/list", "TRUE" }));
			Assert.True(gui.CheckBoxOutputFile);
			Assert.Equal(2.5m, gui.NumericUpDownOutputTreeLevel);
			Assert.Null(CommandLineAnalyzer.Anayze(new[] { "/list", "true" }));    // no command: the GUI starts
		}

		[Fact]
		public void ProgressOptionIsTakenOutWhereverItStands()
		{
			// Setting is static, so it is saved here and restored in finally for the tests that
			// follow.
			bool? setting = CommandProgress.Setting;
			try {
				// Both /progress pairs are removed wherever they stand, and the later False is the
				// value left in Setting.
				Assert.Equal(new[] { "/dir", "D", "/x" }, CommandProgress.TakeOption(new[] { "/dir", "D", "/progress", "true", "/x", "/PROGRESS", "False" }));
				Assert.False(CommandProgress.Setting);
				CommandProgress.Setting = null;
				string[] kept = { "/progress", "false", "/progress", "maybe" };    // args[0] and a value that is no bool stay
				Assert.Equal(kept, CommandProgress.TakeOption(kept));
				Assert.Null(CommandProgress.Setting);
			}
			finally {
				CommandProgress.Setting = setting;
			}
		}

		// JSON only reports, so it refuses /remove true; a negative /days and an option before a
		// missing file are refused as options. All end with 2 and write nothing.
		[Theory]
		[InlineData("/sid", new[] { "/json", "out.json", "/remove", "true" }, "/json /remove true")]
		[InlineData("/account", new[] { "/accounts", "CORP\\a", "/json", "out.json", "/remove", "TRUE" }, "/json /remove true")]
		[InlineData("/account", new[] { "/days", "-1" }, "/days")]
		[InlineData("/diff", new[] { "/bogus", "x" }, "/bogus")]
		public void CommandOptionErrorEndsWith2(string strCommand, string[] options, string strTail)
		{
			string strFolder = Path.Combine(Path.GetTempPath(), "fad-options-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			string strList = Path.Combine(strFolder, "list.xlsx");
			SavedList.Save(strList, new[] { "S-1-5-21-1-2-3-1105;" }, new[] { @"C:\Data", "", "M+1" });
			var args = new System.Collections.Generic.List<string> { strCommand, strList };
			// The second /diff list does not exist. The test expects the /bogus error, not a file
			// error.
			if (strCommand == "/diff") args.Add(Path.Combine(strFolder, "missing.xlsx"));
			// Only the out.json value becomes a path in the temp folder, so the check after the
			// run looks where a file would have been written.
			foreach (string strOption in options) args.Add(strOption == "out.json" ? Path.Combine(strFolder, strOption) : strOption);
			try {
				string strText;
				int nResult = SavedList.Run(() => strCommand == "/sid" ? CommandRunner.ExecuteOrphanSid(args.ToArray(), () => true)
					: strCommand == "/account" ? CommandRunner.ExecuteUnusedAccount(args.ToArray(), () => true)
					: CommandRunner.ExecuteAuditDiff(args.ToArray()), out strText);

				Assert.Equal(2, nResult);
				// Message 1142 is followed by the rejected options, e.g. "/json /remove true" in
				// lower case even when TRUE was given.
				Assert.Contains(Messages.Message(1142) + strTail, strText);
				Assert.False(File.Exists(Path.Combine(strFolder, "out.json")));
			}
			finally {
				Directory.Delete(strFolder, true);
			}
		}
	}
}
