/*
 * Asks, in a modal dialog, how to block inheritance: copy, remove or cancel. Ask returns the
 * button chosen, and Cancel whenever the dialog closes some other way.
 */
using System.Windows;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Views
{
	/// <summary>
	/// 継承拒否の画面
	/// </summary>
	public partial class InheritBlockWindow : Window
	{
		/// <summary>
		/// 押されたボタンの結果（閉じる操作は、呼び出し元で「しない」扱い）
		/// </summary>
		public enum Choice
		{
			Cancel,
			Copy,
			Remove,
		}

		/// <summary>
		/// Stays Cancel unless the copy or remove button is pressed.
		/// </summary>
		private Choice m_choice = Choice.Cancel;

		private InheritBlockWindow()
		{
			InitializeComponent();
			Title = Messages.Message(1110);
			HeadingText.Text = Messages.Message(1110);
			BodyText.Text = Messages.Message(1111);
			NoteText.Text = Messages.Message(10973);
			InheritCopyButton.Content = Messages.Message(1010);
			InheritRemoveButton.Content = Messages.Message(340);
			InheritCancelButton.Content = Messages.Message(FADDefine.MESSAGE_0000000402_CANCEL);
		}

		/// <summary>
		/// 継承を拒否する選択肢を聴く
		/// </summary>
		public static Choice Ask(Window owner)
		{
			InheritBlockWindow dialog = new InheritBlockWindow();
			if (owner != null && owner.IsVisible)
			{
				dialog.Owner = owner;
			}
			dialog.ShowDialog();
			return dialog.m_choice;
		}

		private void OnCopy(object sender, RoutedEventArgs e)
		{
			m_choice = Choice.Copy;
			// Setting DialogResult closes the modal dialog and returns control to Ask, which then
			// reads m_choice.
			DialogResult = true;
		}

		private void OnRemove(object sender, RoutedEventArgs e)
		{
			m_choice = Choice.Remove;
			DialogResult = true;
		}
	}
}
