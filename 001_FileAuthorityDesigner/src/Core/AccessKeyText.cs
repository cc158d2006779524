/*
 * Converts menu captions that mark their access key with '&' into WPF's underscore form, and
 * removes the marks for plain display.
 */
using System;
using System.Text.RegularExpressions;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// メニュー等の文字列のアクセスキー(&X)を WPF の形(_X)に直す
	/// </summary>
	internal static class AccessKeyText
	{
		// 末尾の "(&X)" 形式のアクセスキー
		private static readonly Regex s_suffix = new Regex(@"\s*\(&(\w)\)");

		/// <summary>
		/// 日本語・中国語・韓国語以外では "(&X)" を外して本文の X の前に & を置き、
		/// その後 "_" を "__" に、"&" を "_" にする
		/// </summary>
		public static string ToWpf(string strText, string strLanguageCode)
		{
			if (string.IsNullOrEmpty(strText))
				return strText ?? "";
			// Outside ja, zh and ko the "(&X)" part is dropped and the key moves into the caption.
			// For example, "Open(&O)" becomes "Open", then the first 'o' in any case gets '&',
			// giving "&Open" and finally "_Open".
			if (!(strLanguageCode == "ja" || strLanguageCode == "zh" || strLanguageCode == "ko"))
			{
				Match match = s_suffix.Match(strText);
				if (match.Success)
				{
					strText = strText.Remove(match.Index, match.Length);
					if (strText.IndexOf('&') < 0)
					{
						int n = strText.IndexOf(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
						if (n >= 0)
							strText = strText.Insert(n, "&");
					}
				}
			}
			// Underscores are doubled before '&' turns into '_', so literal underscores stay
			// visible and the new key marker is not doubled.
			return strText.Replace("_", "__").Replace("&", "_");
		}

		/// <summary>アクセスキーを取り除いた文字列</summary>
		public static string Strip(string strText)
		{
			if (string.IsNullOrEmpty(strText))
				return strText ?? "";
			return s_suffix.Replace(strText, "").Replace("&", "");
		}
	}
}
