/*
 * A modal dialog that asks whether to apply, discard or cancel unsaved changes before leaving a
 * screen. Ask builds the dialog, fills in the text, shows it and returns the button chosen.
 */
using System.Windows;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Lib;

namespace FileAuthorityDesigner.Wpf.Views;

/// <summary>
/// 画面を離れる前の反映確認。Dialog で「反映 / 破棄 / キャンセル」を求め、
/// 結果が <see cref="FileAuthorityDesigner.Wpf.Services.LeaveChoice"/>。
/// </summary>
public partial class ConfirmLeaveWindow : Window
{
    /// <summary>
    /// Closing the window any other way, such as with the title-bar button, keeps this value, so
    /// the result is Cancel.
    /// </summary>
    LeaveChoice m_choice = LeaveChoice.Cancel;          // 既定はキャンセル（留まる＝既存挙動）
    public ConfirmLeaveWindow()
    {
        InitializeComponent();
        Title = Messages.Message(FADDefine.MESSAGE_0000010788_CAPTION_Information);
        HeadingText.Text = Messages.Message(FADDefine.MESSAGE_0000010956_CAPTION_UnsavedChanges);
        LeaveApplyButton.Content = Messages.Message(FADDefine.MESSAGE_0000010957_LABEL_ApplySetting);
        LeaveDiscardButton.Content = Messages.Message(FADDefine.MESSAGE_0000010958_LABEL_DiscardChanges);
        LeaveCancelButton.Content = Messages.Message(FADDefine.MESSAGE_0000000402_CANCEL);
    }

    public static LeaveChoice Ask(Window owner, string strDescription)
    {
        var wnd = new ConfirmLeaveWindow();
        if (owner != null && owner.IsVisible)
        {
            wnd.Owner = owner;          // 表示中の親だけを Owner にする。
        }
        // Without a description only the default message appears. With one, the standard body text
        // follows it on a new line.
        wnd.DescriptionText.Text = string.IsNullOrEmpty(strDescription) ? Messages.Message(FADDefine.MESSAGE_0000010959_MSG_LeaveUnsavedDefault) : strDescription + "\n" + Messages.Message(FADDefine.MESSAGE_0000010960_MSG_LeaveUnsavedBody);
        wnd.ShowDialog();
        return wnd.m_choice;
    }

    /// <summary>
    /// Each button stores its choice before closing, and Ask reads that choice after ShowDialog
    /// returns.
    /// </summary>
    void OnApply(object sender, RoutedEventArgs e) { m_choice = LeaveChoice.Apply; Close(); }
    void OnDiscard(object sender, RoutedEventArgs e) { m_choice = LeaveChoice.Discard; Close(); }
    void OnCancel(object sender, RoutedEventArgs e) { m_choice = LeaveChoice.Cancel; Close(); }
}
