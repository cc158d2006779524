using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using FAD = FileAuthorityDesigner.FADDefine;
using M = FileAuthorityDesigner.Lib.Messages;
using Rights = FileAuthorityDesigner.Wpf.Services.RightsChoices;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.Services;
using FileAuthorityDesigner.Wpf.ViewModels;

namespace FileAuthorityDesigner.Wpf.Views
{
    public partial class AceEntryWindow : Window
    {
        // 基本の4番目の項目 / The fourth basic item
        private const int DeleteIndex = 3;

        // 「このフォルダーのみ」の適用先 / The "This folder only" scope
        private const int AppliesToThisFolderOnly = 0;

        // 編集対象の行 / The edited row
        private readonly AceRow m_row;

        // 対象がフォルダか / Whether the target is a folder
        private readonly bool m_bDirectory;

        // 継承／削除済みは読み取り専用 / Inherited and removed rows are read-only
        private readonly bool m_bReadOnly;

        // 作業中の値（計算は数値のまま行い、確定で行へ戻す）/ Working values (computed
        // as raw numbers and written back to the row on confirm)
        private FileSystemRights m_rights;
        private int m_nTypeIndex;
        private int m_nAppliesToIndex;
        private bool m_bNoPropagate;

        // 現在の表示形式（false=基本／true=詳細）/ Current view (false=basic / true=advanced)
        private bool m_bAdvanced;

        // チェックの再計算中フラグ / Recalculation guard
        private bool m_bRefreshing;

        // 「特殊」チェック（読み取り専用表示）/ The "Special" check (read-only display)
        private CheckBox? m_specialCheck;

        // 「フルコントロール」チェック（詳細側）/ The "Full control" check (advanced side)
        private CheckBox? m_fullControlCheck;

        // 作られたチェック（bit単体と対応）/ Built checks (one per bit)
        private readonly List<CheckBox> m_basicChecks = new List<CheckBox>();
        private readonly List<CheckBox> m_advancedChecks = new List<CheckBox>();

        // コンストラクト / Construct
        private AceEntryWindow (AceRow row, string strTarget, bool IsDirectory)
        {
            InitializeComponent();

            m_row = row;
            m_bDirectory = IsDirectory;
            // 削除予約の行も参照専用 / Rows marked for removal are read-only too
            m_bReadOnly = row.IsInheritedRow || row.IsRemovedRow;
            // The row itself is untouched until Edit writes these values back, so cancelling
            // discards them.
            m_rights = row.CurrentRights;
            m_nTypeIndex = row.TypeIndex;
            m_nAppliesToIndex = row.AppliesToIndex;
            m_bNoPropagate = row.NoPropagate;

            Title = string.Format( Rights.EntryTitleFormat, strTarget );
            // 見出しと固定文言はメッセージ集から / Headings and fixed labels from the
            // message catalogue
            PrincipalLabel.Text = M.Message( 10968 );       //「識別情報」/ "Identity"
            TypeLabel.Text = M.Message( 310 ) + ":";        // 種類 / Type
            AppliesToLabel.Text = M.Message( 319 ) + ":";   // 適用先 / Applies to
            PermissionsLabel.Text = M.Message( 10969 );     //「アクセス権限」/ "Access rights"
            CancelButton.Content = M.Message( FADDefine.MESSAGE_0000000402_CANCEL );

            // スクリーンリーダー用の名前 / Screen-reader names
            AutomationProperties.SetName( TypeBox, M.Message( 310 ) );        // 種類 / Type
            AutomationProperties.SetName( AppliesToBox, M.Message( 319 ) );   // 適用先 / Applies to

            // 識別情報とコンボ / Principal and combos
            PrincipalText.Text = row.Account;
            TypeBox.ItemsSource = Rights.TypeNames;
            // Setting SelectedIndex raises SelectionChanged, so the handlers already run here
            // before the checks exist. With scope index 0, this clears the m_bNoPropagate loaded
            // above.
            TypeBox.SelectedIndex = m_nTypeIndex;
            AppliesToBox.ItemsSource = row.AppliesToNames;
            AppliesToBox.SelectedIndex = m_nAppliesToIndex;

            // フォルダ特有の欄はフォルダのときだけ出す / Folder-only rows only appear for folders
            AppliesToLabel.Visibility = IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            AppliesToBox.Visibility = IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            NoPropagateCheck.Visibility = IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            NoPropagateText.Text = Rights.NoPropagateText;
            // The automation name drops the access-key markup so that screen readers do not read
            // the underscore or the "(_T)" marker.
            AutomationProperties.SetName( NoPropagateCheck, Rights.NoPropagateText.Replace( "(_T)", "" ).Replace( "_", "" ) );

            // This must follow the assignments above, because NewCheck reads m_bReadOnly and
            // BuildChecks ends with RefreshChecks on the working values.
            BuildChecks();

            TypeBox.IsEnabled = !m_bReadOnly;
            AppliesToBox.IsEnabled = !m_bReadOnly;

            if ( m_bReadOnly )
            {
                NoteText.Text = Rights.InheritedNote + M.Message( 10970 );
                // With OK collapsed, Enter must not target it, and Cancel relabelled as Close
                // becomes the only way out.
                OkButton.IsDefault = false;
                CancelButton.Content = M.Message( 1037 );             // 「閉じる」/ Close
                OkButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoteText.Text = M.Message( 10971 );
            }

            // The dialog always opens in the basic view.
            ShowView( false );
        }

