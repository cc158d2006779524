/*
 * Keeps one file or folder's permission edits pending in memory until they are applied. Load reads
 * the entries through a private Editor, either from the file system or from a batch EditingRoot,
 * and turns them into AceRow objects. It also keeps snapshots of the loaded state. Every edit goes
 * through RebuildAccount, which replaces all entries of one identity in the editor. Changed then
 * rebuilds the rows and recounts the differences against those snapshots. ApplyAsync writes a
 * pending owner first and then the ACL, and reloads afterwards. Load must run before any member
 * that touches the editor or Rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FileAuthorityDesigner.Core;
using FileAuthorityDesigner.EditingInfo;
using FileAuthorityDesigner.EditingInfo.Adaptor;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.ViewModels;

namespace FileAuthorityDesigner.Wpf.Services
{
    /// <summary>
    /// 1つのパスに対する編集セッション。既存の AccessRule を読み込んで行モデルを作り、
    /// 変更を内部で保持して、Apply で SetAccessRuleToSecurity する。
    /// </summary>
    internal sealed class PermissionEditSession : IPendingChanges
    {
        /// <summary>
        /// Recreated on every Load and null until the first one, so IsInheriting, BuildRows and all
        /// edit methods depend on Load having run.
        /// </summary>
        private Editor m_editor;
        private readonly string m_strPath;
        private readonly bool m_bDirectory;
        /// <summary>
        /// The difference count computed by Changed and reset to zero by Load; HasPendingChanges
        /// and HasAclChanges read it.
        /// </summary>
        private int m_nChanges;
        /// <summary>
        /// Inheritance state captured at Load; Changed counts one extra change whenever the current
        /// state differs from it.
        /// </summary>
        private bool m_bOriginalInheriting;
        /// <summary>
        /// Non-null means batch view: the editor works against this EditingRoot and applying writes
        /// into the batch instead of to the file system.
        /// </summary>
        private readonly EditingRoot m_batchRoot;
        /// <summary>
        /// Owner chosen by SetOwner but not yet written; null means no owner change is pending,
        /// otherwise it counts as one change.
        /// </summary>
        private NTAccount m_pendingOwner;
        /// <summary>
        /// Server used to turn SID text into names, taken from SidServerOf at Load; null when the
        /// path needs no such lookup.
        /// </summary>
        private string m_strSidServer;
        private Dictionary<string, FileSystemAccessRule> m_originalRules;  // 未適用の Remove を取り消し線の行として復元する

        /// <summary>保留中の変更数</summary>
        public int ChangeCount { get { return m_nChanges; } }

        /// <summary>
        /// Single-path view with no batch root, so Apply writes directly to the file system.
        /// </summary>
        public PermissionEditSession(string strPath, bool IsDirectory) : this(strPath, IsDirectory, null)
        {
        }

        /// <summary>
        /// Entry keys from Snapshot taken at Load; Changed compares the current snapshot against
        /// this set.
        /// </summary>
        private HashSet<string> m_original = new HashSet<string>();
        /// <summary>
        /// Uppercased server of the share holding the path, set at Load only when owner display is
        /// enabled and left empty when it cannot be found; PendingOwnerDisplay uses it to prefix
        /// built-in accounts.
        /// </summary>
        private string m_strServer = "";

        /// <summary>
        /// Only stores the arguments; nothing is read from disk or batch until Load.
        /// </summary>
        public PermissionEditSession(string strPath, bool IsDirectory, EditingRoot batchRoot)
        {
            m_strPath = strPath;
            m_bDirectory = IsDirectory;
            m_batchRoot = batchRoot;
        }

        /// <summary>{一括追加・上/下}: バッチビューか</summary>
        public bool IsBatch                        { get { return m_batchRoot != null; } }

        /// <summary>{一括追加・上/下}: バッチ上のターゲットパス</summary>
        private string BatchPath
        {
            // Full path with the long-path prefix removed; this form is passed to every
            // EditingRoot call and to the batch Editor.
            get { return LongPath.RemovePrefix(LongPath.GetFullPathFix(m_strPath, m_bDirectory)); }
        }

        /// <summary>{一括追加・上/下}: バッチに差分があるか（単体ビューでは常に false）</summary>
        public bool HasBatchDiff
        {
            get
            {
                // A single-path view never has a batch difference.
                if (m_batchRoot == null)
                {
                    return false;
                }
                try
                {
                    return m_batchRoot.HasDiff(BatchPath);
                }
                catch (Exception ex)
                {
                    // A failure while reading the batch is logged and reported as "no difference"
                    // so the getter does not throw.
                    FADLog.Error("PermissionEditSession.HasBatchDiff", ex);
                    return false;
                }
            }
        }

        /// <summary>対象パス（ローカルフルパス）</summary>
        public string Path        { get { return m_strPath; } }

        /// <summary>対象がディレクトリか</summary>
        public bool IsDirectory   { get { return m_bDirectory; } }

        /// <summary>現在のACE一覧</summary>
        public List<AceRow> Rows  { get; private set; }

        /// <summary>ACL の継承が保護されていない状態か</summary>
        public bool IsInheriting  { get { return m_editor.AreAccessRulesNotProtected; } }

        /// <summary>
        /// パスの AccessRule を読み込む。AccessControl セクションを明示的に読み直すため、
        /// 常に現在の状態から始まる。
        /// </summary>
        public void Load()
        {
            // The batch editor gets the prefix-free path, while the direct editor gets the full
            // long-path form.
            m_editor = m_batchRoot != null
                ? new Editor(BatchPath, m_bDirectory, m_batchRoot)
                : new Editor(LongPath.GetFullPathFix(m_strPath, m_bDirectory), m_bDirectory);
            // Rereads the access control section so the session starts from the current state, not
            // from cached data.
            m_editor.ForceLoad_AccessControl();
            m_strSidServer = SidServerOf(m_strPath, m_bDirectory);
            // Collects every entry's identity text and resolves them against the server in one
            // call, so later BuildRows and OwnerDisplay can look the names up.
            if (m_strSidServer != null)
            {
                List<string> arrSid = new List<string>();
                for (int i = 0; i < m_editor.Count; i++)
                {
                    arrSid.Add(m_editor[i].IdentityReference.Value);
                }
                ServerSidNames.Resolve(m_strSidServer, arrSid);
            }
            // Clearing m_originalRules first keeps BuildRows from adding struck-through rows based
            // on the previous load.
            m_nChanges = 0;
            m_originalRules = null;
            BuildRows();
            // The three snapshots are taken from the freshly built rows, before any edit, so they
            // describe the loaded state.
            m_original = Snapshot();
            m_originalRights = RightsByEntry();
            m_originalRules = RulesByEntry();
            // Needed again here: the BuildRows call above marked rows against the previous load's
            // rights, which are replaced only on the line before.
            MarkOriginals();
            m_bOriginalInheriting = IsInheriting;
            // Owner fields are reset so they stay null when owner display is turned off.
            m_pendingOwner = null;
            Owner = null;
            OwnerSid = null;
            OwnerName = null;
            // Owner data is read only when the owner display setting is on; otherwise Owner,
            // OwnerSid and OwnerName remain null.
            if (FADConfig.fadConval.OwnerSettingDisplay)
            {
                Owner = ((AccessFile)m_editor).Owner;
                try
                {
                    // Any failure leaves the server empty, which turns off the server prefix in
                    // PendingOwnerDisplay.
                    m_strServer = NetShares.GetServerName(NetShares.GetSharePath(LongPath.GetFullPathFix(m_strPath, m_bDirectory)).NetFullPath).ToUpper();
                }
                catch (Exception)
                {
                    m_strServer = "";
                }
                try
                {
                    string strFull = LongPath.GetFullPathFix(m_strPath, m_bDirectory);
                    // Reads only the owner section, independent of the editor's data.
                    FileSystemSecurity ac = m_bDirectory
                        ? (FileSystemSecurity)new DirectoryInfo(strFull).GetAccessControl(AccessControlSections.Owner)
                        : (FileSystemSecurity)new FileInfo(strFull).GetAccessControl(AccessControlSections.Owner);
                    OwnerSid = ac.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    OwnerName = OwnerSid != null ? SidNameCache.Translate(OwnerSid).Value : null;
                    // If the owner still comes back as SID text, it is resolved against the server
                    // so OwnerDisplay can show a name.
                    if (m_strSidServer != null && ServerSidNames.IsSidText(OwnerName))
                    {
                        ServerSidNames.Resolve(m_strSidServer, new[] { OwnerName });
                    }
                }
                catch (Exception ex)
                {
                    // On failure Owner can still be set while OwnerSid and OwnerName stay null;
                    // SetOwner then never treats a choice as the current owner.
                    FADLog.Error("PermissionEditSession.LoadOwner", ex);
                }
            }
        }

        /// <summary>現在のオーナー（"ドメイン\\名前" 形式）。オーナー表示が設定でオフのときは null</summary>
        public string Owner { get; private set; }

        /// <summary>
        /// Compared in SetOwner to detect choosing the existing owner; null when owner display is
        /// off or the owner could not be read.
        /// </summary>
        public SecurityIdentifier OwnerSid { get; private set; }

        public string OwnerName { get; private set; }

        /// <summary>
        /// 画面に見せるオーナー表示（Windows Explorer と同じ "ドメイン\\名前" 形式）。
        /// "Unknown" のときは「不明」のメッセージを返す。
        /// </summary>
        public string OwnerDisplay
        {
            get
            {
                // Owner display is off, so there is nothing to show.
                if (Owner == null)
                {
                    return null;
                }
                // A name resolved through the server takes precedence over the Owner text.
                string strResolved = m_strSidServer != null && ServerSidNames.IsSidText(OwnerName)
                    ? ServerSidNames.NameOf(m_strSidServer, OwnerName) : null;
                if (strResolved != null)
                {
                    return OwnerText.ToWindowsStyle(strResolved);
                }
                // The literal "Unknown" owner text is replaced by a message instead of being shown
                // as an account.
                if (Owner == "Unknown")
                {
                    return Messages.Message(10617);
                }
                return OwnerText.ToWindowsStyle(Owner);
            }
        }

        /// <summary>保留中のオーナー変更を表示名で返す（無ければ null）</summary>
        public string PendingOwnerDisplay
        {
            get
            {
                if (m_pendingOwner == null) { return null; }
                string strS = m_pendingOwner.Value;
                // For a built-in account with a domain part, the domain is replaced by the share
                // server: "X\Administrators" with server "FS01" is shown as "FS01\Administrators"
                // when IsBuiltinSid is true.
                int nPosBk = strS.IndexOf('\\');
                if (m_strServer != "" && nPosBk > 0 && AccountName.IsBuiltinSid(ToSid(m_pendingOwner)))
                {
                    strS = m_strServer + strS.Substring(nPosBk);
                }
                return OwnerText.ToWindowsStyle(strS);
            }
        }

        /// <summary>保留中のオーナー（"ドメイン\\名前" 形式）。未変更なら null</summary>
        public string PendingOwner
        {
            get { return m_pendingOwner == null ? null : m_pendingOwner.Value; }
        }

        /// <summary>
        /// オーナーを変更する（保留）。戻り値が true:保留した / false:現オーナーと同一なので何もしない
        /// </summary>
        public bool SetOwner(string strName)
        {
            // A SID string comes back from ResolveAccount as a SecurityIdentifier, not an
            // NTAccount, so it is rejected here, as is any name without a domain part before a
            // backslash.
            NTAccount account = ResolveAccount(strName) as NTAccount;
            if (account == null || account.Value.IndexOf('\\') <= 0)
            {
                throw new IdentityNotMappedException(string.Format(Messages.Message(10997), strName));
            }
            // Choosing the current owner clears any pending owner instead; Changed still runs so
            // the count drops, and false is returned.
            bool bSame = OwnerSid != null && ToSid(account) == OwnerSid.Value;
            m_pendingOwner = bSame ? null : account;
            Changed();
            return !bSame;
        }

        /// <summary>
        /// Part of IPendingChanges: true while the count from Changed is above zero.
        /// </summary>
        public bool HasPendingChanges { get { return m_nChanges > 0; } }

        public string PendingDescription
        {
            // Shows the path without the long-path prefix together with the pending count.
            get { return string.Format(Messages.Message(10998), LongPath.RemovePrefix(m_strPath), m_nChanges); }
        }

        /// <summary>
        /// Raised after every recount, apply, discard, reload after an error and batch operation.
        /// </summary>
        public event EventHandler PendingChanged;

        /// <summary>
        /// Apply 直前の確認: 共有ルート直下への変更は、共有内の全ファイル・サブ
        /// フォルダに継承・伝播する影響の大きい操作なので、確認を挟む。既定はノー。false なら apply を中止する。
        /// </summary>
        private bool ConfirmShareRoot()
        {
            // No dialog is needed when ShareRootCheck reports the path as not requiring
            // confirmation.
            if (!FileAuthorityDesigner.Core.ShareRootCheck.NeedsConfirm(
                    m_bDirectory, LongPath.RemovePrefix(LongPath.GetFullPathFix(m_strPath, m_bDirectory))))
            {
                return true;
            }
            // The main window is used as owner when there is one; the default button is No, so
            // Enter cancels the apply.
            Window owner = Application.Current != null ? Application.Current.MainWindow : null;
            string strTitle = Messages.Message(1008);
            string strText = Messages.Message(1102);
            MessageBoxResult r = owner != null
                ? MessageBox.Show(owner, strText, strTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(strText, strTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            return r == MessageBoxResult.Yes;
        }

        /// <summary>
        /// 編集結果を適用する。オーナーは TakeOwnerFiles で、ACL は SetAccessRuleToSecurity で適用し、
        /// 最後に読み込み直す。
        /// </summary>
        public async Task<bool> ApplyAsync()
        {
            // Nothing pending counts as success without a licence check or confirmation.
            if (!HasPendingChanges)
            {
                return true;
            }
            // Writing needs a licence; a refused check aborts before anything is written.
            if (!Licence.CheckOrNotify(LicensedOperation.Write, Application.Current != null ? Application.Current.MainWindow : null))
            {
                return false;
            }
            if (!ConfirmShareRoot())
            {
                return false;
            }
            // Captured in a local because the Load calls below run on another thread and replace
            // m_editor.
            Editor editor = m_editor;
            // {一括追加・上/下}: バッチビューはバッチに適用する。
            if (m_batchRoot != null)
            {
                // Batch view: edits go into the batch only, the pending owner is dropped without
                // being written, and the result is always true.
                await Task.Run(() => editor.SetAccessRuleToSecurity());
                m_pendingOwner = null;
                LastApplySummary = Messages.Message(10773);
                await Task.Run(() => Load());
                RaisePendingChanged();
                return true;
            }
            // Computed before the owner is applied, because clearing m_pendingOwner below would
            // make an owner-only change look like an ACL change.
            bool bAcl = HasAclChanges();
            bool bOwner = false;
            if (m_pendingOwner != null)
            {
                string strAccount = m_pendingOwner.Value;
                int nPosBk = strAccount.IndexOf('\\');
                string strDomain = strAccount.Substring(0, nPosBk);
                string strName = strAccount.Substring(nPosBk + 1);
                string strTarget = LongPath.RemovePrefix(m_strPath);
                try
                {
                    // Runs off the UI thread; an exception is logged and treated the same as a
                    // false result.
                    bOwner = await Task.Run(() => TakeOwnerObject.TakeOwnerFiles(strTarget, strDomain, strName, false));
                }
                catch (Exception ex)
                {
                    FADLog.Error("PermissionEditSession.ApplyOwner", ex);
                    bOwner = false;
                }
                string strMsgOwner = Messages.Message(1201) + strTarget + "\r\n" + Messages.Message(1202) + strDomain + "\\" + strName;
                // The event ID differs for success and failure, with the same message in both
                // cases.
                FADEventLog.WriteEventLog(bOwner ? 140 : 141, strMsgOwner, strTarget);
                if (!bOwner)
                {
                    // An owner failure stops the apply before the ACL is written; without a
                    // reload, all pending edits, including the owner, remain.
                    MessageBox.Show(string.Format(Messages.Message(10999), strAccount), Messages.Message(10788), MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                m_pendingOwner = null;
            }
            // ACL 変更が無いオーナーだけの適用では編集エンジンを実行しない。
            bool bDone = true;
            // Cleared so a run without ACL work leaves no summary from an earlier apply.
            LastApplySummary = null;
            if (bAcl)
            {
                // Wraps the write with progress and cancellation so that ApplyRunner can show
                // progress and stop it.
                Func<IProgress<FadProgress>, CancellationToken, FadRunResult> work = (progress, token) =>
                    editor.SetAccessRuleToSecurity(progress, token);
                TreeRunOutcome outcome;
                try
                {
                    if (ApplyRunner != null)
                    {
                        outcome = await ApplyRunner(LongPath.RemovePrefix(m_strPath), work);
                    }
                    else
                    {
                        // Without a runner the write has no progress reporting, cannot be
                        // cancelled, and leaves the summary null.
                        outcome = new TreeRunOutcome { Result = await Task.Run(() => work(null, CancellationToken.None)) };
                    }
                }
                catch (Exception ex)
                {
                    // An exception shows an error and reloads, which discards the pending edits,
                    // and then returns false.
                    FADLog.Error("PermissionEditSession.Apply", ex);
                    MessageBox.Show(ErrorText.Of(ex, true), Messages.Message(10788), MessageBoxButton.OK, MessageBoxImage.Error);
                    await Task.Run(() => Load());
                    RaisePendingChanged();
                    return false;
                }
                FadRunResult r = outcome.Result;
                LastApplySummary = outcome.Summary;
                // 1 件も書き込めずに失敗したとき
                if (r.Written == 0 && r.Failures.Count > 0 && !r.IsCancelled)
                {
                    // Only the first failure's Value is included in the message.
                    MessageBox.Show(Messages.Message(1150) + Environment.NewLine + Environment.NewLine
                                    + string.Format(Messages.Message(10954), r.Failures[0].Value),
                        Messages.Message(10788), MessageBoxButton.OK, MessageBoxImage.Error);
                    await Task.Run(() => Load());
                    RaisePendingChanged();
                    return false;
                }
                // Partial success, cancellation or an undone run still falls through to reload but
                // returns false.
                bDone = !r.IsCancelled && r.Failures.Count == 0 && !outcome.Undone;
            }
            // Reloading always follows so the rows match what is now on disk and the change count
            // returns to zero.
            await Task.Run(() => Load());
            RaisePendingChanged();
            return bDone;
        }

        /// <summary>
        /// 再帰アクセス許可適用の進捗と中断の配線（進捗ダイアログと処理キャンセル）。
        /// null のときは進捗なし・中断不可。
        /// </summary>
        public Func<string, Func<IProgress<FadProgress>, CancellationToken, FadRunResult>, Task<TreeRunOutcome>> ApplyRunner { get; set; }

        /// <summary>最後の適用の進捗要約</summary>
        public string LastApplySummary { get; private set; }

        /// <summary>保留中の変更を破棄して読み込み直す</summary>
        public void Discard()
        {
            // Reloading rebuilds everything from the source, so all row edits, inheritance changes
            // and the pending owner are dropped.
            Load();
            RaisePendingChanged();
        }

        // -------------------- 行の編集 --------------------

        /// <summary>
        /// 行の編集結果を、その行のアカウントの ACE に書き戻す。
        /// </summary>
        public void UpdateRow(AceRow row)
        {
            // Inherited rows cannot be edited and are never written back.
            if (row.IsInheritedRow)
            {
                return;
            }
            try
            {
                // The row's current state is already in Rows, so rebuilding the whole account from
                // Rows picks up the edit; this method is the callback given to each row in
                // BuildRows.
                RebuildAccount(row.Identity, null, null);
            }
            catch (Exception ex)
            {
                FADLog.Error("PermissionEditSession.UpdateRow", ex);
                // The rows are rebuilt from the unchanged editor, which drops the rejected edit
                // from the view.
                BuildRows();
                RaisePendingChanged();
                // Queued on the dispatcher so the message box appears after the current update
                // call has returned.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    MessageBox.Show(ErrorText.Of(ex, false), Messages.Message(10788), MessageBoxButton.OK, MessageBoxImage.Error)));
            }
        }

        /// <summary>アカウントを追加する（読み取りと実行、保留）</summary>
        public void AddAccount(string strName)
        {
            IdentityReference identity = ResolveAccount(strName);
            // A new account gets ReadAndExecute; on a folder it also applies to subfolders and
            // files, on a file it has no inheritance flags.
            FileSystemAccessRule rule = m_bDirectory
                ? new FileSystemAccessRule(identity, FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow)
                : new FileSystemAccessRule(identity, FileSystemRights.ReadAndExecute, AccessControlType.Allow);
            // Existing explicit rows of the same account are kept and the new rule is added beside
            // them.
            RebuildAccount(identity, rule, null);
        }

        /// <summary>行を削除する（保留）</summary>
        public void RemoveRow(AceRow row)
        {
            // Null, inherited and already removed rows are ignored.
            if (row == null || row.IsInheritedRow || row.IsRemovedRow)
            {
                return;
            }
            // The row is passed as the one to exclude, matched by reference, so other rows of the
            // same account stay.
            RebuildAccount(row.Identity, null, row);
        }

        /// <summary>取り消し線の行を元に戻す</summary>
        public void RestoreRow(AceRow row)
        {
            if (row == null || !row.IsRemovedRow)
            {
                return;
            }
            // The struck-through row's stored rule is added back next to the account's remaining
            // rows.
            RebuildAccount(row.Identity, row.Rule, null);
        }

        /// <summary>継承設定を変更する（保留）</summary>
        public void SetInheriting(bool IsInherit, bool IsCopy)
        {
            // {一括追加・上/下}: バッチビューは EditingRoot 側で継承設定を変更する。
            if (m_batchRoot != null)
            {
                // In batch view, inheritance goes through the EditingRoot instead of the editor's
                // in-memory state.
                SetBatchInheriting(IsInherit, IsCopy);
                return;
            }
            // Protection is the inverse of inheriting; IsCopy is passed as the second argument.
            m_editor.SetAccessRuleProtectionInMemory(!IsInherit, IsCopy);
            Changed();
        }

        /// <summary>{一括追加・上/下}: 継承設定を EditingRoot 経由でバッチに委譲する</summary>
        private void SetBatchInheriting(bool IsInherit, bool IsCopy)
        {
            if (HasPendingChanges)
            {
                // Pending row edits are written into the batch first, because the Load below
                // recreates the editor and would otherwise lose them.
                m_editor.SetAccessRuleToSecurity();
            }
            string strPath = BatchPath;
            if (IsInherit)
            {
                m_batchRoot.SetInheritance(strPath);
                // The log detail records the direction of the change, from not inheriting to
                // inheriting.
                WriteBatchEditLog(270, Messages.Message(1206) + "False -> True");
            }
            else
            {
                // IsCopy decides whether the inherited entries are copied or removed when
                // inheritance is cut.
                RemoveInheritanceOption option = IsCopy ? RemoveInheritanceOption.CopyAce : RemoveInheritanceOption.RemoveAce;
                m_batchRoot.RemoveInheritance(strPath, option);
                WriteBatchEditLog(270, Messages.Message(1206) + "True -> False (" + option.ToString() + ")");
            }
            Load();
            RaisePendingChanged();
        }

        /// <summary>
        /// {一括追加・上/下}: 配下のアクセス許可の置き換えをバッチで実行する（ディレクトリのみ）。
        /// </summary>
        public void RecordBatchReplace()
        {
            // Replace is offered only in batch view and only for folders.
            if (m_batchRoot == null || !m_bDirectory)
            {
                return;
            }
            if (HasPendingChanges)
            {
                // Pending row edits are pushed into the batch first, as in SetBatchInheriting.
                m_editor.SetAccessRuleToSecurity();
            }
            m_batchRoot.ExecuteReplace(BatchPath);
            // Event 280 is logged with an empty detail, so only the path line is written.
            WriteBatchEditLog(280, "");
            Load();
            RaisePendingChanged();
        }

        /// <summary>
        /// {一括追加・上/下}: バッチからこのパスの編集データを消去する。
        /// </summary>
        public void ClearBatchFolder()
        {
            if (m_batchRoot == null)
            {
                return;
            }
            // Removes this path's edits from the batch; the Load below then shows the batch state
            // without them.
            m_batchRoot.ClearEditingData(BatchPath);
            Load();
            RaisePendingChanged();
        }

        /// <summary>
        /// {一括追加・上/下}: バッチ操作をイベントログに書く。
        /// </summary>
        private void WriteBatchEditLog(int nEvent, string strDetail)
        {
            try
            {
                string strPath = BatchPath;
                // The detail is appended on a new line only when it is non-empty.
                FADEventLog.WriteEventLog(nEvent, Messages.Message(1203) + strPath + (strDetail.Length > 0 ? "\r\n" + strDetail : ""), strPath);
            }
            catch (Exception ex)
            {
                FADLog.Error("WriteBatchEditLog", ex);
            }
        }

        /// <summary>明示的な（削除されていない）行数</summary>
        public int ExplicitCount
        {
            get
            {
                // Counts rows that are neither inherited nor struck through, which are the entries
                // that would be written.
                int nCount = 0;
                foreach (AceRow row in Rows)
                {
                    if (!row.IsInheritedRow && !row.IsRemovedRow)
                    {
                        nCount++;
                    }
                }
                return nCount;
            }
        }

        /// <summary>
        /// 指定アカウントの明示的な行を集め、remove を除いて add を加え、そのアカウントの ACE を置き換える。
        /// </summary>
        private void RebuildAccount(IdentityReference identity, FileSystemAccessRule add, AceRow remove)
        {
            // For an account with explicit rows A and B, RemoveRow(B) gives rules [A], and
            // ReplaceAccount clears every Allow and Deny entry of that account and then adds A
            // back.
            List<FileSystemAccessRule> rules = new List<FileSystemAccessRule>();
            foreach (AceRow row in Rows)
            {
                // Rows whose rights were all cleared are left out, so emptying a row deletes its
                // entry.
                if (!row.IsInheritedRow && !row.IsRemovedRow && !ReferenceEquals(row, remove)
                    && SameIdentity(row.Identity, identity) && !row.HasNoRights)
                {
                    rules.Add(row.ToRule(m_bDirectory));
                }
            }
            if (add != null)
            {
                rules.Add(add);
            }
            // The identity is compared by SID in SameIdentity, so rows written as names and rows
            // written as SIDs of the same account are both gathered.
            m_editor.ReplaceAccount(identity, rules);
            Changed();
        }

        /// <summary>編集結果から差分数を作って行を再生成し、保留中の変更を通知する</summary>
        private void Changed()
        {
            // Rows are rebuilt from the editor first, so the snapshot below reflects the edit that
            // was just made.
            BuildRows();
            HashSet<string> now = Snapshot();
            // Each account gets two counters: keys added since Load and keys gone since Load.
            Dictionary<string, int[]> perAccount = new Dictionary<string, int[]>();
            foreach (string key in now)
            {
                if (!m_original.Contains(key))
                {
                    CountDiff(perAccount, key, 0);
                }
            }
            foreach (string key in m_original)
            {
                if (!now.Contains(key))
                {
                    CountDiff(perAccount, key, 1);
                }
            }
            int nTotal = 0;
            foreach (int[] counts in perAccount.Values)
            {
                // Taking the larger of the two means that a rights edit counts once rather than
                // twice: Read becoming Modify removes one key and adds one, [1,1], so it counts 1.
                nTotal += Math.Max(counts[0], counts[1]);
            }
            // A changed inheritance state and a pending owner add one each.
            if (IsInheriting != m_bOriginalInheriting)
            {
                nTotal++;
            }
            if (m_pendingOwner != null)
            {
                nTotal++;
            }
            m_nChanges = nTotal;
            RaisePendingChanged();
        }

        /// <summary>オーナー変更以外の変更を含むか</summary>
        private bool HasAclChanges()
        {
            // Any change other than the single count from the pending owner means the ACL has to
            // be written.
            return m_nChanges - (m_pendingOwner != null ? 1 : 0) > 0;
        }

        private static void CountDiff(Dictionary<string, int[]> perAccount, string key, int nKind)
        {
            // The account part is the SID before the first "|"; Snapshot keys always contain one.
            string strAccount = key.Substring(0, Math.Max(0, key.IndexOf('|')));
            int[] counts;
            if (!perAccount.TryGetValue(strAccount, out counts))
            {
                counts = new int[2];
                perAccount.Add(strAccount, counts);
            }
            counts[nKind]++;
        }

        private HashSet<string> Snapshot()
        {
            HashSet<string> set = new HashSet<string>();
            foreach (AceRow row in Rows)
            {
                if (!row.IsInheritedRow && !row.IsRemovedRow)
                {
                    FileSystemAccessRule rule = row.Rule;
                    // Synchronize ビットは比較から除く
                    int nRightsBits = (int)FileAuthorityDesigner.EditingInfo.FileSystemRightsSpec.ToSettableRights(rule.FileSystemRights) & ~(int)FileSystemRights.Synchronize;
                    // The key is SID, type, rights, inheritance and propagation, so any change to
                    // one of them appears as a removed key plus an added key.
                    set.Add(ToSid(rule.IdentityReference) + "|" + rule.AccessControlType.ToString() + "|"
                        + nRightsBits.ToString() + "|" + rule.InheritanceFlags.ToString() + "|" + rule.PropagationFlags.ToString());
                }
            }
            return set;
        }

        private void RaisePendingChanged()
        {
            // Copied to a local before the null check and the call.
            EventHandler h = PendingChanged;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 表示言語の切り替えなどで行表示の再計算が必要なとき用。
        /// </summary>
        public void RebuildRowTexts()
        {
            // Rows are recreated from the editor without touching the counts or snapshots.
            BuildRows();
        }

        private void BuildRows()
        {
            List<AceRow> rows = new List<AceRow>();
            for (int i = 0; i < m_editor.Count; i++)
            {
                // Batch view asks the editor whether entry i is inherited from the merged
                // security; the single view uses the rule's own flag.
                rows.Add(AceRow.FromRule(m_editor[i], m_bDirectory, UpdateRow, m_batchRoot != null ? m_editor.IsInheritedAt(i) : m_editor[i].IsInherited));
            }
            // 未適用の Remove を取り消し線の行として戻す。
            if (m_originalRules != null && m_batchRoot == null)
            {
                // These keys leave out rights, so a rights edit keeps its key and does not also
                // show a struck-through row.
                HashSet<string> keys = new HashSet<string>();
                foreach (AceRow r in rows)
                {
                    if (!r.IsInheritedRow)
                    {
                        keys.Add(EntryKey(r.Rule));
                    }
                }
                foreach (KeyValuePair<string, FileSystemAccessRule> pair in m_originalRules)
                {
                    if (!keys.Contains(pair.Key))
                    {
                        // A loaded entry whose key no longer matches any explicit row comes back
                        // as a struck-through row built from the loaded rule.
                        rows.Add(AceRow.Removed(pair.Value, m_bDirectory));
                    }
                }
            }
            if (m_strSidServer != null)
            {
                foreach (AceRow r in rows)
                {
                    // Accounts still shown as SID text get the name resolved through the server.
                    if (ServerSidNames.IsSidText(r.Account))
                    {
                        r.UseServerName(ServerSidNames.NameOf(m_strSidServer, r.Account));
                    }
                }
            }
            Rows = rows;
            // The rows are new objects after every rebuild, so the loaded rights have to be marked
            // again.
            MarkOriginals();
        }

        /// <summary>
        /// SID をサーバー名で解決する対象のサーバー（対象外なら null）。
        /// </summary>
        private static string SidServerOf(string strPath, bool IsDirectory)
        {
            // Delegates to ServerSidNames, which returns null when no server lookup applies to the
            // path.
            return ServerSidNames.SidServerOf(strPath, IsDirectory);
        }

        /// <summary>保留中の Remove を復元用に退避するため、現在の明示的な ACE をキー（SID|種別|継承|伝播）で索引化する</summary>
        private Dictionary<string, FileSystemAccessRule> RulesByEntry()
        {
            Dictionary<string, FileSystemAccessRule> map = new Dictionary<string, FileSystemAccessRule>();
            foreach (AceRow row in Rows)
            {
                // When several rows share a key, the first one is kept as the rule to restore.
                if (!row.IsInheritedRow && !row.IsRemovedRow && !map.ContainsKey(EntryKey(row.Rule)))
                {
                    map[EntryKey(row.Rule)] = row.Rule;
                }
            }
            return map;
        }

        /// <summary>ACE のキー（SID|種別|継承|伝播）</summary>
        private static string EntryKey(FileSystemAccessRule rule)
        {
            // Rights are not part of this key, so a row keeps its key when only its rights change;
            // flags are written as numbers.
            return ToSid(rule.IdentityReference) + "|" + rule.AccessControlType.ToString() + "|" + ((int)rule.InheritanceFlags).ToString() + "|"
                + ((int)rule.PropagationFlags).ToString();
        }

        /// <summary>読み込み時のキーごとの権限ビット</summary>
        private Dictionary<string, FileSystemRights> m_originalRights;

        /// <summary>キー（SID|種別|継承|伝播）ごとの権限ビットの結合</summary>
        private Dictionary<string, FileSystemRights> RightsByEntry()
        {
            Dictionary<string, FileSystemRights> map = new Dictionary<string, FileSystemRights>();
            foreach (AceRow row in Rows)
            {
                if (row.IsInheritedRow || row.IsRemovedRow)
                {
                    continue;
                }
                string key = EntryKey(row.Rule);
                FileSystemRights rights = FileAuthorityDesigner.EditingInfo.FileSystemRightsSpec.ToSettableRights(row.Rule.FileSystemRights);
                FileSystemRights existing;
                // Rights of rows that share a key are OR-combined: Read on one row and Write on
                // another give Read|Write.
                map[key] = map.TryGetValue(key, out existing) ? (existing | rights) : rights;
            }
            return map;
        }

        /// <summary>明示的な各行に、読み込み時の同じキーの権限ビット（無ければ null）を設定する</summary>
        private void MarkOriginals()
        {
            // On the first Load this is called before m_originalRights exists, so there is nothing
            // to mark yet.
            if (m_originalRights == null || Rows == null)
            {
                return;
            }
            foreach (AceRow row in Rows)
            {
                if (!row.IsInheritedRow && !row.IsRemovedRow)
                {
                    FileSystemRights orig;
                    // Rows whose key was not present at Load get null, meaning there are no loaded
                    // rights to compare against.
                    row.SetOriginal(m_originalRights.TryGetValue(EntryKey(row.Rule), out orig) ? (FileSystemRights?)orig : null);
                }
            }
        }

        private static bool SameIdentity(IdentityReference a, IdentityReference b)
        {
            // Two identities are the same when they resolve to the same SID string, using the
            // fallback in ToSid.
            return ToSid(a) == ToSid(b);
        }

        private static string ToSid(IdentityReference identity)
        {
            // A SID is used as it is, without any lookup.
            SecurityIdentifier sid = identity as SecurityIdentifier;
            if (sid != null)
            {
                return sid.Value;
            }
            try
            {
                return AccessRule.ToTranslatableIdentity(identity).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception)
            {
                // A name that cannot be translated falls back to its uppercased text, so such
                // names still match each other regardless of case.
                return identity.Value.ToUpperInvariant();
            }
        }

        private static IdentityReference ResolveAccount(string strName)
        {
            // Null becomes empty, and surrounding spaces are removed before the name is parsed.
            string strTrim = (strName ?? "").Trim();
            if (strTrim.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            {
                // Text starting with "S-1-" is taken as a SID directly and never looked up.
                return new SecurityIdentifier(strTrim);
            }
            NTAccount account = new NTAccount(strTrim);
            // A name is translated to a SID and back through SidNameCache, so the result is the
            // account form of the name.
            return SidNameCache.Translate((SecurityIdentifier)AccessRule.ToTranslatableIdentity(account).Translate(typeof(SecurityIdentifier)));
        }

        /// <summary>
        /// Exposes the AccessRule operations this session needs to replace one account's entries
        /// and to test whether an entry is inherited.
        /// </summary>
        private sealed class Editor : AccessRule
        {
            public Editor(string strFullPath, bool IsDirectory)
                : base(strFullPath, IsDirectory)
            {
            }

            /// <summary>
            /// Batch constructor: the base path constructor is not used; InitEx attaches the editor
            /// to the EditingRoot.
            /// </summary>
            public Editor(string strFullPath, bool IsDirectory, EditingRoot root)
            {
                // {一括追加・上/下}: バッチビュー用に初期化する。
                InitEx(strFullPath, IsDirectory, root);
            }

            /// <summary>i 番目の ACE が継承されたものか</summary>
            public bool IsInheritedAt(int i)
            {
                // Decides inheritance against MergedSecurity instead of the entry's own flag.
                return this[i].IsInheritedEx(MergedSecurity);
            }

            /// <summary>
            /// 指定アカウントの ACE（許可・拒否）をすべて消去し、与えられた規則に置き換える。
            /// </summary>
            public void ReplaceAccount(IdentityReference identity, IEnumerable<FileSystemAccessRule> rules)
            {
                // An Allow probe and a Deny probe are both passed so that entries of either type
                // for the identity are cleared; the Read right in them only carries the identity
                // and type.
                RemoveUserAllFileSystemRights(new FileSystemAccessRule(identity, FileSystemRights.Read, AccessControlType.Allow));
                RemoveUserAllFileSystemRights(new FileSystemAccessRule(identity, FileSystemRights.Read, AccessControlType.Deny));
                foreach (FileSystemAccessRule rule in rules)
                {
                    AddFileSystemRights(rule);
                }
            }
        }
    }
}
