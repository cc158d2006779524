namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// 実行中の画面の種類。CUI で起動されたとき true
	/// </summary>
	internal static class UIMode
	{
		/// <summary>
		/// False until set.
		/// </summary>
		public static bool IsCUI { get; set; }
	}
}
