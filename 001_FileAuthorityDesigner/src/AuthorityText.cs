/*
 * Classifies authority cell text, ignoring any text in parentheses: whether its items are
 * inherited, explicit or both, and whether it holds a deny marker.
 */
using System;
using System.Text.RegularExpressions;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner;

/// <summary>
/// アクセス権限セルの文字列を判定する。
/// </summary>
internal static class AuthorityText
{
	public const string SYMBOL_DENY = "○";

	// 括弧で囲まれた部分は判定の対象外
	private static readonly Regex s_regexSpecial = new Regex("\\([^)]*\\)");
	private static readonly Regex s_regexDeny = new Regex("[A-Z]-(?=[0-6\\]<,;]|$)");

	public enum Grant
	{
		Explicit,
		Inherited,
		Mixed
	}

	// "[" で始まる項目は継承、それ以外は明示として数える
	public static Grant GetGrant(string strPermission)
	{
		// Items are split on comma or semicolon. "[R],W" gives Mixed, and text with no items, such
		// as "", counts as Inherited.
		int nInherited = 0;
		int nExplicit = 0;
		foreach (string strPart in s_regexSpecial.Replace(strPermission, "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
			string strItem = strPart.Trim();
			if (strItem.Length == 0) {
				continue;
			}
			if (strItem.StartsWith("[")) {
				nInherited++;
			} else {
				nExplicit++;
			}
		}
		if (nExplicit == 0) {
			return Grant.Inherited;
		}
		if (nInherited == 0) {
			return Grant.Explicit;
		}
		return Grant.Mixed;
	}

	public static string GrantText(Grant grant)
	{
		if (grant == Grant.Explicit) {
			return Messages.Message(10106);
		}
		if (grant == Grant.Inherited) {
			return Messages.Message(10107);
		}
		return Messages.Message(10108);
	}

	public static bool HasDeny(string strPermission)
	{
		// Matches an uppercase letter and "-" followed by 0–6, ], <, a comma, a semicolon or the
		// end, so "W-" counts but "(W-)" does not.
		return s_regexDeny.IsMatch(s_regexSpecial.Replace(strPermission, ""));
	}
}
