/*
 * Gives names to message ids as compile-time int constants of the partial class FADDefine, in two
 * groups each sorted by ascending id: the ten-digit names first, then the seven-digit names of the
 * effective-access window; a name is only a key, and the text shown is whatever is set under its
 * id.
 */
namespace FileAuthorityDesigner
{
    /// <summary>
    /// The named message ids: each constant equals the id in its name, and Init_Dic (FADDefine.cs)
    /// sets the text under it. Two names can stand for one id (10164, 10165).
    /// </summary>
    internal partial class FADDefine
    {
        /// <summary>
        /// Because these are const, each use is replaced by its number at compile time, so
        /// renumbering a constant changes the message shown at every use, while two constants with
        /// one value are interchangeable everywhere.
        /// </summary>
        public const int MESSAGE_0000000041_Menu_Batch_Execute = 41;
        public const int MESSAGE_0000000043_Menu_Batch_Clear = 43;
        public const int MESSAGE_0000000044_Menu_Batch_OpenXML = 44;
        public const int MESSAGE_0000000045_Menu_Batch_SaveXML = 45;
        public const int MESSAGE_0000000046_Menu_Batch_Apply = 46;
        /// <summary>
        /// The LDAP password feature uses 59 and 60 for its menu, and 1301 to 1305 for its dialog
        /// title, connection test with its OK and NG results, and description.
        /// </summary>
        public const int MESSAGE_0000000059_Menu_LDAP_Password = 59;
        public const int MESSAGE_0000000060_Menu_LDAP_Password_Register = 60;
        public const int MESSAGE_0000000402_CANCEL = 402;
        public const int MESSAGE_0000000440_CLOSE = 440;
        public const int MESSAGE_0000001007_Error_CannotADSearch = 1007;
        public const int MESSAGE_0000001009_OK = 1009;
        public const int MESSAGE_0000001055_UserList = 1055;
        public const int MESSAGE_0000001301_LDAPPassword_Title = 1301;
        public const int MESSAGE_0000001302_LDAPPassword_TestConnect = 1302;
        public const int MESSAGE_0000001303_LDAPPassword_TestConnect_OK = 1303;
        public const int MESSAGE_0000001304_LDAPPassword_TestConnect_NG = 1304;
        public const int MESSAGE_0000001305_LDAPPassword_Description = 1305;
        public const int MESSAGE_0000010090_ReverseLookup = 10090;
        public const int MESSAGE_0000010098_PATH_COLUMN_FULL_PATH = 10098;
        public const int MESSAGE_0000010099_PATH_COLUMN_TYPE = 10099;
        public const int MESSAGE_0000010100_PATH_COLUMN_PERMISSION = 10100;
        public const int MESSAGE_0000010101_PERMISSION_COLUMN_GRANT = 10101;
        public const int MESSAGE_0000010102_PERMISSION_COLUMN_DENY = 10102;
        public const int MESSAGE_0000010104_FOLDER_TYPE_FOLDER = 10104;
        public const int MESSAGE_0000010105_FOLDER_TYPE_FILE = 10105;
        public const int MESSAGE_0000010110_ReverseLookupInherited = 10110;
        /// <summary>
        /// The ORPHAN_SID names are spread over ids from 10132 to 10756, so sorting by id
        /// interleaves them with other screens; search for the ORPHAN_SID word, not a number range,
        /// to find them all.
        /// </summary>
        public const int MESSAGE_0000010132_ORPHAN_SID_AREA_ACL = 10132;
        public const int MESSAGE_0000010133_ORPHAN_SID_AREA_OWNER = 10133;
        public const int MESSAGE_0000010142_ORPHAN_SID_TARGET_COLUMN = 10142;
        /// <summary>
        /// 10159 is also MESSAGE_0010159_BROWSE in the second group, so this report-browse button
        /// and that constant read the same text.
        /// </summary>
        public const int MESSAGE_0000010159_BUTTON_REPORT_BROWSE = 10159;
        public const int MESSAGE_0000010160_BUTTON_REPORT = 10160;
        /// <summary>
        /// These two and MESSAGE_0010164_NORMAL_INPUT_CSV all hold 10164; being equal constants, no
        /// two of them can label cases of one switch, and editing the text under 10164 changes all
        /// three uses at once.
        /// </summary>
        public const int MESSAGE_0000010164_DIALOG_FILTER = 10164;
        public const int MESSAGE_0000010164_FILEDIALOG_CSV = 10164;
        /// <summary>
        /// 10165 has three names, these two and MESSAGE_0010165_CLOSE below, so a close button and
        /// a close label always read one text.
        /// </summary>
        public const int MESSAGE_0000010165_BUTTON_CLOSE = 10165;
        public const int MESSAGE_0000010165_LABEL_CLOSE = 10165;
        /// <summary>
        /// 10189 is also MESSAGE_0010189_EFFECTIVE_ACCESS_INPUT_CSV below, so this report-file
        /// label and the effective-access input label share one text.
        /// </summary>
        public const int MESSAGE_0000010189_BUTTON_CHECK_REPORT_FILE_LABEL = 10189;
        public const int MESSAGE_0000010206_ORPHAN_SID_COLUMN_STATUS = 10206;
        public const int MESSAGE_0000010207_ORPHAN_SID_COLUMN_RESULT = 10207;
        public const int MESSAGE_0000010208_ORPHAN_SID_NONE = 10208;
        public const int MESSAGE_0000010216_ORPHAN_SID_WINDOW_TITLE = 10216;
        public const int MESSAGE_0000010223_ERROR_NO_NEWER_OUTPUT = 10223;
        public const int MESSAGE_0000010227_ORPHAN_SID_INTRO = 10227;
        public const int MESSAGE_0000010228_BUTTON_ORPHAN_SID_CHECK = 10228;
        public const int MESSAGE_0000010229_BUTTON_ORPHAN_SID_REMOVE = 10229;
        public const int MESSAGE_0000010230_BUTTON_ORPHAN_SID_REPORT = 10230;
        public const int MESSAGE_0000010231_BUTTON_ORPHAN_SID_REPORT_REMOVED = 10231;
        public const int MESSAGE_0000010232_ORPHAN_SID_REMOVABLE_ONLY = 10232;
        public const int MESSAGE_0000010233_ORPHAN_SID_SUMMARY = 10233;
        public const int MESSAGE_0000010234_ORPHAN_SID_REMOVE_COLUMN = 10234;
        public const int MESSAGE_0000010240_ORPHAN_SID_CHECKING = 10240;
        public const int MESSAGE_0000010242_ORPHAN_SID_REPORT_SAVED = 10242;
        public const int MESSAGE_0000010244_ORPHAN_SID_RULES_REMOVED = 10244;
        public const int MESSAGE_0000010358_LABEL_Mobile = 10358;
        public const int MESSAGE_0000010381_LABEL_SAVETOFILE = 10381;
        public const int MESSAGE_0000010394_STATUS_HistoryExported = 10394;
        public const int MESSAGE_0000010555_GRIDLABEL_HistoryList = 10555;
        public const int MESSAGE_0000010556_CHANGEHIST_DESCRIPTION_Dialog_ChangeHistory = 10556;
        public const int MESSAGE_0000010557_LABEL_FILTER = 10557;
        public const int MESSAGE_0000010558_LABEL_PERIOD = 10558;
        public const int MESSAGE_0000010561_LABEL_FAILUREONLY = 10561;
        public const int MESSAGE_0000010562_LABEL_RELOAD = 10562;
        public const int MESSAGE_0000010567_LABEL_EntryDetail = 10567;
        public const int MESSAGE_0000010728_BUTTON_ROLLBACK = 10728;
        public const int MESSAGE_0000010731_ORPHAN_SID_COLSING = 10731;
        public const int MESSAGE_0000010756_ORPHAN_SID_REMOVE_CONFIRM = 10756;
        public const int MESSAGE_0000010776_OP_ExeRun = 10776;
        public const int MESSAGE_0000010777_OP_ForceExit = 10777;
        public const int MESSAGE_0000010782_OP_BackupRestore = 10782;
        public const int MESSAGE_0000010784_OP_MobileRun = 10784;
        public const int MESSAGE_0000010788_CAPTION_Information = 10788;
        public const int MESSAGE_0000010930_STATUS_ChangeHistoryLoad = 10930;
        public const int MESSAGE_0000010955_CANCEL_TOOLTIP = 10955;
        public const int MESSAGE_0000010956_CAPTION_UnsavedChanges = 10956;
        public const int MESSAGE_0000010957_LABEL_ApplySetting = 10957;
        public const int MESSAGE_0000010958_LABEL_DiscardChanges = 10958;
        public const int MESSAGE_0000010959_MSG_LeaveUnsavedDefault = 10959;
        public const int MESSAGE_0000010960_MSG_LeaveUnsavedBody = 10960;
        public const int MESSAGE_0000011000_FMT_ChangeHistoryEmpty = 11000;
        public const int MESSAGE_0000011119_CAPTION_Dialog_ChangeHistory = 11119;
        /// <summary>
        /// The first group is sorted by id and 11182 and 11184 are its highest, so a new ten-digit
        /// name goes in at its id's place, which may be here.
        /// </summary>
        public const int MESSAGE_0000011182_Error_UnresolvedSid = 11182;
        public const int MESSAGE_0000011184_Error_StaleCredential = 11184;

