using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.DiskUsage;
using FileAuthorityDesigner.Xlsx;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class DiskUsageTests
	{
		const int RECORD = 1024;
		const int SECTOR = 512;

		// One in-use MFT record as Scan reads it from the volume: the header with its update
		// sequence (0x0101 at 48 and at the end of each sector), a Win32 $FILE_NAME and, for a
		// file, a non-resident unnamed $DATA with its real and allocated size.
		static void PutRecord(byte[] mft, int frn, long parent, string strName, bool IsDir, long size, long alloc)
		{
			int o = frn * RECORD;
			Encoding.ASCII.GetBytes("FILE").CopyTo(mft, o);
			BitConverter.GetBytes((ushort)48).CopyTo(mft, o + 4);
			BitConverter.GetBytes((ushort)3).CopyTo(mft, o + 6);
			BitConverter.GetBytes((ushort)56).CopyTo(mft, o + 20);
			BitConverter.GetBytes((ushort)(IsDir ? 3 : 1)).CopyTo(mft, o + 22);
			mft[o + 48] = mft[o + 49] = mft[o + SECTOR - 2] = mft[o + SECTOR - 1] = mft[o + RECORD - 2] = mft[o + RECORD - 1] = 1;
			int a = o + 56;
			int nLen = (24 + 66 + strName.Length * 2 + 7) & ~7;
			BitConverter.GetBytes(0x30).CopyTo(mft, a);
			BitConverter.GetBytes(nLen).CopyTo(mft, a + 4);
			BitConverter.GetBytes((ushort)24).CopyTo(mft, a + 20);
			BitConverter.GetBytes(parent).CopyTo(mft, a + 24);
			mft[a + 24 + 64] = (byte)strName.Length;
			mft[a + 24 + 65] = 1;
			Encoding.Unicode.GetBytes(strName).CopyTo(mft, a + 24 + 66);
			a += nLen;
			if (!IsDir) {
				BitConverter.GetBytes(0x80).CopyTo(mft, a);
				BitConverter.GetBytes(72).CopyTo(mft, a + 4);
				mft[a + 8] = 1;
				BitConverter.GetBytes((ushort)64).CopyTo(mft, a + 32);
				BitConverter.GetBytes(alloc).CopyTo(mft, a + 40);
				BitConverter.GetBytes(size).CopyTo(mft, a + 48);
				a += 72;
			}
			BitConverter.GetBytes(-1).CopyTo(mft, a);
			BitConverter.GetBytes(a + 8 - o).CopyTo(mft, o + 24);
		}

		// Scan's own steps after reading the $MFT off the volume: each record through the
		// scanner's Builder, then Build.
		static MftScanner.Result Scan(byte[] mft, int nSector = SECTOR)
		{
			Type builder = typeof(MftScanner).GetNestedType("Builder", BindingFlags.NonPublic);
			object b = Activator.CreateInstance(builder, mft.Length / RECORD);
			for (int frn = 0; frn < mft.Length / RECORD; frn++)
				builder.GetMethod("Parse").Invoke(b, new object[] { mft, frn * RECORD, nSector, (long)frn });
			MftScanner.Result r = (MftScanner.Result)builder.GetMethod("Build").Invoke(b, new object[] { "X" });
			r.ScannedAt = new DateTime(2024, 4, 1, 9, 0, 0);
			return r;
		}

		[Fact]
		public void FolderSizesIncludeWhatIsBelowAndGoToTheSheet()
		{
			SavedList.Init();
			byte[] mft = new byte[24 * RECORD];
			PutRecord(mft, 5, 5, ".", true, 0, 0);
			PutRecord(mft, 16, 5, "Data", true, 0, 0);
			PutRecord(mft, 17, 16, "Sub", true, 0, 0);
			PutRecord(mft, 18, 16, "a.bin", false, 100, 4096);
			PutRecord(mft, 19, 17, "b.bin", false, 3000, 8192);
			PutRecord(mft, 20, 5, "c.bin", false, 50, 4096);
			PutRecord(mft, 21, 5, "Old", true, 0, 0);
			// Parse patches the records in place, so the second scan gets its own copy.
			byte[] mftCopy = (byte[])mft.Clone();
			MftScanner.Result r = Scan(mft);

			// X:\ 3150 in 3 files and 3 folders, X:\Data 3100 (12288 of 16384 on disk), X:\Data\Sub 3000.
			Assert.Equal(new long[] { 3150, 3100, 3000 }, new[] { r.Total[5], r.Total[16], r.Total[17] });
			Assert.Equal(new long[] { 3, 3, 2, 1 }, new[] { r.Files[5], r.Dirs[5], r.Files[16], r.Dirs[16] });
			Assert.Equal("75.0", DiskUsageReport.PercentText(r, 16, CultureInfo.InvariantCulture));
			// On a disk with 4096-byte sectors the update sequence still guards every 512 bytes.
			Assert.Equal(r.Total, Scan(mftCopy, 4096).Total);

			string strFile = Path.Combine(Path.GetTempPath(), "fad-diskusage-" + Guid.NewGuid().ToString("N") + ".xlsx");
			try {
				OutputWorkbookFile.Write(DiskUsageReport.MakeWorkbook(r), strFile);
				// The folders in tree order from row 4, the bigger first: path, size, files, folders,
				// depth, on disk.
				XSheet sheet = XlsxReader.Read(strFile).Sheets[0];
				Assert.Equal(new[] { @"X:\", @"X:\Data", @"X:\Data\Sub", @"X:\Old" }, new[] { 4, 5, 6, 7 }.Select(n => sheet.GetValue(n, 0)));
				Assert.Equal(new long[] { 3000, 1, 0, 2, 8192 }, new[] { 1, 2, 3, 4, 5 }.Select(c => Convert.ToInt64(sheet.GetValue(6, c))));

				DateTime? scannedAt;
				Dictionary<string, long> previous = DiskUsageReport.ReadPrevious(strFile, out scannedAt);
				Assert.Equal(new Dictionary<string, long> { { @"x:\", 3150 }, { @"x:\data", 3100 }, { @"x:\data\sub", 3000 }, { @"x:\old", 0 } }, previous);
				Assert.Equal(r.ScannedAt, scannedAt);
			}
			finally {
				File.Delete(strFile);
			}
		}
	}
}
