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

        /// <summary>The tools: switch and description.</summary>
        private static readonly (string Switch, string Description)[] s_tools =
        {
            ("/dir", "Permission list of a folder: folder, then options such as /list /tree /auth /user /level n /file /format /history /json; /json - gives the JSON as the answer."),
            ("/batch", "Apply a change list: the batch file (.tsv .txt .xml)."),
            ("/diff", "Audit report of the changes between two saved lists: previous, current, then /file /diffinherited /json; /json - gives the JSON as the answer."),
            ("/access", "Effective access of an account in a saved list: account, list, then /file /accessinherited /json; /json - gives the JSON as the answer."),
            ("/orphan", "Deleted accounts (orphan SIDs) in a saved list: list, then /file /remove /json; /json - gives the JSON as the answer."),
            ("/unused", "Unused or disabled accounts in a saved list: list, then /disabled /days /ou /accounts /file /remove /json; /json - gives the JSON as the answer."),
            ("/filehash", "Changed files by hash: folder, then /previous /quick /file."),
            ("/risk", "Risky permissions in a saved list: list, then /file /all /json; /json - gives the JSON as the answer."),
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
                .WithTools(s_tools.Select(t => Tool(t.Switch, t.Description)));
            await builder.Build().RunAsync();
        }

        private static McpServerTool Tool(string strSwitch, string strDescription)
        {
            return McpServerTool.Create(
                ([Description("The arguments after the switch, as on the FADCmd command line.")] string[] args, CancellationToken token) =>
                    CallAsync(strSwitch, args, token),
                new McpServerToolCreateOptions { Name = strSwitch.Substring(1), Description = strDescription });
        }

        private static async Task<CallToolResult> CallAsync(string strSwitch, string[] args, CancellationToken token)
        {
            // The command line is the call's, as FADCmd would pass it: a /file or /json that names a
            // file writes that file.
            var command = new List<string> { strSwitch };
            command.AddRange(args ?? new string[0]);
            string[] commandArgs = command.ToArray();

            // Only "/json -" changes: it would write to standard output, the protocol's channel, so
            // the JSON goes to a temporary file and comes back as the answer's text.
            string strTempJson = null;
            for (int i = 1; i + 1 < commandArgs.Length; i++)
            {
                if (commandArgs[i].ToLower() == "/json" && commandArgs[i + 1] == "-")
                {
                    if (strTempJson == null)
                        strTempJson = Path.Combine(Path.GetTempPath(), "FAD_mcp_" + Guid.NewGuid().ToString("N") + ".json");
                    commandArgs[i + 1] = strTempJson;
                }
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

            string strText = captured.ToString();
            if (strTempJson != null && File.Exists(strTempJson))
            {
                strText = File.ReadAllText(strTempJson).TrimEnd() + Environment.NewLine;
                File.Delete(strTempJson);
            }
            // Every answer ends with the exit code, the JSON ones too.
            strText += "Exit code: " + iRC.ToString();
            return new CallToolResult
            {
                Content = new List<ContentBlock> { new TextContentBlock { Text = strText } },
                IsError = iRC == 1 || iRC == 2,
            };
        }
    }
}
