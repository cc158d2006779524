/*
 * Fills a two-language message table. Init_Dic makes one call per text, and each call gives
 * Messages an integer id, the English text and then the Japanese text. The ids are numeric
 * literals or MESSAGE_ constants, they are not in ascending order, and the numbering has gaps.
 * Most entries go through SetMessage. Three long error texts go through SetMessage_AddPrifixID,
 * and two lists of choices go through SetMessages with two parallel string arrays. Many texts are
 * partial phrases or contain {0}-style placeholders.
 */
using System;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{
    internal partial class FADDefine
    {
        /// <summary>
        /// The method has no branches, loops or locals, so every statement runs on each call, in
        /// the order written. It receives no language setting and passes both texts every time, so
        /// calling it does not depend on which language is active. A second call would pass the
        /// same ids and texts again; what that does depends on the Messages methods, not on this
        /// one.
        /// </summary>
        public static void Init_Dic()
        {
            // Ids 10 to 31 are captions of tabs and menu items. In every call in this method the
            // English text is the second argument and the Japanese text the third, and the array
            // and prefixed variants further down follow the same order. A new entry has to keep
            // that order, because nothing here checks which language a string is in.
            Messages.SetMessage(10, "List", "一覧");
            Messages.SetMessage(11, "Authority", "権限");
            // The letter after '&' is the same in both languages, for example F in 'File(&F)' and
            // 'ファイル(&F)'. The letter need not be the first one of the English word, as 'End(&X)'
            // shows. A new menu caption should carry the same letter in its Japanese text.
            Messages.SetMessage(12, "File(&F)", "ファイル(&F)");
            Messages.SetMessage(13, "End(&X)", "終了(&X)");
            Messages.SetMessage(14, "View(&V)", "表示(&V)");
            Messages.SetMessage(15, "Refresh(&R)", "最新の情報に更新(&R)");
            Messages.SetMessage(16, "License(&L)", "ライセンス(&L)");
            Messages.SetMessage(17, "Register Licence Key (&R)", "ライセンスキー登録(&R)");
            Messages.SetMessage(18, "Network(&N)", "ネットワーク(&N)");
            Messages.SetMessage(19, "Connect(&C)", "接続(&C)");
            Messages.SetMessage(20, "Disconnect(&D)", "切断(&D)");
            Messages.SetMessage(21, "UserList(&U)", "ユーザー一覧(&U)");
            Messages.SetMessage(22, "Open user list(&O)", "ユーザー一覧を開く(&O)");
            Messages.SetMessage(23, "Help(&H)", "ヘルプ(&H)");
            Messages.SetMessage(24, "About FAD(&A)", "バージョン情報(&A)");
            Messages.SetMessage(25, "Read Me(Txt)(&R)", "Read Me（テキスト）(&R)");
            Messages.SetMessage(26, "Operations Manual(&M)", "操作マニュアル(&M)");
            Messages.SetMessage(27, "Software License Terms and Conditions(&L)", "ライセンス規約(&L)");
            Messages.SetMessage(28, "Tool(&T)", "ツール(&T)");
            // Ids 29 to 31 are the language menu. The names of the languages are themselves
            // translated, so the same item reads 'Japanese(&J)' in English and '日本語(&J)' in
            // Japanese, and both keep the letter J.
            Messages.SetMessage(29, "Language(&L)", "言語(&L)");
            Messages.SetMessage(30, "Japanese(&J)", "日本語(&J)");
            Messages.SetMessage(31, "English(&E)", "英語(&E)");
            // Line breaks belong to each text separately. The English question uses \r\n to put
            // its second sentence on a new line, while the Japanese text is one line with no
            // break. An edit to one language does not have to copy its line breaks into the other.
            Messages.SetMessage(32, "It is under processing now.\r\nWould you like to end processing compulsorily?", "処理中ですが強制的に処理を終了しますか？");
            Messages.SetMessage(33, "Do you open the Operations Manual (web) in your browser?", "操作マニュアル（Web 版）をブラウザーで表示しますか？");
            Messages.SetMessage(34, "Do you display BelvoNex's site to display the 'Software License Terms and Conditions'? ", "「ライセンス規約」の表示のために\r\ngartelixのホームページを表示しますか？");
            Messages.SetMessage(35, "Default(&D)", "デフォルト(&D)");
            Messages.SetMessage(36, "Address", "アドレス");
            Messages.SetMessage(37, "How to Purchase", "購入方法");
            Messages.SetMessage(38, "How to Buy , please see here", "購入方法はこちらを参照ください");
            Messages.SetMessage(39, "", "");
            // Id 40 holds a web address, one per language, instead of prose. Its value must stay a
            // complete address, because any wording or punctuation added around it becomes part of
            // the address.
            Messages.SetMessage(40, "https://www.vendor.example/fad/en/pricing.html", "https://www.vendor.example/fad/pricing.html");
            // From here on, some ids are given by MESSAGE_ constants instead of numeric literals,
            // and their values are not written in this method. Before placing a literal id near
            // such an entry, check the constant's value so that one id is not passed twice with
            // different texts.
            Messages.SetMessage(MESSAGE_0000000041_Menu_Batch_Execute, "Batch(&B)", "バッチ処理(&B)");
            Messages.SetMessage(MESSAGE_0000000043_Menu_Batch_Clear, "Setting data clear(&C)", "設定データクリア(&C)");
            Messages.SetMessage(MESSAGE_0000000044_Menu_Batch_OpenXML, "Open setting file(&O)", "設定ファイルを開く(&O)");
            Messages.SetMessage(MESSAGE_0000000045_Menu_Batch_SaveXML, "Save setting file(&S)", "設定ファイルを保存(&S)");
            Messages.SetMessage(MESSAGE_0000000046_Menu_Batch_Apply, "Apply(&A)", "反映(&A)");
            // The dashes and spaces around the mode name in id 47 are part of the stored text in
            // both languages. Id 11112 further down has a longer form framed the same way.
            Messages.SetMessage(47, "- Batch mode -", "- バッチモード -");
            // Id 48 uses the file dialog filter layout of description|pattern pairs: one pair for
            // *.xml and one for *.*. Only the descriptions are translated, and the patterns after
            // each '|' are identical in both texts. Both texts must keep exactly three '|'
            // separators, or the descriptions and patterns no longer pair up.
            Messages.SetMessage(48, "XML files(*.xml)|*.xml|All files(*.*)|*.*", "XMLファイル(*.xml)|*.xml|すべてのファイル(*.*)|*.*");
            // Ids 49 and 50 are the two mode names. Ids 47 and 11112 hold longer forms of the
            // batch mode name, so renaming the mode means editing several entries.
            Messages.SetMessage(49, "Normal Mode", "通常モード");
            Messages.SetMessage(50, "Batch Mode", "バッチモード");
            Messages.SetMessage(51, "Remove Licence Key (&R)", "ライセンス解除(&R)");
            // Both languages split this warning with \r\n at the same point, between the statement
            // that edits exist and the question about exiting.
            Messages.SetMessage(52, "There are edits made in batch mode.\r\nAnything not saved will be lost if you exit. Exit anyway?", "バッチモードで編集した内容があります。\r\n保存していない内容は、終了すると失われます。終了しますか？");
            Messages.SetMessage(53, "There are not any editing data for a batch.", "保存するバッチ用の編集中データはありません。");
            // Ids 54 to 58 are option labels. Id 10780 repeats the English of id 57 with a
            // different Japanese verb, and id 10782 matches id 58 in both languages. So two ids
            // are not interchangeable just because their English texts agree.
            Messages.SetMessage(54, "Coloring of inheritance", "継承状態を色分けする");
            Messages.SetMessage(55, "Prefetch of folder", "フォルダー先読み");
            Messages.SetMessage(56, "Owner Setting and Display", "所有権設定・表示");
            Messages.SetMessage(57, "Also write the change history to the Windows event log", "変更の履歴を Windows のイベントログにも書く");
            Messages.SetMessage(58, "Keep the change history in a file", "変更の履歴をファイルに残す");
            // Ids 59 and 60 come from constants and concern connecting to other domains. The texts
            // of id 60 also appear under MESSAGE_0000001301_LDAPPassword_Title further down, as a
            // separate entry.
            Messages.SetMessage(MESSAGE_0000000059_Menu_LDAP_Password, "Other domains(&O)", "ほかのドメイン(&O)");
            Messages.SetMessage(MESSAGE_0000000060_Menu_LDAP_Password_Register, "Connection to other domains", "ほかのドメインへの接続");
            // Ids 100 to 102 are the program title and the two top-level places. Id 100 joins a
            // short name and a long name with ' - ' in both languages.
            Messages.SetMessage(100, "FAD - File Authority Designer", "FAD - ファイル権限デザイナー");
            Messages.SetMessage(101, "This PC", "このコンピューター");
            Messages.SetMessage(102, "Network", "ネットワーク");
            // Ids 301 to 320 are the buttons and column headers of the permission grid. Id 303 has
            // exactly the same texts as id 1048. 'Apply' is stored here and again under ids 10957
            // and 11032 with different Japanese wording, so the same English text can carry
            // different translations on different screens.
            Messages.SetMessage(301, "Apply", "反映");
            Messages.SetMessage(302, "Reload", "再読み込み");
            Messages.SetMessage(303, "Apply to all below", "下の階層もそろえる");
            Messages.SetMessage(304, "Add Row", "行追加");
            Messages.SetMessage(305, "Delete Row", "行削除");
            // Ids 306 and 309 differ in English only by tense: 306 names the action of inheriting
            // and 309 names the state of an inherited row. Their Japanese texts differ in the same
            // way.
            Messages.SetMessage(306, "Inherit from parent", "権限の継承");
            Messages.SetMessage(307, "Advanced", "詳細");
            Messages.SetMessage(308, "Access Roles", "アクセスロール行");
            Messages.SetMessage(309, "Inherited from parent", "親から継承");
            Messages.SetMessage(310, "Type", "種類");
            // Ids 311 and 312 are the same Allow/Deny pair that SetMessages stores as an array
            // under id 1089. Changing the wording in one place does not change the other.
            Messages.SetMessage(311, "Allow", "許可");
            Messages.SetMessage(312, "Deny", "拒否");
            Messages.SetMessage(313, "Group or user", "グループ/ユーザー");
            // In ids 314 and 315 only the Japanese header is split into two lines with \r\n. The
            // English keeps the part in parentheses on the same line. Ids 314 to 316 name the same
            // field in three forms, told apart by that part in parentheses.
            Messages.SetMessage(314, "Account Name(Original)", "アカウント名\r\n(オリジナル)");
            Messages.SetMessage(315, "Account Name(BuiltIn)", "アカウント名\r\n(BuiltIn修正)");
            Messages.SetMessage(316, "Account Name", "アカウント名");
            Messages.SetMessage(317, "Inheritance", "継承フラグ");
            Messages.SetMessage(318, "Inheritance range", "継承範囲フラグ");
            Messages.SetMessage(319, "Apply To", "適用先");
            // Id 320 shows how far line breaks may differ between languages: the Japanese is cut
            // into five short lines with \r\n, while the English is one sentence. The English is
            // the wording of the Windows advanced-permission checkbox, so users will recognise it
            // if it is kept word for word.
            Messages.SetMessage(320, "Only apply these permissions to objects and/or containers within this container", "これらのアクセス許可\r\nを、このコンテナーの\r\n中にあるオブジェクト\r\nやコンテナーにのみ\r\n適用する");
            // Ids 321 to 324 use the Windows generic access-right names as the English text
            // without change. The Japanese gives a translated right with a note in parentheses
            // that it is a generic right.
            Messages.SetMessage(321, "GENERIC_ALL", "全て(汎用権限)");
            Messages.SetMessage(322, "GENERIC_EXECUTE", "実行(汎用権限)");
            Messages.SetMessage(323, "GENERIC_WRITE", "書き込み(汎用権限)");
            Messages.SetMessage(324, "GENERIC_READ", "読み込み(汎用権限)");
            // Ids 325 to 330 are the six basic permission names, and ids 331 to 343 are the
            // thirteen detailed ones. Id 11033 states the count of 13 in its text, so adding or
            // removing a detailed permission here would leave that text out of step.
            Messages.SetMessage(325, "Full control", "フル コントロール");
            Messages.SetMessage(326, "Modify", "変更");
            Messages.SetMessage(327, "Read & execute", "読み取りと実行");
            Messages.SetMessage(328, "Read", "読み取り");
            Messages.SetMessage(329, "Write", "書き込み");
            Messages.SetMessage(330, "Special permissions", "特殊なアクセス許可");
            // For detailed permissions that name two rights, such as ids 331, 332, 335, 336, 339,
            // 341 and 342, the Japanese uses \r\n to make a two-line header, while the English
            // stays on one line.
            Messages.SetMessage(331, "Traverse folder / execute file", "ファイルの実行\r\nフォルダーのスキャン/");
            Messages.SetMessage(332, "List folder / read data", "データの読み取り\r\nフォルダーの一覧/");
            Messages.SetMessage(333, "Read attributes", "属性の読み取り");
            Messages.SetMessage(334, "Read extended attributes", "拡張属性の読み取り");
            Messages.SetMessage(335, "Create files / write data", "データの書き込み\r\nファイルの作成/");
            Messages.SetMessage(336, "Create folders / append data", "データの追加\r\nフォルダーの作成/");
            Messages.SetMessage(337, "Write attributes", "属性の書き込み");
            Messages.SetMessage(338, "Write extended attributes", "拡張属性の書き込み");
            Messages.SetMessage(339, "Delete subfolders and files", "ファイルの削除\r\nサブフォルダーと");
            Messages.SetMessage(340, "Delete", "削除");
            Messages.SetMessage(341, "Read Permissions", "読み取り\r\nアクセス許可の");
            Messages.SetMessage(342, "Change Permissions", "変更\r\nアクセス許可の");
            Messages.SetMessage(343, "Take Ownership", "所有権の取得");
            // Ids 344 to 353 are errors and status lines. Several of them end with '= ' or open a
            // parenthesis, such as 348 '(Computer name = ' and 352 '(Path = '. These are the first
            // part of a longer message, and the stored text never closes the parenthesis, so the
            // closing one must come from the text joined after it.
            Messages.SetMessage(344, "Do you close this, although an error occurred when writing of 'Network Connection Information'? ", "「ネットワーク接続情報」の書き込み時にエラーになりましたが終了しますか？");
            Messages.SetMessage(345, "Place of the file = ", "ファイルの場所=");
            Messages.SetMessage(346, "Error contents = ", "エラー内容=");
            Messages.SetMessage(347, "The share folder of this computer is under search.", "このコンピューターの共有フォルダーを探しています。");
            Messages.SetMessage(348, "(Computer name = ", "(コンピューター名=");
            Messages.SetMessage(349, "Server could not be found.(Server name = ", "サーバがみつかりませんでした。(サーバー名=");
            Messages.SetMessage(350, "Please choose the sharing authority that you want to delete.", "削除したい共有権限を選択してください。");
            Messages.SetMessage(351, "The folder cannot be read.", "フォルダーを読み込めません。");
            Messages.SetMessage(352, "(Path = ", "(場所=");
            Messages.SetMessage(353, "Process timed out by thread.", "スレッド処理でタイムオーバしました。");
            // Ids 354 to 357 are the file list headers for name, size, created date and modified
            // date. Id 10413 later stores 'Modified' separately, with the same Japanese as id 357.
            Messages.SetMessage(354, "Name", "名前");
            Messages.SetMessage(355, "Size", "サイズ");
            Messages.SetMessage(356, "Date Created", "作成日時");
            Messages.SetMessage(357, "Date Modified", "更新日時");
            Messages.SetMessage(358, "Cannot edit it.(Grayzone is the read-only.)", "編集できません(灰色の場所は読取りのみです)");
            // Id 359 is the general form of the 'override' notices. The forms that name a method
            // are ids 1011 to 1015 and 1027 to 1029.
            Messages.SetMessage(359, "Please override without exception.", "かならずoverrideしてください。");
            // Ids 360 to 362 head lists of accounts that were not added. Id 362 contains its own
            // reason, that the account is already in the list, while id 360 is paired with the
            // separate 'Reason: ' label, id 361.
            Messages.SetMessage(360, "The following NTAccount were not added.", "以下のNTAccountが追加されませんでした。");
            Messages.SetMessage(361, "Reason: ", "理由：");
            Messages.SetMessage(362, "The following NTAccount were not added because the authority already exists in the list.", "以下のNTAccountが既に権限一覧に存在するため追加されませんでした。");
            Messages.SetMessage(363, "Do you refresh?", "再読み込みしますか？");
            Messages.SetMessage(364, "Please select a folder.", "どこかのフォルダーを選択して下さい。");
            // Id 365 shows that word order differs between the languages. The English ends with
            // 'from ' and needs the source after it, while the Japanese begins with から and needs
            // the source before it. Whatever builds a message from this entry has to put the name
            // on the side each language needs.
            Messages.SetMessage(365, "Could not get the information from ", "からデータを取得できませんでした。");
            // Id 366 has two parts separated by \r\n in both languages. The Japanese puts the
            // first part in 「」 brackets, which the English does not have.
            Messages.SetMessage(366, "The order of the access permissions is not correct. The permissions will be sorted correctly. \r\nThe change is not applied until you press the Apply button.", "「アクセスの許可の順番が正しくありません。アクセス許可を正しく並べ変えます」\r\n「反映」ボタンを押さないと反映されません。");
            Messages.SetMessage(367, "DisplayName ", "表示名");
            Messages.SetMessage(368, "Change owner", "所有者の変更");
            Messages.SetMessage(369, "Take Owner", "所有権の取得");
            // Ids 368 to 373 belong to taking and changing ownership. Id 371 warns that taking
            // ownership grants no access, and id 10993 repeats that point for the owner change.
            // Ids 1267 to 1273 hold the choices of account for the new owner.
            Messages.SetMessage(370, "Do you want to take owner?", "所有権を取得しますか。");
            Messages.SetMessage(371, "*Access rights are not granted.", "※アクセス権は付与されません。");
            Messages.SetMessage(372, "target : ", "対象 : ");
            Messages.SetMessage(373, "Target is not selected.", "ターゲットが選択されていません。");
            // The Japanese of id 374 begins with a check-mark character that the English 'Editing'
            // does not have.
            Messages.SetMessage(374, "Editing", "✔編集中");
            Messages.SetMessage(401, "Create List", "一覧を作成");
            // Id 402 comes from the constant MESSAGE_0000000402_CANCEL. The same English 'Cancel'
            // is stored separately under ids 10239, 10374 and 11014.
            Messages.SetMessage(MESSAGE_0000000402_CANCEL, "Cancel", "キャンセル");
            Messages.SetMessage(403, "Save", "保存");
            Messages.SetMessage(404, "Open in Excel", "Excel で開く");
            Messages.SetMessage(405, "Output files", "ファイルも出力する");
            // Ids 406 to 409 begin with the letters B, D, E and F in both languages. The letters
            // are not translated, so keep the same letter in both texts when renaming one of these
            // labels.
            Messages.SetMessage(406, "B. Output Tree", "B. ツリー階層");
            Messages.SetMessage(407, "D. Dates", "D. 日時");
            Messages.SetMessage(408, "E. Output Size", "E. サイズ+ファイル数");
            Messages.SetMessage(409, "F. Authority", "F. 権限情報");
            Messages.SetMessage(410, "Sort accounts", "アカウントの並べ替え");
            Messages.SetMessage(411, "User matrix", "ユーザーマトリックス");
            Messages.SetMessage(412, "Share Folder", "共有フォルダー");
            // Id 413 is the label for the maximum number of levels. The command-line help in id
            // 1247 gives the matching option a range of 0 to 9999 with 9999 as the default.
            Messages.SetMessage(413, "Max levels", "出力する階層の上限");
            Messages.SetMessage(414, "Whole", "全般");
            // Ids 415 and 416 are the two halves around a number. With 5000 placed between them,
            // the English reads 'Output Authority Information restrict to 「5000」 lines. ' and the
            // Japanese reads '権限出力は「5000」行に制限されます。'. The opening bracket is the last character of
            // 415 and the closing bracket the first of 416, so neither half may be trimmed.
            Messages.SetMessage(415, "Output Authority Information restrict to 「", "権限出力は「");
            Messages.SetMessage(416, "」 lines. ", "」行に制限されます。");
            // Id 417 begins with a space in English and with が in Japanese. In both languages it
            // follows the name of the option it refers to.
            Messages.SetMessage(417, " is not chosen, so it cannot check.", "が選択されていないとチェックできません。");
            Messages.SetMessage(418, "Please select a Folder.", "フォルダーを選択して下さい。");
            Messages.SetMessage(419, "FAD", "FAD");
            // Id 420 is a file name rather than a sentence. The two languages differ only in the
            // _en or _ja before .xlsx, the same way as id 1031 for the user list, and the
            // extension has to stay identical in both.
            Messages.SetMessage(420, "FileAuthorityOutput_en.xlsx", "FileAuthorityOutput_ja.xlsx");
            // Ids 421 and 424 to 436 end in '; ' or ':', so details are added after them. The
            // Japanese keeps the same punctuation, and several entries leave the word 'Error;' in
            // English.
            Messages.SetMessage(421, "Sorting failed.; ", "ソートに失敗しました。; ");
            Messages.SetMessage(422, "Share Folder Information(All Local PC share information)", "共有フォルダー情報(全ローカルPC共有情報)");
            Messages.SetMessage(423, "Share Folder Information(Selected network share information)", "共有フォルダー情報(選択されているネットワーク共有情報)");
            Messages.SetMessage(424, "Under network share information acquisition; ", "ネットワーク共有情報取得中; ");
            Messages.SetMessage(425, "There is not Authority Information.", "権限情報が１件もありません。");
            Messages.SetMessage(426, "Error; Cannot get UserName.", "Error; ユーザー名が取得できませんでした。");
            Messages.SetMessage(427, "Under File List acquisition; ", "ファイル一覧取得中; ");
            Messages.SetMessage(428, "Under Folder List acquisition; ", "フォルダー一覧取得中; ");
            Messages.SetMessage(429, "Error; Pretreatment（Output Fullpath, TreeLevel）:", "Error; 前処理（フルパス、ツリーレベル出力）:");
            Messages.SetMessage(430, "Error; Output FileName, Extension;", "Error; ファイル名,拡張子 出力;");
            Messages.SetMessage(431, "Error; Output TreeLevel;", "Error; TreeLevel 出力;");
            Messages.SetMessage(432, "[Error; Authority Details(", "[Error; 権限明細(");
            Messages.SetMessage(433, ");", "):IdentityReference=");
            Messages.SetMessage(434, "Error; Authority;", "Error; 権限;");
            Messages.SetMessage(435, "Error; Output Time Stamp & File Size;", "Error; Time Stamp & File Size出力;");
            Messages.SetMessage(436, "Exceeded the max line which can be outputted.(Count=", "出力できる最大行を上回りました。(件数=");
            // Ids 437 and 438 frame a count. With 3 between them, the English reads 'It completed
            // by 3 times.' and the Japanese reads '作業は 3 回で完了しました。'. Each half carries its own
            // space on the side next to the number.
            Messages.SetMessage(437, "It completed by ", "作業は ");
            Messages.SetMessage(438, " times.", " 回で完了しました。");
            // Id 439 asks whether to sort after a cancel, and ids 440 and 441 are short results.
            // Ids 442 and 443 have the same texts under two different ids.
            Messages.SetMessage(439, "Has been canceled, do you want to sort of the following?", "キャンセルされましたが、以下のソートをしますか？");
            Messages.SetMessage(440, "It canceled.", "キャンセルされました。");
            Messages.SetMessage(441, "Hyperlink failed.", "ハイパーリンクに失敗しました。 ");
            Messages.SetMessage(442, "Could not get the data of the account: ", "アカウントのデータを取得できませんでした: ");
            Messages.SetMessage(443, "Could not get the data of the account: ", "アカウントのデータを取得できませんでした: ");
            Messages.SetMessage(444, "Only members of the Administrators or Account Operators local group, or those with Print or Server Operator group membership, can show the share information.", "①「Administrators または Account Operators ローカルグループのメンバ、あるいは Communication Operators、Print Operators、Server Operators のいずれかのグループのメンバだけが共有情報を参照できます。」②「 Windows XP, Vista等の簡易ネットワーク共有の場合は権限が表示できません。」");
            // Id 450 is the first entry with a {0} placeholder. The placeholder sits inside square
            // brackets in both languages, and one value fills it. The Japanese sentence follows
            // the brackets just as the English does.
            Messages.SetMessage(450, "[{0}] was not found.", "[{0}]が見つかりませんでした。");
            // Ids 1001 to 1006 are diagnostic texts that name internal methods and variables. Ids
            // 1001, 1002 and 1004 end with ' = ' for a value. Ids 1003 and 1005 begin with ';' and
            // are the same in both languages, so they read as continuations after the values for
            // 1002 and 1004.
            Messages.SetMessage(1001, "Error:cannot get value ; FindAccessRuleMappingFromAutholityColumnIndex nColumn = ", "Error; FindAccessRuleMappingFromAutholityColumnIndexで値が取得できませんでした。nColumn = ");
            Messages.SetMessage(1002, "Error:cannot get value ; GetItemApplyOnto_FromIndex nApplyOntoIndex = ", "Error; GetItemApplyOnto_FromIndexで値が取得できませんでした。nApplyOntoIndex = ");
            Messages.SetMessage(1003, ";IsApplythesePermissionsToObjects = ", ";IsApplythesePermissionsToObjects = ");
            Messages.SetMessage(1004, "Error:cannot get value ; GetItemApplyOnto_FromFlags inheritanceFlags = ", "Error; GetItemApplyOnto_FromFlagsで値が取得できませんでした。inheritanceFlags = ");
            Messages.SetMessage(1005, "; propagationFlags = ", "; propagationFlags = ");
            Messages.SetMessage(1006, "Data was not able to be acquired from over there.", "Error; DGV_AddRow; CaD_DirectoryFindOneEx.GetNTAccountProperty_Cacheからデータを取得できませんでした。;strNTAccount_LongName_Fixed=");
            // These three entries use SetMessage_AddPrifixID instead of SetMessage, with the same
            // argument shape: a constant id, the English text, then the Japanese text. The texts
            // describe failed AD searches and name menu paths joined with ▸. Those paths are plain
            // text, so they must be edited here by hand when a menu caption changes.
            Messages.SetMessage_AddPrifixID(MESSAGE_0000001007_Error_CannotADSearch, "Error = Cannot search AD. (Register an account for the target domain: right-click the folder tree ▸ [Connect to another domain...], or [Settings] ▸ [Connect to another domain...]. In 3.0: [Connection to other domains]. The registration is used only to search attributes, groups and members of AD accounts (account headings of reports, the user matrix, members in the user list), not to turn SIDs into names, for effective access or for the user list search.)", "Error; ADを検索できませんでした。（対象のドメインの接続のアカウントを、フォルダーのツリーの右クリック ▸［ほかのドメインに接続...］か、［設定］▸［ほかのドメインに接続...］で登録してください。3.0 では［ほかのドメインへの接続］です。登録は、AD のアカウントの属性・グループ・メンバーを探すとき〈レポートのアカウントの見出し・ユーザーマトリックス・ユーザー一覧のメンバー〉だけに使い、SID を名前にするところ・実効アクセス・ユーザー一覧の検索では使いません。）");
            // This entry covers a SID that cannot be turned into a name, and it says that AD was
            // not searched. The entry above covers the other case, where an AD search failed.
            Messages.SetMessage_AddPrifixID(MESSAGE_0000011182_Error_UnresolvedSid, "Error = This SID cannot be resolved to a name. It is a deleted account or an account of a domain without a trust (AD was not searched. Registering in [Connect to another domain...] does not change this).", "Error; 名前に変換できない SID です。削除済みのアカウントか、信頼関係のないドメインのアカウントです（AD は検索していません。［ほかのドメインに接続...］の登録では変わりません）。");
            // The third prefixed entry covers a registered domain account that was refused. Its
            // advice ends with the same menu path for registering the password again that the
            // first prefixed entry names.
            Messages.SetMessage_AddPrifixID(MESSAGE_0000011184_Error_StaleCredential, "Error = Cannot search AD. The account registered for this domain in [Connect to another domain...] was refused (the password may have been changed or may have expired), and the current logon could not read this domain either. Register the password again in [Settings] ▸ [Connect to another domain...] and try again.", "Error; AD を検索できませんでした。［ほかのドメインに接続...］でこのドメインに登録したアカウントがはねられました（パスワードが変わったか、期限が切れた見こみです）。いまのログオンでも、このドメインは読めませんでした。［設定］▸［ほかのドメインに接続...］でパスワードを登録し直してから、もう一度試してください。");
            // Id 1008 'Security' has the same texts as id 1265, stored separately.
            Messages.SetMessage(1008, "Security", "セキュリティ");
            // OK is stored under the constant MESSAGE_0000001009_OK and again as id 11013. Both
            // languages use the same two letters.
            Messages.SetMessage(MESSAGE_0000001009_OK, "OK", "OK");
            Messages.SetMessage(1010, "Copy", "コピー");
            // Ids 1011 to 1015 and 1027 to 1029 name methods that must be overridden. The method
            // names are literal text, identical in both languages, so renaming such a method
            // leaves these texts with the old name until they are edited here.
            Messages.SetMessage(1011, "GetThreadParm; Please override without exception.", "GetThreadParm; 必ずoverrideしてください。");
            Messages.SetMessage(1012, "ThreadPoolDisplayGroupOrUser_Sub_Virtual_FADSheet_SetUserColumn_And_UserMatrix_AddRow; Please override without exception.", "ThreadPoolDisplayGroupOrUser_Sub_Virtual_FADSheet_SetUserColumn_And_UserMatrix_AddRow; 必ずoverrideしてください。");
            Messages.SetMessage(1013, "ThreadPoolDisplayGroupOrUser_Sub_Virtual_UserMatrixSheet_SetUserColumn; Please override without exception.", "ThreadPoolDisplayGroupOrUser_Sub_Virtual_UserMatrixSheet_SetUserColumn; 必ずoverrideしてください。");
            Messages.SetMessage(1014, "CallBackDisplayGroupOrUser_Sub_Virtual_FADSheet_SetUserColumn_And_UserMatrix_AddRow; Please override without exception.", "CallBackDisplayGroupOrUser_Sub_Virtual_FADSheet_SetUserColumn_And_UserMatrix_AddRow; 必ずoverrideしてください。");
            Messages.SetMessage(1015, "CallBackDisplayGroupOrUser_Sub_Virtual_UserMatrixSheet_SetUserColumn; Please override without exception.", "CallBackDisplayGroupOrUser_Sub_Virtual_UserMatrixSheet_SetUserColumn; 必ずoverrideしてください。");
            // Id 1017 describes an account heading as a sort position followed by the group or
            // user name, in both languages.
            Messages.SetMessage(1017, "Account(Sort order, Group/UserName)", "アカウント(ソート順位,グループ/ユーザー名称)");
            Messages.SetMessage(1018, "Under Closing Checking", "終了確認中");
            // Ids 1019 to 1026 are the pieces of the search timeout and progress messages. The
            // pieces sit differently in each language: 1019 ends with 'of ' in English, while the
            // Japanese begins with の and needs the name before it. Ids 1022, 1024 and 1026
            // likewise put the number on different sides in English and Japanese.
            Messages.SetMessage(1019, "Time out of searching of ", "の検索がタイムアウトになりました。");
            Messages.SetMessage(1020, " seconds or more passed.", "秒以上が経過しました。");
            Messages.SetMessage(1021, " is under search. Please wait a minute.", "の検索中です、しばらくおまちください。");
            Messages.SetMessage(1022, "Elapsed time = ", "経過時間 = ");
            Messages.SetMessage(1023, "Second", "秒");
            Messages.SetMessage(1024, "Remainder search = ", "検索残 = ");
            Messages.SetMessage(1025, "Unit", "個");
            Messages.SetMessage(1026, " seconds or more passed, it will time out automatically.", "秒以上になると自動的にタイムアウトします。");
            Messages.SetMessage(1027, "CallBackDisplayComplete_OK; Please override without exception.", "CallBackDisplayComplete_OK; 必ずoverrideしてください。");
            Messages.SetMessage(1028, "CallBackDisplayComplete_Cancel; Please override without exception.", "CallBackDisplayComplete_Cancel; 必ずoverrideしてください。");
            Messages.SetMessage(1029, "finally; Please override without exception.", "finally; 必ずoverrideしてください。");
            // Id 1030 is the same in both languages. Id 1031 is again a file name with a language
            // suffix, like id 420.
            Messages.SetMessage(1030, "UserMatrix", "UserMatrix");
            Messages.SetMessage(1031, "UserListOutput_en.xlsx", "UserListOutput_ja.xlsx");
            // Ids 1032 to 1034 carry method names. Ids 1033 and 1034 end with ' = ' so that an
            // account name can follow, and their Japanese keeps the method name and the '=' sign.
            Messages.SetMessage(1032, "CaD_SpreadGearManager_UserList.Init; Null was specified.", "CaD_SpreadGearManager_UserList.Init; Nullが指定されました。");
            Messages.SetMessage(1033, "Error; ThreadPoolDisplayGroupOrUser_Sub; Cannot get Data (GetNTAccountPropertyByNTAccount_Cache);strNTAccount_LongName_Fixed = ", "Error; ThreadPoolDisplayGroupOrUser_Sub; データを取得できませんでした。(GetNTAccountPropertyByNTAccount_CachestrNTAccount_LongName_Fixed = ");
            Messages.SetMessage(1034, "Error; ThreadPoolDisplayGroupOrUser_Sub; Cannot get Data (GetNTAccountPropertyByCN_Cache);strNTAccount_LongName_Fixed = ", "Error; ThreadPoolDisplayGroupOrUser_Sub; データを取得できませんでした。(GetNTAccountPropertyByCN_CachestrNTAccount_LongName_Fixed = ");
            // Ids 1035 to 1043 belong to the network connection window. Ids 1038 to 1043 state the
            // rules for a typed server path: backslashes at the start, a minimum length, and where
            // a backslash may not appear. These texts only state the rules; they do not enforce
            // them.
            Messages.SetMessage(1035, "Network Connection", "ネットワーク接続");
            Messages.SetMessage(1036, "Connect", "接続");
            Messages.SetMessage(1037, "Close", "閉じる");
            Messages.SetMessage(1038, "\\' is required for the head.", "頭に\\\\が必要です。");
            // Id 1039 begins with a space in English and has no leading space in Japanese. In
            // both, a number of characters is written before it.
            Messages.SetMessage(1039, " or more characters is need.", "文字以上入力してください。");
            Messages.SetMessage(1040, "Don't put the '' into the 3rd character.", "3文字目に\\を入力しないでください。");
            Messages.SetMessage(1041, "Don't put the '' into the last character.", "\\は一番後ろには使用しないでください。");
            Messages.SetMessage(1042, "Server does not exist.", "サーバが存在していません。");
            Messages.SetMessage(1043, "Please appoint a server share name.", "サーバ共有名を指定してください。");
            // Id 1044 begins with a space in both languages.
            Messages.SetMessage(1044, " Register License Key", " ライセンスキー登録");
            Messages.SetMessage(1045, "Registration", "登録");
            // Ids 1046 and 1047 are quotation brackets around a name. The Japanese closing part
            // also adds ' です。', so with a name between them the English shows only the bracketed
            // name, while the Japanese forms a short sentence.
            Messages.SetMessage(1046, "「", "「");
            Messages.SetMessage(1047, "」", "」 です。");
            // Ids 1048 to 1054 report the result of making the levels below the same. Ids 1049 and
            // 1050 are openings that stop mid-sentence in both languages, so each one is followed
            // by more text.
            Messages.SetMessage(1048, "Apply to all below", "下の階層もそろえる");
            Messages.SetMessage(1049, "Has been canceled", "キャンセルしましたが、");
            Messages.SetMessage(1050, "Made the levels below the same, but ", "下の階層をそろえましたが、");
            Messages.SetMessage(1051, "Made all folders and files below the same.", "下の階層をそろえました。");
            Messages.SetMessage(1052, "Others...(Total ", "その他...(合計 ");
            Messages.SetMessage(1053, "Unit", "個あります。)");
            Messages.SetMessage(1054, "The following folders and files were skipped.", "以下のフォルダー・ファイルは、そろえずに飛ばしました。");
            // The ids from MESSAGE_0000001055_UserList to 1087 belong to the user list search. Ids
            // 1055, 1074 and 1075 name the user list with small differences, and each keeps its
            // own Japanese.
            Messages.SetMessage(MESSAGE_0000001055_UserList, "User list", "ユーザー一覧");
            Messages.SetMessage(1056, "Allow or Deny", "許可・拒否");
            Messages.SetMessage(1057, "Applies to", "適用先");
            Messages.SetMessage(1058, "Search", "検索");
            Messages.SetMessage(1059, "Account name", "アカウント名");
            Messages.SetMessage(1060, "Where to search", "検索場所");
            // Ids 1061 and 1062 are the two places to search. Id 10452 explains them in more
            // detail later.
            Messages.SetMessage(1061, "Domain (AD)", "ドメイン（AD）");
            Messages.SetMessage(1062, "Computer (local)", "コンピューター（ローカル）");
            Messages.SetMessage(1063, "Max results", "最大の件数");
            Messages.SetMessage(1064, "Found", "見つかった件数");
            Messages.SetMessage(1065, "Name to find (part is OK)", "検索する名前（部分一致）");
            Messages.SetMessage(1066, "Include computer accounts", "コンピューターのアカウントも含める");
            // The wording of id 1067 excludes distribution groups. Ids 1068 to 1071 name the kinds
            // of account that can be shown, and 'Built-in' gives Everyone as its example.
            Messages.SetMessage(1067, "Accounts to show (except distribution groups)", "表示するアカウント（配布グループは除く）");
            Messages.SetMessage(1068, "Group", "グループ");
            Messages.SetMessage(1069, "User", "ユーザー");
            Messages.SetMessage(1070, "Others", "その他");
            Messages.SetMessage(1071, "Built-in (Everyone etc.)", "組み込み（Everyone など）");
            Messages.SetMessage(1072, "Show AD path", "AD の場所（パス）を出力する");
            Messages.SetMessage(1073, "Show description", "説明を出力する");
            Messages.SetMessage(1074, "UserList(Excel)", "ユーザー一覧(Excel)");
            Messages.SetMessage(1075, "UserList", "ユーザー一覧");
            Messages.SetMessage(1076, "Confirmation of group members", "グループ・メンバーの確認");
            Messages.SetMessage(1077, "Please select a User.", "ユーザーを選択してください。");
            // Ids 1078 and 1079 frame a row count, like ids 415 and 416. In Japanese, 1078 opens a
            // 「 bracket and 1079 closes it; the English has no brackets.
            Messages.SetMessage(1078, "UserMatrix is restricted to ", "ユーザーマトリックス「");
            Messages.SetMessage(1079, " lines.", "」行に制限されます。");
            Messages.SetMessage(1080, "Please input a UserName.", "アカウント名を入力してください。");
            Messages.SetMessage(1081, "Account name does not exist, or there are two or more account names.", "アカウント名が存在しないか、複数あります。");
            Messages.SetMessage(1082, "Cannot input the '", "「");
            Messages.SetMessage(1083, ".", "」は入力できません。");
            // Ids 1084 to 1087 are further headers of the account list. The English 'Path' of id
            // 1087 is stored again under ids 10098 and 10395.
            Messages.SetMessage(1084, "Account Name(short)", "アカウント名(短)");
            Messages.SetMessage(1085, "Prefix(Account)", "プリフィックス(アカウント)");
            Messages.SetMessage(1086, "Details", "詳細");
            Messages.SetMessage(1087, "Path", "パス");
            // SetMessages receives one id and two string arrays instead of two strings: the
            // English array first, then the Japanese array. Both have eight entries in the same
            // order, so index 4 pairs 'Subfolders and files only' with 'サブフォルダーとファイルのみ'. The first
            // seven follow the numbered list 0 to 6 in the text of id 11147, and the eighth, 'This
            // object only', is not in that list. An entry added to one array needs its partner at
            // the same index in the other.
            Messages.SetMessages(1088, new String[] { "This folder only",
                                             "This folder, subfolders and files",
                                             "This folder and subfolders",
                                             "This folder and files",
                                             "Subfolders and files only",
                                             "Subfolders only",
                                             "Files only",
                                             "This object only" },
                                     new String[] { "このフォルダーのみ",
                                          "このフォルダー、サブフォルダーおよびファイル",
                                          "このフォルダーとサブフォルダー",
                                          "このフォルダーとファイル",
                                          "サブフォルダーとファイルのみ",
                                          "サブフォルダーのみ",
                                          "ファイルのみ",
                                          "このオブジェクトのみ" });
            // Id 1089 stores Allow at index 0 and Deny at index 1 in both arrays, the same order
            // as ids 311 and 312.
            Messages.SetMessages(1089, new String[] { "Allow",
                                        "Deny" },
                                    new String[] { "許可",
                                        "拒否" });
            // Id 1090 asks before making the levels below inherit. Its second line, after \r\n,
            // warns that permissions set individually below are removed, which is the same effect
            // described in ids 11043 and 11111.
            Messages.SetMessage(1090, "Make all folders and files below inherit the permissions of this folder?\r\nPermissions set individually below will be removed.", "下の階層のフォルダー・ファイルを、このフォルダーから継承する権限にそろえますか？\r\n下の階層で個別に設定した権限はすべて削除されます。");
            // Ids 1091 and 1092 are the short success and failure results of applying.
            Messages.SetMessage(1091, "Applied.", "反映しました。");
            Messages.SetMessage(1092, "An error occurred while applying.", "反映中にエラーが発生しました。");
            Messages.SetMessage(1100, "produced by BelvoNex Co., Ltd.", "開発元：gartelix");
            // Id 1102 joins literals with System.Environment.NewLine. NewLine is a property, not a
            // constant, so this concatenation happens at run time each time the statement runs,
            // unlike '+' between plain literals, which the compiler joins in advance. On Windows,
            // NewLine gives the same \r\n used in other entries. The Japanese text is split into
            // more lines than the English.
            Messages.SetMessage(1102, "All the access permits that inherited from all route folders and subfolders will be deleted, If you set up the access permit of a folder on a shared route by a remote." + System.Environment.NewLine + "In order to set up an access permit without deleting the access permit inherited, please click [cancel] and change the access permit of a child folder, or please perform changing while you log in local. " + System.Environment.NewLine + System.Environment.NewLine + "Does it continue?", "共有のルートでフォルダーのアクセス許可をリモートで設定すると、" + System.Environment.NewLine + "ルートフォルダーとサブフォルダーすべてから継承されるアクセス許可はすべて削除されます。" + System.Environment.NewLine + "継承されるアクセス許可を削除しないでアクセス許可を設定するには、" + System.Environment.NewLine + "[キャンセル]をクリックして子フォルダーのアクセス許可を変更するか、" + System.Environment.NewLine + "またはローカルでログインしている間に変更を実行してください。" + System.Environment.NewLine + System.Environment.NewLine + "続行しますか？");
            // Id 1103 is split once per language with NewLine: after 'inherit' in English and
            // after 'を、' in Japanese, so each version takes two lines.
            Messages.SetMessage(1103, "Make all folders and files below inherit"
                                            + System.Environment.NewLine
                                            + "the permissions of this folder.",
                                  "下の階層のフォルダー・ファイルを、"
                                            + System.Environment.NewLine
                                            + "このフォルダーから継承する形にそろえます。");
            // Id 10301 quotes the wording of the Windows Explorer replace option, inside escaped
            // double quotes in English and inside 「」 in Japanese. Id 11045 quotes the same
            // wording. The five-digit ids from 10301 on are separate from the three-digit ids 301
            // to 374 above.
            Messages.SetMessage(10301, "Same as \"Replace all child object permission entries"
                                            + " with inheritable permission entries from this object\" in"
                                            + " Explorer:" + System.Environment.NewLine
                                            + "the permissions of all folders and files under the selected"
                                            + " folder are replaced with the permissions inherited from it.",
                                  "Explorer の「子オブジェクトのアクセス許可エントリすべてを、"
                                            + "このオブジェクトからの継承可能なアクセス許可エントリで置き換える」と同じです。"
                                            + System.Environment.NewLine
                                            + "選んでいるフォルダーの下にあるすべてのフォルダー・ファイルの権限を、"
                                            + "このフォルダーから継承する権限で置き換えます。");
            // Ids 10302 to 10316 are progress texts with .NET composite-format placeholders. Each
            // language uses the same placeholder numbers, for example {0} for elapsed time and {1}
            // for a count in 10303, even where the Japanese adds 件 after the count. If these are
            // filled with string.Format, passing fewer values than the highest index plus one
            // throws a FormatException.
            Messages.SetMessage(10302, "Applying permissions", "権限を反映しています");
            Messages.SetMessage(10303, "Elapsed {0}    Folders / files under it: {1}", "経過 {0}　　下のフォルダー・ファイル：{1} 件");
            // Id 10304 says that during this step no remaining time can be shown and the step
            // cannot be stopped. The English is joined from three literals, and the spaces at the
            // start of the second and third literals are what separate the words.
            Messages.SetMessage(10304, "Windows applies the permissions to all folders and files under it at once,"
                                            + " so the remaining time cannot be shown and the process"
                                            + " cannot be stopped partway. Please wait.",
                                  "下のフォルダー・ファイルへの反映は Windows が一度に行うため、"
                                            + "残り時間は分からず、途中で中止することもできません。終わるまでお待ちください。");
            // Id 10305 begins with a space in English and uses full-width parentheses in Japanese,
            // so it reads as an addition after other text. Id 10306 is the plain elapsed-time
            // line.
            Messages.SetMessage(10305, " (counting...)", "（集計しています…）");
            Messages.SetMessage(10306, "Elapsed {0}", "経過 {0}");
            // Id 10307 uses {0} for a number of items and {1} for a duration, at the same index in
            // both languages. Its \r\n breaks match line for line: three lines of text, an empty
            // line, then the question.
            Messages.SetMessage(10307, "The permissions will be applied to {0} folders / files under it.\r\nIt will take about {1} (an estimate from the speed so far).\r\nIt cannot be stopped partway.\r\n\r\nDo you want to continue?", "下のフォルダー・ファイル {0} 件に権限を反映します。\r\n約 {1} かかりそうです（これまでの速さからの目安）。\r\n途中で中止することはできません。\r\n\r\n続けますか？");
            // Id 10308 has only {0}, which is a lower bound ('more than {0}'). It ends with the
            // same question as id 10307.
            Messages.SetMessage(10308, "There are many folders / files under it (more than {0}), so it may take a long time.\r\nIt cannot be stopped partway.\r\n\r\nDo you want to continue?", "下のフォルダー・ファイルが多いため（{0} 件以上）、時間がかかりそうです。\r\n途中で中止することはできません。\r\n\r\n続けますか？");
            // Ids 10309 and 10310 begin with four spaces in English and two full-width spaces in
            // Japanese, so they stand apart from the text before them.
            Messages.SetMessage(10309, "    Remaining: about {0} (estimate)", "　　残り 約 {0}（目安）");
            Messages.SetMessage(10310, "    Almost done (estimate)", "　　まもなく終わる見込みです");
            // Ids 10311 to 10313 are duration formats for seconds, minutes, and hours with
            // minutes. For 3720 seconds, filling 10313 with {0}=1 and {1}=2 gives '1 h 2 min' in
            // English and '1 時間 2 分' in Japanese. Id 10743 covers durations under one second.
            Messages.SetMessage(10311, "{0} sec", "{0} 秒");
            Messages.SetMessage(10312, "{0} min", "{0} 分");
            Messages.SetMessage(10313, "{0} h {1} min", "{0} 時間 {1} 分");
            // Id 10314 takes three values: elapsed time, a count and an approximate total, and the
            // Japanese adds 件 after the total. Id 10315 is the form without a total, with two
            // values and a note that the full count is still running.
            Messages.SetMessage(10314, "Elapsed {0}    {1} / about {2}", "経過 {0}　　{1} / 約 {2} 件");
            Messages.SetMessage(10315, "Elapsed {0}    {1} (counting all...)", "経過 {0}　　{1} 件（全体を集計しています…）");
            // Id 10316 takes three values: elapsed time, folders and files read, and rows written.
            // Id 10369 states the last two without the elapsed time, and id 10989 repeats them for
            // a stopped run.
            Messages.SetMessage(10316, "Finished (elapsed {0})    Checked {1} folders / files, wrote {2} rows", "完了（経過 {0}）　　読み込み {1} 件・出力 {2} 行");
            // Id 10317 ends with ': ', so a name follows it.
            Messages.SetMessage(10317, "Output filename is not specified: ", "出力ファイル名が指定されていません。: ");
            // Ids 10318 to 10356 belong to the unused-account check, and ids 10318 to 10322 are
            // reason labels. Id 10323 is the list separator: ', ' in English and '、' in Japanese.
            // Two reasons joined with it read 'Disabled, No logon' and '無効、ログオンなし'.
            Messages.SetMessage(10318, "Could not be checked in AD", "AD で確認できませんでした");
            Messages.SetMessage(10319, "Disabled", "無効");
            Messages.SetMessage(10320, "No logon", "ログオンなし");
            Messages.SetMessage(10321, "In the OU", "指定の OU");
            Messages.SetMessage(10322, "Specified", "手動で指定");
            Messages.SetMessage(10323, ", ", "、");
            Messages.SetMessage(10324, "No record", "記録なし");
            Messages.SetMessage(10325, "Candidates", "候補のアカウント");
            Messages.SetMessage(10326, "Permissions", "権限");
            // Id 10327 states the limits of the candidate search: domain users only, groups only
            // when named by hand, built-in accounts and the running user left out,
            // inheritance-only permissions not listed, and owners shown but not changed.
            Messages.SetMessage(10327, "Only domain users are candidates (groups only when specified manually). Built-in accounts (Administrator, Guest, etc.) and the user running FAD are not candidates. Permissions only inherited from the parent folder are not listed. Owners are listed but not changed.", "候補はドメインのユーザーだけです（グループは手動で指定したときだけ）。Administrator・Guest などの組み込みのアカウントと、FAD を実行しているユーザーは候補にしません。継承のみの権限は出力しません。所有者は一覧に表示するだけで変更しません。");
            Messages.SetMessage(10328, "Permissions of the selected accounts set directly on the folders / files were removed (see the Result column).", "選択したアカウントの、直接設定された権限を削除しました（「結果」の列）。");
            Messages.SetMessage(10329, "Target", "対象");
            Messages.SetMessage(10330, "Account", "アカウント");
            Messages.SetMessage(10331, "Display Name", "表示名");
            Messages.SetMessage(10332, "Reason", "理由");
            Messages.SetMessage(10333, "Last Logon", "最終ログオン");
            Messages.SetMessage(10334, "Created", "作成日");
            Messages.SetMessage(10335, "Note", "メモ");
            // Ids 10336 and 10338 are report titles that share the prefix 'Unused accounts:', and
            // id 10356 uses the same prefix with two counts.
            Messages.SetMessage(10336, "Unused accounts: candidate accounts", "不要ユーザー：候補のアカウント");
            // Id 10337 ends with ': ' in English and with a full-width colon in Japanese, so a
            // list of accounts follows it.
            Messages.SetMessage(10337, "Not found in the authority output (or not a domain account): ", "権限出力にない（またはドメインのアカウントでない）アカウント：");
            Messages.SetMessage(10338, "Unused accounts: permissions and owners of the candidate accounts", "不要ユーザー：候補のアカウントの権限と所有者");
            Messages.SetMessage(10339, "No permissions or owners of the candidate accounts were found.", "候補のアカウントの権限・所有者は見つかりませんでした。");
            // Id 10340 takes the number of days as {0}; with 180 it reads 'No logon for 180 days
            // or more'. 180 is also the default shown for /days in the help text of id 1252.
            Messages.SetMessage(10340, "No logon for {0} days or more", "{0} 日以上ログオンなし");
            Messages.SetMessage(10341, "Conditions: ", "条件：");
            Messages.SetMessage(10342, "Unused Accounts (Check and Remove)...", "不要ユーザーの検査と権限の削除...");
            Messages.SetMessage(10343, "Unused accounts (check and remove)", "不要ユーザーの検査と権限の削除");
            // Id 10344 describes the whole unused-account check in two parts split by \r\n: what
            // it lists, and how to remove permissions after unchecking the accounts to keep.
            Messages.SetMessage(10344, "Lists domain users in an authority output (xlsx) that are disabled, have not logged on for a long time, are in the specified OU, or are specified manually, with their permissions. Nothing is changed by checking.\r\nUncheck the accounts to keep, then remove their permissions from the folders with \"Remove...\" (you confirm by entering a number).", "権限出力（xlsx）のドメインのユーザーから、無効・長期間ログオンしていない・指定の OU にある・手動で指定したアカウントを、権限と一緒に一覧にします。\r\n調査だけでは何も変更しません。残すアカウントのチェックを外してから、「削除...」で権限を削除できます（番号を入力して確認します）。");
            Messages.SetMessage(10345, "Disabled accounts", "無効なアカウント");
            Messages.SetMessage(10346, "days or more without logon", "日以上ログオンしていない");
            Messages.SetMessage(10347, "OU:", "OU：");
            Messages.SetMessage(10348, "Specify:", "手動で指定：");
            // The pair of backslashes in the example account is an escape for one backslash, so
            // the text shown has a single backslash between domain and user name. The Japanese
            // keeps the same example.
            Messages.SetMessage(10349, "e.g. CONTOSO\\taro; hanako (separate with ;)", "例: CONTOSO\\taro; hanako（; で区切る）");
            // Id 10350 has four placeholders: candidates, selected accounts, permissions to
            // remove, and folders or files. The Japanese keeps them in the same order, and both
            // end by saying that nothing has been changed yet.
            Messages.SetMessage(10350, "Candidate accounts: {0} (selected: {1})   Permissions to remove: {2} (folders / files: {3})   Nothing has been changed yet.", "候補のアカウント：{0}（選択：{1}）　　削除する権限：{2}（フォルダー／ファイル：{3}）　　まだ何も変更していません。");
            Messages.SetMessage(10351, "No candidate accounts were found.", "候補のアカウントは見つかりませんでした。");
            // Id 10352 asks the user to type a four-digit number to confirm. The same confirmation
            // by number appears in ids 10236, 10756 and 10759, and the last two add that the
            // change can be undone afterwards.
            Messages.SetMessage(10352, "The permissions set directly for the selected accounts will be removed from the actual folders / files.\r\nAccounts: {0}   Folders / files: {1}   Permissions: {2}\r\n\r\nThis cannot be undone. Owners are not changed. To continue, enter the 4-digit number below.", "選択したアカウントの直接設定された権限を、実際のフォルダー／ファイルから削除します。\r\nアカウント：{0}　　フォルダー／ファイル：{1}　　権限：{2}\r\n\r\n元に戻せません。所有者は変更しません。続ける場合は、下の 4 桁の番号を入力してください。");
            Messages.SetMessage(10353, "Permissions and owners of the selected accounts", "選択したアカウントの権限と所有者");
            // Id 10354 says last logon is read from the AD lastLogonTimestamp attribute, which can
            // lag by up to about 14 days, and that accounts with no logon record are judged by
            // creation date. Id 11178 gives a similar note that also covers local accounts.
            Messages.SetMessage(10354, "Last logon is lastLogonTimestamp in AD (it can be up to about 14 days late). Accounts with no logon record are judged by the creation date.", "最終ログオンは AD の lastLogonTimestamp です（最大 14 日ほど遅れることがあります）。ログオンの記録がないアカウントは作成日で判断します。");
            Messages.SetMessage(10355, "Specify at least one condition.", "条件を 1 つ以上指定してください。");
            Messages.SetMessage(10356, "Unused accounts: candidates {0}   permissions and owners {1}", "不要ユーザー：候補 {0}　権限・所有者 {1}");
            // Id 10357 is an address per language, not prose. Like id 40, it must stay exact.
            Messages.SetMessage(10357, "https://www.vendor.example/files/SoftwareLicense_en.pdf", "https://www.vendor.example/files/SoftwareLicense_ja.pdf");
            // Ids 10358 to 10361 control logging. Id 10360 names the log file patterns with
            // escaped backslashes, so 'log\\FAD_*.log' in the source shows with one backslash. It
            // takes the path of the code table as {0} and shows D0001 as the form of the codes.
            Messages.SetMessage(10358, "Keep logs (overall)", "ログを残す（全体）");
            Messages.SetMessage(10359, "Hide names in the logs (mask)", "名前を伏せて記録する（マスク）");
            Messages.SetMessage(10360, "From now on, the names of users, groups, folders, files, servers, PCs and domains are recorded as codes such as D0001 in the logs (log\\FAD_*.log, log\\FADEventlog_*.tsv).\r\nThe table of codes is saved on this PC:\r\n{0}\r\nDo not send the table when you send the logs.\r\n(The Windows event log is not masked because it is an audit record.)", "これからのログ（log\\FAD_*.log・log\\FADEventlog_*.tsv）では、ユーザー・グループ・フォルダー・ファイル・サーバー・PC・ドメインの名前を D0001 のような記号に置き換えて記録します。\r\n記号と元の名前の対応表は、この PC に保存します:\r\n{0}\r\nログを送るときは、対応表は送らないでください。\r\n（Windows のイベントログは監査の記録なので、伏せません）");
            // Id 10361 warns that turning logs off also stops error records, and asks for
            // confirmation on a second line after \r\n.
            Messages.SetMessage(10361, "Logs (log\\FAD_*.log, log\\FADEventlog_*.tsv, the Windows event log) will not be recorded. Errors will not be recorded either, so investigation of problems will be difficult.\r\nDo you want to continue?", "ログ（log\\FAD_*.log・log\\FADEventlog_*.tsv・Windows のイベントログ）を記録しなくなります。エラーも記録されないので、問題の調査が難しくなります。\r\nよろしいですか？");
            // Id 1104 sits among five-digit ids, between 10361 and 10362, and id 1105 does the
            // same a few lines down. The method is not sorted by id, so finding an id means
            // searching the whole method.
            Messages.SetMessage(1104, "total process", "総処理数");
            // Id 10362 ends with ': ' because the saved path follows it.
            Messages.SetMessage(10362, "No application is associated with .xlsx files, so the workbook could not be opened. It was saved to: ", "xlsx を開くアプリが見つからないので、開けませんでした。ブックは次の場所に保存しました: ");
            // Ids 10363, 10365 and 10366 all state 1,048,576 rows, the row limit of an xlsx
            // worksheet. The number is part of the text in both languages, so changing it means
            // editing all three pairs.
            Messages.SetMessage(10363, "The output exceeds the Excel limit (1,048,576 rows), so it was saved as tab-separated text (tsv): ", "Excel の上限（1,048,576 行）を超えたので、タブ区切り（tsv）で保存しました: ");
            // Id 10364 is a file dialog filter with one description|pattern pair for *.tsv.
            Messages.SetMessage(10364, "Tab-separated text (*.tsv)|*.tsv", "タブ区切り (*.tsv)|*.tsv");
            Messages.SetMessage(10365, "The output exceeds the Excel limit (1,048,576 rows), so it cannot be opened in Excel. Save it as tsv with [Save].", "Excel の上限（1,048,576 行）を超えているので、Excel では開けません。「保存」で tsv にしてください。");
            Messages.SetMessage(10366, "The output exceeds the Excel limit (1,048,576 rows), so it will be saved as tab-separated text (tsv).", "Excel の上限（1,048,576 行）を超えているので、タブ区切り（tsv）で保存します。");
            // Ids 10367 and 10368 each take one count and begin with a separator: ', ' in English
            // and '・' in Japanese. They read as additions to a longer sentence, such as the one in
            // id 10369, rather than as text on their own.
            Messages.SetMessage(10367, ", skipped {0} (inherited only)", "・継承のみで省略 {0} 件");
            Messages.SetMessage(10368, ", {0} could not be read", "・読み込みエラー {0} 件");
            Messages.SetMessage(10369, "Checked {0} folders / files, wrote {1} rows", "読み込み {0} 件・出力 {1} 行");
            Messages.SetMessage(1105, "skip", "スキップ数");
            // Ids 10371 to 10376 belong to the sheet view: a warning about copy size, filter
            // entries in parentheses, two buttons and a department header.
            Messages.SetMessage(10371, "The selection is too large to copy. Save the workbook and open it in Excel.", "選択した範囲が大きすぎるので、コピーできません。保存して Excel で開いてください。");
            Messages.SetMessage(10372, "(Blanks)", "(空白)");
            Messages.SetMessage(10373, "(Select All)", "(すべて選択)");
            Messages.SetMessage(10374, "Cancel", "キャンセル");
            Messages.SetMessage(10375, "Clear", "クリア");
            Messages.SetMessage(10376, "Department", "部署");
            // Ids 10377 to 10404 and 10427 to 10429 belong to the folder size check. Id 10378 says
            // the drive's NTFS master file table is read directly, that administrator rights are
            // needed, and what 'Size on disk' means.
            Messages.SetMessage(10377, "Folder Sizes", "フォルダーの容量");
            Messages.SetMessage(10378, "Reads the NTFS master file table directly to show the size of every folder on the drive in seconds (run FAD as administrator). Nothing is changed. Save the result and compare it with a previous result to see which folders grew. \"Size on disk\" is the space actually used (files that are only in OneDrive are almost 0).", "NTFS の MFT を直接読み取り、ドライブのすべてのフォルダーのサイズを数秒で集計します（FAD を管理者として実行してください）。何も変更しません。結果を保存して前回と比較すると、増えたフォルダーが分かります。「ディスク上のサイズ」は実際の使用量です（OneDrive のオンラインのみのファイルはほぼ 0）。");
            Messages.SetMessage(10379, "Drive", "ドライブ");
            Messages.SetMessage(10380, "Check", "調査");
            Messages.SetMessage(10381, "Save...", "保存...");
            Messages.SetMessage(10382, "Compare with previous...", "前回と比較する...");
            Messages.SetMessage(10383, "Folder", "フォルダー");
            Messages.SetMessage(10384, "Size", "サイズ");
            Messages.SetMessage(10385, "Files", "ファイル数");
            Messages.SetMessage(10386, "Folders", "フォルダー数");
            Messages.SetMessage(10387, "Change", "前回から");
            // Id 10388 takes the drive as {0} and a percentage as {1}. The % sign is part of the
            // text, so {1} gets a bare number, as in 'Scanning C ... 40%'.
            Messages.SetMessage(10388, "Scanning {0} ... {1}%", "{0} を調査しています… {1}%");
            // Ids 10389 and 10390 are the two failure texts: a drive that could not be read
            // without administrator rights, and a drive that is not a local NTFS drive.
            Messages.SetMessage(10389, "The drive could not be read. Run FAD as administrator.", "ドライブを読めませんでした。FAD を管理者として実行してください。");
            Messages.SetMessage(10390, "Only local NTFS drives can be scanned.", "調査できるのは、この PC の NTFS のドライブだけです。");
            // Id 10391 takes five values. {0} is followed by ':\\' in the source, an escaped
            // single backslash, so {0} is a drive letter without a colon: with C it shows 'C:\'.
            // The values come in the same order in both languages, but the Japanese puts the file
            // and folder counts in full-width parentheses.
            Messages.SetMessage(10391, "{0}:\\  {1}  ({2} files, {3} folders)  scanned in {4} s", "{0}:\\  {1}（ファイル {2}、フォルダー {3}）  {4} 秒で調査しました");
            Messages.SetMessage(10392, "New", "新規");
            // Id 10393 has two description|pattern pairs, one for *.xlsx and one for *.tsv.
            Messages.SetMessage(10393, "Excel workbook (*.xlsx)|*.xlsx|Tab-separated text (*.tsv)|*.tsv", "Excel ブック (*.xlsx)|*.xlsx|タブ区切り (*.tsv)|*.tsv");
            Messages.SetMessage(10394, "Saved: ", "保存しました: ");
            Messages.SetMessage(10395, "Path", "パス");
            Messages.SetMessage(10396, "Size (bytes)", "サイズ（バイト）");
            Messages.SetMessage(10397, "Depth", "階層");
            // Id 10398 takes the file compared with, the time of that scan and the drive total as
            // {0} to {2}.
            Messages.SetMessage(10398, "Compared with: {0} (scanned {1})  Drive total: {2}", "比較結果: {0}（{1} に調査したもの）  ドライブ全体: {2}");
            // Id 10399 is the error for a file that is not a saved folder size result. Id 10448 is
            // the same error for the file change check.
            Messages.SetMessage(10399, "The file could not be read as a saved folder size result.", "保存したフォルダーの容量の結果として読めませんでした。");
            // Ids 10400 to 10404 are grid commands for copy, select all and zoom. 'Copy' also
            // exists as id 1010, and zoom texts appear again in ids 11027 to 11029.
            Messages.SetMessage(10400, "Copy", "コピー");
            Messages.SetMessage(10401, "Select All", "すべて選択");
            Messages.SetMessage(10402, "Zoom In", "拡大");
            Messages.SetMessage(10403, "Zoom Out", "縮小");
            Messages.SetMessage(10404, "Zoom 100%", "100% に戻す");
            // Ids 10427 to 10429 are written here, before 10405, instead of after 10426. The
            // position in the method does not follow the numbers.
            Messages.SetMessage(10427, "Size on disk", "ディスク上のサイズ");
            // Id 10428 shows the size on disk as {0} and the logical size as {1}, in the same
            // order in both languages.
            Messages.SetMessage(10428, "on disk {0} / size {1}", "ディスク上 {0}・サイズ {1}");
            Messages.SetMessage(10429, "Size on disk (bytes)", "ディスク上のサイズ（バイト）");
            // Ids 10405 to 10426 belong to the password-protected file check. Id 10406 lists the
            // file types checked and states that the files are only read, never changed.
            Messages.SetMessage(10405, "Password-Protected Files", "パスワード付きファイル");
            Messages.SetMessage(10406, "Checks the Excel, Word, PowerPoint, PDF and zip files under a folder and lists those that need a password to open. Files are only read and never changed. Setting or removing passwords is a feature of File Password Checker (FPC).", "フォルダーの下の Excel・Word・PowerPoint・PDF・zip をチェックし、開くのにパスワードが必要なものを一覧にします。ファイルは読むだけで、変更しません。パスワードの設定・解除は File Password Checker（FPC）の機能です。");
            Messages.SetMessage(10407, "Folder", "フォルダー");
            Messages.SetMessage(10409, "Show only password-protected files and files that could not be read", "パスワード付きと、読めなかったものだけ表示");
            Messages.SetMessage(10411, "Result", "結果");
            Messages.SetMessage(10412, "Note", "補足");
            Messages.SetMessage(10413, "Modified", "更新日時");
            // Ids 10414 to 10417 and 10420 to 10422 are the result values of the check. Id 10422
            // marks a file that has only a permissions password and opens without one.
            Messages.SetMessage(10414, "Password-protected", "パスワード付き");
            Messages.SetMessage(10415, "No password", "パスワードなし");
            Messages.SetMessage(10416, "Could not be read (damaged or another format)", "読めない（壊れている・形式が違う）");
            Messages.SetMessage(10417, "Could not open (access denied or in use)", "開けない（権限がない・使用中）");
            Messages.SetMessage(10419, "The folder was not found.", "フォルダーが見つかりません。");
            Messages.SetMessage(10420, "Rights management (IRM)", "権限の管理（IRM）");
            Messages.SetMessage(10421, "Encrypted with a certificate", "証明書で暗号化");
            Messages.SetMessage(10422, "Permissions password only (opens without a password)", "権限のパスワードだけ（開くのにパスワードは不要）");
            // Id 10423 takes two counts for the progress line. Id 10424 takes four values for the
            // summary, with the seconds in {3}. Ids 10425 and 10426 begin with a separator and are
            // added after that summary.
            Messages.SetMessage(10423, "Checking ... {0} files, {1} password-protected", "チェックしています… {0} ファイル、パスワード付き {1}");
            Messages.SetMessage(10424, "{0} files checked: {1} password-protected, {2} could not be read ({3} s)", "{0} ファイルをチェックしました。パスワード付き {1}、読めない {2}（{3} 秒）");
            Messages.SetMessage(10425, ", {0} folders could not be opened", "。開けなかったフォルダー {0}");
            Messages.SetMessage(10426, " (stopped)", "（途中で中止しました）");
            // Ids 10430 to 10451 belong to the file change check. The text of id 10431 says it
            // uses SHA-256 hashes and finds content changes even when date and size stay the same.
            // Id 10435 explains the quick option, which gives up that detection for files whose
            // date and size are unchanged.
            Messages.SetMessage(10430, "File Change Check", "ファイルの変更チェック");
            Messages.SetMessage(10431, "Computes the SHA-256 hash of every file under a folder. Save the result, and compare it with a later check to find files that were changed, added or deleted, including files whose contents changed while the date and size stayed the same. Files are only read, never changed.", "フォルダーの下の全部のファイルの SHA-256（ハッシュ値）を計算します。結果を保存しておき、あとでチェックした結果と比較すると、変更・追加・削除されたファイルが分かります（更新日時やサイズを変更せずに中身だけ変更したものも分かります）。ファイルは読むだけで、変更しません。");
            Messages.SetMessage(10432, "Previous result", "前回の結果");
            Messages.SetMessage(10434, "Show only changes (and files that could not be read)", "変更されたもの（と読めなかったもの）だけ表示");
            Messages.SetMessage(10435, "Quick: reuse the previous hash when the date and size are unchanged (contents-only changes are not detected)", "速く: 更新日時とサイズが前回と同じファイルは前回の値を使う（中身だけの変更は分からなくなります）");
            // Ids 10436 to 10441 are the states of each file in a comparison. Id 10438 is the
            // state for a content change with the same date and size, the case that only a full
            // hash can find.
            Messages.SetMessage(10436, "Unchanged", "同じ");
            Messages.SetMessage(10437, "Changed", "変更");
            Messages.SetMessage(10438, "Contents changed (same date and size)", "中身だけ変更（日時・サイズは同じ）");
            Messages.SetMessage(10439, "Added", "追加");
            Messages.SetMessage(10440, "Deleted", "削除");
            Messages.SetMessage(10441, "Not read (online-only file)", "読んでいない（オンラインのみのファイル）");
            Messages.SetMessage(10444, "State", "状態");
            Messages.SetMessage(10445, "Computing ... {0} files, {1}", "計算しています… {0} ファイル、{1}");
            // Id 10446 takes seven values, {0} to {6}: the file compared with, its check time, and
            // five counts in the order changed, contents only, added, deleted and unchanged. Both
            // languages keep this order.
            Messages.SetMessage(10446, "Compared with: {0} (checked {1})  Changed {2}, contents only {3}, added {4}, deleted {5}, unchanged {6}", "比較結果: {0}（{1} にチェックしたもの）  変更 {2}、中身だけ変更 {3}、追加 {4}、削除 {5}、変更なし {6}");
            // Id 10447 takes five values: a file count, a value in parentheses after it, the
            // seconds, the unreadable count and the count of files that were not read.
            Messages.SetMessage(10447, "{0} files ({1}) checked in {2} s, {3} could not be read, {4} online-only not read", "{0} ファイル（{1}）を {2} 秒でチェックしました。読めない {3}、オンラインのみで読んでいない {4}");
            Messages.SetMessage(10449, "Check for passwords", "パスワード付きをチェック");
            Messages.SetMessage(10451, ", {0} password-protected", "・パスワード付き {0} 件");
            // Id 10526 is placed between 10451 and 10527. The other server migration ids, 10515 to
            // 10525, appear much later in the method.
            Messages.SetMessage(10526, "Source permissions", "移行元の権限");
            // Ids 10527, 10550 and 1252 describe command-line usage as text. Option names such as
            // /filehash, /previous, /quick and /file are written the same in both languages, and
            // they must be kept in step with what the command accepts by hand, because nothing
            // here checks them.
            Messages.SetMessage(10527, "Usage: FADCMD.EXE /filehash folder [/previous previous.xlsx] [/quick true|false] [/file output file] (the folder or the previous result was not found)", "使い方: FADCMD.EXE /filehash フォルダー [/previous 前回の結果.xlsx] [/quick true|false] [/file 出力ファイル]（フォルダーか前回の結果が見つかりません）");
            // Ids 10528 to 10530 concern the /history option. Ids 10529 and 10530 end with ': ' so
            // that a path follows.
            Messages.SetMessage(10528, "/history cannot be used together with /file or /format txt.", "「/history」は「/file」「/format txt」と一緒に使えません。");
            Messages.SetMessage(10529, "There is no previous output in the history folder, so it was only saved: ", "履歴のフォルダーに前回の出力がないので、保存だけしました: ");
            Messages.SetMessage(10530, "Comparing with the previous output: ", "前回の出力と比較します: ");
            // Ids 10531 to 10553 belong to the risky-permission check. Id 10532 defines the main
            // case: broad accounts such as Everyone or Domain Users that can write, delete or
            // change permissions. Ids 10541 to 10543 give the reasons behind the levels named in
            // ids 10537 to 10539.
            Messages.SetMessage(10531, "Risky permissions check", "危険な権限の検査");
            Messages.SetMessage(10532, "From an authority output (xlsx file created on the List tab), lists the permissions that let damage from ransomware or mistakes spread widely: accounts that many people belong to (Everyone, Authenticated Users, Users, Domain Users and so on) that can write, delete, or change permissions. Folders and files are not changed.", "権限出力（「一覧」タブで作成した xlsx）から、ランサムウェアや誤操作で被害が広がりやすい権限を一覧にします。多くのユーザーが所属するアカウント（Everyone・Authenticated Users・Users・Domain Users など）が、書き込み・削除・権限の変更をできるところです。フォルダー・ファイルは変更しません。");
            Messages.SetMessage(10533, "(Turn on \"Also list for reference\" to also see other accounts that can change permissions.)", "（「参考も出力する」をオンにすると、権限を変更できるほかのアカウントも出力します）");
            Messages.SetMessage(10534, "Also list for reference: other accounts (not administrators or SYSTEM) that can change permissions", "参考も出力する：管理者・SYSTEM 以外で、権限の変更・所有権の取得ができるアカウント");
            Messages.SetMessage(10535, "Risky permissions", "危険な権限");
            Messages.SetMessage(10536, "Risk", "危険度");
            Messages.SetMessage(10537, "High", "高");
            Messages.SetMessage(10538, "Medium", "中");
            Messages.SetMessage(10539, "Reference", "参考");
            Messages.SetMessage(10540, "Reason", "理由");
            Messages.SetMessage(10541, "An account that many people belong to can also change permissions or take ownership (Full control and so on).", "多くのユーザーが所属するアカウントが、権限の変更・所有権の取得もできる（フル コントロールなど）");
            Messages.SetMessage(10542, "An account that many people belong to can write and delete (ransomware or a mistake can damage it widely).", "多くのユーザーが所属するアカウントが、書き込み・削除できる（ランサムウェアや誤操作で被害が広がる）");
            Messages.SetMessage(10543, "An account other than administrators or SYSTEM can change permissions or take ownership.", "管理者・SYSTEM 以外のアカウントが、権限の変更・所有権の取得もできる");
            // Id 10544 states the scope of the check: directly set permissions only, except that
            // inherited ones are also checked for the target folder, and deny entries are ignored.
            Messages.SetMessage(10544, "Only permissions set directly are checked (for the target folder, permissions inherited from above are also checked). Deny entries are not checked.", "直接設定した許可を見ます（対象フォルダーは、上から継承した許可も見ます）。拒否は見ません。");
            // Id 10545 takes three counts in the order high, medium, reference, matching the level
            // names above. The Japanese separates them with full-width spaces.
            Messages.SetMessage(10545, "High {0}   Medium {1}   Reference {2}", "高 {0}　中 {1}　参考 {2}");
            Messages.SetMessage(10546, "No risky permissions were found.", "危険な権限は見つかりませんでした。");
            Messages.SetMessage(10547, "Where set", "設定");
            Messages.SetMessage(10548, "Directly", "直接");
            Messages.SetMessage(10549, "Inherited from above", "上から継承");
            // Id 10550 is the usage line for /risk. The note in parentheses at its end covers the
            // case where no authority output was found.
            Messages.SetMessage(10550, "Usage: FADCMD.EXE /risk output.xlsx [/file report file] [/all true|false] (the authority output (xlsx, tsv or txt) was not found)", "使い方: FADCMD.EXE /risk 権限出力.xlsx [/file 出力ファイル] [/all true|false]（権限出力（xlsx・tsv・txt）が見つかりません）");
            Messages.SetMessage(10551, "Specify the authority output to read.", "読み込む権限出力を指定してください。");
            // Ids 10552 and 10553 are single notices. Id 10553 ends with ': ' so that the output
            // path follows.
            Messages.SetMessage(10552, "Some permissions for this place will not be applied, so the inheritance was not cut.", "この場所に反映しない権限があるので、継承は切りませんでした。");
            Messages.SetMessage(10553, "The output was truncated, so it will not be compared next time: ", "打ち切ったので、次の回に比較する相手にしません: ");
            // Ids 10555 to 10570 belong to the change history window. Id 10556 takes the log
            // folder as {0} and states that this history is never deleted automatically.
            Messages.SetMessage(10554, "Confirm before applying", "反映する前の確認");
            Messages.SetMessage(10555, "Change History", "変更の履歴");
            Messages.SetMessage(10556, "Shows the permission changes made on this PC (permissions, inheritance, replace, owner, change list), from the operation log in {0}. Double-click a row to open the place in Explorer. This history is not deleted automatically.", "この PC で行った権限の変更（権限・継承・置換・所有者・変更リスト）を、操作ログ（{0}）から一覧にします。行をダブルクリックすると、その場所をエクスプローラーで開きます。この履歴は自動では削除されません。");
            Messages.SetMessage(10557, "Search:", "検索:");
            Messages.SetMessage(10558, "Period:", "期間:");
            Messages.SetMessage(10559, "Last {0} days", "直近 {0} 日");
            Messages.SetMessage(10560, "All", "すべて");
            Messages.SetMessage(10561, "Failures only", "失敗だけ");
            Messages.SetMessage(10562, "Reload", "再読み込み");
            Messages.SetMessage(10563, "Date and time", "日時");
            Messages.SetMessage(10564, "User", "ユーザー");
            Messages.SetMessage(10565, "Operation", "操作");
            Messages.SetMessage(10566, "Place", "場所");
            Messages.SetMessage(10567, "Details", "内容");
            Messages.SetMessage(10568, "Target machine", "操作先");
            // Id 10569 names the menu paths as fixed text. Id 11000 is another form of the same
            // message with five placeholders for the menu captions, so its captions can come from
            // other entries instead of being written into it.
            Messages.SetMessage(10569, "No permission changes are recorded. (Turn on Tools > Event log (text) and Log > Record logs to record them.)", "権限の変更の記録はありません。（「ツール」→「イベントログ(テキスト)」と「ログ」→「ログを記録する」がオンのときに記録します）");
            // Id 10570 takes three counts: rows shown, total changes and log files read.
            Messages.SetMessage(10570, "{0} shown / {1} changes (from {2} log files)", "{0} 件を表示 / 変更 {1} 件（ログ {2} ファイル）");
            // Ids 10571 to 10588 belong to the output history. Id 10572 says that two kept outputs
            // can be compared into an audit report.
            Messages.SetMessage(10571, "Output History", "出力の履歴");
            Messages.SetMessage(10572, "Each time you output permissions on the List tab, the output is kept automatically for each target folder. Select two to compare them: added, removed and changed permissions are written to an audit report (xlsx). Folders kept with the /history command also appear if placed under the save folder.", "「一覧」タブで権限出力するたびに、出力を対象のフォルダーごとに自動で残します。2 つを選択して比較すると、権限の追加・削除・変更を監査レポート（xlsx）にします。コマンドの /history で残したフォルダーも、保存先の下に置けば一覧に表示されます。");
            Messages.SetMessage(10573, "Target:", "対象:");
            Messages.SetMessage(10574, "Output date and time", "出力の日時");
            Messages.SetMessage(10575, "Size", "サイズ");
            Messages.SetMessage(10576, "File", "ファイル");
            Messages.SetMessage(10577, "Open", "開く");
            Messages.SetMessage(10578, "Compare with previous", "前の回と比較する");
            Messages.SetMessage(10579, "Compare the two selected", "選択した 2 つを比較する");
            Messages.SetMessage(10580, "Open folder", "フォルダーを開く");
            // Ids 10581 and 10582 frame the number of outputs kept per target. Id 10582 states
            // that 0 keeps none and that the oldest outputs are deleted first.
            Messages.SetMessage(10581, "Keep:", "残す数:");
            Messages.SetMessage(10582, "outputs per target (0 = do not keep). Older ones are deleted.", "回分（対象ごと。0 にすると残しません）。古いものから削除します。");
            Messages.SetMessage(10583, "Save to:", "保存先:");
            Messages.SetMessage(10584, "Browse...", "参照...");
            Messages.SetMessage(10585, "No output history yet. Outputs are kept here when you output permissions on the List tab.", "まだ出力の履歴はありません。「一覧」タブで権限出力すると、ここに残ります。");
            Messages.SetMessage(10586, "Select two outputs to compare.", "比較する 2 つを選択してください。");
            Messages.SetMessage(10587, "Kept in the output history: ", "出力の履歴に残しました: ");
            // Id 10588 takes the target as {0}, the number of outputs as {1} and the latest time
            // as {2}.
            Messages.SetMessage(10588, "{0}  ({1} outputs, latest {2})", "{0}　（{1} 回・最新 {2}）");
            Messages.SetMessage(10589, "Settings", "設定");
            // Ids 10590 to 10613 belong to editing permission cells in the list and applying them.
            // Id 10591 describes the steps: edit a cell with a double-click or F2, compare with
            // the current permissions, then apply after typing a four-digit number. Only edited
            // cells are compared.
            Messages.SetMessage(10590, "Check and apply changes...", "差分を確認して反映...");
            Messages.SetMessage(10591, "Double-click a permission cell (an account column of the FAD sheet), or press F2, to change the permission by choosing from a list. Then use this button to check the differences from the current permissions and apply them (nothing changes until you enter the 4-digit number). Only the cells you changed are compared. Inheritance cannot be changed here. For details, see the Operations Manual (List > \"Check and apply changes\").", "一覧の権限のセル（FAD シートのアカウントの列）をダブルクリック（または F2）すると、選択肢から選んで権限を編集できます。編集したら、このボタンで現在の権限との差分を確認してから反映します（4 桁の番号を入力するまで何も変更しません）。比較するのは編集したセルだけです。継承は、ここでは変更できません。詳しくは操作マニュアル（一覧 →「差分を確認して反映」）。");
            Messages.SetMessage(10592, "Change Permission", "権限の編集");
            Messages.SetMessage(10593, "Place:", "場所:");
            Messages.SetMessage(10594, "Account:", "アカウント:");
            Messages.SetMessage(10595, "Inherited (cannot change here):", "継承（ここでは変更できません）:");
            Messages.SetMessage(10596, "None", "なし");
            Messages.SetMessage(10597, "Permissions set directly on this place (add, delete, or choose from the lists):", "この場所に直接つけている権限（追加・削除、または選択肢から選択し直す）:");
            Messages.SetMessage(10598, "Type", "種類");
            Messages.SetMessage(10599, "Permission", "権限");
            Messages.SetMessage(10600, "Applies to", "適用先");
            Messages.SetMessage(10601, "Add", "追加");
            Messages.SetMessage(10602, "Delete", "削除");
            Messages.SetMessage(10603, "Cell contents:", "セルの内容:");
            Messages.SetMessage(10604, "This cell cannot be changed because its contents cannot be read: ", "このセルの書き方が読めないので、編集できません: ");
            // Id 10605 puts the number of edited cells, {0}, inside the button caption.
            Messages.SetMessage(10605, "Check and apply changes ({0})...", "差分を確認して反映（{0}）...");
            // Id 10606 explains that an output over the row limit cannot be applied from here.
            Messages.SetMessage(10606, "The output exceeds the Excel row limit, so it cannot be applied from here.", "出力が Excel の行の上限を超えているので、ここからは反映できません。");
            Messages.SetMessage(10607, "Applied. Output again to see the current permissions.", "反映しました。現在の権限を確認するには、もう一度出力してください。");
            // Id 10608 is the prefix for a cell kept unchanged. 'Keep as is:' also appears in ids
            // 11202 and 11203, which describe it as the form used when permissions do not match a
            // standard combination.
            Messages.SetMessage(10608, "Keep as is: {0}", "そのまま: {0}");
            Messages.SetMessage(10609, "Changed to", "編集した権限");
            // Id 10610 states that applying is an Enterprise feature while comparing works in
            // every edition. Ids 1148, 1152 and 10225 state other limits by edition.
            Messages.SetMessage(10610, "Applying (server migration, permissions from Excel, changes made on the List tab) is an Enterprise feature. You can check the differences in any edition.", "反映（データ移行・Excel からの権限の反映・一覧タブで編集した権限）は、エンタープライズ版の機能です。差分の確認は、どのエディションでもできます。");
            // Id 10611 begins with a space and puts {0} in parentheses before a % sign, so it
            // takes a bare percentage.
            Messages.SetMessage(10611, " ({0}%)", "（{0}%）");
            Messages.SetMessage(10612, "Elapsed {0}    {1}", "経過 {0}　　{1}");
            Messages.SetMessage(10613, "Read {0} rows", "読み込み {0} 行");
            // Ids 10615 to 10620 concern shares and owners. Ids 10619 and 10620 take the value
            // that could not be shown as a name as {0}.
            Messages.SetMessage(10615, "This folder is not shared.", "このフォルダーは共有されていません。");
            Messages.SetMessage(10617, "Unable to display current owner.", "現在の所有者を表示できません。");
            Messages.SetMessage(10618, "Owner:", "所有者:");
            Messages.SetMessage(10619, "Account Unknown({0})", "不明なアカウント({0})");
            Messages.SetMessage(10620, "Account Deleted({0})", "削除されたアカウント({0})");
            // Ids 10700 to 10747 describe applying changes with an undo record, cancelling partway
            // and restoring. Ids 10703 to 10708 and 10715 to 10716 are labels ending in ': ',
            // followed by a count or a path.
            Messages.SetMessage(10700, "FAD stopped applying permissions partway.", "権限の反映を途中で中止しました。");
            Messages.SetMessage(10701, "FAD restored permissions.", "権限を元に戻しました。");
            Messages.SetMessage(10702, "Some permissions could not be restored.", "権限を元に戻せないものがありました。");
            Messages.SetMessage(10703, "Written: ", "書いた件数: ");
            Messages.SetMessage(10704, "Not written: ", "書き込んでいない件数: ");
            Messages.SetMessage(10705, "Last written: ", "最後に書いたもの: ");
            Messages.SetMessage(10706, "Undo file: ", "元に戻すファイル: ");
            Messages.SetMessage(10707, "Restored: ", "戻した件数: ");
            Messages.SetMessage(10708, "Not restored: ", "戻せなかった件数: ");
            Messages.SetMessage(10709, " (the list is in the operation history of 3.1, or in the .errors.txt next to the undo file)", "（一覧は 3.1 の操作履歴か、元に戻すファイルの横の .errors.txt）");
            // Ids 10710 and 10711 are the two reasons a change stops before it is made: the old
            // permissions could not be read, or the undo file could not be written. Both end with
            // ': ' for the path.
            Messages.SetMessage(10710, "The permissions before the change could not be read, so nothing was changed: ", "変更前の権限を読めないので、変更しませんでした: ");
            Messages.SetMessage(10711, "The undo file could not be written, so the change was stopped here: ", "元に戻すファイルに書き込めないので、ここで中止しました: ");
            Messages.SetMessage(10712, "The undo file could not be read.", "元に戻すファイルを読めませんでした。");
            // Id 10713 counts the items that Windows left not inheriting when the run stopped. It
            // says the effective permissions are unchanged and that undo makes these items inherit
            // again.
            Messages.SetMessage(10713, "Set to not inherit by Windows when stopped (same effective permissions; undo makes them inherit again): ", "中止したときに Windows が継承しない形にした件数（実効の権限は前と同じ。元に戻すと継承する形にもどる）: ");
            Messages.SetMessage(10714, "FAD stopped restoring permissions partway.", "権限を元に戻すのを途中で中止しました。");
            Messages.SetMessage(10715, "Not restored yet: ", "まだ戻していない件数: ");
            Messages.SetMessage(10716, "Last restored: ", "最後に戻したもの: ");
            Messages.SetMessage(10717, "This key is an upgrade key from an earlier version. Register it in version 3.0 first, then copy the lic file to the 3.1 folder.", "このキーは前のバージョンからのアップグレード用です。3.0 で登録してから、lic のファイルを 3.1 のフォルダーにコピーしてください。");
            // Id 10718 takes the total and its split into folders and files as {0} to {2}. Id
            // 10719 is the form used while counting is still running, with {0} as a lower bound.
            Messages.SetMessage(10718, "Folders and files below: {0} (folders {1}, files {2})", "下のフォルダー・ファイル: {0} 件（フォルダー {1}・ファイル {2}）");
            Messages.SetMessage(10719, "Folders and files below: {0} or more (counting...)", "下のフォルダー・ファイル: {0} 件以上（集計しています…）");
            // Id 10720 states why cancelling can be offered: the permissions before the change are
            // recorded first, so everything changed up to the stop can be undone.
            Messages.SetMessage(10720, "You can cancel partway. FAD first records the permissions before the change, so what was changed up to that point can be undone.", "途中でキャンセルできます。先に変更前の権限を記録するので、中止したところまでは元に戻せます。");
            // Ids 10721 to 10723 take a position and a total, '{0} / {1}', for the recording,
            // applying and restoring steps. Ids 10724 and 10725 begin with four spaces and are
            // added to those lines.
            Messages.SetMessage(10721, "Recording the permissions before the change (for undo)...  {0} / {1}", "元に戻すために、変更前の権限を記録しています…　{0} / {1} 件");
            Messages.SetMessage(10722, "Applying to all below...  {0} / {1}", "下の階層をそろえています…　{0} / {1} 件");
            Messages.SetMessage(10723, "Restoring...  {0} / {1}", "元に戻しています…　{0} / {1} 件");
            Messages.SetMessage(10724, "    Failed: {0}", "　　失敗 {0} 件");
            Messages.SetMessage(10725, "    {0} items/s", "　　{0} 件/秒");
            // Id 10726 says the current item is finished before the run stops. Id 10727 says the
            // items not yet reached keep their earlier permissions.
            Messages.SetMessage(10726, "Cancelling... (it stops after the current item)", "キャンセルしています…（現在の 1 件を書き終えたら停止します）");
            Messages.SetMessage(10727, "Stopped partway. The rest below was not changed (it still has the earlier permissions).", "途中で中止しました。残りは変更していません（前の権限のままです）。");
            Messages.SetMessage(10728, "Undo the changes", "変更した分を元に戻す");
            Messages.SetMessage(10729, "Save the list of failures...", "失敗の一覧を保存...");
            Messages.SetMessage(10730, "Text (tab separated) (*.txt)|*.txt", "テキスト（タブ区切り） (*.txt)|*.txt");
            // Id 10731 asks whether to cancel and close while the run continues. Its second line,
            // after \r\n, says the changes so far and the undo file remain.
            Messages.SetMessage(10731, "It is still running. Cancel and close?\r\nWhat was changed up to that point stays as it is (the undo file is kept).", "まだ実行中です。キャンセルして閉じますか？\r\n中止したところまでの変更は、そのまま残ります（元に戻すファイルも残します）。");
            Messages.SetMessage(10732, "There are changes that are not applied yet. Apply them or discard them first.", "まだ反映していない変更があります。先に「変更を反映」か「変更を取り消す」をしてください。");
            Messages.SetMessage(10733, "{0} items could not be changed.", "{0} 件は変更できませんでした。");
            Messages.SetMessage(10734, "Not recorded before the change (cannot be undone): ", "変更前を記録できなかった件数（元に戻せません）: ");
            Messages.SetMessage(10735, "Nothing was changed.", "何も変更していません。");
            Messages.SetMessage(10736, "Set the {0} items changed by this operation back to the permissions before the change?", "この操作で変更した {0} 件を、変更前の権限に戻しますか？");
            // Id 10737 is a header row for tab-separated text, 'Path' and 'Reason' separated by \t
            // in both languages. The tab must stay, and both texts need the same number of tabs,
            // or the columns no longer line up with the header.
            Messages.SetMessage(10737, "Path\tReason", "パス\t理由");
            // Ids 10738 and 10739 follow the pattern of ids 10721 to 10723. Id 10739 is the form
            // used while the total is still being counted.
            Messages.SetMessage(10738, "Applying the permissions...  {0} / {1}", "権限を反映しています…　{0} / {1} 件");
            Messages.SetMessage(10739, "Applying the permissions...  {0} (counting all...)", "権限を反映しています…　{0} 件（全体を集計しています…）");
            // Id 10740 takes the number of items below that could not be written.
            Messages.SetMessage(10740, "Applied, but {0} items below could not be written.", "反映しましたが、下の {0} 件には書き込めませんでした。");
            Messages.SetMessage(10741, "Stopped partway. The folders and files not reached yet were not changed (they still have the earlier permissions).", "途中で中止しました。まだ反映していないフォルダー・ファイルは変更していません（前の権限のままです）。");
            // Id 10742 points to the undo button by its caption in brackets. That caption is id
            // 10728, so renaming the button means editing this text too.
            Messages.SetMessage(10742, "This folder itself already has the new permissions. [Undo the changes] puts everything back as before.", "このフォルダー自身は、もう新しい権限になっています。［変更した分を元に戻す］で、全部を前に戻せます。");
            Messages.SetMessage(10743, "less than 1 s", "1 秒未満");
            // Ids 10744 to 10747 describe changes to inheritance. Ids 10746 and 10747 differ only
            // in whether the inherited permissions were copied or removed, the same two choices
            // offered in id 1111.
            Messages.SetMessage(10744, "Inheritance", "継承");
            Messages.SetMessage(10745, "Inheritance from the parent: turned on", "親からの継承: オンにしました");
            Messages.SetMessage(10746, "Inheritance from the parent: turned off (the inherited permissions were copied as explicit permissions)", "親からの継承: オフにしました（継承していた権限は、直接の権限としてコピーしました）");
            Messages.SetMessage(10747, "Inheritance from the parent: turned off (the inherited permissions were removed)", "親からの継承: オフにしました（継承していた権限は削除しました）");
            // Ids 10748 to 10755 are progress and cancel texts for the reports. Ids 10750 and
            // 10755 take a position and a total.
            Messages.SetMessage(10748, "Checking the account and its groups...", "アカウントと所属グループを確認しています…");
            Messages.SetMessage(10749, "Reading the authority output...", "権限出力を読んでいます…");
            Messages.SetMessage(10750, "Looking for the permissions of the account...  {0} / {1}", "アカウントの権限を検索しています…　{0} / {1} 件");
            Messages.SetMessage(10751, "Writing the report...", "レポートを作成しています…");
            Messages.SetMessage(10752, "Cancelled. No report was created.", "キャンセルしました。レポートは作成していません。");
            Messages.SetMessage(10753, "Cancelling... (it stops when the current step ends)", "キャンセルしています…（現在の段階が終わったら停止します）");
            Messages.SetMessage(10754, "It is still creating the report. Cancel and close?", "まだ作成しています。キャンセルして閉じますか？");
            Messages.SetMessage(10755, "Looking for risky permissions...  {0} / {1}", "危険な権限を検索しています…　{0} / {1} 件");
            // Id 10756 has two placeholders, for folders or files and for permissions, and asks
            // for a four-digit number. Unlike id 10236, it says the change can be undone. Id 10759
            // is the selected-accounts form, with three placeholders.
            Messages.SetMessage(10756, "The permissions of deleted accounts will be removed from the actual folders / files.\r\nFolders / files: {0}   Permissions: {1}\r\n\r\nYou can cancel partway and undo the changes afterwards (FAD records the permissions before the change). To continue, enter the 4-digit number below.", "削除済みアカウントの権限を、実際のフォルダー／ファイルから削除します。\r\nフォルダー／ファイル：{0}　　権限：{1}\r\n\r\n途中でキャンセルでき、あとで元に戻せます（変更前の権限を記録します）。続ける場合は、下の 4 桁の番号を入力してください。");
            Messages.SetMessage(10757, "Removing...  {0} / {1} folders / files", "削除しています…　{0} / {1} 件（フォルダー／ファイル）");
            Messages.SetMessage(10758, "Stopped partway. The folders / files not reached yet were not changed (they still have the earlier permissions).", "途中で中止しました。まだのフォルダー／ファイルは変更していません（前の権限のままです）。");
            Messages.SetMessage(10759, "The permissions set directly for the selected accounts will be removed from the actual folders / files.\r\nAccounts: {0}   Folders / files: {1}   Permissions: {2}\r\n\r\nYou can cancel partway and undo the changes afterwards (FAD records the permissions before the change). Owners are not changed. To continue, enter the 4-digit number below.", "選択したアカウントの直接設定された権限を、実際のフォルダー／ファイルから削除します。\r\nアカウント：{0}　　フォルダー／ファイル：{1}　　権限：{2}\r\n\r\n途中でキャンセルでき、あとで元に戻せます（変更前の権限を記録します）。所有者は変更しません。続ける場合は、下の 4 桁の番号を入力してください。");
            // Ids 10760 to 10775 belong to the change list. Id 10762 describes the diff mode: for
            // each account in the list, the direct permissions at a place are replaced by the
            // list's rows. Accounts are compared by SID, so a name, a SID or a different letter
            // case all match the same account.
            Messages.SetMessage(10760, "Change list", "変更リスト");
            Messages.SetMessage(10761, "Apply the change list", "変更リストを反映する");
            Messages.SetMessage(10762, "The permissions of the folders and files in this list will be changed (the changes in the change list are written to the actual folders and files).\r\nYou can cancel partway and undo the changes afterwards (FAD records the permissions before the change).\r\nIn the diff mode (the default of a change list without \"# mode:\"): for each account in the list, the permissions set directly at that place are replaced by the rows of the list; the account's other direct permissions there (also those with a different \"Apply to\") are removed. Accounts are compared by SID, so it does not matter whether an account is written as a name, a SID or in different upper and lower case.", "この一覧のフォルダー・ファイルの権限を書きかえます（変更リストの変更を、実際のフォルダー・ファイルに書き込みます）。\r\n途中でキャンセルでき、あとで元に戻せます（変更前の権限を記録します）。\r\ndiff の Mode（「# mode:」のない変更リストの既定）では、一覧に出てくるアカウントごとに、その場所の直接の権限を一覧の行で置き換えます。そのアカウントのその場所のほかの直接の権限（適用先が違うものも）は消えます。同じアカウントかは SID で比べるので、名前・SID・大文字小文字のどれで書いても同じです。");
            Messages.SetMessage(10763, "Add", "追加");
            Messages.SetMessage(10764, "Remove", "削除");
            Messages.SetMessage(10765, "Replace below", "下を置き換え");
            Messages.SetMessage(10766, "Inherit", "継承する");
            Messages.SetMessage(10767, "Do not inherit", "継承しない");
            // Id 10768 takes the number of folders and files. Id 10770 takes a count and a
            // description in parentheses.
            Messages.SetMessage(10768, "{0} folders / files", "対象 {0} 件（フォルダー／ファイル）");
            Messages.SetMessage(10769, "The change list is empty.", "変更リストは空です。");
            Messages.SetMessage(10770, "Change list: {0} items ({1})", "変更リスト: {0} 件（{1}）");
            Messages.SetMessage(10771, "Applying the change list...  {0} / {1} folders / files", "変更リストを反映しています…　{0} / {1} 件（フォルダー／ファイル）");
            // Id 10772 states that in batch mode nothing is written until the change list is
            // applied. Ids 10774 and 10513 state what cannot be used in that mode.
            Messages.SetMessage(10772, "Batch mode: changes are collected in the change list. Nothing is written until you use [Apply the change list].", "バッチモード: 変更は変更リストにためます。［変更リストを反映する］を使うまで書き込みません。");
            Messages.SetMessage(10773, "Added to the change list (not written yet).", "変更リストに追加しました（まだ反映していません）。");
            Messages.SetMessage(10774, "This cannot be used in batch mode.", "バッチモードのあいだは使えません。");
            Messages.SetMessage(10775, "Also remove the changes for this folder (file) from the change list, and reload?", "このフォルダー（ファイル）の、変更リストの変更も破棄して、再読み込みしますか？");
            // Ids 10776 to 10787 belong to the settings window. Ids 10780 and 10782 are labels
            // also stored as ids 57 and 58, and ids 10781 and 10783 describe the Windows event log
            // and the log\\FADEventlog_*.tsv file that those options turn on.
            Messages.SetMessage(10776, "Settings", "設定");
            Messages.SetMessage(10777, "Advanced settings", "詳しい設定");
            Messages.SetMessage(10778, "Read and show the owner", "所有者を読んで表示する");
            Messages.SetMessage(10779, "Reads the owner of folders and files and shows it on the permissions screen and in the permission list. Turn this off for file servers that stop when the owner is read (some NAS).", "フォルダー・ファイルの所有者を読み取って、権限の画面と権限の一覧に表示します。所有者を読み取ると応答しなくなるファイルサーバー（一部の NAS など）では、オフにしてください。");
            Messages.SetMessage(10780, "Also write the change history to the Windows event log", "変更の履歴を Windows のイベントログにも記録する");
            Messages.SetMessage(10781, "Also writes permission changes and other operations to the Windows event log (Application, source FAD). How long they stay is set in Windows.", "権限を変更したことなどを、Windows のイベントログ（アプリケーション、ソース FAD）にも記録します。残る日数は Windows の設定です。");
            Messages.SetMessage(10782, "Keep the change history in a file", "変更の履歴をファイルに残す");
            Messages.SetMessage(10783, "Keeps permission changes and other operations in log\\FADEventlog_*.tsv in the FAD folder (not deleted automatically). Shown in \"Change History\".", "権限を変更したことなどを、FAD のフォルダーの log\\FADEventlog_*.tsv に残します（自動では削除されません）。「変更の履歴」の画面で確認できます。");
            Messages.SetMessage(10784, "Logs", "ログ");
            // Id 10785 says that windows already open change language only when they are opened
            // again. Ids 10786 and 10787 concern the choice that follows the Windows display
            // language.
            Messages.SetMessage(10785, "The language was changed. Windows that are open now change when they are opened again.", "言語を切りかえました。いま開いている画面は、開きなおすと切りかわります。");
            Messages.SetMessage(10786, "Match Windows", "Windows に合わせる");
            Messages.SetMessage(10787, "Selects the language of the screen. \"Match Windows\" uses the display language of Windows.", "画面の言葉を選びます。「Windows に合わせる」は Windows の表示言語と同じにします。");
            // Ids 10788 to 10999 belong to the main window. Many tooltips end with a shortcut in
            // parentheses, such as Alt+Up in 10789 and F5 in 10791. The Japanese writes the same
            // shortcut, with ↑ for Up, so a changed shortcut must be edited in both texts.
            Messages.SetMessage(10788, "File Authority Designer", "ファイル権限デザイナー");
            Messages.SetMessage(10789, "Up to the parent folder (Alt+Up)", "上のフォルダーへ（Alt+↑）");
            Messages.SetMessage(10790, "Up", "上へ");
            Messages.SetMessage(10791, "Refresh (F5)", "最新の情報に更新（F5）");
            Messages.SetMessage(10792, "Refresh", "更新");
            Messages.SetMessage(10793, "Apply the changes (the same as \"Apply\" in Explorer; Ctrl+S). Nothing is written to the actual folder until you apply.", "変更を反映（確定。Explorer の「適用」と同じ。Ctrl+S）。反映するまでは、実際のフォルダーに書き込みません");
            Messages.SetMessage(10794, "Apply changes", "変更を反映");
            Messages.SetMessage(10795, "Discard the changes (reload; Ctrl+R)", "変更を破棄（再読み込み。Ctrl+R）");
            Messages.SetMessage(10796, "Discard changes", "変更を取り消す");
            Messages.SetMessage(10797, "Add account", "アカウントを追加");
            Messages.SetMessage(10798, "Add an account (Insert). Enter a name in the box below and click \"Add\".", "アカウントを追加（Insert）。下の欄に名前を入力して「追加」");
            Messages.SetMessage(10799, "Remove account", "アカウントの削除");
            // The numbering goes from 10799 straight to 10900; no id between 10800 and 10899 is
            // passed in this method.
            Messages.SetMessage(10900, "Remove the selected row (Delete). Inherited rows cannot be removed.", "選択した行を削除（Delete）。継承した行は削除できません");
            // Id 10901 names Ctrl+E as the shortcut for creating the list, and id 10980 names the
            // same shortcut.
            Messages.SetMessage(10901, "Create a permission list (Ctrl+E). Creates the list of the permissions of the current folder (the same xlsx as the list tab of v3), then you can save it or open it in Excel.", "権限の一覧を作成（Ctrl+E）。現在のフォルダーの権限の一覧（v3 の一覧タブと同じ xlsx）を作り、保存・Excel で開く");
            // Ids 10902 to 10908 end with the single ellipsis character '…', while entries such as
            // id 10342 end with three periods. Both styles occur in this method.
            Messages.SetMessage(10902, "What the user can actually do... (effective access)", "ユーザーが実際にできること…（実効アクセス）");
            Messages.SetMessage(10903, "Find risky permissions...", "危険な権限の検査…");
            Messages.SetMessage(10904, "Find deleted accounts...", "削除済みアカウントの検索…");
            Messages.SetMessage(10905, "Find unused users...", "使われていないユーザーの検索…");
            Messages.SetMessage(10906, "Find password-protected files...", "パスワード付きファイルの検索…");
            Messages.SetMessage(10907, "Check file changes...", "ファイルの変更チェック…");
            Messages.SetMessage(10908, "List of users and groups...", "ユーザー・グループの一覧…");
            // Ids 10909 to 10917 are menu headings and the names of the two screen themes.
            Messages.SetMessage(10909, "Menu", "メニュー");
            Messages.SetMessage(10910, "Change", "変更");
            Messages.SetMessage(10911, "Batch mode", "バッチモード");
            Messages.SetMessage(10912, "Open change list...", "変更リストを開く…");
            Messages.SetMessage(10913, "Clear change list", "変更リストを空にする");
            Messages.SetMessage(10914, "Reports", "レポート");
            Messages.SetMessage(10915, "Screen theme", "画面のテーマ");
            Messages.SetMessage(10916, "Light", "ライト");
            Messages.SetMessage(10917, "Dark", "ダーク");
            // Id 10918 gives two shortcuts for the address box, Ctrl+L and Alt+D.
            Messages.SetMessage(10918, "Enter a folder path and press Enter (Ctrl+L, Alt+D)", "フォルダーのパスを入力して Enter（Ctrl+L・Alt+D）");
            Messages.SetMessage(10919, "Inherit from the parent folder", "上のフォルダーから継承する");
            // Id 10920 describes turning inheritance off: the user is asked whether to copy or
            // remove the inherited permissions, and nothing is written until the change is
            // applied. Ids 10949 to 10952 are the status texts that follow each choice.
            Messages.SetMessage(10920, "When you turn this off, you are asked whether to copy the inherited permissions to this folder or remove them (the same as \"Inheritance\" in v3). Nothing is written until you apply.", "オフにすると、継承した権限をこのフォルダーにコピーするか、削除するかを確認します（v3 の「継承」と同じ。反映するまでは書き込みません）");
            Messages.SetMessage(10921, "Change owner...", "所有者の変更…");
            Messages.SetMessage(10922, "Change the owner (the same as \"Change owner\" in v3). It may need to run as administrator. Nothing is written until you apply.", "所有者の変更（v3 の「所有者の変更」と同じ。管理者として実行が必要なことがあります。反映するまでは書き込みません）");
            Messages.SetMessage(10923, "D&etails...", "詳細(&E)...");
            // Id 10924 links the Details button to the Windows Permission Entry window and lists
            // the other ways to open it: a double-click or Enter.
            Messages.SetMessage(10924, "Opens the selected row in the same window as \"Permission Entry\" of Windows (basic and advanced permissions). Double-clicking a row or Enter also opens it. Nothing is written until you apply.", "選択した行を、Windows の「アクセス許可エントリ」と同じ画面で開きます（基本・高度なアクセス許可。行のダブルクリック・Enter でも開きます。反映するまでは書き込みません）");
            Messages.SetMessage(10925, "Add the account (Allow, Read & execute). Nothing is written until you apply.", "アカウントを追加（許可・読み取りと実行。反映するまでは書き込みません）");
            Messages.SetMessage(10926, "Account to add", "足すアカウント");
            // Id 10927 gives three forms in which an account can be typed: a built-in name, a
            // domain and name, and a SID string.
            Messages.SetMessage(10927, "Account to add (e.g. BUILTIN\\Users, CONTOSO\\taro, S-1-5-32-545)", "追加するアカウント（例 BUILTIN\\Users・CONTOSO\\taro・S-1-5-32-545）");
            Messages.SetMessage(10928, "Changes that are not applied are not in the list (the list reads the current permissions of the folder).", "反映していない変更は、一覧には含まれません（一覧はフォルダーの現在の権限を読みます）。");
            // Ids 10929 to 10935 are status texts. Id 10932 takes the item count and the number of
            // permission entries, and id 10933 shows the new value with the old one after an
            // arrow.
            Messages.SetMessage(10929, "Folder not found: {0}", "フォルダーが見つかりません: {0}");
            Messages.SetMessage(10930, "Loading...", "読み込み中…");
            Messages.SetMessage(10931, "{0} items", "{0} 個の項目");
            Messages.SetMessage(10932, "{0} items, {1} permission entries", "{0} 個の項目 ・ {1} 件のアクセス許可");
            Messages.SetMessage(10933, "{0} (← {1}; not applied yet)", "{0}（← {1}。まだ反映していません）");
            Messages.SetMessage(10934, "Permissions: {0}", "権限: {0}");
            Messages.SetMessage(10935, " (there are changes not applied yet)", "（反映していない変更があります）");
            // Ids 10936 to 10948 report the result of each edit. Most say '(not applied yet)',
            // because an edit changes only the table until it is applied.
            Messages.SetMessage(10936, "Applying...", "反映しています…");
            Messages.SetMessage(10937, "Could not apply.", "反映できませんでした。");
            Messages.SetMessage(10938, "The changes were discarded (reloaded).", "変更を取り消しました（再読み込みしました）。");
            Messages.SetMessage(10939, "{0} was added (not applied yet).", "{0} を足しました（まだ反映していません）。");
            Messages.SetMessage(10940, "Could not add the account: {0}", "アカウントを足せませんでした: {0}");
            Messages.SetMessage(10941, "The owner will be {0} (← {1}; not applied yet).", "所有者を {0} にします（← {1}。まだ反映していません）。");
            Messages.SetMessage(10942, "It is the same as the current owner, so the owner change was canceled.", "現在の所有者と同じなので、所有者の変更は取り消しました。");
            Messages.SetMessage(10943, "Could not make it the owner: {0}", "所有者にできませんでした: {0}");
            Messages.SetMessage(10944, "Select a row to open.", "開く行を選択してください。");
            // Id 10945 explains that a row disappears once all of its permissions have been
            // removed.
            Messages.SetMessage(10945, "All permissions of {0} were removed, so this row goes away (not applied yet).", "{0} のアクセス許可をすべて削除したので、この行はなくなります（まだ反映していません）。");
            Messages.SetMessage(10946, "The permission entry of {0} was changed (not applied yet).", "{0} のアクセス許可エントリを変更しました（まだ反映していません）。");
            Messages.SetMessage(10947, "Inherited rows cannot be removed (to stop inheriting, turn off \"Inherit from the parent folder\").", "継承した行は削除できません（継承を無効にするには「上のフォルダーから継承する」をオフに）。");
            Messages.SetMessage(10948, "The row of {0} was removed (not applied yet).", "{0} の行を削除しました（まだ反映していません）。");
            Messages.SetMessage(10949, "Inheritance was turned on (the inherited permissions appear after you apply; not applied yet).", "継承するようにしました（継承した権限は、反映したあとに表示されます。まだ反映していません）。");
            // Id 10950 warns that removing the inherited permissions from a folder with no direct
            // ones leaves it open to nobody but the owner. It asks for confirmation after two \r\n
            // breaks.
            Messages.SetMessage(10950, "This folder has no direct permissions, so if you remove the inherited permissions, nobody can enter it (only the owner can fix the permissions).\r\n\r\nDo you really want to remove them?", "このフォルダーには直接の権限がないので、継承した権限を削除すると、だれもアクセスできなくなります（所有者だけが権限を編集できます）。\r\n\r\n本当に削除しますか？");
            Messages.SetMessage(10951, "Inheritance was stopped and the inherited permissions were copied (not applied yet).", "継承を無効にし、継承した権限をコピーしました（まだ反映していません）。");
            Messages.SetMessage(10952, "Inheritance was stopped and the inherited permissions were removed (not applied yet).", "継承を無効にし、継承した権限を削除しました（まだ反映していません）。");
            Messages.SetMessage(10953, "An error occurred.", "エラーが起きました。");
            // Ids 10954 and 10955 are bare format shapes: '({0})' and '{0} ({1})'. The Japanese
            // uses full-width parentheses and no space, so the spacing of the result differs
            // between languages.
            Messages.SetMessage(10954, "({0})", "（{0}）");
            Messages.SetMessage(10955, "{0} ({1})", "{0}（{1}）");
            // Ids 10956 to 10960 make up the question shown when moving away with unapplied
            // changes: the two choices, Apply and Move without applying, and a warning in a plural
            // and a singular form.
            Messages.SetMessage(10956, "There are changes that are not applied yet.", "まだ反映していない変更があります。");
            Messages.SetMessage(10957, "Apply", "反映する");
            Messages.SetMessage(10958, "Move without applying", "反映しないで移る");
            Messages.SetMessage(10959, "If you move without applying, the changes are lost.", "反映しないで移ると、変更はなくなります。");
            Messages.SetMessage(10960, "If you move without applying, this change is lost.", "反映しないで移ると、この変更はなくなります。");
            // Ids 10961 to 10973 belong to the permission entry window. Id 10963 takes the account
            // as {0} in the window title.
            Messages.SetMessage(10961, "Parent", "親から");
            Messages.SetMessage(10962, "This file only", "このファイルのみ");
            Messages.SetMessage(10963, "Permission Entry for {0}", "{0} のアクセス許可エントリ");
            Messages.SetMessage(10964, "Show basic permissions", "基本のアクセス許可を表示する");
            Messages.SetMessage(10965, "Show advanced permissions", "高度なアクセス許可を表示する");
            Messages.SetMessage(10966, "This permission is inherited from a parent object.", "このアクセス許可は親オブジェクトから継承されたものです。");
            // Id 10967 begins with a space in English, so it follows other text.
            Messages.SetMessage(10967, " (immediate children only)", "（すぐ下だけ）");
            Messages.SetMessage(10968, "Principal:", "プリンシパル:");
            Messages.SetMessage(10969, "Permissions:", "アクセス許可:");
            // Id 10970 begins with a space. It explains that inherited entries are shown here but
            // cannot be edited.
            Messages.SetMessage(10970, " (3.1 only shows it. To change it, change it on the parent folder or stop inheriting.)", "（3.1 では表示のみです。変更するには、上のフォルダーで変更するか、継承を無効にしてください）");
            Messages.SetMessage(10971, "OK changes the row of the table. Nothing is written to the actual folders and files until you apply.", "OK で表の行を変更します。反映するまでは、実際のフォルダー・ファイルには書き込みません。");
            // Id 10972 describes a checkbox that follows 'Read & execute', and how to get the same
            // result through 'Apply to'.
            Messages.SetMessage(10972, "This is checked when \"Read & execute\" is set (3.1 does not change it here. Setting \"Apply to\" to \"This folder and subfolders\" with \"Read & execute\" gives the same result).", "「読み取りと実行」が付いているとチェックが付きます（3.1 ではここでは変更しません。適用先を「このフォルダーとサブフォルダー」にして「読み取りと実行」を付けると同じになります）");
            Messages.SetMessage(10973, "Nothing is written to the actual folder until you apply.", "反映するまでは、実際のフォルダーには書き込みません。");
            // Ids 10974 to 10990 belong to the create-list window. Id 10978 asks before closing
            // while a list is being created, and id 10979 says the current folder or file is
            // finished before the run stops.
            Messages.SetMessage(10974, "Create permission list", "権限の一覧を作成");
            Messages.SetMessage(10975, "Target folder", "対象のフォルダー");
            Messages.SetMessage(10976, "Choose the folder to list", "一覧を作成するフォルダーを選ぶ");
            Messages.SetMessage(10977, "Progress", "進み具合");
            Messages.SetMessage(10978, "The list is being created. Do you want to cancel and close?", "一覧を作成しています。キャンセルして閉じますか？");
            Messages.SetMessage(10979, "Cancelling... (it stops after writing the current folder or file)", "キャンセルしています…（現在のフォルダー・ファイルを書き終えたら停止します）");
            // Id 10980 takes the caption of the create button as {0}, so the button name is not
            // written into the text.
            Messages.SetMessage(10980, "Choose the items and click \"{0}\" (Ctrl+E).", "項目を選択して「{0}」を押してください（Ctrl+E）。");
            // Id 10981 takes a field name as {0} and a range as {1} and {2}. With {0}=Level, {1}=1
            // and {2}=10, the English reads 'Enter a number from 1 to 10 for Level.' and the
            // Japanese 'Level には 1〜10 の数値を入力してください。'. Each placeholder names its value by index,
            // not by position, so the two languages can put {0} in different places.
            Messages.SetMessage(10981, "Enter a number from {1} to {2} for {0}.", "{0} には {1}〜{2} の数値を入力してください。");
            Messages.SetMessage(10982, "Preparing...", "準備しています…");
            Messages.SetMessage(10983, "Another list is being created. Click again after it ends.", "ほかの一覧を作成しています。終わってから、もう一度押してください。");
            // Id 10984 takes the number of accounts left and ends with a space so that more text
            // can follow.
            Messages.SetMessage(10984, "Checking accounts ({0} left)... ", "アカウントを確認しています（残り {0} 件）… ");
            Messages.SetMessage(10985, "Finishing the sheets (reverse lookup, sorting, links)...", "シートを仕上げています（逆引き・並べ替え・リンク）…");
            Messages.SetMessage(10986, "Cancelling... ", "キャンセルしています…　");
            // Id 10987 takes two button captions as {0} and {1}.
            Messages.SetMessage(10987, "You can open it with \"{0}\" or \"{1}\".", "「{0}」か「{1}」で開けます。");
            // Ids 10988 and 10989 cover a stopped list: 10988 says nothing was kept, and 10989
            // gives the counts up to the stop with the elapsed time.
            Messages.SetMessage(10988, "The list was not created. A partial list cannot be saved.", "一覧は作成していません。途中までの一覧は保存できません。");
            Messages.SetMessage(10989, "Until it stopped: checked {0}, wrote {1} rows (elapsed {2}).", "中止したところまでに 読み込み {0} 件・出力 {1} 行（経過 {2}）でした。");
            Messages.SetMessage(10990, "Could not create the list.", "一覧を作成できませんでした。");
            // Ids 10991 to 10999 belong to changing the owner. Id 10993 notes that changing the
            // owner grants no permissions.
            Messages.SetMessage(10991, "New owner (e.g. BUILTIN\\Administrators, CONTOSO\\taro)", "新しい所有者（例 BUILTIN\\Administrators・CONTOSO\\taro）");
            Messages.SetMessage(10992, "New owner", "新しい所有者");
            Messages.SetMessage(10993, "Note: Changing the owner does not grant permissions. Nothing is written to the actual folder until you apply.", "※ 所有者を変更しても、アクセス許可は付きません。反映するまでは、実際のフォルダーには書き込みません。");
            Messages.SetMessage(10994, "Target: {0}", "対象: {0}");
            Messages.SetMessage(10995, "Current owner: {0}", "現在の所有者: {0}");
            Messages.SetMessage(10996, "(cannot be read)", "（読めません）");
            // Id 10997 states the rule that an owner must be an account that can be written as
            // domain\name. The account that failed is {0}.
            Messages.SetMessage(10997, "An account that cannot be written as a name (domain\\name) cannot be the owner: {0}", "名前（ドメイン\\名前）にできないアカウントは、所有者にできません: {0}");
            Messages.SetMessage(10998, "Permissions of {0} ({1} changes)", "{0} の権限（{1} か所の変更）");
            // Id 10999 lists likely causes after \r\n\r\n when the owner could not be changed.
            Messages.SetMessage(10999, "Could not change the owner: {0}\r\n\r\n(not running as administrator, no right to change the owner, and so on)", "所有者を変更できませんでした: {0}\r\n\r\n（管理者として実行していない・所有者を変更する権限がない など）");
            // Id 11000 has five placeholders that hold menu captions. The English wraps each one
            // in double quotes and the Japanese in 「」, so the captions passed in need no quotes of
            // their own.
            Messages.SetMessage(11000, "No permission changes are recorded. (They are recorded when \"...\" > \"{0}\" > \"{1}\" > \"{2}\" and \"{3}\" > \"{4}\" are on.)", "権限の変更の記録はありません。（「…」→「{0}」→「{1}」の「{2}」と、「{3}」→「{4}」がオンのときに記録します）");
            // Id 11001 asks whether to cancel and close while applying. Its second line says that
            // what was applied up to that point stays.
            Messages.SetMessage(11001, "It is still applying. Cancel and close?\r\nWhat was applied up to that point stays as it is.", "まだ反映しています。キャンセルして閉じますか？\r\nそれまでに反映したものは、そのままです。");
            // Id 11003 defines the folder icon colours: yellow for inherit only, green for inherit
            // plus permissions set here, and orange for no inheritance.
            Messages.SetMessage(11003, "Colors the folder icons in the tree and the file list: yellow = inherits only, green = inherits and also has permissions set here, orange = does not inherit.", "ツリーとファイル一覧のフォルダーのアイコンを色分けします: 黄 = 継承だけ、緑 = 継承していて、ここでも権限を付けている、オレンジ = 継承していない。");
            Messages.SetMessage(11004, "Incomplete list", "途中までの一覧");
            // Ids 11004 to 11011 explain why a list cannot be used for applying. Id 11005 takes
            // the Free Edition row limit as {0} and gives the reason: permissions missing from the
            // list would be read as removed.
            Messages.SetMessage(11005, "The Free Edition lists permissions only for the first {0} rows, so this list cannot be used to apply permissions (the permissions missing from it would be read as removed). To compare all rows, create the list with the Enterprise Edition.", "フリー エディションでは、権限は最初の {0} 行だけを一覧にするので、この一覧は反映に使えません（含まれていない権限を削除と読んでしまうため）。全部の行を比較するには、エンタープライズ エディションで一覧を作成してください。");
            // Id 11006 lists the three ways a list can end early: a cancel, an error, or the row
            // limit.
            Messages.SetMessage(11006, "This list was not created to the end (it was cancelled, stopped by an error, or cut at the row limit), so it cannot be used to apply permissions. Create the list again to the end.", "この一覧は最後まで作成していない（キャンセル・エラー・行の上限で停止した）ので、反映に使えません。もう一度、最後まで一覧を作成してください。");
            Messages.SetMessage(11007, "This list was created without permissions, so it cannot be used to apply permissions.", "この一覧は権限を出さずに作成したので、反映に使えません。");
            Messages.SetMessage(11008, "No cells have been changed. Double-click a permission cell (or press F2) to change it, then press this button.", "編集したセルがありません。権限のセルをダブルクリック（または F2）で編集してから、このボタンを押してください。");
            // Id 11009 begins with a space and takes the number of rows that were not compared
            // because they have no permissions in the list.
            Messages.SetMessage(11009, " ({0} rows have no permissions in the list and were not compared.)", "（一覧に権限が含まれていない {0} 行は、比較していません）");
            // The placeholders of id 11010 appear in a different order in each language: English
            // '{0} of the {1}', Japanese '{1} 件のうち {0} 件'. With {0}=2 removals and {1}=5 selected,
            // the English reads '2 of the 5 selected changes' and the Japanese '選択した 5 件のうち 2 件'.
            // A translation may move the placeholders but must keep the same indices.
            Messages.SetMessage(11010, "{0} of the {1} selected changes remove permissions. People may lose access to these folders and files.\r\nCheck each removal in the list before applying. Continue?", "選択した {1} 件のうち {0} 件は、権限の削除です。開けなくなる人が出るおそれがあります。\r\n反映する前に、削除の行を 1 つずつ確認してください。続けますか？");
            // Ids 11012 to 11016 are common buttons and the help tooltip. OK, Cancel, Yes and No
            // have their own ids here, separate from the other copies in this method.
            Messages.SetMessage(11012, "Help for this screen (F1)", "この画面の説明（F1）");
            Messages.SetMessage(11013, "OK", "OK");
            Messages.SetMessage(11014, "Cancel", "キャンセル");
            Messages.SetMessage(11015, "Yes", "はい");
            Messages.SetMessage(11016, "No", "いいえ");
            // Ids 11018 to 11022 are file errors and a notice about a partial list. Ids 11020 and
            // 11021 cover access denied and a file in use.
            Messages.SetMessage(11018, "The file is damaged, or it is not a workbook (xlsx).", "ファイルが壊れているか、ブック（xlsx）ではありません。");
            Messages.SetMessage(11019, "The file is damaged, or it is not a file of FAD (xml).", "ファイルが壊れているか、FAD のファイル（xml）ではありません。");
            Messages.SetMessage(11020, "Access is denied.", "アクセスが拒否されました。");
            Messages.SetMessage(11021, "The file is being used by another process.", "ほかのプロセスがファイルを使っています。");
            Messages.SetMessage(11022, "The sheet shows the list up to where it stopped. You can save it, but it cannot be used to apply permissions.", "中止したところまでの一覧を表に表示しました。保存はできますが、権限の反映には使えません。");
            Messages.SetMessage(11023, "Conditions", "条件");
            // Id 11024 is the full-screen command with its F11 shortcut.
            Messages.SetMessage(11024, "Full screen (F11)", "全画面（F11）");
            // Id 11031 takes a folder path as {0} and a kind of system folder as {1}, and warns on
            // two more lines. Id 11032 is its button. From here the order runs 11031, 11032, 11027
            // to 11029, 11025, 11026, 11030, so again the ids are not sorted.
            Messages.SetMessage(11031, "{0} is a system folder ({1}).\r\nChanging its permissions can stop Windows or applications from working.\r\nApply only if you are sure.", "{0} は、システムのフォルダー（{1}）です。\r\n権限を変更すると、Windows やアプリが動かなくなるおそれがあります。\r\n確かな場合だけ反映してください。");
            Messages.SetMessage(11032, "Apply", "反映する");
            // Ids 11027 to 11029 concern zoom. Id 11027 puts '&Z' inside the English word and
            // '(&Z)' after the Japanese word, with the same letter in both.
            Messages.SetMessage(11027, "&Zoom", "表示のサイズ(&Z)");
            Messages.SetMessage(11028, "mouse wheel, Ctrl+plus/minus/0", "マウスのホイール・Ctrl+＋／－／0");
            Messages.SetMessage(11029, "Back to 100%", "100% に戻す");
            Messages.SetMessage(11025, "Show as check boxes", "チェックボックスで表示");
            Messages.SetMessage(11026, "Show the permissions as check boxes (Full control, Modify, Read & execute, Read, Write), as in 3.0.", "権限をチェックボックス（フル コントロール・変更・読み取りと実行・読み取り・書き込み）で表示します（3.0 と同じ）。");
            Messages.SetMessage(11030, "Changed (not applied yet)", "変更あり（まだ反映していません）");
            // Id 11033 speaks of 13 detailed permissions, which matches the thirteen ids 331 to
            // 343 above.
            Messages.SetMessage(11033, "Edits the detailed permissions (13) of the selected row and where they apply (the same window as Windows' Permission Entry). Double-clicking a row or Enter also opens it.", "選択した行の細かい権限（13 個）と適用先を編集します（Windows の［アクセス許可エントリ］と同じダイアログ）。行のダブルクリック・Enter でも開きます。");
            // Id 11034 takes the number of changes not yet applied.
            Messages.SetMessage(11034, "{0} change(s) not applied yet.", "反映していない変更が {0} 件あります。");
            // Ids 11035 to 11039 are edition labels. Ids 11036 and 11037 end with a space in
            // English and with '=' in Japanese, so an expiry value follows them. Ids 10051 to
            // 10053 hold further edition labels.
            Messages.SetMessage(11035, "Enterprise Edition", "エンタープライズ エディション");
            Messages.SetMessage(11036, "Enterprise Trial to ", "エンタープライズ トライアル 試用期限=");
            Messages.SetMessage(11037, "Professional Trial to ", "プロフェッショナル トライアル 試用期限=");
            Messages.SetMessage(11038, "Professional Edition", "プロフェッショナル エディション");
            Messages.SetMessage(11039, "Free Trial (expired)", "フリートライアル 試用期限=終了");
            Messages.SetMessage(11040, "Browse...", "参照...");
            // Id 11041 says that some accounts do not appear in the Windows selection dialog and
            // must be typed in the domain\name form given in the text. The escaped backslash shows
            // as one.
            Messages.SetMessage(11041, "Choose users or groups from a list (the Windows \"Select Users or Groups\" dialog). Entra ID (AzureAD) accounts are not in that list: type AzureAD\\name.", "ユーザー・グループを一覧から選ぶ（Windows の「ユーザーまたはグループの選択」）。Entra ID（AzureAD）のアカウントはその一覧に出ないので、AzureAD\\名前 を入力してください。");
            Messages.SetMessage(11042, "The dialog to select users or groups could not be opened. Type the name instead.", "ユーザーまたはグループの選択の画面を開けませんでした。名前を入力してください。");
            // Id 11043 is a paragraph followed by three points. Each point is on its own line
            // after \r\n and starts with '- ' in English and '・' in Japanese.
            Messages.SetMessage(11043, "All folders and files under this folder get the permissions inherited from this folder.\r\n- Permissions set individually on the folders and files below are all removed.\r\n- Folders and files that do not inherit (\"Inherit from the parent folder\" off) inherit again.\r\n- The permissions of this folder itself and the owners do not change.", "このフォルダーの下にある、すべてのフォルダーとファイルの権限を、このフォルダーから継承する権限にそろえます。\r\n・下のフォルダー・ファイルに個別に付けた権限は、すべて削除されます。\r\n・継承を切っている（「上のフォルダーから継承する」がオフの）ものも、継承に戻ります。\r\n・このフォルダー自身の権限と、所有者は変わりません。");
            Messages.SetMessage(11044, "You can cancel partway. FAD first records the permissions before the change, so after it ends (or is cancelled) \"Undo the changes\" puts them back. After the dialog is closed, it cannot be undone from the screen.", "途中でキャンセルできます。先に変更前の権限を記録するので、終わったあと（中止したあとも）［変更した分を元に戻す］で戻せます。ダイアログを閉じると、画面からは戻せません。");
            // Id 11045 quotes the Windows wording of the replace option, the same text quoted in
            // id 10301.
            Messages.SetMessage(11045, "In Windows: \"Replace all child object permission entries with inheritable permission entries from this object\"", "Windows の言い方：「子オブジェクトのアクセス許可エントリすべてを、このオブジェクトからの継承可能なアクセス許可エントリで置き換える」");
            // Ids 11046 to 11054 concern restarting as administrator or as another user. Ids 11048
            // and 11054 take the error text as {0}.
            Messages.SetMessage(11046, "Reopen as administrator", "管理者として開きなおす");
            Messages.SetMessage(11047, "Start FAD again as administrator and open the same folder (Windows asks for permission).", "FAD を管理者として起動しなおし、同じフォルダーを開きます（Windows のユーザー アカウント制御〈UAC〉の確認が表示されます）。");
            Messages.SetMessage(11048, "Could not start as administrator: {0}", "管理者として起動できませんでした: {0}");
            Messages.SetMessage(11049, "Reopen as another user...", "別のユーザーとして開きなおす...");
            Messages.SetMessage(11050, "Network connection...", "ネットワークの接続...");
            Messages.SetMessage(11051, "Start FAD as another user", "FAD を別のユーザーで起動します");
            Messages.SetMessage(11052, "Enter the user name (DOMAIN\\name) and the password. FAD does not keep the password.", "ユーザー名（DOMAIN\\名前）とパスワードを入力してください。パスワードは FAD に残りません。");
            // Id 11053 says the other user is used only for network shares, as with runas
            // /netonly, and that the password is not kept.
            Messages.SetMessage(11053, "Shared folders on the network are opened as this user; on this PC FAD stays as the current user (the same as runas /netonly). FAD does not keep the password.", "ネットワークの共有はこのユーザーで接続します（この PC の中は現在のユーザーのまま。runas /netonly と同じ）。パスワードは FAD に残りません。");
            Messages.SetMessage(11054, "Could not start as the other user: {0}", "別のユーザーで起動できませんでした: {0}");
            // Ids 11055 to 11063 are commands for editing rows. Ids 11055 and 11056 put '&' before
            // the access letter inside the English word, and in parentheses after the Japanese
            // word.
            Messages.SetMessage(11055, "A&dd...", "追加(&D)...");
            Messages.SetMessage(11056, "&Remove", "削除(&R)");
            Messages.SetMessage(11057, "Choose users or groups from a list and add their rows (the same as Add on the Security tab of Windows). Then set the type, access and applies to in the table or with Details.", "ユーザー・グループを一覧から選択して行を追加します（Windows のセキュリティのタブの［追加］と同じ）。種類・アクセス・適用先は、表か［詳細(E)...］で決めます。");
            Messages.SetMessage(11058, "Removed (not applied)", "削除（未反映）");
            Messages.SetMessage(11059, "Added (not applied)", "追加（未反映）");
            Messages.SetMessage(11060, "Changed (not applied)", "変更（未反映）");
            Messages.SetMessage(11061, "Not applied", "未反映");
            Messages.SetMessage(11062, "&Undo removal", "削除の取り消し(&U)");
            Messages.SetMessage(11063, "Put the removed row back (nothing is written until you apply).", "削除した行を元に戻す（反映するまでは書き込みません）");
            // Id 11064 takes the place as {0} and the account as {1}, but the English names the
            // account first: 'Edit the permissions of {1} on {0}'. The Japanese follows the index
            // order, '{0} の {1}'.
            Messages.SetMessage(11064, "Edit the permissions of {1} on {0}", "{0} の {1} の権限の編集");
            Messages.SetMessage(11065, "Double-click to edit this permission", "ダブルクリックで、この権限を編集できます");
            Messages.SetMessage(11066, "&Edit permission...", "権限の編集(&E)...");
            Messages.SetMessage(11067, "Edit this permission...", "この権限の編集...");
            Messages.SetMessage(11068, "Double-click a permission cell to edit the permissions of that place. The edited cells are applied together with [Check and apply changes...].", "権限のセルをダブルクリックすると、その場所の権限を編集できます。編集したものは［差分を確認して反映...］でまとめて反映します。");
            Messages.SetMessage(11069, "Edit the selected permission cell (the same as double-click and F2). The edited cells are applied together with [Check and apply changes...].", "選択した権限のセルを編集（ダブルクリック・F2 と同じ）。編集したものは［差分を確認して反映...］でまとめて反映します。");
            // Id 11070 takes the account of the restored row as {0}.
            Messages.SetMessage(11070, "The row of {0} was put back (not applied yet).", "{0} の行を元に戻しました（まだ反映していません）。");
            // Id 11071 says that with logging off nothing is written to any of the three logs, and
            // that the operation log is deleted after 60 days.
            Messages.SetMessage(11071, "When off, nothing is written: not the operation log (log\\FAD_*.log, deleted after 60 days), not the change history file, not the Windows event log.", "オフにすると、動作のログ（log\\FAD_*.log。60 日で削除される）・変更の履歴のファイル・Windows のイベントログのどれも記録しません。");
            Messages.SetMessage(11072, "Also writes detailed steps, besides errors and summaries, to the operation log (log\\FAD_*.log). Only when support asks for it.", "動作のログ（log\\FAD_*.log）に、エラーと要約のほか詳細な動作も記録します。サポートから依頼があったときだけ使用してください。");
            // Id 11073 takes a total and its split into groups and users. Id 11074 takes the
            // maximum count at which the search stopped.
            Messages.SetMessage(11073, "{0} found (groups {1}, users {2}).", "{0} 件見つかりました（グループ {1}・ユーザー {2}）。");
            Messages.SetMessage(11074, "Stopped at the maximum count ({0}).", "最大の件数（{0} 件）で中止しました。");
            Messages.SetMessage(11075, "Result", "結果");
            Messages.SetMessage(11076, "Others: {0}.", "ほか {0} 件。");
            // Id 11077 is a filter with four description|pattern pairs. Its first pattern,
            // '*.tsv;*.txt;*.xml', uses semicolons to put three patterns in one pair. Both
            // languages must keep seven '|' separators and the same patterns.
            Messages.SetMessage(11077, "Change lists (*.tsv;*.txt;*.xml)|*.tsv;*.txt;*.xml|TSV version 2 (*.tsv;*.txt)|*.tsv;*.txt|XML (*.xml)|*.xml|All files (*.*)|*.*", "変更リスト(*.tsv;*.txt;*.xml)|*.tsv;*.txt;*.xml|TSV version 2(*.tsv;*.txt)|*.tsv;*.txt|XML(*.xml)|*.xml|すべてのファイル(*.*)|*.*");
            // Id 11078 offers two save formats, TSV and XML, as two pairs.
            Messages.SetMessage(11078, "TSV version 2 (*.tsv)|*.tsv|XML, same as 3.x (*.xml)|*.xml", "TSV version 2(*.tsv)|*.tsv|XML・3.x と同じ(*.xml)|*.xml");
            // Id 11079 takes a line number as {0} and a message as {1}. The change list errors in
            // ids 11080 to 11097 are the kind of text that fills {1}.
            Messages.SetMessage(11079, "Line {0}: {1}", "行 {0}: {1}");
            // Id 11080 gives the required first line of a TSV change list, '# FAD batch v2'. It is
            // in escaped quotes in English and in 「」 in Japanese, and the Japanese adds that this
            // means the first non-empty line.
            Messages.SetMessage(11080, "The first line must be \"# FAD batch v2\".", "1 行目（空でない最初の行）は「# FAD batch v2」にしてください。");
            Messages.SetMessage(11081, "Not enough columns ({0} are needed).", "列が足りません（{0} 列いります）。");
            Messages.SetMessage(11082, "Unknown operation \"{0}\".", "操作「{0}」が分かりません。");
            Messages.SetMessage(11083, "Unknown permission \"{0}\".", "権限「{0}」が分かりません。");
            Messages.SetMessage(11084, "Unknown \"Apply to\" \"{0}\".", "適用先「{0}」が分かりません。");
            // Id 11146 is placed among the 1108x ids. It explains that an empty 'Apply to' in
            // column 5 for a folder would mean 'This folder only', so the permission would not
            // reach what lies below.
            Messages.SetMessage(11146, "\"Apply to\" (column 5) is empty for the folder \"{0}\". Write it (for example \"This folder, subfolders and files\"); empty would mean \"This folder only\" and the permission would not reach the subfolders and files.", "フォルダー「{0}」の適用先（5 列目）が空です。適用先を書いてください（例:「このフォルダー、サブフォルダーおよびファイル」）。空のままだと「このフォルダーのみ」になり、下のフォルダー・ファイルに権限が届きません。");
            // Id 11147 is the legend of the cell notation: a rights symbol, then + for Allow or -
            // for Deny, then a digit 0 to 6 for 'Apply to'. [ ] marks inherited permissions, and
            // '; ' separates entries. For example, 'M+1' is Modify allowed for this folder,
            // subfolders and files. The digits follow the order of the array under id 1088.
            Messages.SetMessage(11147, "Apply to (the number after the rights symbol, folders only): 0 This folder only / 1 This folder, subfolders and files / 2 This folder and subfolders / 3 This folder and files / 4 Subfolders and files only / 5 Subfolders only / 6 Files only. <NoPI> = \"Only apply these permissions to objects and/or containers within this container\". + Allow, - Deny. [ ] inherited. Two or more permissions in one cell are separated by \"; \". Example: M+1 = Modify allowed (this folder, subfolders and files).", "適用先（権限の記号のあとの数字。フォルダーだけ）: 0 このフォルダーのみ / 1 このフォルダー、サブフォルダーおよびファイル / 2 このフォルダーとサブフォルダー / 3 このフォルダーとファイル / 4 サブフォルダーとファイルのみ / 5 サブフォルダーのみ / 6 ファイルのみ。<NoPI> =「これらのアクセス許可を、このコンテナーの中にあるオブジェクトやコンテナーにのみ適用する」。+ 許可、- 拒否。[ ] 継承している権限。1 つのセルに権限が 2 つ以上あるときは「; 」で区切ります。例: M+1 = 変更を許可（このフォルダー、サブフォルダーおよびファイル）。");
            // Id 11200 explains the generic rights GA, GE, GW and GR, and how the Explorer view
            // turns them into specific rights and merges rows, with an example of entries that
            // become one Modify row.
            Messages.SetMessage(11200, "GA, GE, GW and GR are generic rights (often on CREATOR OWNER and on the default permissions of drives). Explorer and the \"Explorer view\" sheet replace them with specific rights such as Read and Write, and combine the rows (for example M+0 and GE+4,GW+4,GR+4,S+4(Delete) are shown as one row of Modify).", "GA・GE・GW・GR は汎用の権限です（CREATOR OWNER や、ドライブの既定の権限などに付きます）。エクスプローラーと「Explorer の形」シートでは、読み取り・書き込みなどの個別の権限に読み替え、行をまとめて表示します（例：M+0 と GE+4,GW+4,GR+4,S+4(Delete) は「変更」の 1 行）。");
            Messages.SetMessage(11160, "Legend", "凡例");
            // Ids 11085 to 11098 continue the change list errors. Several take the value that
            // caused the error as {0}.
            Messages.SetMessage(11085, "Unknown Allow/Deny \"{0}\".", "許可/拒否「{0}」が分かりません。");
            Messages.SetMessage(11086, "The path \"{0}\" is not a full path (drive or UNC).", "パス「{0}」がフル パス（ドライブか UNC）ではありません。");
            Messages.SetMessage(11087, "The account is empty.", "アカウントが空です。");
            Messages.SetMessage(11088, "The account \"{0}\" was not found.", "アカウント「{0}」が見つかりません。");
            // Id 11089 takes the path as {0} and the line number of the other entry as {1}.
            Messages.SetMessage(11089, "The inheritance of \"{0}\" is set twice (also on line {1}).", "「{0}」の継承の行が 2 つあります（{1} 行目にも）。");
            // Id 11090 lists five mode names and the numbers 0 to 4. The list is text only, and
            // both languages carry the same names.
            Messages.SetMessage(11090, "Unknown mode \"{0}\" (diff, overwrite-check, overwrite-nocheck, add-check, add-nocheck, or 0 to 4).", "Mode「{0}」が分かりません（diff・overwrite-check・overwrite-nocheck・add-check・add-nocheck か 0〜4）。");
            Messages.SetMessage(11091, "The change list must be a .tsv, .txt or .xml file.", "変更リストのファイルの拡張子は .tsv・.txt・.xml のどれかにしてください。");
            Messages.SetMessage(11092, "This is not a change list (TSV version 2 or XML).", "変更リスト（TSV version 2 か XML）ではありません。");
            // Id 11093 states the rule that a TSV file holds only one mode, so folders with
            // different modes cannot be written as TSV. Id 11096 then offers XML, with the message
            // as {0} and the path as {1}.
            Messages.SetMessage(11093, "The mode differs between folders, so this cannot be written as TSV (a TSV file has one mode).", "フォルダーによって Mode がちがうので、TSV では書き込めません（TSV の Mode はファイルに 1 つ）。");
            Messages.SetMessage(11094, "Could not read the inherited permissions of \"{0}\" to copy them: {1}", "「{0}」の継承の権限を読めず、コピーできません: {1}");
            // Id 11095 takes the error count and states that nothing was applied.
            Messages.SetMessage(11095, "The change list has {0} error(s). Nothing was applied.", "変更リストにエラーが {0} 件あります。何も反映していません。");
            Messages.SetMessage(11096, "{0}\r\nIt will be saved as XML instead: {1}", "{0}\r\nかわりに XML で保存します: {1}");
            Messages.SetMessage(11097, "The file is damaged, or it is not an FAD change list (xml).", "ファイルが壊れているか、FAD の変更リスト（xml）ではありません。");
            Messages.SetMessage(11098, "Save change list...", "変更リストに保存…");
            Messages.SetMessage(11099, "Apply a list edited in Excel", "Excel で編集した一覧を反映する");
            // Ids 11100 to 11114 are menu items and notices. Ids 11100 and 11101 put '&' inside
            // the English word and '(&C)' or '(&D)' after the Japanese.
            Messages.SetMessage(11100, "&Connect to a server or share", "サーバー・共有に接続(&C)");
            Messages.SetMessage(11101, "&Disconnect", "切断する(&D)");
            Messages.SetMessage(11102, "Connect to another domain", "ほかのドメインに接続");
            Messages.SetMessage(11103, "Check for subfolders in advance", "サブフォルダーの有無を先に確認");
            Messages.SetMessage(11104, "When reading the tree, also checks whether each folder has subfolders, and hides the expand arrow (▸) if not. Reading takes longer when there are many folders.", "ツリーを読み込むときに、各フォルダーにサブフォルダーがあるかも確認し、なければ展開マーク（▸）を表示しません。フォルダーが多いと読み込みに時間がかかります。");
            // Id 11105 covers the same command as id 17 with different wording and its own id, and
            // id 11106 does the same for id 51.
            Messages.SetMessage(11105, "Register License Key (&R)", "ライセンスキーの登録(&R)");
            Messages.SetMessage(11106, "Remove License Key (&U)", "ライセンスキーの解除(&U)");
            Messages.SetMessage(11107, "E&xit", "終了(&X)");
            Messages.SetMessage(11108, "Create permission list", "権限の一覧を作成");
            Messages.SetMessage(11109, "Compare", "比較");
            // Ids 11110 and 11111 name and explain the reset-to-inherit action that ids 1090 and
            // 11043 describe at more length.
            Messages.SetMessage(11110, "Reset all below to inherit", "下の階層を継承だけにする");
            Messages.SetMessage(11111, "Removes the individual permissions of the folders and files below, so that they only inherit from this folder.", "下のフォルダー・ファイルの個別の権限を削除して、このフォルダーからの継承だけにします。");
            Messages.SetMessage(11112, "- Batch mode (change list) -", "- バッチモード（変更リスト） -");
            Messages.SetMessage(11113, "The change list is empty (nothing to save).", "変更リストは空です（保存するものがありません）。");
            Messages.SetMessage(11114, "Remove the license key from this PC?", "ライセンスキーの登録を解除しますか？");
            // Ids 11128 to 11137 are tooltips for commands that cannot be used yet. Each one says
            // what must happen before the command becomes usable.
            Messages.SetMessage(11128, "No changes to apply yet. Change a permission and this becomes available.", "反映する変更がまだありません。権限を変更すると押せます。");
            Messages.SetMessage(11129, "No changes to discard.", "破棄する変更がありません。");
            Messages.SetMessage(11130, "Select a folder to use this (it cannot be used for a file).", "フォルダーを選択すると使えます（ファイルには使えません）。");
            Messages.SetMessage(11131, "Select a row in the permissions table to use this.", "権限の表で行を選択すると使えます。");
            Messages.SetMessage(11132, "A removed row cannot be edited. Use \"Undo removal\" first.", "削除した行は編集できません。先に「削除の取り消し」で戻してください。");
            Messages.SetMessage(11133, "Select a folder or file to use this.", "フォルダーかファイルを選択すると使えます。");
            Messages.SetMessage(11134, "This is the top folder (a drive or a share).", "最上位のフォルダーです（ドライブ・共有）。");
            Messages.SetMessage(11135, "The change list is empty. In batch mode (change list), the permissions you change are added to the list.", "変更リストは空です。バッチモード（変更リスト）で権限を変更すると、ここに追加されます。");
            Messages.SetMessage(11136, "A license key is already registered on this PC.", "この PC にはライセンスキーを登録済みです。");
            Messages.SetMessage(11137, "No license key is registered on this PC.", "この PC にはライセンスキーを登録していません。");
            // Ids 11206 to 11208 sit between 11137 and 11138. They are the results of registering
            // a license key.
            Messages.SetMessage(11206, "The license key was registered.", "ライセンスキーを登録しました。");
            Messages.SetMessage(11207, "The license key was not registered.", "ライセンスキーは登録しませんでした。");
            Messages.SetMessage(11208, "This license key has expired.", "このライセンスキーは期限が切れています。");
            // Ids 11138 to 11145 belong to unregistering the event log source. Id 11139 ties the
            // source to FADEventMessage.dll in this folder, and id 11144 takes the path of a file
            // in another folder as {0}.
            Messages.SetMessage(11138, "Unregister the event log source", "イベントログの登録を解除");
            Messages.SetMessage(11139, "Unregisters the event log source FAD that points to FADEventMessage.dll in this FAD folder. Use this before you delete the FAD folder. (When FAD runs as administrator, it registers the source automatically.)", "この FAD のフォルダーの FADEventMessage.dll を指す、イベントログのソース FAD の登録を解除します。FAD のフォルダーを削除する前に使用してください（FAD を管理者として実行すると、自動で登録します）。");
            Messages.SetMessage(11140, "Run FAD as administrator to use this.", "FAD を管理者として実行すると使えます。");
            // Id 11141 asks for confirmation after two \r\n breaks, and states that starting as
            // administrator registers the source again.
            Messages.SetMessage(11141, "Unregister the event log source FAD from this PC?\r\n\r\nAfter this, Event Viewer cannot show the descriptions of FAD events. If you start FAD as administrator again, the source is registered again.", "この PC から、イベントログのソース FAD の登録を解除しますか？\r\n\r\n解除すると、イベント ビューアーで FAD の記録の説明を表示できなくなります。FAD を管理者としてもう一度起動すると、また登録されます。");
            Messages.SetMessage(11142, "The event log source FAD was unregistered.", "イベントログのソース FAD の登録を解除しました。");
            Messages.SetMessage(11143, "The event log source FAD is not registered on this PC.", "この PC にはイベントログのソース FAD は登録されていません。");
            Messages.SetMessage(11144, "The event log source FAD was not unregistered because it points to a file in another folder:\r\n{0}\r\n\r\nUnregister it with the FAD in that folder (for 3.0, REGDEL.EXE).", "イベントログのソース FAD は、ほかのフォルダーのファイルを指しているため、登録を解除しませんでした:\r\n{0}\r\n\r\nそのフォルダーの FAD（3.0 の場合は REGDEL.EXE）で解除してください。");
            Messages.SetMessage(11145, "Could not unregister the event log source FAD: {0}", "イベントログのソース FAD の登録を解除できませんでした: {0}");
            // Ids 11170 to 11177 describe the read-only Explorer view sheet and the view switch.
            // Id 11171 states that applying, comparing and risk checks do not read that sheet.
            Messages.SetMessage(11170, "Explorer view", "Explorer の形");
            Messages.SetMessage(11171, "Read-only sheet in the same form as Windows [Security] > [Advanced] (generic rights are replaced with specific rights, and the rows of the same account are combined). Applying, comparing and risk checks do not read this sheet; edit the FAD sheet.", "読むだけのシートです（Windows の［セキュリティ］▸［詳細設定］と同じ形。汎用の権限は個別の権限に置きかえ、同じアカウントの行をまとめています）。反映・比較・リスクの確認はこのシートを読みません。直すときは FAD のシートを直してください。");
            Messages.SetMessage(11172, "Stopped at the row limit: ", "行の上限で打ち切りました: ");
            Messages.SetMessage(11173, "View", "表示");
            Messages.SetMessage(11174, "List", "一覧");
            Messages.SetMessage(11175, "Same as Explorer", "Explorer と同じ形");
            Messages.SetMessage(11176, "The view was switched back to [List] to edit. Select the row and continue.", "編集するので、表示を［一覧］に戻しました。行を選んで続けてください。");
            Messages.SetMessage(11177, "Shows the rows of the same account combined, the same as [Advanced] in Explorer (read-only; generic rights are replaced with specific rights).", "Explorer の［詳細設定］と同じく、同じアカウントの行をまとめて見せます（読むだけ。汎用の権限は個別の権限に置きかえ）。");
            // Id 11179 is placed before 11178. It states what the registered domain accounts are
            // used for and what they are not used for, in the same terms as the prefixed entry
            // MESSAGE_0000001007_Error_CannotADSearch.
            Messages.SetMessage(11179, "The accounts registered here are used only to search attributes, groups and members of AD accounts (account headings of reports, the user matrix, members in the user list). They are not used to turn SIDs into names, for effective access or for the user list search. The user list searches only the domain of this computer.", "ここで登録したアカウントは、AD のアカウントの属性・グループ・メンバーを探すとき（レポートのアカウントの見出し・ユーザーマトリックス・ユーザー一覧のメンバー）だけに使います。SID を名前にするところ・実効アクセス・ユーザー一覧の検索では使いません。ユーザー一覧で探せるのは、このパソコンのドメインだけです。");
            Messages.SetMessage(11178, "Last logon is lastLogonTimestamp in AD (it can differ by up to about 14 days between domain controllers). For local accounts, it is the value recorded on that computer.", "最終ログオンは AD の lastLogonTimestamp です（ドメイン コントローラーのあいだで、最大 14 日ほどずれることがあります）。ローカルのアカウントは、その PC の記録です。");
            // Id 11180 takes the remaining count as {0} and a command caption as {1}, which is
            // shown in brackets.
            Messages.SetMessage(11180, "…and {0} more. To see all of them, use [{1}].", "…ほか {0} 件。全部は［{1}］で保存できます。");
            Messages.SetMessage(11181, "Check boxes", "チェックボックス");
            // Id 11183 takes the number of items whose paths were too long for the Recycle Bin.
            Messages.SetMessage(11183, "{0} item(s) could not be moved to the Recycle Bin because the path is too long. Delete them permanently?", "パスが長いため、{0} 個をごみ箱に移せませんでした。完全に削除しますか？");
            // Ids 11185 to 11188 are list output options. Id 11186 describes sorting numbers by
            // value (1, 2, 10), and id 11188 states that nothing under a hidden folder is output
            // either.
            Messages.SetMessage(11185, "Same order as Explorer", "Explorer と同じ順で出力");
            Messages.SetMessage(11186, "Output folders before files, and sort the names in the same way as Explorer and the file list of the window (numbers by value: 1, 2, 10). Clear this to output in the order Windows returns them (files first, as in 3.4 and earlier).", "フォルダーをファイルより先に出力し、名前を Explorer・画面のファイル一覧と同じ順（数字は数の大きさの順：1, 2, 10）に並べます。オフにすると、Windows が返す順（ファイルが先。3.4 までと同じ）で出力します。");
            Messages.SetMessage(11187, "Include hidden and system files", "隠しファイル・システムファイルも出力");
            Messages.SetMessage(11188, "Also output files and folders that have the Hidden or System attribute. Clear this to leave them out (nothing under a hidden folder is output either).", "隠し・システムの属性があるファイル・フォルダーも出力します。オフにすると出力しません（隠しフォルダーの下も出力しません）。");
            // Ids 11189 to 11199 describe the views and cell notes of the permission screen. Id
            // 11192 notes that rights outside the five check boxes are marked as Special.
            Messages.SetMessage(11189, "\"Explorer view\" sheet", "「Explorer の形」のシート");
            Messages.SetMessage(11190, "Switches how the permissions are shown (the permissions themselves are the same).", "権限の見え方を切り替えます（権限の中身は同じです）。");
            Messages.SetMessage(11191, "Shows each permission entry (ACE) stored in Windows as one row. You can also see the type (Allow or Deny), where it is inherited from, and what it applies to.", "Windows に保存されている権限（ACE）を、1 件ずつそのまま 1 行で表示します。種類（許可・拒否）・継承元・適用先も確認できます。");
            Messages.SetMessage(11192, "Shows Full control, Modify, Read & execute, Read and Write as check boxes, as in 3.0. Other detailed permissions are checked under [Special].", "フル コントロール・変更・読み取りと実行・読み取り・書き込みを、チェックボックスで表示します（3.0 と同じ）。それ以外の細かい権限は、［特殊］にチェックが付きます。");
            Messages.SetMessage(11193, "Combines the rows of the same account, the same as [Advanced] in Explorer (view only; editing switches back to [List]). Generic rights are replaced with specific rights.", "エクスプローラーの［詳細設定］と同じく、同じアカウントの権限を 1 行にまとめて表示します（表示のみ。編集すると［一覧］に戻ります）。汎用の権限は個別の権限に置き換えます。");
            Messages.SetMessage(11194, "No permissions are set directly on this place (it is decided only by the inherited permissions above).", "この場所に直接つけている権限はありません（上の継承だけで決まっています）。");
            // Ids 11195 and 11196 concern copying the inherited permissions as direct rows.
            // Nothing changes in Windows until OK is pressed and the changes are applied.
            Messages.SetMessage(11195, "Copy inherited permissions", "継承の内容をコピーして追加");
            Messages.SetMessage(11196, "Adds the same permissions as the inherited ones above as rows set directly on this place. Windows permissions do not change until you click [OK] and apply them with [Check and apply changes].", "上の継承と同じ権限を、この場所に直接つける行として追加します。［OK］を押して［差分を確認して反映］で反映するまで、Windows の権限は変わりません。");
            Messages.SetMessage(11197, "These permissions are inherited from the parent folder. To change them, change them on the parent folder, or clear [Inherit from the parent folder].", "親フォルダーから受け継いでいる権限です。変えるには、親フォルダーで変えるか、［上のフォルダーから継承する］を外します。");
            // Id 11198 gives the short form of the cell notation: [ ] for inherited, '; ' between
            // permissions, and the digit after '+' for what the permission applies to. Id 11147
            // gives the full legend.
            Messages.SetMessage(11198, "Permissions in [ ] are inherited from the parent folder; the others are set directly on this place. Permissions are separated by \"; \", and the number after \"+\" is what the permission applies to.", "[ ] で囲んだものは親フォルダーから継承した権限、囲んでいないものはこの場所に直接つけた権限です。権限は「; 」で区切り、「+」のあとの数字は適用先です。");
            Messages.SetMessage(11199, "This does not match a standard combination (Full control, Modify, and so on), so the detailed permissions are shown as they are.", "標準の組み合わせ（フル コントロール・変更など）に当てはまらないので、細かい権限をそのまま表示しています。");
            // Ids 11201 to 11203 concern writing cells with Explorer names instead of symbols. Id
            // 11202 states that the apply, compare and command-line paths read both forms.
            Messages.SetMessage(11201, "Write permissions with Explorer names", "権限を Explorer の名前で書く");
            Messages.SetMessage(11202, "In the FAD sheet (rows: folders and files, columns: accounts), write each cell with the names in Explorer, such as \"Modify\" and \"Read & execute (This folder only)\", instead of symbols such as M+0; GE+4,GW+4,GR+4. Permissions are combined in the same way as the \"Explorer view\" sheet. Ones that do not match are written as \"Keep as is: ...\", and inherited ones are in [ ]. [Check and apply changes], comparison and FADCmd read both ways.", "FAD シート（行がフォルダー・ファイル、列がアカウント）のセルを、M+0; GE+4,GW+4,GR+4 などの記号ではなく、「変更」「読み取りと実行 (このフォルダーのみ)」など Explorer と同じ名前で書きます。まとめ方は「Explorer の形」シートと同じです。当てはまらないものは「そのまま: …」、継承は [ ] で囲みます。［差分を確認して反映］・比較・FADCmd は、どちらの書き方も読めます。");
            Messages.SetMessage(11203, "This list writes permissions with Explorer names (combined in the same way as Explorer). Ones that do not match a standard combination are written as \"Keep as is:\" followed by the symbols above. A name in [ ] is inherited. If \"Apply to\" is not shown, it is \"This folder, subfolders and files\".", "この一覧は、権限を Explorer の名前で書いています（まとめ方は Explorer と同じ）。標準の組み合わせに当てはまらないものは「そのまま:」のあとに上の記号で書きます。[ ] で囲んだものは継承です。適用先を書いていないものは「このフォルダー、サブフォルダーおよびファイル」です。");
            // Id 11204 is the access-denied text, with its cause in parentheses.
            Messages.SetMessage(11204, "Access denied (no permission to read this folder or file).", "アクセスが拒否されました（このフォルダー・ファイルを読む権限がありません）。");
            // Ids 11115 to 11127 come here, after 11204, although their numbers are lower than
            // 11128. They are section names, command names and navigation tooltips.
            Messages.SetMessage(11115, "Fix and migrate", "修正・移行");
            Messages.SetMessage(11116, "Compare and records", "比較・記録");
            Messages.SetMessage(11117, "Compare with an earlier list", "前に作成した一覧と比較");
            Messages.SetMessage(11118, "Compare two lists", "2 つの一覧を比較");
            Messages.SetMessage(11119, "Changes made with FAD", "FAD での変更の履歴");
            Messages.SetMessage(11120, "Move permissions to a new server", "権限を新しいサーバーへ移行");
            Messages.SetMessage(11121, "Check folder sizes", "フォルダーの容量を調査");
            Messages.SetMessage(11122, "Check whether files were changed", "ファイルの変更チェック");
            Messages.SetMessage(11123, "Share permissions", "共有の権限");
            // Ids 11124 and 11125 show Alt+Left and Alt+Right in English and Alt+← and Alt+→ in
            // Japanese.
            Messages.SetMessage(11124, "Back (Alt+Left)", "戻る（Alt+←）");
            Messages.SetMessage(11125, "Forward (Alt+Right)", "進む（Alt+→）");
            Messages.SetMessage(11126, "Recent folders", "最近開いたフォルダー");
            Messages.SetMessage(11127, "(None yet)", "（まだありません）");
            // Id 11017 is a bullet format: '• {0}' in English and '・{0}' in Japanese, with no
            // space.
            Messages.SetMessage(11017, "• {0}", "・{0}");
            Messages.SetMessage(11011, "The permissions of this row are not in the list (Free Edition limit, or the list was not created to the end), so they cannot be changed here.", "この行の権限は一覧に含まれていない（フリー エディションの上限、または最後まで作成していない）ので、ここでは編集できません。");
            Messages.SetMessage(10616, "*Note: In batch mode, this is recorded in the batch settings right away (the folder is not changed now).", "※バッチモードなので、バッチの設定にすぐ記録します（今はフォルダーを変更しません）。");
            // Id 10614 starts with \r\n, so it begins on a new line after the text before it. It
            // then uses \t to separate four columns, like the help rows from id 1237 on. It says
            // /progress writes to standard error every 5 seconds.
            Messages.SetMessage(10614, "\r\n(All commands) Progress\t/progress\tTRUE/FALSE\tTRUE on the console (every 5 seconds to standard error: elapsed time, count, remaining time. Not shown when standard error is redirected)", "\r\n（どのコマンドにも）進み具合\t/progress\tTRUE/FALSE\tコンソールなら TRUE（5 秒ごとに標準エラーに経過・件数・残り時間の目安。標準エラーをリダイレクトしたときは出力しない）");
            // Id 11205 is one more tab-separated help row. It lists the commands that accept /json
            // and says that '-' writes only JSON to standard output.
            Messages.SetMessage(11205, "(/access, /diff, /risk, /orphan, /unused, /dir) Output for programs\t/json\tfile or -\tJSON (for /dir, JSON Lines) instead of the report. \"-\" writes only the JSON to standard output. Read only: not with /remove TRUE", "（/access・/diff・/risk・/orphan・/unused・/dir）プログラム向けの出力\t/json\tファイル または -\tレポートの代わりに JSON（/dir は JSON Lines）。「-」は標準出力に JSON だけを書く。読むだけ（/remove TRUE とは使えない）");
            // Ids 10515 to 10525 belong to server migration. Id 10516 describes re-applying
            // permissions from an output made on the old server to the copied folders, with paths,
            // server names and domains replaced.
            Messages.SetMessage(10515, "Server Migration (Re-apply Permissions)", "サーバー移行（権限の付け直し）");
            Messages.SetMessage(10516, "Uses a permission output (xlsx) made on the old server to set the same permissions again on the folders and files copied to the new location. Folder locations, server names and domains are replaced. Comparing changes nothing; check the differences, then apply them after entering a 4-digit number.", "移行元のサーバーで作成した権限出力（xlsx）を使い、コピーした先のフォルダー・ファイルに同じ権限を付け直します。フォルダーの場所・サーバー名・ドメインが違っても、置き換えて付け直します。「比較」では何も変更しません。差分を確認してから、4 桁の番号で反映します。");
            Messages.SetMessage(10517, "Source folder", "移行元のフォルダー");
            Messages.SetMessage(10518, "Target folder", "移行先のフォルダー");
            // Id 10519 asks for one replacement per line, written as 'old → new' with the arrow
            // character in both languages.
            Messages.SetMessage(10519, "Replace accounts (one per line: old → new)", "アカウントの置き換え（1 行に 1 つ「旧 → 新」）");
            Messages.SetMessage(10520, "Also match where inheritance is broken", "継承の切れ目もそろえる");
            Messages.SetMessage(10521, "(Inheritance)", "（継承）");
            Messages.SetMessage(10522, "Inherits from parent", "親から継承する");
            Messages.SetMessage(10523, "Does not inherit", "継承しない");
            // Id 10524 ends with ': ' for the target path. Id 10525 stores 'Inheritance' again
            // under another id.
            Messages.SetMessage(10524, "The target folder was not found: ", "移行先のフォルダーがありません: ");
            Messages.SetMessage(10525, "Inheritance", "継承");
            // Ids 10504 to 10514 cover creating, renaming and deleting folders and files.
            Messages.SetMessage(10504, "New folder...", "新しいフォルダー...");
            Messages.SetMessage(10505, "Rename...", "名前の変更...");
            Messages.SetMessage(10506, "Delete...", "削除...");
            Messages.SetMessage(10507, "Name", "名前");
            // Id 10508 lists why a name is rejected: it is empty, it contains characters such as a
            // slash or colon, or it is a reserved name such as CON, which Windows does not allow
            // as a file name.
            Messages.SetMessage(10508, "The name is empty, or contains characters or names that cannot be used in a file name (such as a slash, a colon, or CON).", "名前が空か、ファイル名に使えない文字・名前（スラッシュ・コロンや、CON など）が入っています。");
            Messages.SetMessage(10509, "A file or folder with this name already exists.", "同じ名前のファイル・フォルダーがあります。");
            // Ids 10510 and 10511 take the item count. Id 10511 is the form for network locations,
            // where deleting skips the Recycle Bin.
            Messages.SetMessage(10510, "Delete {0} item(s)? They are moved to the Recycle Bin.", "{0} 個を削除します。ごみ箱に移します。");
            Messages.SetMessage(10511, "Delete {0} item(s)? This is a network location, so they are deleted permanently (not moved to the Recycle Bin).", "{0} 個を削除します。ネットワークの場所なので、ごみ箱に入らず、完全に削除されます。");
            Messages.SetMessage(10512, "Delete", "削除");
            Messages.SetMessage(10513, "Folders and files cannot be created, renamed or deleted in batch mode.", "バッチモードでは、フォルダー・ファイルの作成・名前の変更・削除はできません。");
            Messages.SetMessage(10514, "New folder", "新しいフォルダー");
            // Ids 10464 to 10474 are tooltips for the list output options, one per option.
            Messages.SetMessage(10464, "Output files as well as folders.", "フォルダーだけでなく、ファイルの行も出力します。");
            // Id 10465 names sheet columns A to AO for the tree, written with an en dash in
            // English and 〜 in Japanese.
            Messages.SetMessage(10465, "Show the folder hierarchy as a tree in columns A–AO.", "A〜AO 列に、フォルダーの階層をツリーの形で出力します。");
            Messages.SetMessage(10466, "Output the created, modified and last accessed dates.", "作成日時・更新日時・最終アクセス日時の列を出力します。");
            Messages.SetMessage(10467, "Output file sizes and, for each folder, the total size and the number of files and folders.", "ファイルのサイズと、フォルダーごとの合計のサイズ・ファイル数・フォルダー数を出力します。");
            Messages.SetMessage(10468, "Output a column of permissions for each account (needed to compare outputs in the audit report).", "アカウントごとの権限の列を出力します（監査レポートで比較するのに必要です）。");
            Messages.SetMessage(10469, "Sort the account columns by type and name.", "アカウントの列を、種類と名前の順に並べ替えます。");
            Messages.SetMessage(10470, "Create a sheet listing, for each account, the folders and files it has permissions on.", "アカウントごとに、権限のあるフォルダー・ファイルの一覧のシートを作成します。");
            Messages.SetMessage(10471, "Include permissions only inherited from the parent folder in the reverse lookup sheet.", "逆引きのシートに、親フォルダーから継承しただけの権限も含めます。");
            Messages.SetMessage(10472, "Create a sheet with the share permissions of the shared folders.", "共有フォルダーの、共有のアクセス許可のシートを作成します。");
            Messages.SetMessage(10473, "Create a users × folders sheet showing which folders each user can use.", "ユーザー × フォルダーの表（どのユーザーがどのフォルダーを使えるか）のシートを作成します。");
            // Id 10474 states that the target folder counts as level 1.
            Messages.SetMessage(10474, "How many levels below the target folder to output (the target folder is 1).", "対象のフォルダーを 1 として、何階層下まで出力するかです。");
            // Ids 10452 to 10463 are tooltips for the user list search options.
            Messages.SetMessage(10452, "Domain (AD): search the accounts of the Active Directory domain. Computer (local): search the local accounts of the computer shown on the right.", "ドメイン（AD）: Active Directory のアカウントを検索します。コンピューター（ローカル）: 右に表示しているコンピューターのローカル アカウントを検索します。");
            Messages.SetMessage(10453, "Also show computer accounts (names ending with $).", "コンピューターのアカウント（名前の最後が $ のもの）も表示します。");
            Messages.SetMessage(10454, "Show groups.", "グループを表示します。");
            Messages.SetMessage(10455, "Show user accounts.", "ユーザーのアカウントを表示します。");
            Messages.SetMessage(10456, "Show accounts that are neither groups nor users.", "グループ・ユーザー以外のアカウントを表示します。");
            Messages.SetMessage(10457, "Also show the accounts that Windows has from the start, such as Everyone, SYSTEM, Authenticated Users and CREATOR OWNER (well-known accounts).", "Everyone・SYSTEM・Authenticated Users・CREATOR OWNER など、Windows に組み込まれているアカウント（Well-Known）も表示します。");
            Messages.SetMessage(10458, "Add the description of each account to the list.", "アカウントの説明を一覧に出力します。");
            Messages.SetMessage(10459, "Add where each account is in AD (its path) to the list.", "アカウントが AD のどこにあるか（パス）を一覧に出力します。");
            Messages.SetMessage(10460, "Also create a table (UserMatrix sheet) with the accounts found as rows and their members and the groups they belong to as columns.", "見つけたアカウントを行に、そのメンバー・所属グループを列にした表（UserMatrix のシート）も作ります。");
            // Id 10461 gives the format of an OU path: the top OU first, levels separated by '/',
            // with an example. Id 10082 uses the same form of example.
            Messages.SetMessage(10461, "Search only under this OU. Write the OU path from the top, separated by / (e.g. HeadOffice/Sales).", "この OU の下だけを検索します。上の OU から / で区切って書きます（例: 本社/営業）。");
            Messages.SetMessage(10462, "The maximum number of accounts to show.", "表示するアカウントの最大の数です。");
            Messages.SetMessage(10463, "Search by the account name or by the display name.", "アカウント名と表示名の、どちらで検索するかです。");
            // Ids 10475 to 10503 belong to applying permissions edited in a spreadsheet. Id 10495
            // describes the comparison and the four-digit confirmation.
            Messages.SetMessage(10475, "Apply Permissions from Excel", "Excel からの権限の反映");
            Messages.SetMessage(10476, "Account", "アカウント");
            Messages.SetMessage(10477, "Change", "変更の内容");
            Messages.SetMessage(10478, "Now", "現在の権限");
            Messages.SetMessage(10479, "In Excel", "Excel の権限");
            // Id 10480 takes rows, accounts and differences as {0} to {2}.
            Messages.SetMessage(10480, "Checked – rows: {0}, accounts: {1}, differences: {2}", "{0} 行・{1} アカウントを確認しました。差分 {2} 件");
            Messages.SetMessage(10481, "Result", "結果");
            Messages.SetMessage(10482, "Add", "追加");
            Messages.SetMessage(10483, "Change", "変更");
            Messages.SetMessage(10484, "Remove", "削除");
            Messages.SetMessage(10485, "The permission could not be read: {0}", "権限の書き方が分かりません: {0}");
            Messages.SetMessage(10486, "The account was not found.", "アカウントが見つかりません。");
            // Id 10487 states the rule that generic rights such as GA and GR can be applied only
            // with 'Apply to' 4 to 6. With other values Windows splits the entry, so specific
            // rights have to be written instead.
            Messages.SetMessage(10487, "Generic rights (GA, GR, etc.) can be applied only with 'Subfolders and files only', 'Subfolders only' or 'Files only' (4-6). With other apply-to settings, Windows replaces them with specific rights and splits the entry in two. Write specific rights there (for example F instead of GA, R instead of GR), or change the permission on the screen.", "汎用の権限（GA・GR など）を反映できるのは、適用先が「サブフォルダーとファイルのみ」「サブフォルダーのみ」「ファイルのみ」（4〜6）のときだけです。ほかの適用先では、Windows が個別の権限に置きかえて 2 つに分けます。個別の権限で書く（例: GA は F、GR は R）か、画面で権限を変更してください。");
            Messages.SetMessage(10488, "Not found: ", "見つかりません: ");
            // Ids 10488 to 10494 are results for each row. Ids 10488, 10491 and 10492 end with ':
            // ' so that details follow.
            Messages.SetMessage(10489, "Not applied: the permissions changed after the check.", "反映していません（確認したあとで権限が変更されました）");
            Messages.SetMessage(10490, "Applied", "反映しました");
            Messages.SetMessage(10491, "Applied, but the result is different: ", "反映しましたが、結果が違います: ");
            Messages.SetMessage(10492, "Error: ", "エラー: ");
            Messages.SetMessage(10493, "Not selected", "選択していない");
            Messages.SetMessage(10494, "Cannot apply", "反映できない");
            Messages.SetMessage(10495, "Lists the differences between the permissions you changed in a permission output (xlsx) and the current permissions of the folders and files. Only the permissions set directly (not those in [ ]) of the accounts in the column headings are compared. Nothing is changed until you press Apply and enter the 4-digit number.", "権限出力（xlsx）で変更した権限と、現在のフォルダー・ファイルの権限との差分を一覧にします。比較するのは、見出しにあるアカウントの直接設定した権限（[ ] でないもの）だけです。「反映」を押して 4 桁の番号を入力するまで、何も変更しません。");
            Messages.SetMessage(10496, "Permission output (xlsx)", "権限出力（xlsx）");
            Messages.SetMessage(10498, "Apply...", "反映...");
            // Id 10499 takes the number of selected changes. Id 10500 takes the applied count, the
            // not-applied count and the report path.
            Messages.SetMessage(10499, "Apply the {0} selected changes to the actual folders and files.", "選択した {0} 件を、実際のフォルダー・ファイルに反映します。");
            Messages.SetMessage(10500, "{0} applied, {1} not applied. The report was saved: {2}", "{0} 件を反映しました（反映しなかったもの {1} 件）。レポートを保存しました: {2}");
            // Id 10501 takes the time the output was made as {0}.
            Messages.SetMessage(10501, "This output was made on {0}. Permissions changed after that also appear as differences; check them before applying.", "この出力は {0} に作成したものです。そのあとに変更された権限も「差分」として表示されます。反映する前に確認してください。");
            // Ids 10502 and 10503 take a position and a total for the checking and applying steps.
            Messages.SetMessage(10502, "Checking ... {0} / {1}", "確認しています… {0} / {1}");
            Messages.SetMessage(10503, "Applying ... {0} / {1}", "反映しています… {0} / {1}");
            // Id 10450 says the password result is written to column BD and that online-only files
            // are not read.
            Messages.SetMessage(10450, "Checks whether Excel, Word, PowerPoint, PDF and zip files need a password to open, and writes \"Password-protected\" in the Information column (column BD). Reading the files makes the output slower. OneDrive online-only files are not read.", "Excel・Word・PowerPoint・PDF・zip のファイルが、開くのにパスワードが必要かをチェックして、情報の列（BD 列）に「パスワード付き」と記入します。ファイルの中を読むので、出力が遅くなります。OneDrive のオンラインのみのファイルは読みません。");
            Messages.SetMessage(10448, "The file could not be read as a saved file change check result.", "保存したファイルの変更チェックの結果として読めませんでした。");
            // Ids 1106 to 1120 return to four-digit ids, for the permission screen and the
            // inheritance dialogs.
            Messages.SetMessage(1106, "This folder or file", "このフォルダー・ファイル");
            Messages.SetMessage(1107, "Folder or file being processed", "処理中のフォルダー・ファイル");
            Messages.SetMessage(1108, "Enable inheritance", "継承の有効化");
            Messages.SetMessage(1109, "*Note: This is applied immediately.", "※注意: すぐに反映されます。");
            Messages.SetMessage(1110, "Block Inheritance", "継承のブロック");
            // Id 1111 explains blocking inheritance and the Copy, Remove and Cancel choices,
            // joined with NewLine. The Japanese puts each choice name in brackets on its own line,
            // with its explanation indented on the next line.
            Messages.SetMessage(1111, "You are about to block inheritance to this object, which means that permissions inherited from a parent object will no longer be applied to this object." + System.Environment.NewLine + System.Environment.NewLine + "What would you like to do with the current inherited permissions?" + System.Environment.NewLine + System.Environment.NewLine + "- Copy: Convert inherited permissions into explicit permissions on this object." + System.Environment.NewLine + System.Environment.NewLine + "- Remove: Remove all inherited permissions from this object." + System.Environment.NewLine + System.Environment.NewLine + "- Cancel: Do not change anything.", "このオブジェクトへの継承をブロックしようとしています。ブロックすると、親オブジェクトから継承されたアクセス許可はこのオブジェクトに適用されません。" + System.Environment.NewLine + System.Environment.NewLine + "現在継承されているアクセス許可で実行する処理:" + System.Environment.NewLine + System.Environment.NewLine + "- [コピー]" + System.Environment.NewLine + "   継承されたアクセス許可をこのオブジェクトの明示的なアクセス許可に変換します。" + System.Environment.NewLine + System.Environment.NewLine + "- [削除]" + System.Environment.NewLine + "   このオブジェクトから継承されたアクセス許可をすべて削除します。" + System.Environment.NewLine + System.Environment.NewLine + "- [キャンセル]" + System.Environment.NewLine + "   何も変更しません。");
            Messages.SetMessage(1112, "Network(UNC)", "ネットワーク(UNC)");
            Messages.SetMessage(1113, "", "例: \\\\サーバー");
            Messages.SetMessage(1114, "", "例: \\\\サーバー\\共有");
            // Ids 1115 to 1117 belong to the license window.
            Messages.SetMessage(1115, "License Type", "ライセンス状態");
            Messages.SetMessage(1116, "License Key", "ライセンスキー");
            Messages.SetMessage(1117, "Change", "変更");
            Messages.SetMessage(1118, "The authority which had been inherited from the parent includes the general-purpose authority.", "親から継承していた権限に汎用権限が含まれています。");
            Messages.SetMessage(1119, "* Note: This is applied immediately.", "※注意: すぐに反映されます。");
            // Id 1120 explains the choices when inherited generic rights meet batch mode, joined
            // with NewLine. The Japanese has more lines than the English.
            Messages.SetMessage(1120, "It is not possible to take over the usage rights in batch mode." + System.Environment.NewLine + "Please select how to handle the usage rights of the following." + System.Environment.NewLine + System.Environment.NewLine + "-To remove Please click on the [Delete] If you want to remove the general-purpose authority." + System.Environment.NewLine + System.Environment.NewLine + "-To change If you want to change the general-purpose authority to standard authority, please click Modify." + System.Environment.NewLine + "-To cancel this action, click Cancel.", "バッチモードでは汎用権限を引き継ぐことはできません。" + System.Environment.NewLine + "以下の中から汎用権限の処理方法を選択してください。" + System.Environment.NewLine + System.Environment.NewLine + "-[削除]" + System.Environment.NewLine + "   汎用権限を削除する場合は[削除]をクリックしてください。" + System.Environment.NewLine + System.Environment.NewLine + "-[変更]" + System.Environment.NewLine + "   汎用権限を標準権限に変更する場合は、[変更]をクリックしてください。" + System.Environment.NewLine + System.Environment.NewLine + "-[キャンセル]" + System.Environment.NewLine + "  この操作を中止するには、[キャンセル]をクリックしてください。");
            Messages.SetMessage(1123, "An error occurred when writing of 'License File'.  ", "ライセンスファイルの書き込み時にエラーになりました。");
            // Ids 1136 to 1152 are command-line messages. Ids 1138 to 1141 end with 'Parameter
            // number : ' or its Japanese, so the position of the argument follows. Id 1142 ends
            // with ': ' for the invalid option.
            Messages.SetMessage(1136, "End check processing", "終了確認処理");
            Messages.SetMessage(1137, "The target folder is not valid.", "対象のフォルダーが正しくありません。");
            Messages.SetMessage(1138, " Parameter value: 'XLSX', 'TSV' or 'TXT'. Parameter number : ", "引数に xlsx・tsv・txt のどれかを設定してください。引数の場所 : ");
            Messages.SetMessage(1139, "End check processing,  Parameter number : ", "引数に数値を設定してください。引数の場所 : ");
            Messages.SetMessage(1140, "Parameter value: 'True' or 'False'. Parameter number : ", "引数に true もしくは false を設定してください。引数の場所 : ");
            Messages.SetMessage(1141, "Nothing parameter. Parameter number : ", "引数が指定されていません。引数の場所 : ");
            Messages.SetMessage(1142, "Invalid Parameter: ", "不正なオプション文字列です。: ");
            Messages.SetMessage(1143, "Command was successful.", "コマンドは正常終了しました。");
            Messages.SetMessage(1144, "Command was terminated abnormally.", "コマンドは異常終了しました。");
            // Ids 1145 and 1146 state that a settings file name is required and that its extension
            // must be xml.
            Messages.SetMessage(1145, "Setting filename is not specified.", "設定ファイル名が指定されていません。");
            Messages.SetMessage(1146, "Setting file extension must be 'xml'.", "設定ファイルの拡張子は'xml'である必要があります。");
            Messages.SetMessage(1147, "License is Invalid.", "ライセンスが無効です。");
            Messages.SetMessage(1148, "The command is a function other than the free version.", "コマンドはフリー版以外の機能です。");
            Messages.SetMessage(1149, "The command must be executed from 'FADCmd.exe'.'.", "コマンドは'FADCmd.exe'から実行する必要があります。");
            // Id 1150 gives two numbered causes, each with a solution on an indented line. It is
            // built from many literals and NewLine.
            Messages.SetMessage(1150, "Could not set Authority." + System.Environment.NewLine
                                                          + System.Environment.NewLine
                                                          + "Reason" + System.Environment.NewLine
                                                          + "1.Authority is insufficient." + System.Environment.NewLine
                                                          + "    Solution : Please check your permissions. "
                                                          + System.Environment.NewLine
                                                          + "    ・Whether you are the owner of this object." + System.Environment.NewLine
                                                          + "    ・whether you can manage this object"
                                                          + System.Environment.NewLine + System.Environment.NewLine
                                                          + "2.Possibility that the file name ends with double-byte space." + System.Environment.NewLine
                                                          + "   Solution : Please remove the double-byte space.",
                                            "権限の設定ができませんでした。" + System.Environment.NewLine
                                                          + System.Environment.NewLine
                                                          + "理由" + System.Environment.NewLine
                                                          + "1.設定する権限が不足している可能性があります。" + System.Environment.NewLine
                                                          + "    解決方法：権限があるか確認してください。 " + System.Environment.NewLine
                                                          + "    ・このオブジェクトの所有者であるか。" + System.Environment.NewLine
                                                          + "    ・このオブジェクトを管理できるか。" + System.Environment.NewLine
                                                          + System.Environment.NewLine
                                                          + "2.ファイル名の後ろに全角スペースがついている可能性があります。" + System.Environment.NewLine
                                                          + "   解決方法：ファイル名の後ろについている全角スペースを取り除いてください。");
            Messages.SetMessage(1151, "Too mamy parameters.", "引数が多過ぎます。");
            // Id 1152 states the edition limit for batch mode.
            Messages.SetMessage(1152, "Batch mode is an Enterprise feature.", "バッチモードはエンタープライズ版の機能です。");
            // Ids 1161 to 1194 are short event texts for start and end, permission changes,
            // network connections, saving and the steps of a batch.
            Messages.SetMessage(1161, "FAD has started.", "FADが起動しました。");
            Messages.SetMessage(1162, "FAD has ended.", "FADが終了しました。");
            Messages.SetMessage(1163, "FAD succeeded a permission change.", "権限の変更に成功しました。");
            Messages.SetMessage(1164, "FAD failed a permission change.", "権限の変更に失敗しました。");
            Messages.SetMessage(1165, "FAD ran the inheritance of permission.", "権限の継承が行われました。");
            Messages.SetMessage(1167, "FAD ran the replacement of permission.", "権限の置換が行われました。");
            Messages.SetMessage(1168, "FAD has take the ownership.", "所有権を取得しました。");
            Messages.SetMessage(1169, "FAD failed to take ownership.", "所有権を取得できませんでした。");
            Messages.SetMessage(1170, "FAD was connect to a network drive.", "ネットワークドライブに接続しました。");
            Messages.SetMessage(1171, "FAD was disconnect to a network drive.", "ネットワークドライブを切断しました。");
            Messages.SetMessage(1172, "FAD was to save the 'FileAuthorityReport'.", "権限情報を保存しました。");
            Messages.SetMessage(1173, "FAD have searched the permission information.", "権限情報を検索しました。");
            Messages.SetMessage(1174, "FAD was output the 'FileAuthorityReport' in the workbook.", "権限情報をワークブック出力しました。");
            Messages.SetMessage(1175, "FAD was to save the 'User List'.", "ユーザー情報を保存しました。");
            Messages.SetMessage(1176, "FAD have searched the user information.", "ユーザー情報を検索しました。");
            Messages.SetMessage(1177, "FAD was output the 'User List' in the workbook.", "ユーザー情報をワークブック出力しました。");
            Messages.SetMessage(1178, "Internal error of FAD has occurred.", "FADの内部エラーが発生しました。");
            Messages.SetMessage(1179, "FADCmd started.", "FADCmdが起動しました。");
            Messages.SetMessage(1180, "FADCmd ended successfully.", "FADCmdが終了しました。");
            Messages.SetMessage(1181, "FADCmd was terminated abnormally.", "FADCmdは異常終了しました。");
            Messages.SetMessage(1182, "FADCmd was not executed.", "FADCmdは実行されませんでした。");
            Messages.SetMessage(1184, "FAD changed to BATCH mode.", "バッチモードに切り替えました。");
            Messages.SetMessage(1185, "FAD ended BATCH mode.", "バッチモードを終了しました。");
            Messages.SetMessage(1186, "FAD cleared editing data for BATCH.", "バッチ編集データをクリアしました。");
            Messages.SetMessage(1187, "FAD read from the setting file for BATCH.", "バッチ設定ファイルを読み込みました。");
            Messages.SetMessage(1188, "FAD saved to the setting file for BATCH.", "バッチ設定ファイルに保存しました。");
            Messages.SetMessage(1189, "FAD started to apply editing data for BATCH.", "バッチ編集データの反映を開始しました。");
            Messages.SetMessage(1190, "Batch applying was finished.", "バッチの反映を完了しました。");
            Messages.SetMessage(1191, "Edited to chang the permissions for BATCH.", "権限の変更をバッチ用に編集しました。");
            Messages.SetMessage(1192, "Edited to inherit the permissions for BATCH.", "権限の継承をバッチ用に編集しました。");
            Messages.SetMessage(1193, "Edited to replace the permissions for BATCH.", "権限の置換をバッチ用に編集しました。");
            Messages.SetMessage(1194, "Refrecting for BATCH.", "バッチ設定を反映しています。");
            // Most of ids 1201 to 1219 are field labels ending in ' : ', followed by a value.
            Messages.SetMessage(1201, "Target : ", "対象 : ");
            Messages.SetMessage(1202, "Owner : ", "所有者 : ");
            Messages.SetMessage(1203, "Path : ", "パス : ");
            Messages.SetMessage(1204, "File Name : ", "ファイル名 : ");
            Messages.SetMessage(1205, "Search : ", "検索 : ");
            Messages.SetMessage(1206, "Inherited from parent : ", "親から継承 : ");
            Messages.SetMessage(1207, "Account : ", "アカウント : ");
            Messages.SetMessage(1208, "Access Control Type : ", "アクセスコントロールタイプ : ");
            Messages.SetMessage(1209, "Authority : ", "アクセス権 : ");
            Messages.SetMessage(1210, "Inheritance Flag : ", "継承の範囲 : ");
            Messages.SetMessage(1211, "Is Inherited : ", "継承フラグ : ");
            Messages.SetMessage(1212, "Propagation Flags : ", "反映フラグ : ");
            // Ids 1213 to 1215 are the three kinds of change. Similar words are stored again under
            // ids 10482 to 10484 and 10763 to 10764.
            Messages.SetMessage(1213, "Add", "追加");
            Messages.SetMessage(1214, "Change", "変更");
            Messages.SetMessage(1215, "Delete", "削除");
            Messages.SetMessage(1216, "Operation Machine : ", "操作元 : ");
            Messages.SetMessage(1217, "Destination Machine : ", "操作先 : ");
            Messages.SetMessage(1218, "Failed to write to 'FADEvent.Log'.", "'FADEvent.Log'への書き込みに失敗しました。");
            Messages.SetMessage(1219, "Process ID : ", "プロセスID : ");
            // Ids 1231 to 1252 make up the command-line help. Rows such as ids 1237 to 1249
            // separate columns with \t and use a different number of tabs in each language to line
            // up labels of different widths, for example 'Sort\t\t/sort' in English and
            // 'ソート\t\t\t/sort' in Japanese.
            Messages.SetMessage(1231, "Command Line Help", "コマンドラインヘルプ");
            Messages.SetMessage(1232, "(1)Output permissions/users.", "(1)権限・ユーザー情報出力");
            // Ids 1233 to 1235 are the same in both languages. The second and third lines start
            // with three tabs so that they line up under the options of the first.
            Messages.SetMessage(1233, "FADCMD.EXE /dir @:\\folder [/list opt][/tree opt][/stamp opt][/size opt]", "FADCMD.EXE /dir @:\\folder [/list opt][/tree opt][/stamp opt][/size opt]");
            Messages.SetMessage(1234, "\t\t\t[/auth opt][/share opt][/sort opt][/user opt][/reverse opt][/reverseinherited opt][/omitinherited opt][/keeplevel n][/password opt][/explorerorder opt][/hidden opt][/explorersheet opt][/explorernames opt][/history folder]", "\t\t\t[/auth opt][/share opt][/sort opt][/user opt][/reverse opt][/reverseinherited opt][/omitinherited opt][/keeplevel n][/password opt][/explorerorder opt][/hidden opt][/explorersheet opt][/explorernames opt][/history folder]");
            Messages.SetMessage(1235, "\t\t\t[/level opt][/file opt][/format opt]", "\t\t\t[/level opt][/file opt][/format opt]");
            Messages.SetMessage(1236, "", "");
            // Id 1237 is the header row: function, command, option and default.
            Messages.SetMessage(1237, "Function\tCommand\t\tOption\t\tDefault", "機能\t\t\tコマンド\tオプション\t初期値");
            Messages.SetMessage(1238, "Output Target\t/dir\t\tTarget Folder\t-", "出力対象\t\t/dir\t\t対象フォルダー\t-");
            Messages.SetMessage(1239, "Output files\t/list\t\tTRUE/FALSE\tTRUE", "ファイルも出力する\t/list\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1240, "Output Tree\t/tree\t\tTRUE/FALSE\tTRUE", "ツリー階層\t\t/tree\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1241, "Timestamp\t/stamp\t\tTRUE/FALSE\tTRUE", "タイムスタンプ\t\t/stamp\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1242, "Output Size\t/size\t\tTRUE/FALSE\tTRUE", "ファイルサイズ\t\t/size\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1243, "Authority\t/auth\t\tTRUE/FALSE\tTRUE", "権限情報\t\t/auth\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1244, "Share Folder\t/share\t\tTRUE/FALSE\tTRUE", "共有フォルダー\t\t/share\t\tTRUE/FALSE\tTRUE");
            Messages.SetMessage(1245, "Sort\t\t/sort\t\tTRUE/FALSE\tTRUE", "ソート\t\t\t/sort\t\tTRUE/FALSE\tTRUE");
            // Id 1246 packs ten help rows into one entry, separated by \r\n in both languages, and
            // both texts must keep the same rows. The /keeplevel range is written '1-41' in
            // English and '1～41' in Japanese, both with default 2.
            Messages.SetMessage(1246, "User Matrix\t/user\t\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "Reverse (User)\t/reverse\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Reverse Inherited\t/reverseinherited\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Omit inherited only\t/omitinherited\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Always output levels\t/keeplevel\t1-41\t\t2" + "\r\n" +
                                      "Check for passwords\t/password\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Same order as Explorer\t/explorerorder\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "Include hidden files\t/hidden\t\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "Explorer view sheet\t/explorersheet\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Explorer names in cells\t/explorernames\tTRUE/FALSE\tFALSE",
                                      "ユーザーマトリックス\t/user\t\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "逆引き(ユーザー)\t\t/reverse\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "逆引きの継承を出力する\t/reverseinherited\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "継承のみを出力しない\t/omitinherited\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "常に出力する階層\t\t/keeplevel\t1～41\t\t2" + "\r\n" +
                                      "パスワード付きをチェック\t/password\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Explorer と同じ順\t/explorerorder\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "隠しファイルも出力\t/hidden\t\tTRUE/FALSE\tTRUE" + "\r\n" +
                                      "「Explorer の形」シート\t/explorersheet\tTRUE/FALSE\tFALSE" + "\r\n" +
                                      "Explorer の名前で書く\t/explorernames\tTRUE/FALSE\tFALSE");
            // Id 1247 gives /level the range 0 to 9999 with 9999 as the default.
            Messages.SetMessage(1247, "Max levels\t/level\t\t0-9999\t\t9999", "出力する階層の上限\t/level\t\t0-9999\t\t9999");
            // Id 1248 adds the /history row after the /file row within the same entry.
            Messages.SetMessage(1248, "File Name\t/file\t\tFile Name\tCurrent Folder" + "\r\n" +
                                      "History folder\t/history\tFolder\t\t(none. Save with the date and time and compare with the previous output)", "出力ファイル\t\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "履歴のフォルダー\t/history\tフォルダー\t（なし。日時つきで保存し、前回の出力と比較する）");
            // Id 1249 notes that xlsx output switches to tsv above 1,048,576 rows, the same limit
            // named in id 10363.
            Messages.SetMessage(1249, "File Format\t/format\t\txlsx/tsv/txt\txlsx (over 1,048,576 rows: tsv)", "出力形式\t\t/format\t\txlsx/tsv/txt\txlsx（1,048,576 行を超えたら tsv）");
            Messages.SetMessage(1250, "", "");
            // Id 1251 introduces the batch usage line that begins id 1252.
            Messages.SetMessage(1251, "(2)Apply the change list (file: specify the change list file)", "(2)変更リストを反映する(file：変更リストのファイルを指定します)");
            // Id 1252 holds the rest of the help, blocks (3) to (8), one command per block. Each
            // block lists its exit codes as text, such as 0 for no changes, 4 for changes found
            // and 3 for truncation. These codes are written separately in each language, so any
            // change must be made in both.
            Messages.SetMessage(1252, "FADCMD.EXE /batch path" + "\r\n" +
                                      "\r\n" +
                                      "(3)Audit report (changes in permissions)" + "\r\n" +
                                      "FADCMD.EXE /diff previous.xlsx current.xlsx [/file opt][/diffinherited opt]" + "\r\n" +
                                      "\tAuthority output: xlsx, tsv or txt" + "\r\n" +
                                      "\t/file\t\tReport File\tCurrent Folder" + "\r\n" +
                                      "\t/diffinherited\tTRUE/FALSE\tFALSE (also list changes in inherited permissions)" + "\r\n" +
                                      "\tExit code: 0=no changes, 4=changes, 3=truncated by the row limit, 1=error, 2=not executed" + "\r\n" +
                                      "\r\n" +
                                      "(4)Effective access of user" + "\r\n" +
                                      "FADCMD.EXE /access account output.xlsx [/file opt][/accessinherited opt]" + "\r\n" +
                                      "\tAuthority output: xlsx, tsv or txt" + "\r\n" +
                                      "\t/file\t\tReport File\tCurrent Folder" + "\r\n" +
                                      "\t/accessinherited\tTRUE/FALSE\tFALSE (also list inherited permissions)" + "\r\n" +
                                      "\tExit code: 0=success, 3=truncated by the row limit, 1=error, 2=not executed" + "\r\n" +
                                      "\r\n" +
                                      "(5)Deleted accounts (list and remove)" + "\r\n" +
                                      "FADCMD.EXE /orphan output.xlsx [/file opt][/remove opt]" + "\r\n" +
                                      "\tAuthority output: xlsx, tsv or txt" + "\r\n" +
                                      "\t/file\t\tReport File\tCurrent Folder" + "\r\n" +
                                      "\t/remove\t\tTRUE/FALSE\tFALSE (remove the permissions set directly. Enterprise Edition only)" + "\r\n" +
                                      "\tExit code: 0=none found (list) or success (remove), 4=found (list), 3=truncated, 1=error, 2=not executed" + "\r\n" +
                                      "\r\n" +
                                      "(6)Unused accounts (check and remove)" + "\r\n" +
                                      "FADCMD.EXE /unused output.xlsx [/disabled opt][/days opt][/ou opt][/accounts opt][/file opt][/remove opt]" + "\r\n" +
                                      "\tAuthority output: xlsx, tsv or txt" + "\r\n" +
                                      "\t/disabled\tTRUE/FALSE\tTRUE (disabled accounts)" + "\r\n" +
                                      "\t/days\t\tdays\t\t180 (no logon for the days or more. 0=not used)" + "\r\n" +
                                      "\t/ou\t\tOU\t\t(accounts in the OU, e.g. OU=Retired,DC=contoso,DC=local or Retired)" + "\r\n" +
                                      "\t/accounts\taccounts\t(specified manually, separated with ;)" + "\r\n" +
                                      "\t/file\t\tReport File\tCurrent Folder" + "\r\n" +
                                      "\t/remove\t\tTRUE/FALSE\tFALSE (remove the permissions of all candidates set directly. Enterprise Edition only)" + "\r\n" +
                                      "\tExit code: 0=no candidates (list) or success (remove), 4=candidates found (list), 3=truncated, 1=error, 2=not executed" + "\r\n" +
                                      "\r\n" +
                                      "(7)File change check" + "\r\n" +
                                      "FADCMD.EXE /filehash folder [/previous opt][/quick opt][/file opt]" + "\r\n" +
                                      "\t/previous\tprevious result (xlsx/tsv)\t(compare with it)" + "\r\n" +
                                      "\t/quick\t\tTRUE/FALSE\tFALSE (reuse the previous hash when the date and size are unchanged)" + "\r\n" +
                                      "\t/file\t\tResult File\tCurrent Folder" + "\r\n" +
                                      "\tExit code: 0=no changes, 4=changed/added/deleted files found, 5=no changes but some files could not be read, 1=error, 2=not executed" + "\r\n" +
                                      "\r\n" +
                                      "(8)Risky permissions check" + "\r\n" +
                                      "FADCMD.EXE /risk output.xlsx [/file opt][/all opt]" + "\r\n" +
                                      "\tAuthority output: xlsx, tsv or txt" + "\r\n" +
                                      "\t/file\t\tReport File\tCurrent Folder" + "\r\n" +
                                      "\t/all\t\tTRUE/FALSE\tFALSE (also list for reference other accounts that can change permissions)" + "\r\n" +
                                      "\tExit code: 0=none found, 4=found, 3=truncated by the row limit, 1=error, 2=not executed",
                                      "FADCMD.EXE /batch file" + "\r\n" +
                                      "\r\n" +
                                      "(3)監査レポート（権限の差分）" + "\r\n" +
                                      "FADCMD.EXE /diff 前回.xlsx 今回.xlsx [/file opt][/diffinherited opt]" + "\r\n" +
                                      "\t権限出力：xlsx・tsv・txt のどれでも" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t/diffinherited\tTRUE/FALSE\tFALSE（継承の変化も出力する）" + "\r\n" +
                                      "\t終了コード：0=差分なし、4=差分あり、3=行数の上限で打ち切り、1=異常終了、2=未実行" + "\r\n" +
                                      "\r\n" +
                                      "(4)ユーザーの実効アクセス" + "\r\n" +
                                      "FADCMD.EXE /access アカウント 権限出力.xlsx [/file opt][/accessinherited opt]" + "\r\n" +
                                      "\t権限出力：xlsx・tsv・txt のどれでも" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t/accessinherited\tTRUE/FALSE\tFALSE（継承のみの権限も出力する）" + "\r\n" +
                                      "\t終了コード：0=正常終了、3=行数の上限で打ち切り、1=異常終了、2=未実行" + "\r\n" +
                                      "\r\n" +
                                      "(5)削除済みアカウントの一覧と削除" + "\r\n" +
                                      "FADCMD.EXE /orphan 権限出力.xlsx [/file opt][/remove opt]" + "\r\n" +
                                      "\t権限出力：xlsx・tsv・txt のどれでも" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t/remove\t\tTRUE/FALSE\tFALSE（直接設定された権限を削除する。エンタープライズ エディションのみ）" + "\r\n" +
                                      "\t終了コード：0=見つからない（一覧）・成功（削除）、4=見つかった（一覧）、3=行数の上限で打ち切り、1=異常終了、2=未実行" + "\r\n" +
                                      "\r\n" +
                                      "(6)不要ユーザーの検査と権限の削除" + "\r\n" +
                                      "FADCMD.EXE /unused 権限出力.xlsx [/disabled opt][/days opt][/ou opt][/accounts opt][/file opt][/remove opt]" + "\r\n" +
                                      "\t権限出力：xlsx・tsv・txt のどれでも" + "\r\n" +
                                      "\t/disabled\tTRUE/FALSE\tTRUE（無効なアカウント）" + "\r\n" +
                                      "\t/days\t\t日数\t\t180（この日数以上ログオンしていない。0=使わない）" + "\r\n" +
                                      "\t/ou\t\tOU\t\t（この OU にあるアカウント。例: OU=退職者,DC=contoso,DC=local または 退職者）" + "\r\n" +
                                      "\t/accounts\tアカウント\t（手動で指定。; で区切る）" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t/remove\t\tTRUE/FALSE\tFALSE（候補すべての直接設定された権限を削除する。エンタープライズ エディションのみ）" + "\r\n" +
                                      "\t終了コード：0=候補なし（一覧）・成功（削除）、4=候補あり（一覧）、3=行数の上限で打ち切り、1=異常終了、2=未実行" + "\r\n" +
                                      "\r\n" +
                                      "(7)ファイルの変更チェック" + "\r\n" +
                                      "FADCMD.EXE /filehash フォルダー [/previous opt][/quick opt][/file opt]" + "\r\n" +
                                      "\t/previous\t前回の結果（xlsx・tsv）\t（これと比較する）" + "\r\n" +
                                      "\t/quick\t\tTRUE/FALSE\tFALSE（日時・サイズが同じなら前回の値を使う）" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t終了コード：0=変更されたファイルなし、4=変更・追加・削除されたファイルあり、5=変更されたファイルなし・読めなかったファイルあり、1=異常終了、2=未実行" + "\r\n" +
                                      "\r\n" +
                                      "(8)危険な権限の検査" + "\r\n" +
                                      "FADCMD.EXE /risk 権限出力.xlsx [/file opt][/all opt]" + "\r\n" +
                                      "\t権限出力：xlsx・tsv・txt のどれでも" + "\r\n" +
                                      "\t/file\t\t出力ファイル\tカレントフォルダー" + "\r\n" +
                                      "\t/all\t\tTRUE/FALSE\tFALSE（権限を変更できるほかのアカウントも参考として出力する）" + "\r\n" +
                                      "\t終了コード：0=見つからない、4=見つかった、3=行数の上限で打ち切り、1=異常終了、2=未実行");
            // Ids 1253 to 1255 are the choices of field to search by.
            Messages.SetMessage(1253, "Search by", "検索項目");
            Messages.SetMessage(1254, "NTAccount", "アカウント");
            Messages.SetMessage(1255, "DisplayName", "表示名");
            // Ids 1264 to 1273 concern share permissions and the owner change dialog.
            Messages.SetMessage(1264, "Could not get share folder permission.", "共有アクセス権が取得できませんでした。");
            Messages.SetMessage(1265, "Security", "セキュリティ");
            Messages.SetMessage(1266, "Share Permissions", "共有アクセス許可");
            Messages.SetMessage(1267, "Change owner", "所有者の変更");
            Messages.SetMessage(1268, "Account to become the owner", "所有者にするアカウント");
            Messages.SetMessage(1269, "Current User", "現在のユーザー");
            Messages.SetMessage(1270, "Domain Administrators group", "ドメインの Administrators グループ");
            Messages.SetMessage(1271, "Domain Administrator", "ドメインの Administrator");
            Messages.SetMessage(1272, "Local Administrators group", "ローカルの Administrators グループ");
            Messages.SetMessage(1273, "Local Administrator", "ローカルの Administrator");
            // Ids MESSAGE_0000001301_LDAPPassword_Title to
            // MESSAGE_0000001305_LDAPPassword_Description come from constants and belong to the
            // window for connecting to other domains.
            Messages.SetMessage(MESSAGE_0000001301_LDAPPassword_Title, "Connection to other domains", "ほかのドメインへの接続");
            Messages.SetMessage(MESSAGE_0000001302_LDAPPassword_TestConnect, "Test Connect", "接続テスト");
            Messages.SetMessage(MESSAGE_0000001303_LDAPPassword_TestConnect_OK, "\r\nConnected.", "接続できました。");
            Messages.SetMessage(MESSAGE_0000001304_LDAPPassword_TestConnect_NG, "\r\nCould not connect.", "接続できませんでした。");
            // The description works through a case: a computer logged on to one domain registers
            // an account of another domain. It shows the user written either as short domain\name
            // or as DNS domain\name.
            Messages.SetMessage(MESSAGE_0000001305_LDAPPassword_Description, "Register an account to connect to the AD (Active Directory) of a domain other than the one this computer is logged on to. The password is saved encrypted.\r\n\r\nExample: this computer is logged on to corp.local and has no rights to the AD of branch.local:\r\n- DNS domain name: branch.local\r\n- User ID: branch\\abc (branch.local\\abc is also OK)\r\n- Password: the password of abc in branch.local", "このパソコンがログインしているドメインとは別のドメインの AD（Active Directory）を参照するときに使う、接続のアカウントを登録します。パスワードは暗号化して保存します。\r\n\r\n例: このパソコンが corp.local にログインしていて、branch.local の AD を参照する権限がないとき\r\n- DNS ドメイン名: branch.local\r\n- ユーザー ID: branch\\abc（branch.local\\abc でも可）\r\n- パスワード: branch.local の abc のパスワード");
            // Ids 10016 to 10019 are license registration texts.
            Messages.SetMessage(10016, "Already registered", "登録済みです。");
            Messages.SetMessage(10017, "End", "終了");
            Messages.SetMessage(10018, "Enter your 'Version 1' license key.", "'バージョン 1' のライセンスキーを入力してください");
            Messages.SetMessage(10019, "Do you remove the license key?", "ライセンスを解除しますか？");
            // Ids 10051 to 10055 are edition labels and a sentence frame: 10054 and 10055 surround
            // an edition name. With id 10053 between them, the English reads 'This is the only
            // function of the Professional Edition.' and the Japanese 'この機能は「プロフェッショナル
            // エディション」の機能です。'.
            Messages.SetMessage(10051, "Free Edition", "フリー エディション");
            Messages.SetMessage(10052, "Free Trial to ", "フリートライアル 試用期限=");
            Messages.SetMessage(10053, "the Professional Edition", "プロフェッショナル エディション");
            Messages.SetMessage(10054, "This is the only function of ", "この機能は「");
            Messages.SetMessage(10055, ".", "」の機能です。");
            // Ids 10060 to 10063 are read and access errors. Id 10060 has the same texts as id
            // 351.
            Messages.SetMessage(10060, "The folder cannot be read.", "フォルダーを読み込めません。");
            Messages.SetMessage(10061, "File can not be read.", "ファイルが読み込めません。");
            Messages.SetMessage(10062, "Access denied.", "へのアクセスが拒否されました。");
            Messages.SetMessage(10063, "Access is denied due to invalid credentials.", "許可されていない操作を実行しようとしました。");
            Messages.SetMessage(10070, "Can not update because you do not have ownership.", "所有権がないため更新できません。");
            // Ids 10080 to 10082 are option labels.
            Messages.SetMessage(10080, "Run as Administrator", "管理者として実行");
            Messages.SetMessage(10081, "Long path support", "ロングパス対応");
            Messages.SetMessage(10082, "Limit to OU (e.g. HeadOffice/Sales)", "OU で絞り込む（例:本社/営業）");
            // The ids from MESSAGE_0000010090_ReverseLookup to 10109 belong to the reverse lookup
            // sheet. The English of id 10091 has no spaces.
            Messages.SetMessage(MESSAGE_0000010090_ReverseLookup, "Reverse Lookup (User)", "逆引き(ユーザー)");
            Messages.SetMessage(10091, "ReverseLookup(User)", "逆引き(ユーザ)");
            Messages.SetMessage(10092, "Reverse lookup (user): folders / files on which each account has permissions set directly (permissions only inherited from the parent folder are omitted)", "逆引き(ユーザー)：アカウントごとに、権限が直接設定されているフォルダー／ファイルの一覧（親フォルダーから引き継いだだけの権限は省略）");
            // Id 10093 ends with 'Rows: ' so that the count follows.
            Messages.SetMessage(10093, "The number of rows exceeded the limit, so the output was truncated. Rows: ", "行数が上限を超えたため、出力を打ち切りました。行数：");
            Messages.SetMessage(10094, "Failed to output the reverse lookup (user) sheet. ", "逆引き(ユーザー)シートの出力に失敗しました。");
            // Ids 10095 to 10108 are sheet headers and the names of grant types.
            Messages.SetMessage(10095, "No", "No");
            Messages.SetMessage(10096, "Account", "アカウント");
            Messages.SetMessage(10097, "Display Name", "表示名");
            Messages.SetMessage(10098, "Path", "パス");
            Messages.SetMessage(10099, "Type", "種別");
            Messages.SetMessage(10100, "Permission", "権限");
            Messages.SetMessage(10101, "Grant", "付与方法");
            Messages.SetMessage(10102, "Deny", "拒否");
            Messages.SetMessage(10103, "FAD Row", "FAD行");
            Messages.SetMessage(10104, "Folder", "フォルダー");
            Messages.SetMessage(10105, "File", "ファイル");
            Messages.SetMessage(10106, "Set directly", "直接設定");
            Messages.SetMessage(10107, "Inherited only", "継承のみ");
            Messages.SetMessage(10108, "Set directly + inherited", "直接設定＋継承");
            // Id 10109 joins two plain literals with '+'. Both are constants, so the compiler
            // joins them into one string at compile time. It explains the grant types of ids 10106
            // and 10108.
            Messages.SetMessage(10109, "Grant  Set directly: only permissions set directly on the folder / file" + "  /  Set directly + inherited: both permissions set directly and permissions inherited from the parent folder", "付与方法　直接設定：そのフォルダー／ファイルに直接設定された権限だけ　／　直接設定＋継承：直接設定された権限と、親フォルダーから引き継いだ権限の両方");
            // Id 10113 states exit code 3 for truncated output, the same code given in the help
            // text of id 1252.
            Messages.SetMessage(10113, "Command completed, but the output was truncated because the number of rows exceeded the limit. (Exit code 3)", "コマンドは終了しましたが、行数が上限を超えたため出力を打ち切りました。（終了コード 3）");
            // Ids 10120 to 10168 belong to the audit report. Id 10120 ends with a colon so that
            // the file name follows.
            Messages.SetMessage(10120, "The FAD sheet was not found. (The file is not an authority output of FAD.) : ", "FAD シートが見つかりません（FAD の権限出力のファイルではありません）：");
            Messages.SetMessage(10121, "Summary", "概要");
            Messages.SetMessage(10122, "Changes", "差分");
            Messages.SetMessage(10123, "Audit report (changes in permissions)", "監査レポート（権限の差分）");
            Messages.SetMessage(10124, "Previous", "前回");
            Messages.SetMessage(10125, "Current", "今回");
            Messages.SetMessage(10126, "File", "ファイル");
            Messages.SetMessage(10127, "Output date", "出力日時");
            Messages.SetMessage(10128, "Target folder", "対象フォルダー");
            Messages.SetMessage(10129, "Added", "追加");
            Messages.SetMessage(10130, "Removed", "削除");
            Messages.SetMessage(10131, "Changed", "変更");
            Messages.SetMessage(10132, "Permission", "権限");
            Messages.SetMessage(10133, "Owner", "所有者");
            Messages.SetMessage(10134, "Inheritance", "継承");
            Messages.SetMessage(10135, "Folder / file", "フォルダー・ファイル");
            Messages.SetMessage(10136, "Total", "合計");
            // Ids 10137 and 10138 are the two notes about inherited changes, one for each setting
            // of the option labelled in id 10157.
            Messages.SetMessage(10137, "Changes in permissions only inherited from the parent folder are not listed (except for folders whose inheritance setting changed).", "親フォルダーから引き継いだだけの権限（継承のみ）の変化は出力していません（継承の設定を変更したフォルダーでは出力します）。");
            Messages.SetMessage(10138, "Changes in permissions only inherited from the parent folder are also listed.", "親フォルダーから引き継いだだけの権限（継承のみ）の変化も出力しています。");
            Messages.SetMessage(10139, "The target folders are different. : ", "対象フォルダーが違います：");
            Messages.SetMessage(10141, "Kind", "区分");
            Messages.SetMessage(10142, "Target", "対象");
            Messages.SetMessage(10149, "Inherited", "継承");
            Messages.SetMessage(10150, "Inherited + added", "継承＋追加");
            Messages.SetMessage(10151, "Not inherited", "継承なし");
            Messages.SetMessage(10152, "There are no changes.", "差分はありません。");
            Messages.SetMessage(10153, "Audit Report (Changes in Permissions)...", "権限の差分（監査レポート）...");
            Messages.SetMessage(10154, "Previous authority output", "前回の権限出力");
            Messages.SetMessage(10155, "Current authority output", "今回の権限出力");
            Messages.SetMessage(10156, "Report to create", "作成するレポート");
            Messages.SetMessage(10157, "Also list changes in inherited permissions", "継承の変化も出力する");
            Messages.SetMessage(10158, "Create", "作成");
            Messages.SetMessage(10159, "Browse...", "参照...");
            Messages.SetMessage(10160, "Creating...", "作成中…");
            Messages.SetMessage(10161, "The audit report was created. Changes: ", "監査レポートを作成しました。差分：");
            Messages.SetMessage(10162, "Do you want to open it?", "開きますか？");
            Messages.SetMessage(10163, "Specify the previous and current authority outputs and the report to create.", "前回と今回の権限出力、作成するレポートを指定してください。");
            // Id 10164 is a filter with one pair for *.xlsx.
            Messages.SetMessage(10164, "Excel files (*.xlsx)|*.xlsx", "Excel ファイル (*.xlsx)|*.xlsx");
            Messages.SetMessage(10165, "Close", "閉じる");
            Messages.SetMessage(10166, "Audit report: changes ", "監査レポート：差分 ");
            Messages.SetMessage(10167, "Specify the previous and current authority outputs (xlsx, tsv or txt).", "前回と今回の権限出力（xlsx・tsv・txt）を指定してください。");
            // Id 10168 describes the audit report in two lines joined with \r\n.
            Messages.SetMessage(10168, "Compares two authority outputs (xlsx files created on the List tab) and creates a report listing the changes in permissions, owners, and inheritance (added / removed / changed)." + "\r\n" +
                                       "Nothing on the folders is changed.", "「一覧」タブで作成した権限出力（xlsx）を 2 つ比較して、権限・所有者・継承の変化（追加・削除・変更）を一覧にしたレポートを作成します。" + "\r\n" +
                                       "フォルダーの権限は何も変更しません。");
            // Ids 10170 to 10198 belong to the effective access report.
            Messages.SetMessage(10170, "Effective Access of User...", "ユーザーの実効アクセス...");
            Messages.SetMessage(10171, "EffectiveAccess", "実効アクセス");
            Messages.SetMessage(10172, "TargetAccounts", "対象のアカウント");
            // Ids 10173 and 10174 surround the user name. Id 10173 ends with an opening
            // parenthesis and id 10174 holds the closing one, full-width in Japanese.
            Messages.SetMessage(10173, "Effective access: folders / files on which the user or the groups of the user have permissions (user: ", "実効アクセス：ユーザー本人または所属するグループに権限があるフォルダー／ファイルの一覧（ユーザー：");
            Messages.SetMessage(10174, ")", "）");
            Messages.SetMessage(10175, "Effective access of user", "ユーザーの実効アクセス");
            Messages.SetMessage(10176, "Authority output: ", "権限出力：");
            Messages.SetMessage(10177, "Via (account)", "経由（アカウント）");
            // Id 10178 states a limit of the report: local groups on the file server are not
            // considered unless that server is a domain controller.
            Messages.SetMessage(10178, "Membership of local groups on the file server is not considered (it is considered when the file server is a domain controller).", "ファイルサーバーのローカルグループ（サーバー内のグループ）のメンバーシップは考慮していません（ファイルサーバーがドメインコントローラーの場合は考慮しています）。");
            // Id 10179 ends with ': ' and describes what is checked when the groups cannot be read
            // from AD.
            Messages.SetMessage(10179, "Could not get the groups of the user from AD. Only the user and the groups that everyone belongs to are checked. : ", "AD からユーザーの所属グループを取得できませんでした。ユーザー本人と、全員が属するグループだけで確認しています：");
            Messages.SetMessage(10180, "The account was not found. : ", "アカウントが見つかりません：");
            Messages.SetMessage(10181, "User", "ユーザー本人");
            Messages.SetMessage(10182, "Group", "所属グループ");
            Messages.SetMessage(10183, "Everyone", "全員が属するグループ");
            Messages.SetMessage(10184, "Lists the folders / files on which the user has permissions, directly or through groups (including nested groups), from an authority output (xlsx file created on the List tab)." + "\r\n" +
                                       "Nothing on the folders is changed.", "指定したユーザーが、本人または所属するグループ（入れ子を含む）を通して権限を持つフォルダー／ファイルを、「一覧」タブで作成した権限出力（xlsx）から一覧にします。" + "\r\n" +
                                       "フォルダーの権限は何も変更しません。");
            Messages.SetMessage(10186, "Permissions only inherited from the parent folder are not listed.", "親フォルダーから引き継いだだけの権限（継承のみ）は出力していません。");
            Messages.SetMessage(10187, "Permissions only inherited from the parent folder are also listed.", "親フォルダーから引き継いだだけの権限（継承のみ）も出力しています。");
            Messages.SetMessage(10188, "Account (e.g. CONTOSO\\taro)", "アカウント（CONTOSO\\taro）");
            Messages.SetMessage(10189, "Authority output to read", "読み込む権限出力");
            Messages.SetMessage(10190, "Also list inherited permissions", "継承のみの権限も出力する");
            Messages.SetMessage(10191, "The effective access was created. Rows: ", "実効アクセスを作成しました。行数：");
            Messages.SetMessage(10192, "Specify the account, the authority output, and the report to create.", "アカウント、権限出力、作成するレポートを指定してください。");
            Messages.SetMessage(10193, "Effective access: rows ", "実効アクセス：行数 ");
            Messages.SetMessage(10194, "Specify the account and the authority output (xlsx, tsv or txt).", "アカウントと権限出力（xlsx・tsv・txt）を指定してください。");
            Messages.SetMessage(10195, "No folders / files were found on which the user has permissions.", "ユーザーに権限があるフォルダー／ファイルはありませんでした。");
            Messages.SetMessage(10196, "Report to create", "作成するレポート");
            // Ids 10197 and 10198 begin with three spaces in English and one full-width space in
            // Japanese, and end with a colon before the value.
            Messages.SetMessage(10197, "   Target folder: ", "　対象フォルダー：");
            Messages.SetMessage(10198, "   Output date: ", "　出力日時：");
            // Ids 10200 to 10244 belong to the check and removal of deleted accounts.
            Messages.SetMessage(10200, "Deleted Accounts (List and Remove)...", "削除済みアカウントの一覧と削除...");
            Messages.SetMessage(10201, "DeletedAccounts", "削除済みアカウント");
            Messages.SetMessage(10202, "Deleted accounts: permissions and owners of SIDs that cannot be converted to a name", "削除済みアカウント：名前に変換できない SID（削除済みのアカウント）の権限と所有者の一覧");
            // Id 10203 limits the check to SIDs beginning S-1-5-21-, the prefix the text gives for
            // domain accounts.
            Messages.SetMessage(10203, "Only SIDs of domain accounts (S-1-5-21-) are listed. Permissions only inherited from the parent folder are not listed. Owners are listed but not changed.", "ドメインのアカウントの SID（S-1-5-21-）だけを対象にしています。継承のみの権限は出力していません。所有者は一覧に表示するだけで変更しません。");
            Messages.SetMessage(10204, "Permissions of deleted SIDs set directly on the folders / files were removed (see the Result column).", "削除済みの SID の、直接設定された権限を削除しました（結果の列を参照）。");
            Messages.SetMessage(10205, "Nothing has been changed (list only).", "一覧だけで、何も変更していません。");
            Messages.SetMessage(10206, "Status", "状態");
            Messages.SetMessage(10207, "Result", "結果");
            Messages.SetMessage(10208, "No permissions or owners of deleted accounts were found.", "削除済みアカウントの権限・所有者は見つかりませんでした。");
            Messages.SetMessage(10209, "Errors: ", "エラー：");
            Messages.SetMessage(10210, "Deleted", "削除済み");
            Messages.SetMessage(10211, "Cannot be confirmed (the domain cannot be queried)", "確認できない（ドメインに問い合わせできない）");
            Messages.SetMessage(10212, "Can be converted to a name now", "今は名前に変換できる");
            // Id 10213 states the rule for removal: only SIDs with the status 'Deleted' (id 10210)
            // are removed, never those of a domain that cannot be queried (id 10211).
            Messages.SetMessage(10213, "Only SIDs whose status is \"Deleted\" are removed. SIDs of a domain that cannot be queried are not removed.", "削除するのは、状態が「削除済み」の SID だけです。ドメインに問い合わせできない SID は削除しません。");
            Messages.SetMessage(10214, "Removed", "削除した");
            Messages.SetMessage(10215, "Error: ", "エラー：");
            Messages.SetMessage(10216, "Deleted accounts (list and remove)", "削除済みアカウントの一覧と削除");
            Messages.SetMessage(10217, "Remove the permissions found (only permissions set directly)", "見つかった権限を削除する（直接設定された権限のみ）");
            // Ids 10218 to 10220 are pieces of one confirmation. Ids 10218 and 10219 end with a
            // label for a count, and id 10220 starts with \r\n to put the question on a new line.
            Messages.SetMessage(10218, "Permissions of deleted accounts will be removed. Folders / files: ", "削除済みアカウントの権限を削除します。フォルダー／ファイル：");
            Messages.SetMessage(10219, "   Permissions: ", "　権限：");
            Messages.SetMessage(10220, "\r\nThis cannot be undone. Do you want to continue?", "\r\n元に戻せません。よろしいですか？");
            Messages.SetMessage(10221, "The list was created. Items: ", "一覧を作成しました。件数：");
            Messages.SetMessage(10222, "   Removed: ", "　削除した権限：");
            Messages.SetMessage(10223, "Specify the authority output (xlsx, tsv or txt).", "権限出力（xlsx・tsv・txt）を指定してください。");
            Messages.SetMessage(10224, "Deleted accounts: items ", "削除済みアカウント：件数 ");
            Messages.SetMessage(10225, "Removing permissions from the command line is a feature of the Enterprise Edition.", "コマンドラインでの権限の削除は、エンタープライズ版の機能です。");
            Messages.SetMessage(10226, "There are no permissions that can be removed. Only the list is created.", "削除できる権限はありません。一覧だけを作成します。");
            Messages.SetMessage(10227, "Lists the permissions and owners left for deleted accounts (SIDs that cannot be converted to a name) from an authority output (xlsx file created on the List tab). Nothing is changed by checking." + "\r\n" +
                                       "After checking the list, you can remove the permissions from the folders with \"Remove...\" (you confirm by entering a number).", "削除されたアカウント（名前に変換できない SID）に残っている権限と所有者を、「一覧」タブで作成した権限出力（xlsx）から一覧にします。調査だけでは何も変更しません。" + "\r\n" +
                                       "一覧を確認したあと、「削除...」でフォルダーから権限を削除できます（番号を入力して確認します）。");
            Messages.SetMessage(10228, "Check", "調査");
            Messages.SetMessage(10229, "Remove...", "削除...");
            Messages.SetMessage(10230, "Save the list...", "一覧を保存...");
            Messages.SetMessage(10231, "Save the removal report...", "削除レポートを保存...");
            Messages.SetMessage(10232, "Show only the permissions to be removed", "削除対象だけを表示");
            // Id 10233 takes the found items, the removable permissions and the folders or files
            // as {0} to {2}.
            Messages.SetMessage(10233, "Found: {0}   Permissions that can be removed: {1} (folders / files: {2})   Nothing has been changed yet.", "見つかった件数：{0}　　削除できる権限：{1}（フォルダー／ファイル：{2}）　　まだ何も変更していません。");
            Messages.SetMessage(10234, "To remove", "削除対象");
            Messages.SetMessage(10235, "Confirm removal", "削除前の確認");
            // Id 10236 is the form of the removal confirmation that has no undo, joined from
            // literals and \r\n. Id 10756 is the form that mentions undo.
            Messages.SetMessage(10236, "The permissions of deleted accounts will be removed from the actual folders / files." + "\r\n" +
                                       "Folders / files: {0}   Permissions: {1}" + "\r\n" +
                                       "\r\n" +
                                       "This cannot be undone. To continue, enter the 4-digit number below.", "削除済みアカウントの権限を、実際のフォルダー／ファイルから削除します。" + "\r\n" +
                                       "フォルダー／ファイル：{0}　　権限：{1}" + "\r\n" +
                                       "\r\n" +
                                       "元に戻せません。続ける場合は、下の 4 桁の番号を入力してください。");
            Messages.SetMessage(10237, "Number:", "番号：");
            // Id 10238 takes the removed count, the error count and the report path, and adds a
            // line on seeing the current state. Id 10243 is the form used when the report could
            // not be saved automatically.
            Messages.SetMessage(10238, "Removed: {0}   Errors: {1}   The removal report was saved: {2}" + "\r\n" +
                                       "To see the current state, output the permissions again on the List tab.", "削除した権限：{0}　　エラー：{1}　　削除レポートを保存しました：{2}" + "\r\n" +
                                       "現在の状態を確認するには、「一覧」タブでもう一度出力してください。");
            Messages.SetMessage(10239, "Cancel", "キャンセル");
            Messages.SetMessage(10240, "Checking...", "調査しています…");
            Messages.SetMessage(10241, "Removing... Do not close this window.", "削除しています…この画面を閉じないでください。");
            Messages.SetMessage(10242, "Saved.", "保存しました。");
            Messages.SetMessage(10243, "Removed: {0}   Errors: {1}" + "\r\n" +
                                       "The removal report could not be saved automatically. Save it with \"Save the removal report...\".", "削除した権限：{0}　　エラー：{1}" + "\r\n" +
                                       "削除レポートを自動で保存できませんでした。「削除レポートを保存...」で保存してください。");
            Messages.SetMessage(10244, "Removed", "削除しました");
            // Ids 10250 to 10266 are headers and permission names of the permission table. 'Full
            // control', 'Special' and 'Read & execute' each appear twice in this range, under
            // different ids with the same texts.
            Messages.SetMessage(10250, "Inherited from", "継承元");
            Messages.SetMessage(10251, "Access", "アクセス");
            Messages.SetMessage(10252, "None", "なし");
            Messages.SetMessage(10253, "Parent Object", "親オブジェクト");
            Messages.SetMessage(10254, "Full control", "フル コントロール");
            Messages.SetMessage(10255, "Modify", "変更");
            Messages.SetMessage(10256, "Read & execute", "読み取りと実行");
            Messages.SetMessage(10257, "List folder contents", "フォルダーの内容の一覧表示");
            Messages.SetMessage(10258, "Read", "読み取り");
            Messages.SetMessage(10259, "Write", "書き込み");
            Messages.SetMessage(10260, "Special", "特殊");
            Messages.SetMessage(10261, "Inherited", "継承");
            Messages.SetMessage(10262, "Type", "種類");
            Messages.SetMessage(10263, "Group/User", "グループ/ユーザー");
            Messages.SetMessage(10264, "Special", "特殊");
            Messages.SetMessage(10265, "Full control", "フル コントロール");
            Messages.SetMessage(10270, "Open", "開く");
            Messages.SetMessage(10271, "Open in Explorer", "Explorer で開く");
            Messages.SetMessage(10272, "Properties", "プロパティ");
            Messages.SetMessage(10273, "Items that could not be applied", "反映できなかった項目");
            // Ids 10274 to 10277 are the fields of the other-domain connection and a not-found
            // error.
            Messages.SetMessage(10274, "DNS domain name (e.g. example.com)", "DNS ドメイン名（例: example.com）");
            Messages.SetMessage(10275, "User ID (e.g. branch\\abc)", "ユーザー ID（例: branch\\abc）");
            Messages.SetMessage(10276, "Password", "パスワード");
            Messages.SetMessage(10277, "The folder or file was not found.", "フォルダーまたはファイルが見つかりません。");
            // Id 10278 gives a drive path and a UNC path as examples. Each pair of backslashes in
            // the source shows as one.
            Messages.SetMessage(10278, "Type a path and press Enter (e.g. C:\\Share, \\\\server\\share)", "パスを入力して Enter で移動（例: C:\\共有、\\\\サーバー\\共有）");
            Messages.SetMessage(10279, "Domain servers", "ドメインのサーバー");
            Messages.SetMessage(10280, "No servers were found in Active Directory (or Active Directory could not be searched). Use Network > Connect to add a server.", "Active Directory にサーバーが見つかりませんでした（または検索できませんでした）。ネットワーク > 接続 から追加してください。");
            // Ids 10281 to 10292 belong to logging.
            Messages.SetMessage(10281, "Log(&G)", "ログ(&G)");
            Messages.SetMessage(10282, "Detailed log for investigation (for support)", "調査用の詳しいログ（サポート用）");
            Messages.SetMessage(10283, "Open the log folder", "ログのフォルダーを開く");
            Messages.SetMessage(10284, "Detailed log: ON", "詳細ログ: 記録中");
            // Id 10285 is the header of the tab-separated log: eight columns and seven tabs in
            // both languages. Columns in tab-separated text are matched by position, so adding or
            // removing a column means editing both texts together.
            Messages.SetMessage(10285, "Time\tLevel\tThread\tLocation\tMessage\tException\tException message\tStack trace",
                                       "日時\t種類\tスレッド\t場所\t内容\t例外\t例外のメッセージ\tスタックトレース");
            // Id 10286 is a three-column header for the code table. The warning not to send the
            // file is part of the third column's name.
            Messages.SetMessage(10286, "Code\tKind\tOriginal name (keep this file on this PC. Do not send it.)",
                                       "記号\t種類\t元の名前（このファイルはこの PC に残し、送らないでください）");
            Messages.SetMessage(10287, "Save the log for support (names hidden)...", "サポート用のログを保存（名前を伏せる）...");
            Messages.SetMessage(10288, "Save the log for support (as is)...", "サポート用のログを保存（そのまま）...");
            // Id 10289 takes the saved log path as {0} and the code table path as {1}. Id 10290 is
            // the form without masking and has only {0}.
            Messages.SetMessage(10289, "The log for support was saved.\r\n{0}\r\n\r\nUser, group, folder, server and domain names were replaced with codes (please check the content before sending).\r\nThe table of codes was saved on this PC. Do not send it:\r\n{1}", "サポート用のログを保存しました。\r\n{0}\r\n\r\nユーザー・グループ・フォルダー・サーバー・ドメインの名前は記号に置き換えました（送る前に内容をご確認ください）。\r\n記号の対応表はこの PC に保存しました。これは送らないでください：\r\n{1}");
            Messages.SetMessage(10290, "The log for support was saved.\r\n{0}\r\n\r\nIt contains user, group and folder names as they are.", "サポート用のログを保存しました。\r\n{0}\r\n\r\nユーザー・グループ・フォルダーの名前がそのまま含まれます。");
            Messages.SetMessage(10291, "Detailed logging was started. Repeat the operation that has the problem, then save the log for support from Tool > Log.\r\nTurn it off when the investigation is finished (the log becomes larger).", "詳しいログの記録を始めました。問題の操作をもう一度行ってから、ツール > ログ からサポート用のログを保存してください。\r\n調査が終わったらオフにしてください（ログが大きくなります）。");
            // Id 10292 is a filter for *.zip.
            Messages.SetMessage(10292, "FAD log (*.zip)|*.zip", "FAD のログ (*.zip)|*.zip");
            // Ids 10293 to 10300 concern the 'Output inherited' option and the group titles of the
            // options. Id 10297 states that the target folder is level 1.
            Messages.SetMessage(10293, "Output inherited", "継承出力");
            Messages.SetMessage(10294, "Always output levels", "常に出力する階層");
            Messages.SetMessage(10295, "Output inherited: off (always output levels)", "継承出力: オフ（常に出力する階層）");
            Messages.SetMessage(10296, "One of the authority outputs was created with \"Output inherited\" off, so added / removed folders / files are not listed.", "「継承出力」をオフにして作成した権限出力があるため、フォルダー・ファイルの追加・削除は出力していません。");
            Messages.SetMessage(10297, "When \"Output inherited\" is unchecked, folders / files that only inherit the permissions of the parent folder are not output below \"Always output levels\" (the target folder is level 1). Fewer rows.", "オフにすると、親フォルダーと同じ権限（継承のみ）のフォルダー・ファイルを、「常に出力する階層」より下では出力しません（対象フォルダーが 1）。行数が減ります。");
            Messages.SetMessage(10298, "Rows", "出力範囲");
            Messages.SetMessage(10299, "Columns", "出力項目");
            Messages.SetMessage(10300, "Extra sheets", "追加のシート");
            // Id 10266 is placed after 10300, apart from ids 10250 to 10265.
            Messages.SetMessage(10266, "Read & execute", "読み取りと実行");
            // The label 'Reverse inherited' comes from the constant
            // MESSAGE_0000010110_ReverseLookupInherited. It names the option whose sheet title and
            // legend are the two entries that follow.
            Messages.SetMessage(MESSAGE_0000010110_ReverseLookupInherited, "Reverse inherited", "逆引きの継承を出力する");
            Messages.SetMessage(10111, "Reverse lookup (user): folders / files on which each account has permissions (including permissions only inherited from the parent folder)", "逆引き(ユーザー)：アカウントごとに、権限が設定されているフォルダー／ファイルの一覧（親フォルダーから引き継いだだけの権限も含む）");
            // Ids 10111 and 10112 are the inherited-inclusive forms of ids 10092 and 10109. Id
            // 10111 adds the inherited-only permissions to the sheet title, and id 10112 adds a
            // third grant type, 'Inherited only' (id 10107), to the legend.
            Messages.SetMessage(10112, "Grant  Set directly: only permissions set directly on the folder / file" + "  /  Set directly + inherited: both  /  Inherited only: only permissions inherited from the parent folder", "付与方法　直接設定：そのフォルダー／ファイルに直接設定された権限だけ　／　直接設定＋継承：その両方　／　継承のみ：親フォルダーから引き継いだ権限だけ");
        }
    }
}
