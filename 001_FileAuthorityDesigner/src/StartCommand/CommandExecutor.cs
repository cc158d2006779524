/*
 * Decides at startup whether the program runs a command or opens the GUI. Execute parses the
 * arguments and lets the host run the resulting command. Init_CommandMode and Term_CommandMode
 * bracket console output: the first attaches to the parent console and opens stdout, and the
 * second flushes it before detaching.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Management; // ReferenceAssembly: Management
using Microsoft.Win32;

using FileAuthorityDesigner;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.StartCommand
{
    internal static class CommandExecutor
    {
        public static StreamWriter stdout;
        public static Stream stream;

        internal static bool Execute(string[] args, ICommandHost form)
        {
            try
            {
                object command = CommandLineAnalyzer.Anayze(args);

                if (command == null)
                    return false; // GUI Mode

                // This is null when the parsed command is a GuiSettingCommand.
                LastOutputCommand = command as OutputAuthorityCommand;

                UIMode.IsCUI = true;

                // UIMode.IsCUI is set before the host runs so that the host sees command mode; if
                // the host declines the command, the flag is reset and the GUI starts.
                if (form.ExecuteCommand(command))
                    return true; // CUI Mode

                UIMode.IsCUI = false;
            }
            catch (Exception e)
            {
                // A parse error, such as an unknown option, is printed and the GUI opens instead.
                Console.WriteLine(e.Message);
                return false;
            }
            return false; //  GUI Mode
        }
      
        internal static OutputAuthorityCommand LastOutputCommand
        { get; private set; }

        public static void Init_CommandMode()
        {
            // uint.MaxValue is the Win32 AttachConsole value that selects the parent process's
            // console.
            NativeMethods.AttachConsole(uint.MaxValue);
            stream = Console.OpenStandardOutput();
            stdout = new StreamWriter(stream);
        }
        public static void Term_CommandMode()
        {
            // Must follow Init_CommandMode, which creates stdout.
            stdout.Flush();
            NativeMethods.FreeConsole();
        }
    }
}
