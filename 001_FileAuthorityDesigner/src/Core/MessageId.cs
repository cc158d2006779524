namespace FileAuthorityDesigner.Core
{
    /// <summary>
    /// Explorer の形の表示で使うメッセージの番号（FADDefine.Init_Dic の番号）
    /// </summary>
    internal enum MessageId
    {
        DENY = 312,
        /// <summary>
        /// The list of applies-to texts (SetMessages), 0 "This folder only" to 7 "This object only".
        /// </summary>
        APPLY_ADDRESSES = 1088,
        COL_FULL_CONTROL = 10254,
        COL_MODIFY = 10255,
        COL_READ_AND_EXECUTE = 10256,
        COL_LIST_FOLDER = 10257,
        COL_READ = 10258,
        COL_WRITE = 10259,
        COL_SPECIAL = 10260,
        /// <summary>
        /// "Keep as is: {0}", {0} being the rights symbols.
        /// </summary>
        SPECIAL_PERMISSION = 10608,
        APPLY_FILE_ONLY = 10962,
        APPLY_NOPI = 10967,
        LEGEND_SHEET = 11160,
        EXPLORER_SHEET = 11170,
        NOTE_CELL_FORMAT = 11203,
    }
}
