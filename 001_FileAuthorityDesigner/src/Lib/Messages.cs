/*
 * Keeps a two-language string table keyed by numeric message id, plus a matching table of string
 * arrays, both as static state shared by the whole process. Init must run once before any lookup.
 * It creates a Japanese and an English dictionary in each table, fills the strings through
 * SetMessage and picks the active language from the OS culture. After that, Message and
 * MessageArray read from the dictionary of whichever language m_LCID holds, and
 * SetCurrentCultureLCID or the LCID setter can change that language at any time.
 */
using System;
using System.Collections.Generic;   // For List<T>

namespace FileAuthorityDesigner.Lib
{
    /// <summary>
    /// メッセージ
    /// </summary>
    internal static class Messages
    {
        #region 言語
        /// <summary>
        /// The values are Windows locale ids, so a culture's LCID can be cast straight to this
        /// type; these two members are the only keys Init puts into the tables.
        /// </summary>
        public enum ENUM_LCID
        {
            /// <summary>日本語</summary>
            JAPANESE = 1041,
            /// <summary>英語(米国)</summary>
            ENGLISH = 1033
        }
        /// <summary>
        /// Uses the same numbers as ENUM_LCID, so SetCurrentCultureLCID can cast a non-DEFAULT
        /// value across; DEFAULT (0) has no table of its own and means the OS culture decides.
        /// </summary>
        public enum ENUM_LCIDAPP
        {
            /// <summary>OSに従う</summary>
            DEFAULT = 0,
            /// <summary>日本語</summary>
            JAPANESE = 1041,
            /// <summary>英語(米国)</summary>
            ENGLISH = 1033
        }
        #endregion

        #region プロパティとメソッド

        /// <summary>
        /// The setter does not check the value, so any value other than the two keys Init creates
        /// makes Message and MessageArray throw KeyNotFoundException.
        /// </summary>
        public static ENUM_LCID LCID
        {
            get
            {
                return m_LCID;
            }
            set
            {
                m_LCID = value;
            }

        }

        public static bool IsInitialized
        {
            get
            {
                if (s_strings == null) {
                    return false;
                } else {
                    return true;
                }

            }
        }

        internal static System.Collections.Generic.Dictionary<Messages.ENUM_LCID, System.Collections.Generic.Dictionary<int, string>> StringTable
        {
            get { return s_strings; }
        }
        internal static System.Collections.Generic.Dictionary<Messages.ENUM_LCID, System.Collections.Generic.Dictionary<int, string[]>> ArrayTable
        {
            get { return s_arrays; }
        }

        public static void Init()
        {
            // A second call throws instead of rebuilding, so the tables are built only once per
            // process.
            if (s_strings != null) {
                //== Error ==
                throw (new Exception("Error; CaD_MessageManager.Create() ; It has already been created. Do not call also twice or more."));
            }

            // Both language dictionaries must exist before Init_ScreenParts runs, because
            // SetMessage indexes them directly and throws KeyNotFoundException for a missing
            // language.
            s_strings = new Dictionary<ENUM_LCID, Dictionary<int, string>>();
            s_arrays = new Dictionary<ENUM_LCID, Dictionary<int, string[]>>();
            s_strings.Add(ENUM_LCID.JAPANESE, new Dictionary<int, String>());
            s_arrays.Add(ENUM_LCID.JAPANESE, new Dictionary<int, string[]>());
            s_strings.Add(ENUM_LCID.ENGLISH, new Dictionary<int, String>());
            s_arrays.Add(ENUM_LCID.ENGLISH, new Dictionary<int, string[]>());

            Init_ScreenParts();

            // Runs last, so the language is chosen only after the strings are loaded.
            SetCurrentCultureLCID(ENUM_LCIDAPP.DEFAULT);

        }

        /// <summary>
        /// OSの言語が日本語のときは日本語、それ以外の場合は英語に対応させます。
        /// </summary>
        public static void SetCurrentCultureLCID(ENUM_LCIDAPP lcidApp)
        {
            if (lcidApp == ENUM_LCIDAPP.DEFAULT) {
                // Any culture other than Japanese falls back to English: for example en-GB (2057)
                // is cast to an undefined ENUM_LCID value and then replaced by ENGLISH.
                LCID = (ENUM_LCID)System.Globalization.CultureInfo.CurrentCulture.LCID;
                if (LCID != ENUM_LCID.JAPANESE) {
                    LCID = ENUM_LCID.ENGLISH;
                }
            } else {
                LCID = (ENUM_LCID)lcidApp;
            }
        }
        /// <summary>
        /// Uses the indexer, so calling it again with an existing id overwrites both texts instead
        /// of throwing.
        /// </summary>
        public static void SetMessage(int nMessageID, String strEng, String StrJPN)
        {
            s_strings[ENUM_LCID.ENGLISH][nMessageID] = strEng;
            s_strings[ENUM_LCID.JAPANESE][nMessageID] = StrJPN;
        }

