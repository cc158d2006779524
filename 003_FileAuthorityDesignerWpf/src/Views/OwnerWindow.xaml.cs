/*
 * Asks for a new owner in a modal dialog. Ask fills in the target and current-owner text,
 * preselects the current owner, and returns the trimmed entry, or null when the dialog is not
 * confirmed. OnOk accepts only non-blank input, and the pick button fills the box through
 * ObjectPicker.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// 変更先の所有者を指定する。
    /// </summary>
    public partial class OwnerWindow : Window
    {
        public OwnerWindow()
        {
            this.InitializeComponent();
            // The title is a shared message with trailing dots and ellipses removed.
            this.Title = Messages.Message(10921).TrimEnd(new char[] { '.', '…' });
            this.NewOwnerLabel.Text = Messages.Message(10991);
            AutomationProperties.SetName(this.OwnerBox, Messages.Message(10992));
            this.OwnerNoteText.Text = Messages.Message(10993);
            this.OwnerCancelButton.Content = Messages.Message(FADDefine.MESSAGE_0000000402_CANCEL);
            ObjectPicker.SetupButton(this.PickOwnerButton);
        }

        private void OnPickOwner(object sender, RoutedEventArgs e)
        {
            ObjectPicker.PickInto(this, this.OwnerBox, false);
        }

        /// <summary>
        /// 入力された所有者を呼出し側へ渡す。キャンセルされたら null を返す。
        /// </summary>
        public static string Ask(Window owner, string strTarget, string strCurrent)
        {
            OwnerWindow window = new OwnerWindow();
            // An owner is set only when it is visible, since WPF rejects an Owner window that has
            // never been shown.
            if (owner != null && owner.IsVisible) {
                window.Owner = owner;
            }
            window.TargetText.Text = string.Format(Messages.Message(10994), strTarget);
            // A null or empty current owner shows a placeholder message instead, while the box
            // starts empty.
            window.CurrentText.Text = string.Format(Messages.Message(10995), string.IsNullOrEmpty(strCurrent) ? Messages.Message(10996) : strCurrent);
            window.OwnerBox.Text = strCurrent ?? "";
            window.Loaded += delegate
            {
                window.OwnerBox.Focus();
                window.OwnerBox.SelectAll();
            };
            // Any result other than true, such as closing the window, counts as cancel.
            if (window.ShowDialog() != true) {
                return null;
            }
            return window.OwnerBox.Text.Trim();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input keeps the dialog open without setting DialogResult.
            if (OwnerBox.Text.Trim() == "") {
                return;
            }
            DialogResult = true;
        }
    }
}
