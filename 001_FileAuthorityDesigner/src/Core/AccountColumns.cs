/*
 * Fills the header of one account column in the output sheet: row 5 gets the sort order, row 6 the
 * account name, and rows 5 to 7 may be shaded with the account's colour. When no account was found
 * it writes ERROR_GROUPORUSER and a message chosen by CannotSearchMessageId. When an exception is
 * passed it writes only that message to row 6. Both failure cases are also logged.
 */
using System;
using System.Drawing;
using FileAuthorityDesigner.Xlsx;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Core
{
	/// <summary>
	/// アカウントごとの列の見出し(5〜7行目)の書き出し。
	/// 5行目=並び順、6行目=アカウント名。アカウントが取得できなかった列は
	/// 5行目に ERROR_GROUPORUSER、6行目にエラーメッセージを置く
	/// </summary>
	internal static class AccountColumns
	{
		/// <summary>アカウントが取得できなかった列の 5 行目の値</summary>
		public const int ERROR_GROUPORUSER = 99;

		/// <summary>アカウントを取得できなかった理由のメッセージ ID(SID のまま / 資格情報が古い / AD 検索不可)</summary>
		public static int CannotSearchMessageId(string strAccountName)
		{
			// The checks run in order: a name still in SID form wins over the stale-credential
			// check, which wins over the general search failure. A null name skips the SID test.
			if (strAccountName != null && strAccountName.StartsWith(@"S-1-", StringComparison.Ordinal))
				return FADDefine.MESSAGE_0000011182_Error_UnresolvedSid;
			if (AccountDirectory.IsStaleCredentialAccount(strAccountName))
				return FADDefine.MESSAGE_0000011184_Error_StaleCredential;
			return FADDefine.MESSAGE_0000001007_Error_CannotADSearch;
		}

		/// <summary>
		/// 列見出しを書く。ex=null はアカウントの見出し(account=null ならエラー表示)、
		/// ex!=null は例外のメッセージを出す
		/// </summary>
		public static void WriteHeader(XSheet sheet, int nColumn, AccountProperty account, Exception ex, bool IsNoColor, string strAccountName = null)
		{
			if (ex == null)
			{
				if (account == null)
				{
					sheet.Cells[5, nColumn].Value = ERROR_GROUPORUSER;
					string strMessage = Messages.Message(CannotSearchMessageId(strAccountName))
						+ " (@CaD_FormBase400_SpreadGear_CommonFunc.DispalyGroupName.SetUserColumn_OF_FADSheet_OR_UserMatrixSheet)";
					sheet.Cells[6, nColumn].Value = strMessage;
					FADLog.Error("", new Exception(strMessage));
				}
				else
				{
					sheet.Cells[5, nColumn].Value = account.GroupUserSortOrder;
					sheet.Cells[6, nColumn].Value = account.GroupOrUserName;
					Color colorText = OutputColors.GroupOrUser(account);
					// Color.Empty means the account has no highlight colour, and IsNoColor
					// suppresses shading even when one exists.
					if (colorText != Color.Empty && !IsNoColor)
					{
						sheet.Cells[5, nColumn].Interior.Color = colorText;
						sheet.Cells[6, nColumn].Interior.Color = colorText;
						sheet.Cells[7, nColumn].Interior.Color = colorText;
					}
				}
			}
			else
			{
				string strMessage = "Error; " + ex.Message;
				sheet.Cells[6, nColumn].Value = strMessage;
				FADLog.Error(strMessage, ex);
			}
		}
	}
}
