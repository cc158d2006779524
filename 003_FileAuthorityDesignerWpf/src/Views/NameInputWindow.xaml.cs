/*
 * Shows a modal dialog for editing one file name and returns the edited text, or null when the
 * user does not confirm. Ask builds the window with a title, a starting value and an optional
 * validation callback, then shows it. On OK the callback's result decides the outcome: a non-null
 * message is shown and the dialog stays open, while null closes it with success.
 */
namespace FileAuthorityDesigner.Wpf.Views
{
	using System.Diagnostics.CodeAnalysis;
	using System.Windows;
	using FileAuthorityDesigner.Core;
	using FileAuthorityDesigner.Lib;
	using FileAuthorityDesigner.Wpf;

#pragma warning disable CA1812 // インスタンス化されないクラス
#pragma warning disable CA1515 // public 型に対する InternalsVisibleTo
#pragma warning disable CA1001 // 破棄可能なフィールドを所有するクラス
#pragma warning disable CA1063 // 保護された Dispose の実装

	/// <summary>単一ファイル名入力ダイアログ（文字種チェックはコールバック）</summary>
	public partial class NameInputWindow : Window
	{
		/// <summary>
		/// Validation callback that returns null for an acceptable name or the error text to
		/// display; when it is null, every name is accepted.
		/// </summary>
		private readonly System.Func<string, string> m_check;

		// コンストラクタ
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006", Justification = "WPF クラス内のレガシー命名")]

		private NameInputWindow(string strTitle, string strValue, System.Func<string, string> check)
		{
			this.InitializeComponent();
			this.m_check = check;
			this.Title = strTitle;
			this.NameLabel.Text = Messages.Message(10507);  // # ファイル名,File name
			System.Windows.Automation.AutomationProperties.SetName(this.NameBox, Messages.Message(10507));
			this.NameOkButton.Content = Messages.Message(FADDefine.MESSAGE_0000001009_OK);     // OK
			this.NameCancelButton.Content = Messages.Message(FADDefine.MESSAGE_0000000402_CANCEL);     // キャンセル,Cancel
			
			this.NameBox.Text = strValue ?? "";
			this.Loaded += (s, e) =>
			{
				// ファイル名ボックスにフォーカス設定
				this.NameBox.Focus();
				// 名前の部分だけ選択して拡張子はそのままにする
				int iDot = this.NameBox.Text.LastIndexOf('.');
				// Selects only the part before the last dot so typing keeps the extension: for
				// "report.txt" iDot is 6 and "report" is selected, while ".gitignore" (iDot 0) or
				// a name with no dot (-1) selects everything.
				this.NameBox.Select(0, iDot > 0 ? iDot : this.NameBox.Text.Length);
			};
		}

		/// <summary>使用例</summary>
		public static string Ask(Window owner, string strTitle, string strValue, System.Func<string, string> check)
		{
			var dlg = new NameInputWindow(strTitle, strValue, check);
			// WPF throws if the owner is a window that has not been shown, so a hidden owner is
			// skipped.
			if (owner != null && owner.IsVisible) dlg.Owner = owner;
			// Cancel or closing the window returns null, which callers can tell apart from an
			// empty name.
			if (dlg.ShowDialog() != true) return null;
			return dlg.NameBox.Text;
		}

		private void OnOk(object sender, RoutedEventArgs e)
		{
			string msg = this.m_check != null ? this.m_check(this.NameBox.Text) : null;
			if (msg != null)
			{
				this.ErrorText.Text = msg;
				this.ErrorText.Visibility = Visibility.Visible;
				this.NameBox.Focus();
				this.NameBox.SelectAll();
			}
			else
			{
				this.DialogResult = true;
			}
		}
	}
}
