/*
 * Plain holders for what the command line can set. GuiSettingCommand carries the output options
 * with their defaults, and OutputAuthorityCommand adds the output file, its format and the history
 * folders on top of one GuiSettingCommand. CommandLineAnalyzer fills a new pair and overwrites
 * only the properties whose options appear, so every other property keeps its constructor value.
 */
using FileAuthorityDesigner;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.StartCommand
{
    // コマンドラインで指定する出力設定。既定値は GUI メインフォームの初期値に合わせる
    public class GuiSettingCommand
    {
        /// <summary>
        /// There is no default, so this stays null unless /dir is given.
        /// </summary>
        public string TargetDirectoryPath { get; set; }                     // [/dir 対象フォルダーのパス]

        public bool CheckBoxOutputFile { get; set; }                        // [/list]
        public bool CheckBoxOutputTree { get; set; }                        // [/tree]
        public bool CheckBoxOutputTimeStamp { get; set; }                   // [/stamp]
        public bool CheckBoxOutputSize { get; set; }                        // [/size]
        public bool CheckBoxOutputAutholity { get; set; }                   // [/auth]
        public bool CheckBoxOutputAutholitySort { get; set; }               // [/sort]
        public bool CheckBoxOutputUserMatrix { get; set; }                  // [/user]
        public bool CheckBoxOutputReverseLookup { get; set; }               // [/reverse]
        public bool CheckBoxOutputReverseLookupInherited { get; set; }      // [/reverseinherited]
        public bool CheckBoxOutputOmitInherited { get; set; }               // [/omitinherited]

        /// <summary>
        /// Parsed from /keeplevel by GetDecimal; 2 when the option is not given.
        /// </summary>
        public decimal NumericUpDownOutputKeepLevel { get; set; }           // [/keeplevel]
        public bool CheckBoxOutputShareFolder { get; set; }                 // [/share]
        public bool CheckBoxOutputPassword { get; set; }                    // [/password]
        public bool CheckBoxOutputExplorerOrder { get; set; }               // [/explorerorder]
        public bool CheckBoxOutputHidden { get; set; }                      // [/hidden]
        public bool CheckBoxOutputExplorerSheet { get; set; }               // [/explorersheet]
        public bool CheckBoxOutputExplorerNames { get; set; }               // [/explorernames]
        /// <summary>
        /// Parsed from /level; 9999 when the option is not given.
        /// </summary>
        public decimal NumericUpDownOutputTreeLevel { get; set; }           // [/level]

        public GuiSettingCommand()
        {
            // 以下の値は、現時点で GUIメインフォームで設定している値である。
            // GUIメインフォームが変更になったら修正すること。

            CheckBoxOutputFile = true;
            CheckBoxOutputTree = true;
            CheckBoxOutputTimeStamp = true;
            CheckBoxOutputSize = true;
            CheckBoxOutputAutholity = true;
            CheckBoxOutputAutholitySort = true;
            CheckBoxOutputUserMatrix = true;
            // The reverse lookup, inherited reverse lookup and omit-inherited options are off by
            // default and take effect only when set to true on the command line.
            CheckBoxOutputReverseLookup = false;
            CheckBoxOutputReverseLookupInherited = false;
            CheckBoxOutputOmitInherited = false;

            NumericUpDownOutputKeepLevel = 2;
            CheckBoxOutputShareFolder = true;
            // /password, /explorersheet and /explorernames are likewise off unless set to true.
            CheckBoxOutputPassword = false;
            CheckBoxOutputExplorerOrder = true;
            CheckBoxOutputHidden = true;
            CheckBoxOutputExplorerSheet = false;
            CheckBoxOutputExplorerNames = false;
            NumericUpDownOutputTreeLevel = 9999;
        }

    }

    public class OutputAuthorityCommand
    {
        public string OutputFilePath { get; set; }                          // [/file 出力ファイル]
        public FileFormat OutputFileFormat { get; set; }                    // [/format 出力ファイルの形式]
        public GuiSettingCommand Gui { get; set; }                          // 各種出力設定
        public string HistoryFolder { get; set; }                           // [/history 履歴フォルダー]
        /// <summary>
        /// No option in CommandLineAnalyzer sets these two directly.
        /// </summary>
        public string HistoryPrevious { get; set; }
        public string HistoryCurrent { get; set; }

        public OutputAuthorityCommand()
        {
            // xlsx output is used when /format is not given.
            OutputFileFormat = FileFormat.OpenXMLWorkbook;
            // CommandLineAnalyzer replaces this instance with the GuiSettingCommand that its
            // options fill.
            Gui = new GuiSettingCommand();
        }
    }

}
