// Stand-in for the outside library MultiCommon (not available): only the members this program calls.
using System.Collections.Generic;
using System.Globalization;

namespace MultiCommon
{
    public static class CultureControl
    {
        // Key -> { English, Japanese }: the keys the program asks for.
        private static readonly Dictionary<string, string[]> s_texts = new Dictionary<string, string[]>
        {
            { "CLS_GCV_ERR_RD", new[] { "The settings file (FADConfig.xml) could not be read.", "設定ファイル (FADConfig.xml) を読み込めませんでした。" } },
        };

        /// <summary>The text of a resource key in the UI language (Japanese or English); an unknown key is returned as it is.</summary>
        public static string GetResString(string key)
        {
            string[] texts;
            if (key == null || !s_texts.TryGetValue(key, out texts))
            {
                return key;
            }
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? texts[1] : texts[0];
        }
    }
}
