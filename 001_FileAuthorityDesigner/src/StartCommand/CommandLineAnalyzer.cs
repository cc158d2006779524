/*
 * Turns the command-line arguments into a GuiSettingCommand, an OutputAuthorityCommand, or null
 * for a normal GUI start. Anayze registers one anonymous method per option name. Each method
 * writes into the guiSetting or outputAuthority captured from Anayze and returns how many
 * arguments it consumed: 1 for /GuiSetting and 2 for the options that take a value. The main loop
 * steps through the arguments by those counts, then the output path is checked and the chosen
 * command is returned. The Get helpers read and convert the value after an option, and they throw
 * NotSupportedException with a 1-based argument position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.StartCommand
{
    public static class CommandLineAnalyzer
    {
        /// <summary>
        /// Non means that neither /GuiSetting nor /dir appeared, and Anayze then returns null.
        /// </summary>
        private enum CommandType
        {
            Non,GuiSetting,OutputAuthority
        }

        /// <summary>
        /// Receives the index of the option itself and returns the step to the next option.
        /// </summary>
        private delegate int OptionAnalyzer(int index);

        public static object Anayze(string[] args)
        {
            GuiSettingCommand guiSetting = new GuiSettingCommand();
            OutputAuthorityCommand outputAuthority = new OutputAuthorityCommand();
            // The GuiSettingCommand that the options fill becomes the Gui of the output command,
            // replacing the one its constructor made.
            outputAuthority.Gui = guiSetting;
            // Set by /GuiSetting or /dir; whichever of the two comes last decides the result.
            CommandType type = CommandType.Non;

            Dictionary<string, OptionAnalyzer> analyzers = new Dictionary<string, OptionAnalyzer>();

            AddAnalyzer(analyzers, "/GuiSetting", delegate(int i) 
            {
                type = CommandType.GuiSetting;
                return 1;
            });            

            AddAnalyzer(analyzers, "/dir", delegate(int i)
            {
                type = CommandType.OutputAuthority;
                // Only /dir switches to output mode. The other options just set values, so without
                // /dir or /GuiSetting they are still parsed and checked, but the GUI opens.
                guiSetting.TargetDirectoryPath = GetText(args, i + 1);
                return 2;
            });
           
            AddAnalyzer(analyzers, "/list", delegate(int i)
            {
                guiSetting.CheckBoxOutputFile = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/tree", delegate(int i)
            {
                guiSetting.CheckBoxOutputTree = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/stamp", delegate(int i)
            {
                guiSetting.CheckBoxOutputTimeStamp = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/size", delegate(int i)
            {
                guiSetting.CheckBoxOutputSize = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/auth", delegate(int i)
            {
                guiSetting.CheckBoxOutputAutholity = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/share", delegate(int i)
            {
                guiSetting.CheckBoxOutputShareFolder = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/sort", delegate(int i)
            {
                guiSetting.CheckBoxOutputAutholitySort = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/user", delegate(int i)
            {
                guiSetting.CheckBoxOutputUserMatrix = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/reverse", delegate(int i)
            {
                guiSetting.CheckBoxOutputReverseLookup = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/reverseinherited", delegate(int i)
            {
                guiSetting.CheckBoxOutputReverseLookupInherited = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/omitinherited", delegate(int i)
            {
                guiSetting.CheckBoxOutputOmitInherited = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/password", delegate(int i)
            {
                guiSetting.CheckBoxOutputPassword = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/explorerorder", delegate(int i)
            {
                guiSetting.CheckBoxOutputExplorerOrder = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/hidden", delegate(int i)
            {
                guiSetting.CheckBoxOutputHidden = GetBool(args, i + 1);
                return 2;
            });
            
            AddAnalyzer(analyzers, "/explorernames", delegate(int i)
            {
                guiSetting.CheckBoxOutputExplorerNames = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/explorersheet", delegate(int i)
            {
                guiSetting.CheckBoxOutputExplorerSheet = GetBool(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/keeplevel", delegate(int i)
            {
                guiSetting.NumericUpDownOutputKeepLevel = GetDecimal(args, i + 1);
                return 2;
            });
    
            AddAnalyzer(analyzers, "/level", delegate(int i)
            {
                guiSetting.NumericUpDownOutputTreeLevel = GetDecimal(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/file", delegate(int i)
            {
                outputAuthority.OutputFilePath = GetText(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/format", delegate(int i)
            {
                outputAuthority.OutputFileFormat = GetFileFormat(args, i + 1);
                return 2;
            });

            AddAnalyzer(analyzers, "/history", delegate(int i)
            {
                outputAuthority.HistoryFolder = GetText(args, i + 1);
                return 2;
            });

            int nIndex = 0;
            while (nIndex < args.Length)
            {
                // Options are trimmed and lowercased, and AddAnalyzer lowercases the registered
                // names too, so /DIR and /dir match; values keep their case.
                string strOption = args[nIndex].Trim();
                OptionAnalyzer analyzer;
                // An unknown option throws with the option text. This includes /progress, so that
                // pair must already be removed from args, as CommandProgress.TakeOption does.
                if (!analyzers.TryGetValue(strOption.ToLower(), out analyzer))
                    throw new NotSupportedException(FileAuthorityDesigner.Lib.Messages.Message(1142) + strOption);
                // The value slot is taken without checking, so /dir /list uses /list as the
                // directory.
                nIndex += analyzer.Invoke(nIndex);
            }

            // 出力先にファイル名が含まれない指定はエラーにする
            if (!(outputAuthority.OutputFilePath ==  null || outputAuthority.OutputFilePath == ""))
            {
                // For a local path, one that ends in a separator, such as C:\out\, has an empty
                // file name and is rejected.
                if (outputAuthority.OutputFilePath.StartsWith("\\\\"))
                {
                    // UNC paths need a backslash after the server name and must not end in one:
                    // \\srv and \\srv\share\ are rejected, while \\srv\share\out.xlsx passes.
                    if ((outputAuthority.OutputFilePath.IndexOf("\\", 2) < 0) || outputAuthority.OutputFilePath.Substring(outputAuthority.OutputFilePath.Length - 1) == "\\")
                        throw new NotSupportedException(Messages.Message(10317) + outputAuthority.OutputFilePath);
                }
                else
                    if (System.IO.Path.GetFileName(outputAuthority.OutputFilePath) == "")
                        throw new NotSupportedException(Messages.Message(10317) + outputAuthority.OutputFilePath);
            }

            switch (type)
            {
                case CommandType.GuiSetting:
                    return guiSetting;

                case CommandType.OutputAuthority:
                    // Adjust receives the command only in output mode, after all options are read
                    // and the path is checked.
                    OutputAuthorityCommandAdjuster.Adjust(outputAuthority);
                    return outputAuthority;
            }

            return null; // GUI Mode
        }


        private static FileFormat GetFileFormat(string[] args, int index)
        {
            // Matches xlsx, txt or tsv in any case; anything else throws with the value's 1-based
            // position.
            switch (GetText(args, index).ToLower())
            {
                case "xlsx":
                    return FileFormat.OpenXMLWorkbook;
                case "txt":
                    return FileFormat.UnicodeText;
                case "tsv":
                    return FileFormat.TabSeparated;
            }

            // index + 1 turns the 0-based value index into the argument number shown to the user:
            // for /dir D /format csv the value csv is at index 3, so the message ends in 4.
            throw new NotSupportedException(Messages.Message(1138) + (index + 1).ToString());
        }

        private static decimal GetDecimal(string[] args, int index)
        {
            decimal value;
            // Parsed with the invariant culture and NumberStyles.Number, so a period is the
            // decimal point and a comma a group separator on any system locale.
            if (!decimal.TryParse(GetText(args, index), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new NotSupportedException(Messages.Message(1139) + (index + 1).ToString());
            return value;
        }

        private static bool GetBool(string[] args,int index)
        {
            bool value;
            // bool.TryParse accepts only true or false, in any case and with surrounding spaces;
            // 1, 0, yes and no throw.
            if (!bool.TryParse(GetText(args, index), out value))
                throw new NotSupportedException(Messages.Message(1140) + (index + 1).ToString());
            return value;
        }

        private static string GetText(string[] args, int index)
        {
            // A missing value after the last option throws; for example, /dir on its own fails for
            // index 1 and reports 2.
            if (args.Length <= index)
                throw new NotSupportedException(Messages.Message(1141) + (index + 1).ToString());
            return args[index];
        }

        private static void AddAnalyzer(Dictionary<string, OptionAnalyzer> dic, string option, OptionAnalyzer analyzer)
        {
            // Dictionary.Add throws on a repeated name, so each option can be registered only
            // once.
            dic.Add(option.ToLower() , analyzer);
        }
    }
}
