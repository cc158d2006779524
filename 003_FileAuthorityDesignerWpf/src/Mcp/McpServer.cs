using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.StartCommand;
using FileAuthorityDesigner.Wpf.Cmd;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace FileAuthorityDesigner.Wpf.Mcp
{
    // MCP サーバー（FileAuthorityDesigner.exe --mcp）。標準入出力で受け、ツールはコマンドモードの各コマンド。
    internal static class McpServer
    {
        private const string OPTION = "--mcp";

        /// <summary>
        /// The tools: switch, how many arguments stand before its options when it writes /json (-1: no
        /// JSON), and description.
        /// </summary>
        private static readonly (string Switch, int JsonAfter, string Description)[] s_tools =
        {
            ("/dir", 0, "Permission list of a folder: folder, then options such as /list /tree /auth /user /level n /file /format /history."),
            ("/batch", -1, "Apply a change list: the batch file (.tsv .txt .xml)."),
            ("/diff", 2, "Audit report of the changes between two saved lists: previous, current, then /file /diffinherited."),
            ("/access", 2, "Effective access of an account in a saved list: account, list, then /file /accessinherited."),
            ("/orphan", 1, "Deleted accounts (orphan SIDs) in a saved list: list, then /file /remove."),
            ("/unused", 1, "Unused or disabled accounts in a saved list: list, then /disabled /days /ou /accounts /file /remove."),
            ("/filehash", -1, "Changed files by hash: folder, then /previous /quick /file."),
            ("/risk", 1, "Risky permissions in a saved list: list, then /file /all."),
        };

        /// <summary>
        /// One command at a time: Console.Out and CommandRunner.HostToken are shared by the process.
        /// </summary>
        private static readonly SemaphoreSlim s_gate = new SemaphoreSlim(1, 1);

        public static bool IsMcp(string[] args)
        {
            return args != null && args.Length > 0 && args[0].Trim().ToLower() == OPTION;
        }

        /// <summary>
        /// Serves until standard input closes. args (those after --mcp) configure the host.
        /// </summary>
        public static async Task RunAsync(string[] args)
        {
            // Standard output carries only the protocol: stray console text goes to standard error.
            Console.SetOut(Console.Error);
            App.LoadConfig();

            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Services.AddMcpServer()
                .WithStdioServerTransport()
                .WithTools(s_tools.Select(t => Tool(t.Switch, t.JsonAfter, t.Description)));
            await builder.Build().RunAsync();
        }

        private static McpServerTool Tool(string strSwitch, int nJsonAfter, string strDescription)
        {
            return McpServerTool.Create(
                ([Description("The arguments after the switch, as on the FADCmd command line.")] string[] args, CancellationToken token) =>
                    CallAsync(strSwitch, nJsonAfter, args, token),
                new McpServerToolCreateOptions { Name = strSwitch.Substring(1), Description = strDescription });
        }

        private static async Task<CallToolResult> CallAsync(string strSwitch, int nJsonAfter, string[] args, CancellationToken token)
        {
            var command = new List<string> { strSwitch };
            command.AddRange(args ?? new string[0]);
            string[] commandArgs = command.ToArray();

            // The JSON goes to a file and comes back in the answer: "/json -" would write to the channel.
            string strTempJson = null;
            if (nJsonAfter >= 0)
            {
                string strJson = CommandRunner.TakeOption(ref commandArgs, "/json");
                int iRemove = Array.FindIndex(commandArgs, a => a.ToLower() == "/remove");
                // /json is refused with /remove true, and needs the arguments before the options.
                bool Remove = iRemove >= 0 && iRemove + 1 < commandArgs.Length && commandArgs[iRemove + 1].ToLower() == "true";
                if (strJson == "-" || (strJson == null && !Remove && commandArgs.Length > nJsonAfter))
                {
                    strTempJson = Path.Combine(Path.GetTempPath(), "FAD_mcp_" + Guid.NewGuid().ToString("N") + ".json");
                    strJson = strTempJson;
                }
                if (strJson != null)
                    commandArgs = commandArgs.Concat(new[] { "/json", strJson }).ToArray();
            }

            await s_gate.WaitAsync(token);
            try
            {
                return await Task.Run(() => Call(commandArgs, strTempJson, token));
            }
            finally
            {
                s_gate.Release();
            }
        }

        private static CallToolResult Call(string[] commandArgs, string strTempJson, CancellationToken token)
        {
            var captured = new StringWriter();
            TextWriter writer = TextWriter.Synchronized(captured);
            TextWriter outBefore = Console.Out;
            TextWriter errorBefore = Console.Error;
            int iRC;
            try
            {
                Console.SetOut(writer);
                Console.SetError(writer);
                CommandRunner.HostToken = token;
                // No progress lines in the answer unless the call gives /progress true.
                CommandProgress.Setting = false;
                iRC = CommandMode.Execute(commandArgs);
            }
            catch (Exception ex)
            {
                FADLog.Error("McpServer.Call", ex);
                writer.WriteLine(ExceptionText.Of(ex));
                iRC = 1;
            }
            finally
            {
                CommandRunner.HostToken = CancellationToken.None;
                Console.SetOut(outBefore);
                Console.SetError(errorBefore);
            }

            string strText = captured.ToString() + "Exit code: " + iRC.ToString();
            if (strTempJson != null && File.Exists(strTempJson))
            {
                strText = File.ReadAllText(strTempJson);
                File.Delete(strTempJson);
            }
            return new CallToolResult
            {
                Content = new List<ContentBlock> { new TextContentBlock { Text = strText } },
                IsError = iRC == 1 || iRC == 2,
            };
        }
    }
}
