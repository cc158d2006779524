/*
 * Shows a modal dialog in one of two modes: version details read from the entry assembly's
 * attributes, or a purchase screen whose three lines come from a "prc" file beside the executable.
 * Both static entry points build the window through the private constructor, fill its text, and
 * block in ShowDialog. Any failure while reading the file or opening the link is logged and not
 * shown to the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WpfApp = System.Windows.Application;
using FileAuthorityDesigner.Lib;
using M = FileAuthorityDesigner.Lib.Messages;

namespace FileAuthorityDesigner.Wpf.Views
{
    public partial class AboutWindow : Window
    {
        // コンストラクト / Construct
        private AboutWindow ()
        {
            InitializeComponent();

            // OKボタンで閉じる / Close by OK button
            OkButton.Click += (s, e) => Close();
        }

        private static string M(int nId)
        {
            return FileAuthorityDesigner.Lib.Messages.Message( nId );
        }

        // バージョン情報 / Version information
        public static void ShowVersion (Window owner)
        {
            // The dialog gets an owner only when that owner is visible; otherwise it opens without
            // one.
            AboutWindow w = new AboutWindow
            {
                Owner = owner != null && owner.IsVisible ? owner : null,
                Title = M(2030), // バージョン情報 / Version info
                ProductLabel = { Text = M(2031) }, // 製品 / Product
                VersionLabel = { Text = M(2032) }, // バージョン / Version
                CompanyLabel = { Text = M(2033) }  // 会社 / Company
            };

            // Falls back to this window's own assembly when no entry assembly is available.
            Assembly a = Assembly.GetEntryAssembly() ?? typeof( AboutWindow ).Assembly;
            w.ProductText.Text = Attribute<AssemblyProductAttribute>( a, x => x.Product ) ?? "File Authority Designer";
            w.VersionText.Text = Attribute<AssemblyInformationalVersionAttribute>( a, x => x.InformationalVersion )
                ?? a.GetName().Version.ToString();   // 属性が無ければアセンブリのバージョン / Assembly version when the attribute is absent
            w.CompanyText.Text = Attribute<AssemblyCompanyAttribute>( a, x => x.Company ) ?? "";
            w.CopyrightText.Text = Attribute<AssemblyCopyrightAttribute>( a, x => x.Copyright ) ?? "Copyright (c) BelvoNex Co., Ltd.";

            w.ShowDialog();
        }

        // 属性の文字列。無い（空）はnull / Attribute string, or null when
        // absent or empty
        private static string? Attribute<T> (Assembly assembly, System.Func<T, string?> read) where T : System.Attribute
        {
            // Empty attribute values also become null, so the ?? fallbacks in ShowVersion cover
            // them. For example, an empty company attribute becomes null, and the company text is
            // set to "".
            T? t = CustomAttributeExtensions.GetCustomAttribute<T>( assembly );
            string? s = t != null ? read( t ) : null;
            return string.IsNullOrEmpty( s ) ? null : s;
        }

        // メーカー情報（購入用画面）/ Maker information (purchase screen)
        public static void ShowPurchase (Window owner)
        {
            AboutWindow w = new AboutWindow
            {
                Owner = owner != null && owner.IsVisible ? owner : null,
                Title = M(37)
            };

            // The same window serves both modes: the version grid is hidden and the purchase panel
            // is shown in its place.
            w.InfoGrid.Visibility = Visibility.Collapsed;
            w.PurchasePanel.Visibility = Visibility.Visible;

            string[] lines = ReadPurchaseInfo();
            w.PurchaseLine1.Text = lines[0];
            w.PurchaseLine2.Text = lines[1];
            // An empty second line is collapsed, so a short message leaves no blank row.
            w.PurchaseLine2.Visibility = string.IsNullOrEmpty( lines[1] )
                ? Visibility.Collapsed : Visibility.Visible;
            w.PurchaseUrl.Text = lines[2];

            w.ShowDialog();
        }

        // 購入メッセージファイル（prc）を読む。無ければ既定値（1〜3行目）
        // Read the purchase message file (prc); defaults when absent (lines 1-3)
        internal static string[] ReadPurchaseInfo ()
        {
            string[] lines = { M(38), M(39), M(40) }; // 既定値 / defaults

            try
            {
                string strPath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "prc" );
                if ( File.Exists( strPath ) )
                {
                    // Once the file exists, the catalogue defaults are dropped entirely. A
                    // one-line file yields {line1, "", ""}, which leaves the link text empty.
                    lines = new string[] { "", "", "" };
                    string[] all = File.ReadAllLines( strPath, Encodings.ShiftJis );
                    for ( int i = 0; i < Math.Min( 3, all.Length ); i++ )
                    {
                        lines[i] = all[i];
                    }
                }
            }
            catch ( Exception ex )
            {
                // If reading throws, the result holds the defaults when the failure came before
                // the existence check, or empty strings when it came after.
                FADLog.Error( "AboutWindow.Purchase" ,ex );
            }

            return lines;
        }

        // URLリンク / URL link
        private void OnPurchaseLink (object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution opens whatever text the link shows, which may come from the prc
                // file.
                Process.Start( new ProcessStartInfo( PurchaseUrl.Text ) { UseShellExecute = true } );
            }
            catch ( Exception ex )
            {
                FADLog.Error( "AboutWindow.PurchaseLink" ,ex );
            }
        }
    }
}