        // The effective-access window names its ids with seven digits.
        public const int MESSAGE_0010158_CREATE = 10158;
        public const int MESSAGE_0010159_BROWSE = 10159;
        public const int MESSAGE_0010164_NORMAL_INPUT_CSV = 10164;
        public const int MESSAGE_0010165_CLOSE = 10165;
        public const int MESSAGE_0010175_EFFECTIVE_ACCESS_BUILDER_TITLE = 10175;
        public const int MESSAGE_0010184_EFFECTIVE_ACCESS_EXPLANATION = 10184;
        public const int MESSAGE_0010188_EFFECTIVE_ACCESS_ACCOUNT = 10188;
        public const int MESSAGE_0010189_EFFECTIVE_ACCESS_INPUT_CSV = 10189;
        public const int MESSAGE_0010190_EFFECTIVE_ACCESS_INHERITED = 10190;
        public const int MESSAGE_0010191_EFFECTIVE_ACCESS_DONE = 10191;
        public const int MESSAGE_0010192_EFFECTIVE_ACCESS_NEED_FILES = 10192;
        public const int MESSAGE_0010196_EFFECTIVE_ACCESS_REPORT = 10196;
        public const int MESSAGE_0010306_ELAPSED = 10306;
        public const int MESSAGE_0010748_SCAN_START = 10748;
        public const int MESSAGE_0010749_EFFECTIVE_ACCESS_BUILD_MASK = 10749;
        public const int MESSAGE_0010750_EFFECTIVE_ACCESS_EVALUATE = 10750;
        public const int MESSAGE_0010751_EFFECTIVE_ACCESS_WRITE = 10751;
        /// <summary>
        /// 10752 to 10754 follow the four consecutive step ids 10748 to 10751 directly: cancelled,
        /// cancel requested, and the confirmation on closing after a cancel.
        /// </summary>
        public const int MESSAGE_0010752_CANCELLED = 10752;
        public const int MESSAGE_0010753_CANCEL_REQUESTED = 10753;
        public const int MESSAGE_0010754_CLOSE_AFTER_CANCEL_CONFIRM = 10754;
        /// <summary>
        /// The last seven-digit name holds 10955, the same id as MESSAGE_0000010955_CANCEL_TOOLTIP,
        /// so both tooltips show one text.
        /// </summary>
        public const int MESSAGE_0010955_BUTTON_TOOLTIP = 10955;
    }
}
