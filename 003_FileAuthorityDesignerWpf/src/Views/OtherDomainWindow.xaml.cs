/*
 * A modal WPF dialog edits up to ten LDAP credential rows for other domains; each row holds a
 * domain, an account and a password. The constructor builds a fixed grid of input rows and fills
 * them from the configured LDAP password list, unprotecting each stored password. Each row's
 * button tries an LDAP search with that row's current values and reports success or the error. On
 * OK, rows with a domain are protected and replace the configured list. The list is then applied
 * and saved, and the dialog closes with true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>
    /// 他ドメインのLDAP接続パスワードを登録する窓。
    /// 固定の10行に、ドメイン/アカウント/パスワードを入力する。
    /// </summary>
    public partial class OtherDomainWindow : Window
    {
        /// <summary>
        /// BuildRows creates exactly this many rows, and the loading loop stops at this count, so
        /// indices 0 to ROWS-1 of m_rows are always valid.
        /// </summary>
        private const int ROWS = 10;

        /// <summary>
        /// Index n matches grid row n+1, because grid row 0 holds the headers.
        /// </summary>
        private readonly List<Row> m_rows = new List<Row>();

        private OtherDomainWindow()
        {
            InitializeComponent();
            WindowHelpers.KeepInWorkArea(this);

            Title = M(11102);
            DescriptionText.Text = M(FADDefine.MESSAGE_0000001305_LDAPPassword_Description)
                + "\r\n\r\n" + M(11179);
            OkButton.Content = M(FADDefine.MESSAGE_0000001009_OK);
            CancelButton.Content = M(FADDefine.MESSAGE_0000000402_CANCEL);

            // This must run before the loading loop below, which indexes m_rows directly.
            this.BuildRows();

            //保存済み行を表示する
            int n = 0;
            foreach (LdapPasswordEntry entry in FADConfig.fadConval.LDAPPasswords)
            {
                // At most ROWS saved entries are shown.
                if (n >= ROWS) { break; }
                m_rows[n].Domain.Text = entry.strDNSDomainName.value ?? "";
                m_rows[n].Account.Text = entry.strNTAccount_LongName_Fixed.value ?? "";
                // A null result from Unprotect shows as an empty password box.
                m_rows[n].Password.Password = LdapPasswordStore.Unprotect(entry.strNTAccount_Password.value) ?? "";
                n++;
            }
        }

        /// <summary>窓を表示する。保存したらtrue。</summary>
        public static bool ShowFor(Window owner)
        {
            var window = new OtherDomainWindow();
            // A null or hidden owner leaves the dialog unowned.
            if (owner != null && owner.IsVisible) { window.Owner = owner; }
            // Focus is set on Loaded so that the text box is already in the window's loaded visual
            // tree.
            window.Loaded += delegate
            {
                //先頭行のドメインへフォーカスを置く
                window.m_rows[0].Domain.Focus();
            };
            // ShowDialog returns a nullable bool; only true, which OnOk sets, counts as saved, and
            // cancel or close gives false.
            return window.ShowDialog() == true;
        }

        private static string M(int nId) { return FileAuthorityDesigner.Lib.Messages.Message(nId); }

        /// <summary>固定の10行を表形式のグリッドで組む。</summary>
        private void BuildRows()
        {
            //ヘッダー行
            RowsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddHeader(M(10274), 0);
            AddHeader(M(10275), 1);
            AddHeader(M(10276), 2);

            for (int n = 0; n < ROWS; n++)
            {
                RowsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var row = new Row
                {
                    Domain = new TextBox { Margin = new Thickness(0, 2, 8, 2), VerticalContentAlignment = System.Windows.VerticalAlignment.Center },
                    Account = new TextBox { Margin = new Thickness(0, 2, 8, 2), VerticalContentAlignment = System.Windows.VerticalAlignment.Center },
                    Password = new PasswordBox { Margin = new Thickness(0, 2, 8, 2), VerticalContentAlignment = System.Windows.VerticalAlignment.Center },
                };
                // For n=0 the suffix is " 1", so each control's automation name tells screen
                // readers which row it belongs to.
                string suffix = " " + (n + 1).ToString();
                AutomationProperties.SetName(row.Domain, M(10274) + suffix);
                AutomationProperties.SetName(row.Account, M(10275) + suffix);
                AutomationProperties.SetName(row.Password, M(10276) + suffix);

                //その行の接続検証ボタン
                var test = new Button
                {
                    Content = M(FADDefine.MESSAGE_0000001302_LDAPPassword_TestConnect),
                    MinWidth = 110,
                    Margin = new Thickness(0, 2, 0, 2),
                };
                AutomationProperties.SetName(test, M(FADDefine.MESSAGE_0000001302_LDAPPassword_TestConnect) + suffix);
                // A for loop shares one variable across iterations; without this copy every
                // handler would see n equal to ROWS and index past m_rows.
                int nRow = n;
                test.Click += delegate { this.TestConnect(nRow); };

                // Columns are 0 domain, 1 account, 2 password and 3 test button, all on grid row
                // n+1.
                this.Place(row.Domain, n + 1, 0);
                this.Place(row.Account, n + 1, 1);
                this.Place(row.Password, n + 1, 2);
                this.Place(test, n + 1, 3);
                m_rows.Add(row);
            }
        }

        private void AddHeader(string strText, int nColumn)
        {
            this.Place(new TextBlock
            {
                Text = strText,
                Margin = new Thickness(0, 0, 8, 4),
                TextWrapping = TextWrapping.Wrap,
            }, 0, nColumn);
        }

        /// <summary>
        /// The row definition for nRow must already have been added, as BuildRows does before
        /// placing each row.
        /// </summary>
        private void Place(UIElement element, int nRow, int nColumn)
        {
            Grid.SetRow(element, nRow);
            Grid.SetColumn(element, nColumn);
            RowsGrid.Children.Add(element);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var entries = new List<LdapPasswordEntry>();
            foreach (Row row in m_rows)
            {
                // A row with an account or password but no domain is also dropped. With rows 1 and
                // 3 filled and row 2 blank, two entries are saved in that order.
                if (row.Domain.Text == "") { continue; }  //ドメイン未入力の行は採用しない

                var entry = new LdapPasswordEntry
                {
                    strDNSDomainName = { value = row.Domain.Text },
                    strNTAccount_LongName_Fixed = { value = row.Account.Text },
                    strNTAccount_Password = { value = LdapPasswordStore.Protect(row.Password.Password) },
                };
                entries.Add(entry);
            }

            // The whole list is replaced, so a cleared row removes its saved entry.
            FADConfig.fadConval.LDAPPasswords = entries;
            // The new list is applied before the configuration is saved; setting DialogResult then
            // closes the dialog.
            LdapPasswordStore.Apply(FADConfig.fadConval.LDAPPasswords);
            ConfigStore.Save(this);
            DialogResult = true;
        }

        /// <summary>
        /// 入力した行の資格でLDAPに接続できるかを確かめる。
        /// </summary>
        private void TestConnect(int nRow)
        {
            // The test uses the row's current, unsaved input.
            Row row = m_rows[nRow];
            try
            {
                using (var searcher = new LdapSearcher(
                    AccountDirectory.GetLdapPath(row.Domain.Text, ""),
                    row.Account.Text, row.Password.Password, true))
                {
                    // Any exception from building the searcher or from FindOne goes to the catch,
                    // where it is logged and shown.
                    searcher.FindOne();
                }
                MessageBox.Show(this, M(FADDefine.MESSAGE_0000001303_LDAPPassword_TestConnect_OK),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                string msg = M(FADDefine.MESSAGE_0000001304_LDAPPassword_TestConnect_NG);
                FADLog.Error(msg, ex);
                MessageBox.Show(this, msg + "\r\n" + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region コントロール行

        /// <summary>
        /// Holds the three input controls of one line; the test button is not kept, because its
        /// handler captures the row index.
        /// </summary>
        private sealed class Row
        {
            public TextBox Domain;
            public TextBox Account;
            public PasswordBox Password;
        }

        #endregion
    }
}