        // 編集ダイアログ（オーナー付き）/ Edit dialog (with owner)
        public static bool Edit (Window owner, AceRow row, string strTarget, bool IsDirectory)
        {
            AceEntryWindow w = new AceEntryWindow( row, strTarget, IsDirectory );
            if ( owner != null && owner.IsVisible ) { w.Owner = owner; }

            if ( w.ShowDialog() != true ) { return false; }
            // A read-only row is never written back, whatever the dialog returned.
            if ( w.m_bReadOnly ) { return false; }

            row.SetEntry(
                w.m_nTypeIndex,
                w.m_rights,
                w.m_nAppliesToIndex,
                w.m_bNoPropagate );
            return true;
        }

        // チェックの組み立て（基本、読み取り専用の「特殊」、「フルコントロール」と
        // 詳細のbit）/ Build the checks (basic, the read-only "Special", then
        // "Full control" and the detail bits)
        private void BuildChecks()
        {
            for ( int i = 0; i < Rights.BasicNames.Length; i++ )
            {
                // 4番目の項目はファイルでは出さず、フォルダでは無効のまま説明を添える
                // The fourth item is left out for files, and shown disabled with a
                // tooltip for folders
                if ( i == DeleteIndex && !m_bDirectory )
                {
                    // The null placeholder keeps m_basicChecks aligned by index with BasicNames
                    // and BasicRights, so code walking the list must skip nulls.
                    m_basicChecks.Add( null! );
                    continue;
                }
                CheckBox check = NewCheck( Rights.BasicNames[i] );
                int nIndex = i;
                check.Checked += ( s, e ) => OnBasicChanged( nIndex, true );
                check.Unchecked += ( s, e ) => OnBasicChanged( nIndex, false );
                if ( i == DeleteIndex )
                {
                    // The folder's delete check never becomes editable, but RefreshChecks still
                    // ticks it from the rights.
                    check.IsEnabled = false;
                    ToolTipService.SetShowOnDisabled( check, true );
                    check.ToolTip = M.Message( 10972 );
                }
                BasicPanel.Children.Add( check );
                m_basicChecks.Add( check );
            }

            m_specialCheck = NewCheck( Rights.SpecialName );
            m_specialCheck.IsEnabled = false;   // 読み取りだけ / Read-only
            BasicPanel.Children.Add( m_specialCheck );

            m_fullControlCheck = NewCheck( Rights.FullControlName );
            m_fullControlCheck.Checked += ( s, e ) => OnFullControlChanged( true );
            m_fullControlCheck.Unchecked += ( s, e ) => OnFullControlChanged( false );
            AdvancedPanel.Children.Add( m_fullControlCheck );

            // DetailNames must be at least as long as DetailBits. RefreshChecks relies on
            // m_advancedChecks[i] standing for DetailBits[i].
            for ( int i = 0; i < Rights.DetailBits.Length; i++ )
            {
                CheckBox check = NewCheck( Rights.DetailNames[i] );
                FileSystemRights bit = Rights.DetailBits[i];
                check.Checked += ( s, e ) => OnAdvancedChanged( bit, true );
                check.Unchecked += ( s, e ) => OnAdvancedChanged( bit, false );
                AdvancedPanel.Children.Add( check );
                m_advancedChecks.Add( check );
            }

            RefreshChecks();
        }

        private CheckBox NewCheck (string strName)
        {
            CheckBox check = new CheckBox
            {
                Content = strName,
                Margin = new Thickness( 0, 2, 0, 2 ),
                IsEnabled = !m_bReadOnly
            };
            AutomationProperties.SetName( check, strName );
            return check;
        }

        // maskのbitがすべて立っているか（Synchronizeは問わない）/ Whether all bits of
        // mask are set (Synchronize is ignored)
        private static bool Has (FileSystemRights rights, FileSystemRights mask)
        {
            // Example: FullControl is 0x1F01FF, and without Synchronize (0x100000) it is 0x0F01FF.
            // So rights of 0x0F01FF already count as full control.
            FileSystemRights wanted = mask & ~FileSystemRights.Synchronize;
            return ( rights & wanted ) == wanted;
        }

