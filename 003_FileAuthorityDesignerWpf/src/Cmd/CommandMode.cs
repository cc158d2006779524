using System;
using System.Globalization;
using System.IO;
using System.Text;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.StartCommand;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Wpf.Views;

namespace FileAuthorityDesigner.Wpf.Cmd
{
    // コマンドとしての起動（FileAuthorityDesigner.exe /dir ...、FADCmd.exe から）。画面は出さない。
    internal static class CommandMode
    {
        /// <summary>
        /// FADCmd sets this to its console code page. Its standard output and error are pipes then.
        /// </summary>
        private const string CONSOLE_CP_VARIABLE = "FADCMD_CONSOLE_CP";

        /// <summary>
        /// The command switches, taken from args[0]; /dir may also stand later (CommandLineAnalyzer).
        /// </summary>
        private static readonly string[] Switches = { "/dir", "/batch", "/diff", "/access", "/orphan", "/unused", "/filehash", "/risk" };

        private static bool s_bAttached;

        public static bool IsCommand(string[] args)
        {
            if (args == null || args.Length == 0)
                return false;
            return Array.IndexOf(Switches, args[0].Trim().ToLower()) >= 0
                || Array.Exists(args, a => a.Trim().ToLower() == "/dir");
        }

        public static void AttachParentConsoleIfNeeded()
        {
            string strCodePage = Environment.GetEnvironmentVariable(CONSOLE_CP_VARIABLE);
            if (strCodePage == null)
            {
                // Started from a console: the program has no console of its own and writes to its parent's.
                CommandExecutor.Init_CommandMode();
                s_bAttached = true;
                return;
            }
            // Under FADCmd the text goes through pipes, encoded for FADCmd's console.
            int nCodePage;
            int.TryParse(strCodePage, NumberStyles.Integer, CultureInfo.InvariantCulture, out nCodePage);
            Encoding encoding = Encodings.ConsoleOutput(nCodePage, CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), encoding) { AutoFlush = true });
        }

        /// <summary>
        /// Runs the command of args and returns its exit code (1 when the start-up fails).
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                App.LoadConfig();
                return Execute(args);
            }
            catch (Exception ex)
            {
                try { FADLog.Error("CommandMode.Run", ex); } catch (Exception) { }
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            finally
            {
                if (s_bAttached)
                    CommandExecutor.Term_CommandMode();
            }
        }

        /// <summary>
        /// One command line (its switch first) through CommandRunner, after the start-up; the exit code.
        /// </summary>
        internal static int Execute(string[] args)
        {
            // Every parser rejects /progress, so it is taken out first.
            args = CommandProgress.TakeOption(args);
            switch (args[0].Trim().ToLower())
            {
                case "/batch":
                    // Batch apply writes ACLs, so the Free edition is refused here as in the window.
                    if (!LicensedOperations.Check(LicensedOperation.BatchApply, Licence.IsLicensed, Console.Write))
                        return 2;
                    return CommandRunner.ExecuteBatch(args);
                case "/diff": return CommandRunner.ExecuteAuditDiff(args);
                case "/access": return CommandRunner.ExecuteEffectiveAccess(args);
                case "/orphan": return CommandRunner.ExecuteOrphanSid(args, Licence.IsEnterprise);
                case "/unused": return CommandRunner.ExecuteUnusedAccount(args, Licence.IsEnterprise);
                case "/filehash": return CommandRunner.ExecuteFileHash(args);
                case "/risk": return CommandRunner.ExecuteRiskCheck(args);
                // /dir, wherever it stands.
                default: return CommandRunner.ExecuteOutputAuthority(args, Licence.IsLicensed(), ListWindow.ProductVersion());
            }
        }
    }
}
