/*
 * Holds the fixed list of supported UI languages and turns embedded tab-separated resources into
 * per-language message tables and template translation maps. Load must run first: for each
 * language that is not built in, it copies the English string and array tables, overlays the
 * translations that ReadTsv reads, and stores the result in Messages under that language's LCID,
 * with a template map in s_templateMaps. Apply then picks the active LCID and display culture.
 * SetMessage keeps a redefined message in step across every loaded table. TranslateTemplate
 * rewrites a workbook's sheet names and cell strings from the map for the current LCID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner
{

    // FAD MULTI-LANGUAGE build: 対応言語の単一定義
    //
    // ここを増やすだけで対応言語が増える。
    // UI メッセージの翻訳は Lang/<code>.messages.tsv / <code>.arrays.tsv を
    // 埋め込みリソースから読み、起動時にここで Messages 辞書へ反映する。
    // テンプレートのシート名・セルの翻訳は Lang/<code>.templates.tsv を
    // TranslateTemplate で適用する。
    public static class FADLanguages
    {
        /// <summary>
        /// One supported language; the constructor sets all four fields once and they are read-only
        /// afterwards, and Lcid is the key that Find and the Messages tables use.
        /// </summary>
        public sealed class Language
        {
            // 言語コード（Lang/<code>.* リソースの名前）
            public readonly string Code;
            // 表示・数値書式/日付書式へ使うカルチャー名（Language-Territory）
            public readonly string Culture;
            // Windows の LCID（Messages.ENUM_LCID の値）
            public readonly int Lcid;
            // 設定画面などに出す自国語表記
            public readonly string NativeName;

            public Language(string code, string culture, int lcid, string nativeName)
            {
                Code = code; Culture = culture; Lcid = lcid; NativeName = nativeName;
            }

            // 日本語と英語だけはビルトイン（文字列テーブルの既定値がそのまま使われる）
            public bool IsBuiltIn { get { return Lcid == 1041 || Lcid == 1033; } }
        }

        // 対応言語。単一の正。日本語・英語 = ja/en
        public static readonly Language[] All = new Language[]
        {
            new Language("ja", "ja-JP", 1041, "日本語"),
            new Language("en", "en-US", 1033, "English"),
            new Language("zh", "zh-CN", 2052, "简体中文"),
            new Language("ko", "ko-KR", 1042, "한국어"),
            new Language("de", "de-DE", 1031, "Deutsch"),
            new Language("es", "es-ES", 3082, "Español"),
            new Language("vi", "vi-VN", 1066, "Tiếng Việt"),
        };

        // LCID から Language を引く。該当なしは null
        public static Language Find(int lcid)
        {
            // Linear scan of All where the first matching LCID wins, so a duplicate LCID placed
            // later in All would never be found.
            foreach (Language l in All)
                if (l.Lcid == lcid) return l;
            return null;
        }

        // 現在の UI 言語
        public static Language Current { get { return Find((int)Messages.LCID) ?? All[1]; } }

        // OS の表示言語に対応する既定言語。対応外は英語（LCID 1033）に戻す
        public static int DefaultLcid()
        {
            // Only the two-letter language code is matched, so any territory maps to the single
            // entry for that language: de-AT gives 1031, and fr-FR, which has no entry, gives
            // 1033. zh-TW, zh-HK, zh-MO and any name containing Hant return 1033 before the scan,
            // while zh-CN reaches the scan and gives 2052.
            CultureInfo ci = CultureInfo.CurrentUICulture;
            string code = ci.TwoLetterISOLanguageName;
            // 繁体字の中国語は簡体字として扱わず英語にする
            if (code == "zh")
                if (ci.Name.Contains("Hant") || ci.Name == "zh-TW"
                    || ci.Name == "zh-HK" || ci.Name == "zh-MO")
                    return 1033;
            foreach (Language l in All)
                if (l.Code == code) return l.Lcid;
            return 1033;
        }

        // 翻訳リソースを Messages 辞書へ反映する。訳の無い項目は英語テーブルの値のまま
        public static void Load()
        {
            // Every non-built-in language starts from the English tables, so any id that its
            // resources do not translate shows the English text.
            var stringTable = Messages.StringTable[Messages.ENUM_LCID.ENGLISH];
            var arrayTable = Messages.ArrayTable[Messages.ENUM_LCID.ENGLISH];
            foreach (Language lang in All)
            {
                if (lang.IsBuiltIn) continue; // 日本語・英語は初期化したテーブルがそのまま使われる
                var lcid = (Messages.ENUM_LCID)lang.Lcid;

                // A shallow copy is enough for strings because they are immutable. The array table
                // needs each array cloned, since translations overwrite elements in place and
                // would otherwise change the English arrays too.
                var translatedStrings = new Dictionary<int, string>(stringTable);
                var translatedArrays = new Dictionary<int, string[]>();
                foreach (KeyValuePair<int, string[]> pair in arrayTable)
                    translatedArrays[pair.Key] = (string[])pair.Value.Clone();

                // messages.tsv rows are id and text. A row is ignored when the id does not parse,
                // is not an English message id, or the text is empty, so translations cannot add
                // new ids.
                foreach (string[] row in ReadTsv(lang.Code + ".messages.tsv", 2))
                {
                    int id; if (!int.TryParse(row[0], out id)) continue;
                    if (!stringTable.ContainsKey(id) || row[1].Length == 0) continue;
                    translatedStrings[id] = row[1];
                }

                // arrays.tsv rows are id, element index and text. For example, the row 12, 1, X
                // replaces element 1 of array 12 in this language's copy; an index at or past the
                // array length, or an empty text, leaves the English element.
                foreach (string[] row in ReadTsv(lang.Code + ".arrays.tsv", 3))
                {
                    int id, index; string[] elements;
                    if (!int.TryParse(row[0], out id) || !int.TryParse(row[1], out index)) continue;
                    if (!translatedArrays.TryGetValue(id, out elements)) continue;
                    if (index >= elements.Length || row[2].Length == 0) continue;
                    elements[index] = row[2];
                }

                // s_keepEnglish の項目だけは原文のまま残す
                foreach (int id in s_keepEnglish)
                    if (stringTable.ContainsKey(id)) translatedStrings[id] = stringTable[id];

                // Assigning by LCID means a second Load replaces this language's earlier tables
                // rather than merging with them.
                Messages.StringTable[lcid] = translatedStrings;
                Messages.ArrayTable[lcid] = translatedArrays;

                // テンプレートのシート名・セルの翻訳表
                var templates = new Dictionary<string, string>(StringComparer.Ordinal);
                // templates.tsv rows map source text to translated text. Keys can carry the scope|
                // or meaning| prefixes that TranslateTemplate looks up, and a later duplicate key
                // overwrites an earlier one.
                foreach (string[] row in ReadTsv(lang.Code + ".templates.tsv", 2))
                {
                    if (row[0].Length == 0 || row[1].Length == 0) continue;
                    templates[row[0]] = row[1];
                }
                s_templateMaps[lang.Lcid] = templates;
            }
        }

        // メッセージを実行時に再定義する。日本語・英語は Messages 側へ渡し、
        // 他言語は s_runtimeTexts に対訳があればそれを、無ければ英語を入れる
        public static void SetMessage(int nMessageID, string strEnglish, string strJapanese)
        {
            // Japanese and English go through Messages.SetMessage; the loop below then overwrites
            // the same id in each loaded non-built-in table.
            Messages.SetMessage(nMessageID, strEnglish, strJapanese);

            string[] runtimeText;
            // The key is the whole English text compared ordinally, so only an exact match of a
            // s_runtimeTexts key gets a translation; otherwise runtimeText stays null.
            s_runtimeTexts.TryGetValue(strEnglish, out runtimeText);

            foreach (Language lang in All)
            {
                Dictionary<int, string> stringTable;
                // Languages whose table Load has not created yet are skipped, so calling this
                // before Load leaves them without the redefined message.
                if (lang.IsBuiltIn || !Messages.StringTable.TryGetValue((Messages.ENUM_LCID)lang.Lcid, out stringTable)) continue;

                // The translation is chosen by the language's position in s_runtimeLanguages. For
                // ko the index is 1, so Enterprise Edition becomes the second element of its
                // array; a language not listed there gets the English text.
                int runtimeIndex = Array.IndexOf(s_runtimeLanguages, lang.Code);
                stringTable[nMessageID] = runtimeText != null && runtimeIndex >= 0
                    ? runtimeText[runtimeIndex]
                    : strEnglish;
            }
        }

        public static void Apply(int lcidSetting)
        {
            // An LCID that is not in All is replaced by DefaultLcid, but the display culture is
            // then left null. For example, Apply(0) takes Messages.LCID from the OS language, and
            // DisplayCulture falls back to the current culture.
            Messages.LCID = (Messages.ENUM_LCID)(Find(lcidSetting) != null ? lcidSetting : DefaultLcid());
            FADLanguages.Language lang = Find(lcidSetting);
            s_displayCulture = (lang != null) ? CultureInfo.GetCultureInfo(lang.Culture) : null;
        }

        // 数値書式（F2・N0 など）と日付書式の表示に使うカルチャー。
        // 言語が未設定なら現在のカルチャーを使う
        public static System.Globalization.CultureInfo DisplayCulture
        {
            get { return s_displayCulture ?? CultureInfo.CurrentCulture; }
        }

        // 読み込んだテンプレートのシート名・セル文字列を現在の言語へ置き換える。
        // ファイル名から最後の '_' 以降（日付）を除いた名前を、訳語を絞り込む接頭辞にする
        public static void TranslateTemplate(XWorkbook workbook, string strTemplatePath)
        {
            // The scope is the file name without its extension, cut at the last underscore, plus a
            // bar: Summary_x.xlsx gives Summary|. A name with no underscore, or with only a
            // leading one, is kept whole, so Summary.xlsx gives Summary|.
            string strScope = System.IO.Path.GetFileNameWithoutExtension(strTemplatePath ?? "");
            int nIndex = strScope.LastIndexOf('_');
            if (nIndex > 0) strScope = strScope.Substring(0, nIndex);
            strScope += "|";
            Dictionary<string, string> map;
            // Nothing is done when there is no workbook, no map for the current LCID (Load never
            // builds one for a built-in language), or an empty map.
            if (workbook == null || !s_templateMaps.TryGetValue((int)Messages.LCID, out map) || map.Count == 0) return;

            foreach (XSheet sheet in workbook.Sheets)
            {
                string strSheetTranslation;
                // Sheet names try the scoped key first, then the bare name.
                if (sheet.Name != null && (map.TryGetValue(strScope + sheet.Name, out strSheetTranslation) || map.TryGetValue(sheet.Name, out strSheetTranslation)))
                    sheet.Name = strSheetTranslation;

                for (int i = 0; i < sheet.RowCount; i++)
                {
                    XRow row = sheet.GetRow(i);
                    if (row == null) continue;
                    string strPreviousText = null;
                    // The value -2 keeps the first cell of a row from matching column - 1 for any
                    // column from 0 up.
                    int nPreviousColumn = -2;
                    for (int j = 0; j < row.Count; j++)
                    {
                        string text = row.ValueAt(j) as string;
                        int column = row.ColumnAt(j);
                        // merged is true when a cell repeats the text of the cell directly to its
                        // left, as with Read in columns 3 and 4. Only the second of those cells
                        // tries the meaning| key.
                        bool merged = text != null && nPreviousColumn == column - 1 && text == strPreviousText;
                        string translated;
                        if (text != null)
                        {
                            // && binds tighter than ||, so the meaning| key is tried only for
                            // merged cells, then the scoped key, then the bare text; the first hit
                            // wins.
                            if (merged && map.TryGetValue("meaning|" + text, out translated) || map.TryGetValue(strScope + text, out translated) || map.TryGetValue(text, out translated))
                                row.SetValue(column, translated);
                        }
                        // The source text is remembered rather than the translation, so adjacency
                        // is always compared between untranslated strings.
                        strPreviousText = text;
                        nPreviousColumn = column;
                    }
                }
            }
        }

        // 翻訳があっても英語原文のまま残すメッセージ ID
        static readonly int[] s_keepEnglish = new int[] { 420, 1031, 10357 };

        // 言語（LCID）ごとのテンプレート翻訳表
        static readonly Dictionary<int, Dictionary<string, string>> s_templateMaps
            = new Dictionary<int, Dictionary<string, string>>();

        // Lang/<code>.* を Core アセンブリのマニフェストリソースから読む。
        // 一行目はヘッダで、空行と nColumns 列未満の行は飛ばす
        static IEnumerable<string[]> ReadTsv(string fileName, int nColumns)
        {
            var rows = new List<string[]>();
            // The resource name is FAD.Lang. plus the file name, taken from the assembly that
            // defines this class. A missing resource yields no rows, so that language simply keeps
            // English.
            using (Stream stream = typeof(FADLanguages).Assembly.GetManifestResourceStream("FAD.Lang." + fileName))
            {
                if (stream == null) return rows;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    reader.ReadLine(); // ヘッダ行
                    string strLine;
                    while ((strLine = reader.ReadLine()) != null)
                    {
                        if (strLine.Length == 0) continue;
                        // Fields are split on every tab, and fields beyond nColumns are kept.
                        // Escapes are undone after splitting, so an escaped \t inside a field does
                        // not split it.
                        string[] fields = strLine.Split('\t');
                        if (fields.Length < nColumns) continue;
                        for (int i = 0; i < fields.Length; i++) fields[i] = Unescape(fields[i]);
                        rows.Add(fields);
                    }
                }
            }
            // Rows are gathered into a list before returning, so the stream is already closed when
            // callers enumerate them.
            return rows;
        }

        static string Unescape(string s)
        {
            // Handles \t, \r, \n and \\. For example, the field a\tb\\c becomes a, a tab, b, one
            // backslash, and c.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash as the last character has nothing to pair with and is copied as it
                // is.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char d = s[++i];
                    switch (d)
                    {
                        case 't':  sb.Append('\t'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 'n':  sb.Append('\n'); break;
                        case '\\': sb.Append('\\'); break;
                        default:   sb.Append('\\').Append(d); break; // 想定外のエスケープはそのまま戻す
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Apply で選んだ言語の表示用カルチャー。未設定は null
        static CultureInfo s_displayCulture;

        // 実行時に再定義される英語メッセージの対訳（s_runtimeLanguages の順）
        static readonly Dictionary<string, string[]> s_runtimeTexts
            = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            {"Free Trial to ", new[]{"免费试用 期限=", "무료 체험 기한=", "Kostenlose Testversion bis ", "Prueba gratuita hasta ", "Dùng thử miễn phí đến "}},
            {"Professional Trial to ", new[]{"专业版试用 期限=", "프로페셔널 체험 기한=", "Professional-Testversion bis ", "Prueba Professional hasta ", "Dùng thử Professional đến "}},
            {"Enterprise Trial to ", new[]{"企业版试用 期限=", "엔터프라이즈 체험 기한=", "Enterprise-Testversion bis ", "Prueba Enterprise hasta ", "Dùng thử Enterprise đến "}},
            {"the Professional Edition", new[]{"专业版", "프로페셔널 에디션", "Professional Edition", "Edición Professional", "Phiên bản Professional"}},
            {"Enterprise Edition", new[]{"企业版", "엔터프라이즈 에디션", "Enterprise Edition", "Edición Enterprise", "Phiên bản Enterprise"}},
        };
        /// <summary>
        /// The order must match the element order of every s_runtimeTexts array. Adding a language
        /// to All without adding it here makes SetMessage give it English.
        /// </summary>
        static readonly string[] s_runtimeLanguages = new[] { "zh", "ko", "de", "es", "vi" };
    }
}
