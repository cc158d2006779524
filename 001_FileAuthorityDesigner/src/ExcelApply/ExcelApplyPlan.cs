/*
 * Reads an exported permission workbook through AuthorityOutput.Load and compares each row's
 * per-account cells with the explicit ACEs now on the target path. The differences become an
 * ApplyPlan of add, change, remove, inheritance and error items. Apply groups the selected items
 * by path and re-reads the live ACL. It skips any item whose state has changed since planning,
 * rewrites the account's rules (generic-bit ACEs through a raw DACL), saves, and re-reads to
 * record each item's result. MakeReport lays a plan out on one sheet, before or after applying,
 * and PermissionCell.SameSet is the comparison used for planning, for the drift check and for
 * verification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Xlsx;

namespace FileAuthorityDesigner.ExcelApply
{
    /// <summary>
    /// ExcelApply プラン　　出力xlsx を現状と diff し、差分を ApplyPlan にする
    /// 
    /// 16進数セルは「この順で並んだ権限列」として解釈して actual と比較する (本家互換)
    /// アカウントは ResolveAccount でその場で解決。解決できない場合は SID 表示に依存する。
    /// </summary>
    internal static class ExcelApplyPlan
    {
        // ジェネリック権限 (FileSystemRights に行き先がない) のマスク
        private const uint GENERIC_MASK = 0xF0000000u;

        #region プランの作成

        /// <summary>
        /// 出力xlsx を現状と diff し、差分を ApplyPlan にする
        /// 
        /// 16進数セルは「この順で並んだ権限列」として解釈して actual と比較する (本家互換)
        /// アカウントは ResolveAccount でその場で解決。解決できない場合は SID 表示に依存する。
        /// </summary>
        public static ApplyPlan Build( string strFile, Func<bool> IsCancel, Action<int, int> progress )
        {
            // Passes no options, so paths and account names are used exactly as written in the
            // workbook.
            return Build( strFile, null, IsCancel, progress );
        }

        public static ApplyPlan Build( string strFile, ApplyOptions? options, Func<bool> IsCancel, Action<int, int> progress )
        {
            // With no onlyCells, every column of every row is compared and the incomplete-output
            // check applies.
            return Build( strFile, options, null, IsCancel, progress );
        }

        /// <summary>
        /// サブセットプラン用のセルキー (出力元パスと列の組)
        /// </summary>
        public static string CellKey( string strFullPath, string strAccount )
        {
            // Joins the workbook's own path (not the mapped target) and the column header with a
            // newline; Build checks onlyCells with this same form, so "D:\Share" and
            // "BUILTIN\Users" must be passed as "D:\Share\nBUILTIN\Users".
            return strFullPath + "\n" + strAccount;
        }

        /// <summary>
        /// When onlyCells is given, only the listed CellKey pairs are compared, and both the
        /// incomplete-file refusal and the skipping of unedited rows are lifted; IsCancel stops the
        /// row loop and the partial plan is returned.
        /// </summary>
        public static ApplyPlan Build( string strFile, ApplyOptions? options, System.Collections.Generic.ICollection<string>? onlyCells, Func<bool>? IsCancel, Action<int, int>? progress )
        {
            var outputFile = AuthorityOutput.Load( strFile );
            // A file with an incomplete mark is refused only for a full plan; a subset plan goes
            // ahead regardless.
            if ( onlyCells == null && outputFile.IncompleteMark != "" )
            {
                throw new InvalidOperationException( AuthorityOutput.IncompleteText( outputFile.IncompleteMark ) );
            }

            var plan = new ApplyPlan();
            plan.SourceFile = strFile;
            plan.OutputDate = outputFile.OutputDate;
            plan.CheckedAt = DateTime.Now;
            // Counts account columns for the report summary, not the accounts that actually
            // resolved.
            plan.Accounts = outputFile.DisplayNames.Count;

            // 列ごとにアカウントを解決する
            // 出力文字列をアカウントとして解決できない場合は SID 表示にとどめる
            var sidByColumn = new System.Collections.Generic.Dictionary<string, SecurityIdentifier?>( StringComparer.OrdinalIgnoreCase );
            // Both maps are keyed case-insensitively by the original column header, the same key
            // used to look them up in the row loop.
            var nameByColumn = new System.Collections.Generic.Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            foreach ( var column in outputFile.DisplayNames.Keys )
            {
                // With options, MapAccount translates the header; nameByColumn keeps the
                // translated name, which becomes each item's Account.
                var strName = options != null ? options!.MapAccount( column ) : column;
                nameByColumn[column] = strName;

                // 読み替えありのときはドメイン SID の列を解決しない
                var strServerSid = options != null && column.StartsWith( "S-1-5-21-", StringComparison.OrdinalIgnoreCase );
                sidByColumn[column] = strServerSid ? null : ResolveAccount( strName );
            }

            // 解決できなかった名前は最初の対象パスのサーバで引き直す
            var strPdc = (string?)null;
            // Only the first entry with a mapped target picks the server; with no options, the
            // first entry does.
            foreach ( var e in outputFile.Entries )
            {
                var strTarget = options != null ? options!.MapPath( e.FullPath ) : e.FullPath;
                if ( strTarget != null )
                {
                    strPdc = ServerSidNames.SidServerOf( strTarget, true );
                    break;
                }
            }
            if ( strPdc != null )
            {
                // Iterates over a copy of the keys because the loop body assigns into the
                // dictionary.
                foreach ( var column in new List<string>( sidByColumn.Keys ) )
                {
                    var strServerSid = options != null && column.StartsWith( "S-1-5-21-", StringComparison.OrdinalIgnoreCase );
                    // Retries only unresolved plain names; SID strings that failed to parse and
                    // excluded domain-SID columns stay null.
                    if ( sidByColumn[column] == null && !strServerSid && !column.StartsWith( "S-1-", StringComparison.OrdinalIgnoreCase ) )
                    {
                        sidByColumn[column] = ServerSidNames.LookupName( strPdc, nameByColumn[column] );
                    }
                }
            }

            var done = 0;
            foreach ( var entry in outputFile.Entries )
            {
                if ( IsCancel != null && IsCancel() )
                {
                    break;
                }

                ++done;
                // Reports every 50 rows and on the last row, e.g. 120 entries give calls at 50,
                // 100 and 120; a cancel skips the final call.
                if ( progress != null && ( done % 50 == 0 || done == outputFile.Entries.Count ) )
                {
                    progress( done, outputFile.Entries.Count );
                }

                // A full plan skips rows that have no cells and no inheritance flag and counts
                // them in SkippedRows; a subset plan never skips them.
                if ( onlyCells == null && entry.Authorities.Count == 0 && string.IsNullOrEmpty( entry.InheritanceFlg ) )
                {
                    // 何も編集していない例示フォルダ (出力ファイル編集では出力しない)
                    plan.SkippedRows++;
                    continue;
                }

                var strTargetPath = entry.FullPath;
                if ( options != null )
                {
                    // 対象パスに読み替える
                    strTargetPath = options!.MapPath( entry.FullPath );
                    // A row with no mapped target is dropped without being counted in Rows or
                    // SkippedRows.
                    if ( strTargetPath == null )
                    {
                        // 読み替え先なし
                        continue;
                    }
                }
                ++plan.Rows;

                // 現状の明示 ACE を列ごとに集める
                var strOntoReadOnto = "";
                // On failure ReadExplicit returns null and puts the exception message in
                // strOntoReadOnto; isProtected reports whether the path's access rules are
                // protected from inheritance.
                var explicitByColumn = ReadExplicit( strTargetPath, entry.IsDirectory, out strOntoReadOnto, out var isProtected );
                // With options, an unreadable target becomes one error item for the whole row with
                // an empty Account; without options, the failure is handled per column further
                // down.
                if ( options != null && explicitByColumn == null )
                {
                    var item = new ApplyItem();
                    item.Path = strTargetPath;
                    item.IsDirectory = entry.IsDirectory;
                    item.Account = "";
                    AddError( plan, item, strOntoReadOnto );
                    continue;
                }

                if ( options != null && options.IsInheritance )
                {
                    // Only a flag of "NInf" means protected after; any other value, including
                    // empty, means not protected, and an item is made only when this differs from
                    // the current state.
                    var isProtectedAfter = entry.InheritanceFlg == "NInf";
                    if ( isProtectedAfter != isProtected )
                    {
                        var item = new ApplyItem();
                        item.Path = strTargetPath;
                        item.IsDirectory = entry.IsDirectory;
                        // For an inheritance item the Account slot holds message text and Sid is
                        // left unset; Apply never reads Sid for this kind.
                        item.Account = Messages.Message( 10521 );
                        item.Kind = ApplyKind.Inheritance;
                        item.IsProtectedBefore = isProtected;
                        item.IsProtectedAfter = isProtectedAfter;
                        plan.Items.Add( item );
                    }
                }

                foreach ( var column in outputFile.DisplayNames.Keys )
                {
                    // The subset filter uses the workbook path, so mapping options do not change
                    // which cells are selected.
                    if ( onlyCells != null && !onlyCells.Contains( CellKey( entry.FullPath, column ) ) )
                    {
                        continue;
                    }

                    entry.Authorities.TryGetValue( column, out var cell );
                    // Parse returns null for a cell it cannot read and puts the offending text in
                    // strDeviatePermRight, which goes into the error message.
                    var afterListAce = PermissionCell.Parse( cell, entry.IsDirectory, out var strDeviatePermRight );

                    var item = new ApplyItem();
                    item.Path = strTargetPath;
                    item.IsDirectory = entry.IsDirectory;
                    item.Account = nameByColumn[column];
                    item.Sid = sidByColumn[column];

                    if ( afterListAce == null )
                    {
                        AddError( plan, item, string.Format( Messages.Message( 10485 ), strDeviatePermRight ) );
                        continue;
                    }

                    // 継承 ACE は適用対象にしない
                    foreach ( var ace in afterListAce )
                    {
                        // Inherited ACEs written in the cell are dropped, so After holds only
                        // explicit entries, which is also all that ReadExplicit collects for
                        // Before.
                        if ( !ace.IsInherited )
                        {
                            item.After.Add( ace );
                        }
                    }

                    // 解決できない SID は追加しない
                    if ( item.Sid == null )
                    {
                        // An unresolved account with nothing to write produces no item at all; one
                        // with ACEs to write becomes an error.
                        if ( item.After.Count > 0 )
                        {
                            AddError( plan, item, Messages.Message( 10486 ) );
                        }
                        continue;
                    }

                    // 現状の明示 ACE と比較する (継承 ACE は比較しない)
                    if ( explicitByColumn == null )
                    {
                        if ( item.After.Count > 0 )
                        {
                            AddError( plan, item, strOntoReadOnto );
                        }
                        continue;
                    }
                    // Explicit ACEs are keyed by SID string; an account with none on the path
                    // keeps Before as its initial list, which later makes the item an Add.
                    explicitByColumn.TryGetValue( item.Sid!.Value, out var before );
                    if ( before != null )
                    {
                        item.Before = before;
                    }

                    // Cells whose current and desired sets match produce no item, so unchanged
                    // cells never appear in the plan.
                    if ( PermissionCell.SameSet( item.Before, item.After ) )
                    {
                        continue;
                    }

                    // ジェネリックビットは書ける継承先の型でなければエラーにする
                    foreach ( var ace in item.After )
                    {
                        // A set generic bit (0xF0000000) on an ACE that is not a folder ACE with
                        // ApplyOnto 4, 5 or 6 marks the whole item as an error; the loop keeps
                        // going but sets the same text.
                        if ( ( ace.Rights & GENERIC_MASK ) != 0 && !CanWriteGeneric( ace, entry.IsDirectory ) )
                        {
                            item.Error = Messages.Message( 10487 );
                        }
                    }

                    if ( item.Error != null )
                    {
                        AddError( plan, item, item.Error );
                    }
                    else
                    {
                        // Empty Before gives Add, empty After gives Remove, anything else gives
                        // Change; e.g. Before [+read] and After [] gives Remove.
                        item.Kind = item.Before.Count == 0 ? ApplyKind.Add : item.After.Count == 0 ? ApplyKind.Remove : ApplyKind.Change;
                        plan.Items.Add( item );
                    }
                }
            }

            return plan;
        }

        public static int SelectedRemoveCount( ApplyPlan plan )
        {
            // Counts only selected Remove items, the figure that IsManyRemovals takes as nRemove.
            var nCount = 0;
            foreach ( var item in plan.Items )
            {
                if ( item.IsSelected && item.Kind == ApplyKind.Remove )
                {
                    nCount++;
                }
            }
            return nCount;
        }

        public static bool IsManyRemovals( int nRemove, int nSelected )
        {
            // Ten or more is always many; from three up, it is many when removals exceed half the
            // selection: 3 of 5 gives 6 > 5 (true), 3 of 6 gives 6 > 6 (false), and 2 is never
            // many.
            return nRemove >= 10 || ( nRemove >= 3 && nRemove * 2 > nSelected );
        }

        private static void AddError( ApplyPlan plan, ApplyItem item, string strError )
        {
            // Error items are deselected, so Apply skips them, but they stay in Items so the
            // report lists them with their Error text.
            item.Kind = ApplyKind.Error;
            item.Error = strError;
            item.IsSelected = false;
            plan.Items.Add( item );
        }
        #endregion

        #region アカウント解決

        /// <summary>
        /// 出力文字列をアカウントとして解決できれば SID を返す。できなければ null。
        /// </summary>
        internal static SecurityIdentifier? ResolveAccount( string strAccount )
        {
            // A SID-form string is parsed directly; if parsing fails, null is returned without
            // trying name lookup or the package fallback.
            if ( strAccount.StartsWith( "S-1-", StringComparison.OrdinalIgnoreCase ) )
            {
                try
                {
                    return new SecurityIdentifier( strAccount );
                }
                catch ( Exception )
                {
                    // fallthrough
                }
                return null;
            }

            // ドメイン部を BUILTIN (およびローカルの組み込みドメイン名) に置き換えた候補も試す
            var candidates = new List<string> { strAccount };
            var nBackslash = strAccount.IndexOf( '\\' );
            if ( nBackslash > 0 )
            {
                candidates.Add( "BUILTIN" + strAccount.Substring( nBackslash ) );
                if ( AccountName.LocalBuiltin != "BUILTIN" )
                {
                    candidates.Add( AccountName.LocalBuiltin + strAccount.Substring( nBackslash ) );
                }
            }

            foreach ( var strCandidate in candidates )
            {
                try
                {
                    // Translate throws for names that do not map; the exception is swallowed and
                    // the next candidate is tried.
                    return (SecurityIdentifier)new NTAccount( strCandidate ).Translate( typeof( SecurityIdentifier ) );
                }
                catch ( Exception )
                {
                    // fallthrough
                }
            }

            // アプリケーション パッケージとして解決を試みる
            return AccessRule.ResolveApplicationPackage( strAccount );
        }
        #endregion

        #region ファイル操作

        /// <summary>
        /// 明示 ACE を列キーつきの CellAce 無序集合にする (本家 output list 相当)
        /// </summary>
        private static Dictionary<string, List<CellAce>> ReadExplicit( string strPath, bool isDirectory, out string strError, out bool IsProtected )
        {
            // On success strError stays null; callers test the return value, not the message, to
            // detect failure.
            strError = null!;
            IsProtected = false;
            // Keys are SID string values compared case-insensitively, and each holds every
            // explicit ACE for that SID.
            var byColumn = new Dictionary<string, List<CellAce>>( StringComparer.OrdinalIgnoreCase );
            try
            {
                var security = GetSecurity( strPath, isDirectory );
                IsProtected = security.AreAccessRulesProtected;
                // The arguments select explicit rules only and report identities as SIDs, so keys
                // match item.Sid.Value.
                foreach ( FileSystemAccessRule rule in security.GetAccessRules( true, false, typeof( SecurityIdentifier ) ) )
                {
                    var ace = ToCellAce( rule, isDirectory );
                    if ( !byColumn.TryGetValue( rule.IdentityReference.Value, out var list ) )
                    {
                        list = new List<CellAce>();
                        byColumn[rule.IdentityReference.Value] = list;
                    }
                    list.Add( ace );
                }
                return byColumn;
            }
            catch ( Exception ex )
            {
                strError = ex.Message;
                return null!;
            }
        }

        /// <summary>
        /// パスが存在すればそのまま、無ければ LongPath で補正したパスを試す
        /// どちらも存在しなければ例外にする
        /// </summary>
        private static string ResolvePath( string strPath, bool isDirectory )
        {
            // Tries the path as given, then the LongPath-corrected form; if neither exists, it
            // throws a not-found exception whose message is message 10488 plus the original path.
            if ( isDirectory ? System.IO.Directory.Exists( strPath ) : System.IO.File.Exists( strPath ) )
            {
                return strPath;
            }
            var strFixed = LongPath.GetFullPathFix( strPath, isDirectory );
            if ( isDirectory ? System.IO.Directory.Exists( strFixed ) : System.IO.File.Exists( strFixed ) )
            {
                return strFixed;
            }
            if ( isDirectory )
            {
                throw new System.IO.DirectoryNotFoundException( Messages.Message( 10488 ) + strPath );
            }
            throw new System.IO.FileNotFoundException( Messages.Message( 10488 ) + strPath );
        }

        private static FileSystemSecurity GetSecurity( string strPath, bool isDirectory )
        {
            // Only the Access section is read, so the owner, group and audit rules are neither
            // read nor written back.
            var strFullPath = ResolvePath( strPath, isDirectory );
            return isDirectory
                ? new System.IO.DirectoryInfo( strFullPath ).GetAccessControl( AccessControlSections.Access )
                : new System.IO.FileInfo( strFullPath ).GetAccessControl( AccessControlSections.Access );
        }

        private static CellAce ToCellAce( FileSystemAccessRule rule, bool isDirectory )
        {
            var ace = new CellAce();
            ace.IsInherited = rule.IsInherited;
            ace.IsDeny = rule.AccessControlType == AccessControlType.Deny;
            // Rights pass through PermissionCell.Normalize so they compare on the same terms as
            // values parsed from cells; RawRights is not set here.
            ace.Rights = PermissionCell.Normalize( (uint)rule.FileSystemRights );
            // For files, ApplyOnto stays -1 and IsNoPI stays false.
            if ( isDirectory )
            {
                var onto = ItemApplyOntoSpec.GetItemApplyOnto_FromFlags( true, rule.InheritanceFlags, rule.PropagationFlags );
                ace.ApplyOnto = onto.m_nApplyOntoIndex;
                ace.IsNoPI = onto.m_IsApplythesePermissionsToObjects;
            }
            return ace;
        }
        #endregion

        #region ジェネリック権限

        /// <summary>
        /// ジェネリック権限ビットを書けるか　　フォルダで継承先の型が 4, 5, 6 のときだけ
        /// </summary>
        internal static bool CanWriteGeneric( CellAce ace, bool isDirectory )
        {
            // Files always give false; on folders, only ApplyOnto 4, 5 or 6 passes.
            return isDirectory && ( ace.ApplyOnto == 4 || ace.ApplyOnto == 5
                || ace.ApplyOnto == 6 );
        }

        /// <summary>
        /// DACL に直接書くジェネリック権限の ACE
        /// </summary>
        internal sealed class GenericAceToWrite
        {
            /// <summary>
            /// Holds one ACE collected by Apply for the generic-bit path; Mask keeps the generic
            /// bits as read from the cell.
            /// </summary>
            public SecurityIdentifier Sid = null!;
            public uint Mask;
            public InheritanceFlags Inheritance;
            public PropagationFlags Propagation;
            public bool IsDeny;
        }

        /// <summary>
        /// ジェネリックビットを含む ACE を DACL に追加して書き戻す
        /// </summary>
        internal static void AddGenericAces( FileSystemSecurity security, bool isDirectory, IEnumerable<GenericAceToWrite> aces )
        {
            // Works on the binary descriptor so the mask is written bit for bit instead of going
            // through FileSystemRights.
            var raw = new RawSecurityDescriptor( security.GetSecurityDescriptorBinaryForm(), 0 );
            // isContainer follows isDirectory; isDS is false because these are file-system
            // objects.
            var common = new CommonSecurityDescriptor( isDirectory, false, raw );
            if ( common.DiscretionaryAcl == null )
            {
                // A missing DACL is replaced by an empty one with capacity 1 before adding
                // entries.
                common.DiscretionaryAcl = new DiscretionaryAcl( isDirectory, false, 1 );
            }
            foreach ( var ace in aces )
            {
                // The uint-to-int cast keeps the bit pattern in an unchecked context, e.g.
                // 0x80000000 becomes a negative int with the same bits.
                common.DiscretionaryAcl.AddAccess( ace.IsDeny ? AccessControlType.Deny : AccessControlType.Allow, ace.Sid,
                    (int)ace.Mask, ace.Inheritance, ace.Propagation );
            }

            var binary = new byte[common.BinaryLength];
            common.GetBinaryForm( binary, 0 );
            // Writes the merged DACL back into the same security object, so rules already added
            // with AddAccessRule are kept and Apply saves everything in one SetAccessControl.
            security.SetSecurityDescriptorBinaryForm( binary, AccessControlSections.Access );
        }
        #endregion

        #region 適用

        public static void Apply( ApplyPlan plan, Func<bool>? IsCancel, Action<int, int>? progress )
        {
            // パスごとにまとめる
            var byPath = new Dictionary<string, List<ApplyItem>>( StringComparer.OrdinalIgnoreCase );
            // Keeps paths in the order they first appear in the plan, and application follows that
            // order.
            var pathOrder = new List<string>();
            foreach ( var item in plan.Items )
            {
                if ( !item.IsSelected || item.Kind == ApplyKind.Error )
                {
                    continue;
                }
                if ( !byPath.TryGetValue( item.Path, out var list ) )
                {
                    list = new List<ApplyItem>();
                    byPath[item.Path] = list;
                    pathOrder.Add( item.Path );
                }
                list.Add( item );
            }
            // Collects paths where any account item is deselected or in error; turning on
            // protection for those paths is refused below.
            var skipInheritance = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
            foreach ( var item in plan.Items )
            {
                if ( item.Kind == ApplyKind.Inheritance )
                {
                    continue;
                }
                if ( !item.IsSelected || item.Kind == ApplyKind.Error )
                {
                    skipInheritance.Add( item.Path );
                }
            }

            var done = 0;
            foreach ( var path in pathOrder )
            {
                if ( IsCancel != null && IsCancel() )
                {
                    return;
                }
                ++done;
                if ( progress != null )
                {
                    progress( done, pathOrder.Count );
                }

                var list = byPath[path];
                // The kind of path (folder or file) is taken from the first item in the group.
                var isDirectory = list[0].IsDirectory;
                try
                {
                    var security = GetSecurity( path, isDirectory );

                    // 現在の明示 ACE を SID ごとに取得
                    var actual = new Dictionary<string, List<CellAce>>( StringComparer.OrdinalIgnoreCase );
                    // Re-reads the live explicit ACEs the same way ReadExplicit does, but from the
                    // security object that will be modified.
                    foreach ( FileSystemAccessRule rule in security.GetAccessRules( true, false, typeof( SecurityIdentifier ) ) )
                    {
                        var ace = ToCellAce( rule, isDirectory );
                        if ( !actual.TryGetValue( rule.IdentityReference.Value, out var list2 ) )
                        {
                            list2 = new List<CellAce>();
                            actual[rule.IdentityReference.Value] = list2;
                        }
                        list2.Add( ace );
                    }

                    var applied = new List<ApplyItem>();
                    var genericAces = new List<GenericAceToWrite>();
                    // The first pass handles only inheritance items, so any protection change is
                    // set on the object before account rules are rewritten.
                    foreach ( var item in list )
                    {
                        if ( item.Kind != ApplyKind.Inheritance )
                        {
                            continue;
                        }
                        // 現状の継承状態がプレビュー時と違う場合は適用しない
                        if ( security.AreAccessRulesProtected != item.IsProtectedBefore )
                        {
                            item.Result = Messages.Message( 10489 );
                        }
                        // 継承を切る場合、同じパスに適用しない項目があれば適用しない
                        else if ( item.IsProtectedAfter && skipInheritance.Contains( path ) )
                        {
                            item.Result = Messages.Message( 10552 );
                        }
                        else
                        {
                            // Passing false means turning on protection does not copy the
                            // inherited ACEs as explicit ones.
                            security.SetAccessRuleProtection( item.IsProtectedAfter, false );
                            applied.Add( item );
                        }
                    }
                    foreach ( var item in list )
                    {
                        if ( item.Kind != ApplyKind.Inheritance )
                        {
                            // Sid is always set here because items with a null SID either became
                            // errors or were never added.
                            if ( !actual.TryGetValue( item.Sid!.Value, out var actualNow ) )
                            {
                                actualNow = new List<CellAce>();
                            }
                            // If the account's live ACEs no longer match the Before recorded at
                            // planning, only this item is skipped and other items on the path
                            // continue.
                            if ( !PermissionCell.SameSet( actualNow, item.Before ) )
                            {
                                item.Result = Messages.Message( 10489 );
                                continue;
                            }
                            // Removes every explicit rule for the SID and then rebuilds it from
                            // After, so a Remove item is just the purge.
                            security.PurgeAccessRules( item.Sid! );
                            foreach ( var ace in item.After )
                            {
                                // Zero-rights ACEs are not written.
                                if ( ace.Rights == 0 )
                                {
                                    continue;
                                }
                                var inheritance = InheritanceFlags.None;
                                var propagation = PropagationFlags.None;
                                if ( isDirectory )
                                {
                                    // On folders, the ApplyOnto index and IsNoPI become
                                    // inheritance and propagation flags; files keep None/None.
                                    var onto = ItemApplyOntoSpec.ToFileSystemType( (ItemApplyOntoType)ace.ApplyOnto, ace.IsNoPI );
                                    inheritance = onto.Item1;
                                    propagation = onto.Item2;
                                }
                                if ( ( ace.Rights & GENERIC_MASK ) != 0 )
                                {
                                    // ジェネリック権限は DACL に直接書く
                                    genericAces.Add( new GenericAceToWrite
                                    {
                                        Sid = item.Sid!,
                                        Mask = ace.Rights,
                                        Inheritance = inheritance,
                                        Propagation = propagation,
                                        IsDeny = ace.IsDeny,
                                    } );
                                    continue;
                                }
                                security.AddAccessRule( new FileSystemAccessRule( item.Sid!, (FileSystemRights)ace.Rights,
                                    inheritance, propagation, ace.IsDeny ? AccessControlType.Deny : AccessControlType.Allow ) );
                            }
                            applied.Add( item );
                        }
                    }

                    // If every item on the path was skipped, nothing is saved and no verification
                    // read happens.
                    if ( applied.Count == 0 )
                    {
                        continue;
                    }
                    // Generic-bit ACEs go in last, through the raw DACL, after all ordinary rules
                    // for the path.
                    if ( genericAces.Count > 0 )
                    {
                        AddGenericAces( security, isDirectory, genericAces );
                    }

                    var resolved = ResolvePath( path, isDirectory );
                    if ( isDirectory )
                    {
                        new System.IO.DirectoryInfo( resolved ).SetAccessControl( (DirectorySecurity)security );
                    }
                    else
                    {
                        new System.IO.FileInfo( resolved ).SetAccessControl( (FileSecurity)security );
                    }

                    // 結果を読み直して検証する
                    var after = ReadExplicit( path, isDirectory, out var unused, out var isProtectedNow );
                    foreach ( var item in applied )
                    {
                        if ( item.Kind == ApplyKind.Inheritance )
                        {
                            item.IsApplied = true;
                            // An inheritance item succeeds when the protection now on disk matches
                            // IsProtectedAfter.
                            item.Result = after != null && isProtectedNow == item.IsProtectedAfter ? Messages.Message( 10490 ) : Messages.Message( 10491 );
                            // Writes event 120 for inheritance changes, and the account branch
                            // writes 110; both go through the wrapper that swallows log failures.
                            WriteEventLogSafe( 120, item.BeforeText + " -> " + item.AfterText, path );
                        } else {
                            var actualNow = new List<CellAce>();
                            if ( after != null && after.ContainsKey( item.Sid!.Value ) )
                            {
                                actualNow = after[item.Sid!.Value];
                            }

                            item.IsApplied = true;
                            // Succeeds only when the re-read ACEs equal After; otherwise the
                            // failure message is followed by the formatted actual ACEs.
                            item.Result = after != null && PermissionCell.SameSet( actualNow, item.After ) ? Messages.Message( 10490 ) : Messages.Message( 10491 ) + PermissionCell.Format( actualNow );
                            WriteEventLogSafe( 110, item.Account + ": " + item.BeforeText + " -> " + item.AfterText, path );
                        }
                    }
                }
                catch ( Exception ex )
                {
                    // Items that already have a result, such as drift skips, keep it; all others
                    // on the path get message 10492 plus the exception text.
                    foreach ( var item in list )
                    {
                        if ( item.Result == null )
                        {
                            item.Result = Messages.Message( 10492 ) + ex.Message;
                        }
                    }
                    FADLog.Error( "ExcelApply.Apply", ex );
                }
            }
        }

        private static void WriteEventLogSafe( int nEvent, string strMessage, string strPath )
        {
            try
            {
                // The text is message 1203, then the path, CRLF and the change; a logging failure
                // is written to FADLog and never stops Apply.
                FADEventLog.WriteEventLog( nEvent, Messages.Message( 1203 ) + strPath + "\r\n" + strMessage, strPath );
            }
            catch ( Exception ex )
            {
                FADLog.Error( "ExcelApply.EventLog", ex );
            }
        }
        #endregion

        #region 差分 validation Excel

        /// <summary>
        /// 差分 validation Excel　　プレビュー・適用結果を 1 ファイル化
        /// </summary>
        public static XWorkbook MakeReport( ApplyPlan plan, bool IsAfterApply, bool IsMigration = false )
        {
            var wb = XWorkbook.New();
            var sheet = wb.Sheets[0];
            sheet.Name = "ExcelApply";

            // Row 1 holds the title, which uses a different message when IsMigration is set.
            sheet.Cells[0, 0].Value = Messages.Message( IsMigration ? 10515 : 10475 );
            sheet.Cells[0, 0].Font.Bold = true;
            sheet.Cells[1, 0].Value = plan.SourceFile;
            sheet.Cells[1, 1].Value = plan.CheckedAt;
            sheet.Cells[1, 1].NumberFormat = "yyyy/mm/dd hh:mm:ss";
            // The summary row shows rows compared, account columns and item count with thousands
            // separators.
            sheet.Cells[2, 0].Value = string.Format( Messages.Message( 10480 ), plan.Rows.ToString( "#,0" ), plan.Accounts.ToString( "#,0" ), plan.Items.Count.ToString( "#,0" ) );

            // The header sits in the fifth row (index 4); only the After column's heading changes
            // for migration.
            var headers = new[] { Messages.Message( 10395 ), Messages.Message( 10476 ), Messages.Message( 10477 ), Messages.Message( 10478 ), Messages.Message( IsMigration ? 10526 : 10479 ), Messages.Message( 10481 ) };
            for ( var column = 0; column < headers.Length; ++column )
            {
                var cell = sheet.Cells[4, column];
                cell.Value = headers[column];
                cell.Font.Bold = true;
                cell.Font.Color = System.Drawing.Color.White;
                cell.Interior.Color = OutputColors.Header;
            }

            var row = 5;
            foreach ( var item in plan.Items )
            {
                sheet.Cells[row, 0].Value = item.Path;
                sheet.Cells[row, 1].Value = item.Account;
                sheet.Cells[row, 2].Value = KindText( item );
                sheet.Cells[row, 3].Value = item.BeforeText;
                sheet.Cells[row, 4].Value = item.AfterText;
                var cResult = sheet.Cells[row, 5];
                // Errors always show their Error text; after applying, a deselected item with no
                // result shows message 10493 and a selected one shows blank; a preview leaves the
                // column empty.
                cResult.Value = item.Kind == ApplyKind.Error ? item.Error : IsAfterApply ? item.Result ?? ( item.IsSelected ? "" : Messages.Message( 10493 ) ) : "";
                ++row;
            }

            sheet.Cells[0, 0].ColumnWidth = 60;
            sheet.Cells[0, 1].ColumnWidth = 30;
            sheet.Cells[0, 2].ColumnWidth = 12;
            sheet.Cells[0, 3].ColumnWidth = 28;
            sheet.Cells[0, 4].ColumnWidth = 28;
            sheet.Cells[0, 5].ColumnWidth = 40;
            // The filter runs from the header to the last data row, using at least row index 5 so
            // an empty plan still gets a valid range.
            sheet.Cells[4, 0, Math.Max( row - 1, 5 ), 5].AutoFilter();
            // Freezes the title, summary and header rows above the data.
            sheet.WindowInfo.SplitRows = 5;
            sheet.WindowInfo.FreezePanes = true;

            return wb;
        }

        public static string KindText( ApplyItem item )
        {
            switch ( item.Kind )
            {
                case ApplyKind.Add:
                    return Messages.Message( 10482 );
                case ApplyKind.Change:
                    return Messages.Message( 10483 );
                case ApplyKind.Remove:
                    return Messages.Message( 10484 );
                case ApplyKind.Inheritance:
                    return Messages.Message( 10525 );
                default:
                    // Covers Error and any kind not listed above.
                    return Messages.Message( 10494 );
            }
        }
        #endregion
    }

    /// <summary>
    /// ExcelApply の出力文字列から読んだ結果　　ACE・権限表現部の照合単位の無序集合と要素
    /// </summary>
    internal sealed class CellAce
    {
        /// <summary>
        /// IsInherited marks ACEs that Build drops and that the live-ACE reads exclude.
        /// </summary>
        public bool IsInherited;
        public bool IsDeny;
        public uint Rights;
        public uint RawRights;
        /// <summary>
        /// -1 means no apply-onto value, which is what file ACEs carry.
        /// </summary>
        public int ApplyOnto = -1;

        public bool IsNoPI;
        public bool IsFromName;

        /// <summary>
        /// Builds a sign, 8-digit hex rights, ApplyOnto and an optional "N"; e.g. allow,
        /// 0x001F01FF, ApplyOnto 0 gives "+001F01FF/0", and a deny with -1 and IsNoPI gives
        /// "-…/-1N"; RawRights, IsInherited and IsFromName are not part of it.
        /// </summary>
        public string Key => ( IsDeny ? "-" : "+" ) + Rights.ToString( "X8" ) + "/" + ApplyOnto.ToString() + ( IsNoPI ? "N" : "" );
    }
}
