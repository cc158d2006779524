/*
 * Shows a modal licence-key dialog and reports whether the product ended up registered. ShowFor is
 * the only way in, because the constructor is private. When the product is already registered,
 * ShowFor shows a notice and never opens the dialog. OnRegister passes the typed key to
 * LicenceRegistration.Register and closes the dialog only for the Registered or UpgradeKey
 * results. The m_bDone flag is shared with OnClosing, which warns about a cancelled registration
 * whenever the window closes without one of those outcomes.
 */
using System.ComponentModel;
using System.Windows;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// Register Window - receives the registration key.
    /// </summary>
    public partial class LicenceWindow : Window
    {
        /// <summary>
        /// All captions and the key box's accessible name come from LicenceRegistration.Text keys.
        /// The key box gets focus on Loaded, once the window is shown.
        /// </summary>
        private LicenceWindow()
        {
            InitializeComponent();
            Title = LicenceRegistration.Text("FRM_REG_TTL");
            MessageText.Text = LicenceRegistration.Text("FRM_REG_LBL_MSG");
            RegisterButton.Content = LicenceRegistration.Text("FRM_REG_BTN_REG");
            CancelButton.Content = LicenceRegistration.Text("FRM_REG_BTN_CAN");
            System.Windows.Automation.AutomationProperties.SetName(KeyBox,
                LicenceRegistration.Text("FRM_REG_LBL_MSG"));
            Loaded += (s, e) => KeyBox.Focus();
        }

        /// <summary>Shows the register window and reports whether the product was registered.</summary>
        public static bool ShowFor(Window owner)
        {
            // Returns false here even though the product is registered, so a true result means
            // registered by this dialog.
            if (LicenceRegistration.IsRegistered)
            {
                MessageBox.Show(owner, LicenceRegistration.Text("FRM_REG_MSG_ARDY"),
                    LicenceRegistration.Text("FRM_REG_TTL"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            var dlg = new LicenceWindow();
            // WPF throws when Owner is set to a window that has never been shown, so a hidden
            // owner is skipped and the dialog opens unowned.
            if (owner != null && owner.IsVisible)
            {
                dlg.Owner = owner;
            }
            dlg.ShowDialog();
            // The result is re-read from LicenceRegistration rather than taken from ShowDialog, so
            // it reflects the stored state however the window was closed.
            return LicenceRegistration.IsRegistered;
        }

        /// <summary>Applies the window theme.</summary>
        private void OnSourceInitialized(object sender, System.EventArgs e)
        {
            WindowTheme.Apply(this);
        }

        private void OnRegister(object sender, RoutedEventArgs e)
        {
            LicenceRegisterResult result;
            // A throwing Register is logged and shown, and the window stays open for another try.
            try
            {
                result = LicenceRegistration.Register(KeyBox.Text);
            }
            catch (System.Exception ex)
            {
                FADLog.Error("LicenceWindow.Register", ex);
                MessageBox.Show(this, ErrorText.Of(ex), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Icon choice: Information for Registered, Warning for CannotWrite, Error for every
            // other result.
            bool registered = result == LicenceRegisterResult.Registered;
            MessageBox.Show(this, LicenceRegistration.MessageOf(result), Title,
                MessageBoxButton.OK,
                registered ? MessageBoxImage.Information
                    : result == LicenceRegisterResult.CannotWrite ? MessageBoxImage.Warning
                    : MessageBoxImage.Error);

            // m_bDone is set before DialogResult because assigning DialogResult closes the dialog
            // and runs OnClosing, which must then skip the cancel warning. UpgradeKey also closes
            // the dialog, but with DialogResult false.
            if (registered || result == LicenceRegisterResult.UpgradeKey)
            {
                m_bDone = true;
                DialogResult = registered;
            }
            else
            {
                // Every other result keeps the dialog open with the key selected so it can be
                // retyped.
                KeyBox.Focus();
                KeyBox.SelectAll();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The flag is set before the message so the warning shows at most once per window.
            if (!m_bDone)
            {
                m_bDone = true;
                MessageBox.Show(this, LicenceRegistration.Text("FRM_REG_REG_CAN"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            base.OnClosing(e);
        }

        private bool m_bDone;
    }
}
