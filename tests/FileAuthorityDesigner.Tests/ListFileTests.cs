/*
 * Round-trips the program's file formats. A workbook built in memory is written with XlsxWriter
 * and read back with XlsxReader. A tab-separated list is loaded through AuthorityOutput.Load into
 * header values, display names and merged entries. JSON is built with JsonText's chained calls and
 * compared to one exact string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	// The files every job reads and writes: xlsx workbooks, tab-separated lists, JSON.
	public class ListFileTests
	{
		[Fact]
		public void XlsxValuesReadBackAsWritten()
		{
			string strFile = Path.Combine(Path.GetTempPath(), "fad-xlsx-" + Guid.NewGuid().ToString("N") + ".xlsx");
			XWorkbook workbook = XWorkbook.New();
			XSheet sheet = workbook.Sheets[0];
			sheet.Name = "One";
			sheet.Cells[0, 0].Value = "a";
			sheet.Cells[0, 1].Value = "A";
			// The bell control character is not kept, so the assert below expects plain "bell".
			sheet.Cells[0, 2].Value = "bell\u0007";
			sheet.Cells[1, 0].Value = -12.0;
			sheet.Cells[1, 1].Value = 0.1;
			sheet.Cells[1, 2].Value = true;
			// The date reads back as its serial day number 36526.5, where .5 is noon; only the
			// cell's date style marks it as a date.
			sheet.Cells[2, 0].Value = new DateTime(2000, 1, 1, 12, 0, 0);
			// The formula is given with its leading "=" and reads back without it.
			sheet.Cells[2, 1].Value = new XFormula("=A1&B1");
			// Column index 27 is zero-based, so it lands past Z in a two-letter column on the
			// second sheet.
			workbook.AddSheet("Two").Cells[3, 27].Value = "far";
			try {
				XlsxWriter.Write(workbook, strFile);
				XWorkbook read = XlsxReader.Read(strFile);

				Assert.Equal(new[] { "One", "Two" }, read.Sheets.Select(s => s.Name));
				XSheet one = read.Sheets[0];
				Assert.Equal(new object[] { "a", "A", "bell", -12.0, 0.1, true, 36526.5 },
					new[] { one.GetValue(0, 0), one.GetValue(0, 1), one.GetValue(0, 2), one.GetValue(1, 0), one.GetValue(1, 1), one.GetValue(1, 2), one.GetValue(2, 0) });
				Assert.True(read.Styles.IsDateFormat(one.GetRow(2).GetStyle(0)));
				Assert.Equal("A1&B1", Assert.IsType<XFormula>(one.GetValue(2, 1)).Text);
				Assert.Equal("far", read.Sheets[1].GetValue(3, 27));
			}
			finally {
				File.Delete(strFile);
			}
		}

		// A list saved as text: quoted cells may hold tabs, line breaks and quotes; a path met again
		// only adds its note; the account header is "key;display name".
		[Fact]
		public void TabSeparatedListLoadsLikeTheSheet()
		{
			SavedList.Init();
			string strFile = Path.Combine(Path.GetTempPath(), "fad-tsv-" + Guid.NewGuid().ToString("N") + ".TXT");
			// row builds one line of nWidth tab-separated cells from index/value pairs; any cell
			// left unset stays empty.
			Func<int, string[], string> row = (nWidth, cells) => {
				var line = Enumerable.Repeat("", nWidth).ToArray();
				for (int i = 0; i + 1 < cells.Length; i += 2) line[int.Parse(cells[i])] = cells[i + 1];
				return string.Join("\t", line) + "\r\n";
			};
			// Header values go in columns 53 and 54 and the account keys in 57 and 58. Entry rows
			// use 41 for the path, 42 for the level, 43 for the folder mark, 55 for the note, 56
			// for inheritance and 57 onward for rights.
			string strText = "\r\n" + row(59, new[] { "54", "2025/01/02 03:04:05" }) + "\r\n"
				+ row(59, new[] { "53", "omitted" }) + row(59, new[] { "54", "Incomplete:Stopped" }) + "\r\n\r\n"
				+ row(59, new[] { "57", "S-1-5-32-545;Users", "58", @"CORP\jdoe" })
				+ row(59, new[] { "41", @"C:\Data ", "42", "1", "43", "F", "55", "\"two\tparts\r\nand \"\"quoted\"\"\"", "57", "M+1" })
				+ row(59, new[] { "41", @"C:\Data\Loose", "55", "no level" })
				+ row(59, new[] { "41", @"c:\data", "42", "1", "55", "again", "57", "R+1", "58", "F+1" })
				+ row(59, new[] { "41", @"C:\Data\a.txt", "42", "2", "56", "NInf", "58", "[R+1]" });
			File.WriteAllText(strFile, strText, new UTF8Encoding(true));
			try {
				AuthorityOutput list = AuthorityOutput.Load(strFile);

				Assert.Equal("2025/01/02 03:04:05", list.OutputDate);
				Assert.True(list.IsOmitInherited);
				Assert.Equal("Incomplete:Stopped", list.IncompleteMark);
				Assert.Equal("Users", list.DisplayNames["S-1-5-32-545"]);
				// An account header without ";" gets an empty display name.
				Assert.Equal("", list.DisplayNames[@"CORP\jdoe"]);
				Assert.Equal(new[] { @"C:\Data", @"C:\Data\a.txt" }, list.Entries.Select(e => e.FullPath));
				AuthorityOutput.Entry root = list.ByPath[@"C:\DATA"];
				Assert.True(root.IsDirectory);
				Assert.Equal("two\tparts\r\nand \"quoted\" again", root.Information);
				Assert.Equal("M+1", root.Authorities["S-1-5-32-545"]);
				Assert.False(root.Authorities.ContainsKey(@"CORP\jdoe"));
				AuthorityOutput.Entry file = list.Entries[1];
				Assert.False(file.IsDirectory);
				Assert.Equal("NInf", file.InheritanceFlg);
				// Account keys are matched ignoring case.
				Assert.Equal("[R+1]", file.Authorities[@"corp\JDOE"]);
			}
			finally {
				File.Delete(strFile);
			}
		}

		[Fact]
		public void JsonTextEscapesAndSeparates()
		{
			var json = new JsonText();
			json.BeginObject()
				.Property("s", "\"\\/\n\r\t\b\f\u0001<>&\u2028é")
				.Property("n", -12L)
				.Property("b", false)
				.Name("o").BeginObject().EndObject()
				.StringArray("a", new[] { "x", null })
				.Name("e").BeginArray().BeginArray().EndArray().Value(1L).EndArray()
				.EndObject();
			Assert.Equal("{\"s\":\"\\\"\\\\/\\n\\r\\t\\b\\f\\u0001\\u003c\\u003e\\u0026\\u2028é\",\"n\":-12,\"b\":false,\"o\":{},\"a\":[\"x\",null],\"e\":[[],1]}", json.ToString());
		}
	}
}