        // 作業中の値からチェックを組み直す / Rebuild the checks from the working values
        private void RefreshChecks ()
        {
            // Setting IsChecked below raises Checked and Unchecked. This flag makes those handlers
            // return, so they neither recurse nor write half-refreshed states into m_rights.
            m_bRefreshing = true;
            try
            {
                FileSystemRights named = 0;
                for ( int i = 0; i < Rights.BasicNames.Length; i++ )
                {
                    bool bOn = Has( m_rights, Rights.BasicRights[i] );
                    if ( bOn ) { named |= Rights.BasicRights[i]; }
                    if ( m_basicChecks[i] != null ) { m_basicChecks[i].IsChecked = bOn; }
                }

                // 名前の付いたbit以外が立っていれば「特殊」 / ON when any bit outside
                // the named groups is set
                FileSystemRights leftover = m_rights & ~named & ~FileSystemRights.Synchronize;
                m_specialCheck!.IsChecked = leftover != 0;

                m_fullControlCheck!.IsChecked = Has( m_rights, FileSystemRights.FullControl );

                for ( int i = 0; i < m_advancedChecks.Count; i++ )
                {
                    m_advancedChecks[i].IsChecked = Has( m_rights, Rights.DetailBits[i] );
                }

                NoPropagateCheck.IsChecked = m_bNoPropagate;
                // Not propagating is only offered when the scope is other than "This folder only".
                NoPropagateCheck.IsEnabled = !m_bReadOnly && m_nAppliesToIndex != AppliesToThisFolderOnly;
            }
            finally
            {
                m_bRefreshing = false;
            }
        }

        // 基本：ON＝足す／OFF＝取る（Synchronizeは保つ）/ Basic: ON adds,
        // OFF removes (Synchronize is kept)
        private void OnBasicChanged (int nIndex, bool IsOn)
        {
            if ( m_bRefreshing ) { return; }

            FileSystemRights bit = Rights.BasicRights[nIndex];
            // Unticking removes the whole group's bits. Bits shared with another ticked group go
            // too, and that group's check then also clears on refresh.
            m_rights = IsOn ? ( m_rights | bit ) : ( m_rights & ~( bit & ~FileSystemRights.Synchronize ) );
            RefreshChecks();
        }

        // フルコントロール ON＝FCを足す／OFF＝Synchronizeだけ残す / Full control ON adds
        // FC; OFF keeps Synchronize only
        private void OnFullControlChanged (bool IsOn)
        {
            if ( m_bRefreshing ) { return; }

            m_rights = IsOn
                ? ( m_rights | FileSystemRights.FullControl )
                : ( m_rights & FileSystemRights.Synchronize );
            RefreshChecks();
        }

        // 個別bit / An individual bit
        private void OnAdvancedChanged (FileSystemRights bit, bool IsOn)
        {
            if ( m_bRefreshing ) { return; }

            // Unlike the basic and full-control paths, this adds or clears exactly the given bit,
            // with no exception for Synchronize.
            m_rights = IsOn ? ( m_rights | bit ) : ( m_rights & ~bit );
            RefreshChecks();
        }

        private void OnTypeChanged (object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 (no selection) is ignored so that the working value stays a valid
            // index.
            if ( TypeBox.SelectedIndex >= 0 ) { m_nTypeIndex = TypeBox.SelectedIndex; }
        }

        private void OnAppliesToChanged (object sender, SelectionChangedEventArgs e)
        {
            if ( AppliesToBox.SelectedIndex >= 0 )
            {
                m_nAppliesToIndex = AppliesToBox.SelectedIndex;
                // 「このフォルダーのみ」は伝達しないの指定を持たない / "This folder only"
                // carries no propagation flag
                if ( m_nAppliesToIndex == AppliesToThisFolderOnly ) { m_bNoPropagate = false; }
                // The null test skips the refresh when this fires from the constructor before
                // BuildChecks has run.
                if ( m_specialCheck != null ) { RefreshChecks(); }
            }
        }

        private void OnNoPropagateChanged (object sender, RoutedEventArgs e)
        {
            // Changes made by RefreshChecks are ignored, so only the user's clicks set the flag.
            if ( !m_bRefreshing ) { m_bNoPropagate = NoPropagateCheck.IsChecked == true; }
        }

        // 基本／詳細をリンクで切り替える / Switch basic/advanced views by link
        private void OnToggleView (object sender, RoutedEventArgs e)
        {
            ShowView( !m_bAdvanced );
        }

        private void ShowView (bool IsAdvanced)
        {
            m_bAdvanced = IsAdvanced;
            BasicPanel.Visibility = IsAdvanced ? Visibility.Collapsed : Visibility.Visible;
            AdvancedPanel.Visibility = IsAdvanced ? Visibility.Visible : Visibility.Collapsed;
            ToggleText.Text = IsAdvanced ? Rights.ShowBasicText : Rights.ShowAdvancedText;
        }

        private void OnOk (object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
