/*
 * Tests the launcher in two ways. Copy must relay a stream byte for byte without splitting a UTF-8
 * character across writes. Main, when no program is found to start, must say so on standard error
 * and return 2. Two MemoryStream subclasses stand in for the pipes: one limits each read, and the
 * other records each write separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using FileAuthorityDesigner.CmdLauncher;
using Xunit;

namespace FileAuthorityDesigner.Tests
{
	public class LauncherTests
	{
		// Hands out its bytes a few at a time, so that a read ends inside a character.
		sealed class ChunkedStream : MemoryStream
		{
			readonly int m_nChunk;
			public ChunkedStream(byte[] data, int nChunk) : base(data) { m_nChunk = nChunk; }
			/// <summary>
			/// Every read is capped at m_nChunk bytes, so with 4 the three-byte katakana characters
			/// straddle read boundaries.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, m_nChunk));
		}

		sealed class RecordingStream : MemoryStream
		{
			public readonly List<byte[]> Writes = new List<byte[]>();
			public override void Write(byte[] buffer, int offset, int count)
			{
				byte[] part = new byte[count];
				Buffer.BlockCopy(buffer, offset, part, 0, count);
				Writes.Add(part);
				base.Write(buffer, offset, count);
			}
		}

		[Fact]
		public void CopyRelaysBytesAndHoldsBackSplitUtf8()
		{
			byte[] data = Encoding.UTF8.GetBytes("アクセス権 ok");
			var to = new RecordingStream();
			Program.Copy(new ChunkedStream(data, 4), to, true);

			Assert.Equal(data, to.ToArray());
			var strict = new UTF8Encoding(false, true);
			foreach (byte[] part in to.Writes) {
				strict.GetString(part);    // throws on a split sequence
			}
		}

		[Fact]
		public void MainWithoutTargetReturns2()
		{
			// Main is private and static, hence the reflection lookup with NonPublic.
			MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			TextWriter error = Console.Error;
			var captured = new StringWriter();
			// Standard error is swapped for a StringWriter and put back in finally, so later tests
			// keep the real stream.
			Console.SetError(captured);
			try {
				Assert.Equal(2, main.Invoke(null, new object[] { new[] { "/dir", "C:\\" } }));
			} finally {
				Console.SetError(error);
			}
			Assert.Contains("FileAuthorityDesigner.exe was not found", captured.ToString());
		}
	}
}
