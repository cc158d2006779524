/*
 * Lets the user type a network location, checks it on a worker thread and, on success, exposes the
 * typed text and whether it named a server. Ask shows the dialog modally and returns the window
 * only on success, so callers read Place and IsServer from it. OnConnect blocks re-entry with
 * m_bChecking and shows a wait cursor during the check. A failed check shows its message and keeps
 * the dialog open, while a passed check sets DialogResult and closes it.
 */
namespace FileAuthorityDesigner.Wpf.Views
{
	using System.Diagnostics.CodeAnalysis;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;
	using FileAuthorityDesigner.Core;
	using FileAuthorityDesigner.Lib;

#pragma warning disable CA1812 // インスタンス化されないクラス
#pragma warning disable CA1515 // public 型に対する InternalsVisibleTo
#pragma warning disable CA1001 // 破棄可能なフィールドを所有するクラス
#pragma warning disable CA1063 // 保護された Dispose の実装

	/// <summary>ネットワーク上の場所を入力して接続するダイアログ</summary>
	public partial class NetworkConnectWindow : Window
	{
		/// <summary>接続検査中は<c>true</c>（OK の二重クリック防止）</summary>
		[SuppressMessage("Style", "IDE1006", Justification = "プロジェクト慣習によりフィールド名へのアンダースコアの使用は許容する")]
		private bool m_bChecking;

		/// <summary>接続できた場所（入力されたパス）</summary>
		public string Place
		{
			get;
			private set;
		}

		/// <summary>指定したのがサーバー (true) か共有 (false)</summary>
		public bool IsServer
		{
			get;
			private set;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006", Justification = "WPF クラス内のレガシー命名")]
		private NetworkConnectWindow()
		{
			this.InitializeComponent();
			this.Title = Messages.Message(1035);  // ネットワーク上の場所に接続
			this.UncLabel.Text = Messages.Message(1112);
			System.Windows.Automation.AutomationProperties.SetName(this.UncBox, Messages.Message(1112));
			this.ExampleServerText.Text = Messages.Message(1113);
			this.ExampleShareText.Text = Messages.Message(1114);
			// Example lines with an empty message are collapsed so they leave no blank rows.
			this.ExampleServerText.Visibility = string.IsNullOrEmpty(this.ExampleServerText.Text) ? Visibility.Collapsed : Visibility.Visible;
			this.ExampleShareText.Visibility = string.IsNullOrEmpty(this.ExampleShareText.Text) ? Visibility.Collapsed : Visibility.Visible;
			this.ConnectButton.Content = AccessKeyText.ToWpf(Messages.Message(1036), FADLanguages.Current.Code);
			this.CloseButton.Content = AccessKeyText.ToWpf(Messages.Message(1037), FADLanguages.Current.Code);
			this.Loaded += (s, e) => this.UncBox.Focus();
		}

		/// <summary>使用例: サーバーか共有を選んで接続できたら success。成功しなかったら失敗（キャンセル）</summary>
		public static NetworkConnectWindow Ask(Window owner)
		{
			var win = new NetworkConnectWindow();
			if (owner != null && owner.IsVisible) win.Owner = owner;
			if (win.ShowDialog() != true) return null;
			return win;
		}

		private async void OnConnect(object sender, RoutedEventArgs e)
		{
			// The async handler can run again while the check is awaited, so this flag drops any
			// second call.
			if (this.m_bChecking) return;
			// The text is read on the UI thread before Task.Run, because the worker cannot touch
			// the TextBox, and this same value is later stored as Place.
			string strText = this.UncBox.Text;
			this.m_bChecking = true;
			this.ConnectButton.IsEnabled = false;
			this.Cursor = Cursors.Wait;
			bool IsServerPlace = false;
			string strMessage;
			try
			{
				// Check is handed the server and directory existence probes and reports through
				// the out argument whether the input named a server; a null result means no error,
				// as tested below.
				strMessage = await Task.Run(() => NetworkPlaces.Check(strText, NetServers.Exists, System.IO.Directory.Exists, out IsServerPlace));
			}
			catch (System.Exception exc)
			{
				// Any exception becomes the displayed error, so the async void handler does not
				// crash the application.
				FADLog.Error("", exc);
				strMessage = exc.Message;
			}
			finally
			{
				// The button and cursor are restored whether the check succeeded or threw.
				this.m_bChecking = false;
				this.ConnectButton.IsEnabled = true;
				this.Cursor = null;
			}

			if (strMessage != null)  // NULL はエラーなし
			{
				this.ErrorText.Text = strMessage;
				this.ErrorText.Visibility = Visibility.Visible;
				this.UncBox.Focus();
				return;
			}

			// The dialog may have been closed while the check was awaited.
			if (!this.IsVisible) return;
			this.Place = strText;
			this.IsServer = IsServerPlace;
			// Setting DialogResult closes the window and makes ShowDialog in Ask return true.
			this.DialogResult = true;
		}
	}
}
