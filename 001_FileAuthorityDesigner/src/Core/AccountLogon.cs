/*
 * Turns raw directory attributes (account flags and FILETIME logon stamps) into nullable values
 * and then into display text, with null standing for anything missing or unreadable.
 */
using System;
using System.DirectoryServices;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// アカウントの無効状態と最終サインイン日時の読み取りと表示文字列
	/// </summary>
	internal static class AccountLogon
	{
		/// <summary>AD と WinNT で読むプロパティ名</summary>
		public const string AD_PROPERTY_USERACCOUNTCONTROL = "useraccountcontrol";
		public const string AD_PROPERTY_LASTLOGONTIMESTAMP = "lastlogontimestamp";
		public const string NT_PROPERTY_USERFLAGS          = "UserFlags";
		public const string NT_PROPERTY_LASTLOGIN          = "LastLogin";

		public const int UF_ACCOUNTDISABLE = 0x2;

		/// <summary>最終サインイン日時の書式</summary>
		public const string DATE_FORMAT = "yyyy/MM/dd HH:mm";

		public static bool? IsDisabled(object flags)
		{
			if (flags == null)
				return null;
			try
			{
				// Only the disable bit is tested. For example, flags 0x202 gives 0x202 & 0x2 = 2,
				// so the account is disabled. Values that Convert cannot turn into an int give
				// null.
				return (Convert.ToInt32(flags) & UF_ACCOUNTDISABLE) != 0;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>FILETIME(100ns 刻みの int64)→日時。0 以下と MaxValue は未ログオン扱い</summary>
		public static DateTime? FromFileTime(object value)
		{
			if (value == null)
				return null;
			try
			{
				long ft = Convert.ToInt64(value);
				// Zero, negative stamps and long.MaxValue mean the account never logged on.
				// DateTime.FromFileTime returns local time.
				if (ft <= 0 || ft == long.MaxValue)
					return null;
				return DateTime.FromFileTime(ft);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string DisabledText(bool? disabled)
		{
			if (disabled == null)
				return "";
			return Messages.Message(disabled.Value
				? 11015
				: 11016);
		}

		/// <summary>IsRead=true: 未ログオンは「なし」。IsRead=false: 空文字</summary>
		public static string LastLogonText(DateTime? lastLogon, bool IsRead)
		{
			if (lastLogon != null)
				return lastLogon.Value.ToString(DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
			if (!IsRead)
				return "";
			return Messages.Message(10324);
		}
	}
}
