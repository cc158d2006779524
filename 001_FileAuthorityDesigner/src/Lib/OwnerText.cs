/*
 * Reformats an owner or group name from an ACL as "account (domain\account)". Names in the
 * built-in authority domains, matched by English name or by AccountName's local spelling, are
 * reduced to the account alone.
 */
using System;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// 所有者・グループの表示文字列。ACL から得た "ドメイン\アカウント" を、Windows エクスプローラの
	/// [セキュリティ] と同じ "アカウント (ドメイン\アカウント)" に整える。
	/// 組み込みのドメイン本体(NT AUTHORITY など)はアカウント名だけにする。
	/// </summary>
	internal static class OwnerText
	{
		// 次のドメイン本体のときアカウントだけにする
		static readonly string[] s_nameOnlyDomains = new string[]
		{
			"NT AUTHORITY",
			"NT SERVICE",
			"APPLICATION PACKAGE AUTHORITY",
		};

		public static string ToWindowsStyle(string strOwner)
		{
			if (string.IsNullOrEmpty(strOwner))
				return strOwner ?? "";
			int n = strOwner.LastIndexOf('\\');
			if (n <= 0 || n == strOwner.Length - 1)
				return strOwner;
			string strDomain = strOwner.Substring(0, n);
			string strName = strOwner.Substring(n + 1);
			foreach (string strNameOnly in s_nameOnlyDomains)
			{
				if (string.Equals(strDomain, strNameOnly, StringComparison.OrdinalIgnoreCase))
					return strName;
			}
			// 同じドメイン本体の AccountName 側の表記
			string[] aLocalNames =
			{
				AccountName.LocalNtAuthority,
				AccountName.LocalNtService,
				AccountName.LocalAppPackageAuthority,
			};
			foreach (string strLocalName in aLocalNames)
			{
				if (string.Equals(strDomain, strLocalName, StringComparison.OrdinalIgnoreCase))
					return strName;
			}
			return strName + " (" + strOwner + ")";
		}
	}
}
