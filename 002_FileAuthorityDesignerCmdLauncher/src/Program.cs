/*
 * Starts the executable that sits next to this launcher, with the same arguments and working
 * directory, and tells it the console output code page through an environment variable. Its
 * redirected stdout and stderr are relayed to this console, one thread per stream. Main waits for
 * the child to exit and for both threads to finish, then returns the child's exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FileAuthorityDesigner.CmdLauncher
{
	static class Program
	{
		const string TargetExe = "FileAuthorityDesigner.exe";
		const string ConsoleCodePageVariable = "FADCMD_CONSOLE_CP";

		[DllImport("kernel32.dll")]
		static extern uint GetConsoleOutputCP();

		const int CP_UTF8 = 65001;

		static int Main(string[] args)
		{
			string directory = AppDomain.CurrentDomain.BaseDirectory;
			string target = Path.Combine(directory, TargetExe);
			if (!File.Exists(target)) {
				Console.Error.WriteLine("FADCmd: " + TargetExe + " was not found: " + directory);
				// Returns exit code 2 without starting any process.
				return 2;
			}

			var startInfo = new ProcessStartInfo(target, JoinArguments(args));
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			startInfo.WorkingDirectory = Environment.CurrentDirectory;
			startInfo.EnvironmentVariables[ConsoleCodePageVariable] = GetConsoleOutputCP().ToString(CultureInfo.InvariantCulture);

			using (Process process = Process.Start(startInfo)) {
				Stream stdout = Console.OpenStandardOutput();
				Stream stderr = Console.OpenStandardError();
				bool isUtf8 = GetConsoleOutputCP() == CP_UTF8;

				// Each stream is read on its own thread, so neither pipe is left unread while the
				// other blocks.
				var stdoutThread = new Thread(() => Copy(process.StandardOutput.BaseStream, stdout, isUtf8));
				var stderrThread = new Thread(() => Copy(process.StandardError.BaseStream, stderr, isUtf8));
				stdoutThread.Start();
				stderrThread.Start();
				process.WaitForExit();
				// These joins come after WaitForExit so the threads can drain output still left in
				// the pipes.
				stdoutThread.Join();
				stderrThread.Join();
				return process.ExitCode;
			}
		}

		internal static void Copy(Stream from, Stream to, bool Utf8)
		{
			byte[] buffer = new byte[4096];
			int nBytes = 0;
			try {
				int n;
				while ((n = from.Read(buffer, nBytes, buffer.Length - nBytes)) > 0) {
					int nAvailable = nBytes + n;
					int nComplete = Utf8 ? CompleteUtf8Length(buffer, nAvailable) : nAvailable;
					if (nComplete > 0) {
						to.Write(buffer, 0, nComplete);
						to.Flush();
					}
					// Bytes held back as an incomplete character move to the buffer start, and the
					// next Read appends after them.
					nBytes = nAvailable - nComplete;
					if (nBytes > 0) {
						Buffer.BlockCopy(buffer, nComplete, buffer, 0, nBytes);
					}
				}

				// At end of stream, held-back bytes are written as they are.
				if (nBytes > 0) {
					to.Write(buffer, 0, nBytes);
					to.Flush();
				}
			} catch (IOException) {
				// 親子プロセスのどちらかが先に終了した場合でも launcher の復帰を妨げない。
			}
		}

		internal static int CompleteUtf8Length(byte[] buffer, int nCount)
		{
			// Scans back at most four bytes, skipping continuation bytes, to find the last lead
			// byte. If the buffer ends with E3 81, i is at E3 and only 2 of 3 bytes are present,
			// so it returns i.
			for (int nOffset = 0, i = nCount - 1; i >= 0 && nOffset < 4; i--, nOffset++) {
				byte b = buffer[i];
				if ((b & 0xc0) == 0x80) continue;

				int nNeed =
					(b & 0xe0) == 0xc0 ? 2 :
					(b & 0xf0) == 0xe0 ? 3 :
					(b & 0xf8) == 0xf0 ? 4 : 1;
				return nCount - i >= nNeed ? nCount : i;
			}
			return nCount;
		}

		internal static string JoinArguments(string[] args)
		{
			var sb = new StringBuilder();
			foreach (string arg in args) {
				if (sb.Length > 0) sb.Append(' ');

				// Non-empty arguments with no space, tab or quote are passed unquoted.
				if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) {
					sb.Append(arg);
					continue;
				}

				sb.Append('"');
				int slashes = 0;
				foreach (char c in arg) {
					if (c == '\\') {
						slashes++;
					} else {
						if (c == '"') {
							sb.Append('\\', slashes * 2 + 1);
						} else {
							sb.Append('\\', slashes);
						}
						slashes = 0;
						sb.Append(c);
					}
				}
				// Trailing backslashes are doubled so they cannot escape the closing quote.
				sb.Append('\\', slashes * 2);
				sb.Append('"');
			}
			return sb.ToString();
		}
	}
}
