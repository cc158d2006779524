/*
 * Shows a modal confirmation that enables its confirm button only while the user has typed the
 * random four-digit code shown in it. Ask returns true only when OnRemove finds a matching code
 * and sets DialogResult; closing any other way gives false.
 */
using System;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace FileAuthorityDesigner.Wpf.Views
{
    public partial class RemoveConfirmWindow : Window
    {
        private readonly string m_strCode;

        private RemoveConfirmWindow(string strMessage, string strButton, string strTitle)
        {
            // Next's upper bound is exclusive, so the code is 1000 to 9999 and always four digits.
            m_strCode = new Random().Next(1000, 10000).ToString();
            InitializeComponent();

            Title                       = strTitle ?? Lib.Messages.Message(10235);
            MessageText.Text            = strMessage;
            CodeText.Text               = m_strCode;
            CodeLabel.Text              = Lib.Messages.Message(10237);
            // A null button text or title falls back to a message text; TrimEnd removes trailing
            // periods from the fallback caption.
            ConfirmRemoveButton.Content = strButton ?? Lib.Messages.Message(10229).TrimEnd('.');
            ConfirmCancelButton.Content = Lib.Messages.Message(10239);
            // The code is included in the box's automation name so screen readers announce it.
            AutomationProperties.SetName(CodeBox, Lib.Messages.Message(10237) + " " + m_strCode);

            Loaded += delegate { CodeBox.Focus(); };
        }

        /// <summary>Asks for confirmation — requires typing the displayed 4-digit code.</summary>
        public static bool Ask(Window owner, string strMessage)
        {
            return Ask(owner, strMessage, null, null);
        }

        public static bool Ask(Window owner, string strMessage, string strButton, string strTitle)
        {
            RemoveConfirmWindow window = new RemoveConfirmWindow(strMessage, strButton, strTitle);
            if (owner != null && owner.IsVisible) {
                window.Owner = owner;
            }
            return window.ShowDialog() == true;
        }

        private void OnCodeChanged(object sender, TextChangedEventArgs e)
        {
            // Surrounding spaces are ignored and the comparison is exact, so Enter activates the
            // confirm button only on a match and goes to the Cancel button otherwise.
            bool bMatch = CodeBox.Text.Trim() == m_strCode;
            ConfirmRemoveButton.IsEnabled = bMatch;
            ConfirmRemoveButton.IsDefault = bMatch;
            ConfirmCancelButton.IsDefault = !bMatch;
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            // The code is checked again so the dialog result is set only for a matching entry.
            if (CodeBox.Text.Trim() == m_strCode) {
                DialogResult = true;
            }
        }
    }
}
