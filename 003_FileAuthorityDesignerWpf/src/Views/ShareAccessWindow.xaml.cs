/*
 * Shows a folder's share permissions in a read-only grid. ShowForAsync rejects an empty folder and
 * checks the licence. It then resolves the folder to a server and share name on a thread-pool
 * task, and builds and shows the window only when a share name is found. Once the window has
 * loaded, LoadAsync reads the share's entries and copies each one into the local Row type given to
 * the grid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.Wpf.Services;

namespace FileAuthorityDesigner.Wpf.Views
{
    /// <summary>共有アクセス権一覧のダイアログ。そのフォルダの共有のアクセス権（フルコントロール・変更・読み取り）を表示し、設定・クリアの操作はない。</summary>
    public partial class ShareAccessWindow : Window
    {
        private ShareAccessWindow()
        {
            InitializeComponent();
            Title = M(11123);
            AccountColumn.Header = M(316);
            TypeColumn.Header = OneLine(M(310));
            FullControlColumn.Header = OneLine(M(325));
            ChangeColumn.Header = M(326);
            ReadColumn.Header = M(328);
            CloseButton.Content = M(10165);
            AutomationProperties.SetName(ShareGrid, M(1266));
        }

        private static string M(int nId)
        {
            return FileAuthorityDesigner.Lib.Messages.Message(nId);
        }

        /// <summary>列見出しから改行を除く。</summary>
        private static string OneLine(string strText)
        {
            // Both CR and LF are removed with nothing in their place, so "Full\r\nControl" becomes
            // "FullControl".
            return strText.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>フォルダの共有名とそのサーバーを見分け、共有アクセス権一覧を開く。見分けられないときは開かない。</summary>
        public static async Task ShowForAsync(Window owner, string strFolder)
        {
            if (string.IsNullOrEmpty(strFolder))
            {
                MessageBox.Show(owner, M(10615), M(1266), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!Licence.CheckOrNotify(LicensedOperation.MasterCreate, owner))
            {
                return;
            }

            // ShareNameOf fills strServer through out. It stays null until that call.
            string strServer = null;
            string strShare;
            try
            {
                // Runs on the thread pool so the owner stays responsive while the share is
                // resolved.
                strShare = await System.Threading.Tasks.Task.Run(() =>
                    ShareAccessView.ShareNameOf(strFolder, out strServer));
            }
            catch (Exception error)
            {
                FADLog.Error("ShareAccessWindow.ShareNameOf", error);
                // A failure is treated like an unrecognised share, so the user sees the same
                // notice rather than an error.
                strShare = "";
            }
            // 共有名を見分けられないときは一覧を開かない。
            if (strShare == "")
            {
                MessageBox.Show(owner, M(10615), M(1266), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ShareAccessWindow window = new ShareAccessWindow();
            if (owner != null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            // Shows the folder without its long-path prefix, then the UNC form, e.g. D:\Data
            // (\\srv\Data).
            window.TargetText.Text = FileAuthorityDesigner.Lib.LongPath.RemovePrefix(strFolder) + "  (\\\\" + strServer + "\\" + strShare + ")";
            string strServerName = strServer;
            // Reading starts after the window is up, so the loading status is visible while the
            // read runs.
            window.Loaded += async (s, e) => await window.LoadAsync(strServerName, strShare);
            window.ShowDialog();
        }

        /// <summary>サーバーから共有のアクセス権を読み、表に出す。</summary>
        private async Task LoadAsync(string strServer, string strShare)
        {
            ShareAccessStatusText.Text = M(10930);
            List<ShareAccessView.Row> rows = null;
            try
            {
                rows = await System.Threading.Tasks.Task.Run(() => ShareAccessView.Read(strServer, strShare));
            }
            catch (Exception error)
            {
                FADLog.Error("ShareAccessWindow.Read", error);
            }
            // If the user closed the window during the read, the result is discarded and no
            // message box appears.
            if (!IsVisible)
            {
                return;
            }
            // A null result, whether from an exception or returned by Read, shows the error in the
            // status and a message box. An empty list still gives an empty grid.
            if (rows == null)
            {
                ShareAccessStatusText.Text = M(1264);
                WindowHelpers.Announce(ShareAccessStatusText);
                MessageBox.Show(this, M(1264), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Copies each core row into the Row class declared below, which becomes the grid's
            // items.
            List<Row> view = new List<Row>();
            foreach (ShareAccessView.Row r in rows)
            {
                view.Add(new Row
                {
                    Account = r.Account,
                    Type = r.Type,
                    FullControl = r.FullControl,
                    Change = r.Change,
                    Read = r.Read
                });
            }
            ShareGrid.ItemsSource = view;
            // The status is cleared only after the grid has been filled.
            ShareAccessStatusText.Text = "";
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>表の1行。</summary>
        public sealed class Row
        {
            public string Account { get; set; }
            public string Type { get; set; }
            public bool FullControl { get; set; }
            public bool Change { get; set; }
            public bool Read { get; set; }
        }
    }
}