        public static void SetMessage_AddPrifixID(int nMessageID, String strEng, String StrJPN)
        {
            // Puts the id and "; " in front of both texts, e.g. id 2041 stores "2041; Can not get
            // an information." as the English text.
            SetMessage(nMessageID, nMessageID + "; " + strEng, nMessageID + "; " + StrJPN);
        }


        /// <summary>
        /// Unlike SetMessage, this uses Add, so an id that is already present throws
        /// ArgumentException; the English entry is added first, so if the Japanese add fails the
        /// English entry stays in the table.
        /// </summary>
        public static void SetMessages(int nMessageID, String[] strEng, String[] StrJPN)
        {
            s_arrays[ENUM_LCID.ENGLISH].Add(nMessageID, strEng);
            s_arrays[ENUM_LCID.JAPANESE].Add(nMessageID, StrJPN);
        }
        /// <summary>
        /// Throws NullReferenceException before Init and KeyNotFoundException for an id that was
        /// never set; it never falls back to the other language.
        /// </summary>
        public static String Message(int nMessageID)
        {
            return s_strings[m_LCID][nMessageID];
        }
        public static String[] MessageArray(int nMessageID)
        {
            return s_arrays[m_LCID][nMessageID];
        }

        #endregion

        #region 画面部品の（メッセージ文字列を）、セットします。

        #region InitProc
        private static void Init_ScreenParts()
        {
            SetMessage(2011, "The Workbook does not exist", "ワークブックが存在しません。");
            SetMessage(2012, "Microsoft Excel Workbook (*.xlsx)|*.xlsx", "Excel ブック(*.xlsx)|*.xlsx");
            SetMessage(2013, "Save As", "名前をつけて保存");
            SetMessage(2014, "[", "[");
            SetMessage(2015, "]", "]");
            SetMessage(2016, " has saved.", "に保存しました。");

            SetMessage(2017, "Please execute after closing a workbook. ", "ワークブックを閉じてから実行して下さい。");
            SetMessage(2018, "Two or more workbooks cannot be displayed. ", "2つ以上のワークブックは表示できません。");
            SetMessage(2019, "Do you display a 'workbook'? ", "「ワークブック」を表示しますか？");
            SetMessage(2020, "Cautions : If you push on a [Yes] button, it will output a [user.config] file to the following folders.",
                                                          "注意：「はい(Y)」ボタンを押すと、以下のフォルダーに「user.config」ﾌｧｲﾙが出力されます。");
            SetMessage(2021, "Do you display BelvoNex's site?", "gartelixのホームページを表示しますか？");

            SetMessage(2030, "Version Information", "バージョン情報");
            SetMessage(2031, "Product", "製品名");
            SetMessage(2032, "Version", "バージョン");
            SetMessage(2033, "Company", "会社名");

            SetMessage(2040, "User Account", "ユーザーアカウント情報表示");
            SetMessage(2041, "Can not get an information.", "データを取得できませんでした。");
            SetMessage(2042, "It will drill down, if a member and an affiliation group are double-clicked.", "メンバー、所属グループをダブルクリックをするとドリルダウンします。");
            SetMessage(2043, "Can not view this member.", "このメンバーを表示できません。");
            SetMessage(2044, "(Specification: Since giving all the user indication takes time.)", "（仕様:全ユーザー表示するのに時間がかかるため。）");
            SetMessage(2045, "WellKnown has no member and belonging group.", "WellKnownには、メンバー、所属グループはありません。");
            SetMessage(2046, "Type", "タイプ");
            SetMessage(2047, "Member", "メンバー");
            SetMessage(2048, "Details", "詳細");
            SetMessage(2049, "Belonging group", "所属するグループ");
            SetMessage(2050, "History", "履歴");
            SetMessage(2051, "Message", "メッセージ");
            SetMessage(2052, "Domain or Local", "ドメイン or ローカル");
            SetMessage(2053, "Account Name(BuiltIn)", "アカウント名(BuiltIn修正)");
            SetMessage(2054, "Domain or Local", "ドメイン or ローカル");
            SetMessage(2055, "Domain", "ドメイン");
            SetMessage(2056, "Local", "ローカル");
        }
        #endregion
        #endregion

        #region プライベート変数

        private static System.Collections.Generic.Dictionary<ENUM_LCID, System.Collections.Generic.Dictionary<int, string>> s_strings = null;
        private static System.Collections.Generic.Dictionary<ENUM_LCID, System.Collections.Generic.Dictionary<int, string[]>> s_arrays = null;
        /// <summary>
        /// Stays English until Init or a setter runs.
        /// </summary>
        private static ENUM_LCID m_LCID = ENUM_LCID.ENGLISH;

        #endregion
    }
}
