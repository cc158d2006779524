/*
 * Applies an edited tree of permission entries to the file system and reports problems through a
 * caller-supplied text callback. Every public Execute overload ends in ExecuteCore, which walks
 * the editing tree depth first. For a directory marked for replacement, it first resets everything
 * beneath the path, through the replaceTree delegate if one is given and through ExecuteReplace
 * otherwise. It then applies the node's own rules with ExecuteChangeRule and recurses into
 * Children. Because the reset comes before the child visits, child edits land on the reset state
 * instead of being wiped by it. An optional delegate is polled for cancellation between steps.
 */
using FileAuthorityDesigner.Lib;
using System;
using System.Linq;
using System.Security.AccessControl;
namespace FileAuthorityDesigner.EditingInfo
{
    public static class BatchExecutor
    {
        /// <summary>
        /// Shortest form: no cancellation and no replaceTree delegate, so a replacement falls back
        /// to the built-in ExecuteReplace walk.
        /// </summary>
        public static void Execute(IFileSystem fileSystem, EditingFileInfo @file, Action<string> logout)
        {
            Execute(fileSystem, @file, logout, null);
        }

        //--------------------------------
        //権限の実行
        //--------------------------------
        public static void Execute(
            IFileSystem fileSystem,
            EditingFileInfo @file,
            Action<string> logout,
            Func<bool> isCancel
        )
        {
            // Passes a null replaceTree, so a directory marked for replacement is reset by
            // ExecuteReplace.
            ExecuteCore(fileSystem, @file, logout, isCancel, null);
        }

        public static void Execute(
            IFileSystem fileSystem,
            EditingFileInfo @file,
            Action<string> logout,
            Func<bool> isCancel,
            Action<string, Action<string>> replaceTree
        )
        {
            // With replaceTree set, the delegate receives the directory's full path and the log
            // callback and takes over the whole reset beneath that path; ExecuteCore catches and
            // logs its exceptions.
            ExecuteCore(fileSystem, @file, logout, isCancel, replaceTree);
        }

        /// <summary>
        /// A null delegate means the run can never be cancelled.
        /// </summary>
        private static bool IsCancelled(Func<bool> isCancel)
        {
            return isCancel != null && isCancel();
        }

        /// <summary>
        /// Processes one editing node and then, for a directory, each child in list order by
        /// recursion. A cancellation stops work only at the next check; the calls still queued by
        /// the Children loop each return at their own first check, so nothing further is written.
        /// </summary>
        private static void ExecuteCore(
            IFileSystem fileSystem,
            EditingFileInfo @file,
            Action<string> logout,
            Func<bool> isCancel,
            Action<string, Action<string>> replaceTree
        )
        {
            if (IsCancelled(isCancel))
            {
                return;
            }

            string path = @file.GetFullPath();

            var editingDirectoryInfo = @file as EditingDirectoryInfo;
            if (editingDirectoryInfo != null)
            {
                // When supplied, the delegate replaces the built-in walk entirely; an exception
                // from it is logged and this node still gets its own rules below.
                if (editingDirectoryInfo.IsExecuteReplace && replaceTree != null)
                {
                    try
                    {
                        replaceTree(path, logout);
                    }
                    catch (Exception ex)
                    {
                        logout(ex.Message);
                    }
                }
                else if (editingDirectoryInfo.IsExecuteReplace)
                {
                    // 配下の権限を継承のみに置換する
                    try
                    {
                        // Only the direct entries under the path are listed here, because
                        // ExecuteReplace recurses into subdirectories itself. An exception from
                        // the listing, or one escaping ExecuteReplace, ends the reset for the
                        // remaining entries but is only logged, so this node's rules are still
                        // applied.
                        foreach (string item in fileSystem.GetFilesAndDirectories(path))
                        {
                            if (IsCancelled(isCancel))
                            {
                                return;
                            }
                            ExecuteReplace(fileSystem, item, logout, isCancel);
                        }
                    }
                    catch (Exception ex)
                    {
                        logout(ex.Message);
                    }
                }
            }

            // Checked again so that a cancellation raised during the reset stops the run before
            // this node's rules are written.
            if (IsCancelled(isCancel))
            {
                return;
            }

            // The node's own rules are written after the reset of its subtree, so the reset cannot
            // undo them.
            ExecuteChangeRule(fileSystem, @file, logout);

            if (editingDirectoryInfo != null)
            {
                // Children come from the editing tree, not from the disk, so only nodes the editor
                // holds get rule changes.
                editingDirectoryInfo.Children.ForEach(e =>
                    ExecuteCore(fileSystem, e, logout, isCancel, replaceTree));
            }
        }

        //--------------------------------
        //権限変更
        //--------------------------------
        private static void ExecuteChangeRule(IFileSystem fileSystem, EditingFileInfo editingFileInfo, Action<string> logout)
        {
            //---------
            //変更情報
            //---------
            IFileSystemSecurity? fileSystemSecurity = null;
            // Writes one node's inheritance and rule edits. The outer try only sees failures
            // outside the inner one, such as in GetFullPath, the long-path helpers or the event
            // log write in finally, and those reach the log callback only.
            try
            {
                string path;
                string logbuf = string.Empty;

                path = editingFileInfo.GetFullPath();
                // pathFAD, with the long-path prefix, is used for file system access; pathLog,
                // without it, is used in messages.
                var pathFAD = LongPath.AddPrefix(path);
                var pathLog = LongPath.RemovePrefix(path);

                // Stays FADMode when the node has no Mode. It is declared outside the inner try so
                // the error entry can still report it.
                EditingFileInfo.ModeType mode = EditingFileInfo.ModeType.FADMode;
                try
                {
                    // A node with no inheritance setting and no rules is skipped: fileSystemInfo
                    // stays null, logbuf stays empty, and nothing is written or logged.
                    IFileSystemInfo fileSystemInfo = editingFileInfo.Inherited != null || 0 < editingFileInfo.AccessRules.Count ? fileSystem.GetCurrentFileSystemInfo(pathFAD) : null;

                    if (fileSystemInfo != null)
                    {
                        fileSystemSecurity = fileSystemInfo.GetAccessControl();

                        if (editingFileInfo.Mode != null)
                        {
                            mode = (EditingFileInfo.ModeType)editingFileInfo.Mode;
                        }

                        // Inheritance changes only outside the two Add modes, and only when the
                        // requested setting differs from what the current security reports.
                        if ( //
                            mode != EditingFileInfo.ModeType.FADToolBatchMode_Add_CheckInheritedAuthority //
                            && mode != EditingFileInfo.ModeType.FADToolBatchMode_Add_NoCheckInheritedAuthority //
                            && editingFileInfo.Inherited != null && editingFileInfo.Inherited != fileSystemSecurity.GetInheritance()//
                        )
                        {

                            var inherited = (bool)editingFileInfo.Inherited;
                            // Protection is set to the inverse of the requested inheritance, so
                            // Inherited true unprotects the entry and false protects it.
                            fileSystemSecurity.SetAccessRuleProtection(
                                !inherited,
                                //default is false
                                false
                            );

                            if (inherited)
                            {
                                // The mode matters here only when inheritance is being switched
                                // on; FADMode and Overwrite_NoCheck keep the change in memory
                                // until the single write at the end.
                                switch (mode)
                                {
                                    case EditingFileInfo.ModeType.FADMode:
                                        break;

                                    case EditingFileInfo.ModeType.FADToolBatchMode_Overwrite_NoCheckInheritedAuthority:
                                        break;

                                    case EditingFileInfo.ModeType.FADToolBatchMode_Overwrite_CheckInheritedAuthority:

                                        //----------
                                        //コピー
                                        //----------
                                        fileSystemInfo.SetAccessControl(fileSystemSecurity);
                                        // Overwrite_Check writes the inheritance change at once
                                        // and re-reads the security, so the inherited-rule
                                        // comparison further down works on what the file system
                                        // now reports rather than on the unwritten edit.
                                        fileSystemSecurity = fileSystemInfo.GetAccessControl();

                                        //----------
                                        //ログ
                                        //----------
                                        {
                                            // This success entry goes to the event log only, not
                                            // to the log callback.
                                            var log = "OK\r\n" + //
                                            pathLog + "\r\n" + //
                                            "Excel Cell : " + editingFileInfo.CellPosition + "\r\n" + //
                                            "Mode : " + mode + "\r\n" + //
                                            "SetInheritance" + "\r\n" + //
                                            (bool)editingFileInfo.Inherited;
                                            FADEventLog.WriteEventLog(FADEventLog.EventID.Information, log);
                                        }

                                        break;

                                    default:
                                        // The Add modes never reach this point because they skip
                                        // the whole block. Any other mode throws, and the inner
                                        // catch turns that into an NG event entry and a callback
                                        // message without writing the security.
                                        throw new Exception("Error SetAccessRuleProtection : Mode=" + mode);
                                } //switch

                            }
                        }

                        var accessRules = editingFileInfo.AccessRules;
                        switch (mode)
                        {
                            case EditingFileInfo.ModeType.FADMode:
                                //--------------
                                //独自モードは画面上のルールと対象グループが一致するものを削除
                                //--------------
                                {
                                    // SIDs for the edited identities are resolved once per node
                                    // and kept index-aligned with accessRules, so the inner loop
                                    // can pair accessRules[i] with fileSystemSecurityGroup[i]; an
                                    // identity that cannot be resolved yields null and falls back
                                    // to name comparison.
                                    var fileSystemSecurityGroup = accessRules //
                                        .Select(e => SidOf(fileSystem, e.Identity))
                                        .ToList();
                                    foreach (IFileSystemAccessRule fileSystemAccessRule in fileSystemSecurity.GetAccessRules())
                                    {
                                        // Inherited entries are never removed here. Only explicit
                                        // ones whose account matches an edited rule are removed,
                                        // whatever rights either side holds.
                                        if (!fileSystemAccessRule.IsInherited)
                                        {
                                            var currentSid = SidOf(fileSystemAccessRule);
                                            for (var i = 0; i < accessRules.Count; i++)
                                            {
                                                // An edited identity given as a name and a current
                                                // entry stored as a SID still match when both
                                                // resolve to the same SID, while pairs with an
                                                // unresolved side compare by their ToString text.
                                                if (IsSameAccount(accessRules[i].Identity, fileSystemSecurityGroup[i], fileSystemAccessRule.Identity, currentSid))
                                                {
                                                    fileSystemSecurity.RemoveAccessRuleAll(fileSystemAccessRule);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;

                            case EditingFileInfo.ModeType.FADToolBatchMode_Overwrite_NoCheckInheritedAuthority:
                            case EditingFileInfo.ModeType.FADToolBatchMode_Overwrite_CheckInheritedAuthority:
                                //--------------
                                //上書モードは画面上のルールに関係なく削除
                                //--------------
                                foreach (IFileSystemAccessRule fileSystemAccessRule in fileSystemSecurity.GetAccessRules())
                                {
                                    // The Overwrite modes clear every explicit entry before
                                    // adding; the two Add modes match no case in this switch and
                                    // keep the existing entries.
                                    if (!fileSystemAccessRule.IsInherited)
                                    {
                                        fileSystemSecurity.RemoveAccessRuleAll(fileSystemAccessRule);
                                    }
                                }
                                break;

                        }

                        //--------------
                        //チェックビットを変更する
                        //--------------
                        foreach (var accessRule in accessRules)
                        {
                            // Only rules marked Add are written back. In FADMode, any listed rule,
                            // whatever its type, has still removed the matching account's explicit
                            // entries above.
                            if (accessRule.EditingType == EditingAccessRule.EditingTypeEnum.Add)
                            {
                                var bAdd = true;

                                // 継承済みACEと同じ規則(同じ適用先)は追加しない
                                if (mode == EditingFileInfo.ModeType.FADToolBatchMode_Overwrite_CheckInheritedAuthority
                                    || mode == EditingFileInfo.ModeType.FADToolBatchMode_Add_CheckInheritedAuthority)
                                {
                                    foreach (IFileSystemAccessRule rule in fileSystemSecurity.GetAccessRules())
                                    {
                                        if (rule.IsInherited
                                            && rule.Identity.ToString().Equals(accessRule.Identity)
                                            && rule.FileSystemRights == accessRule.FileSystemRights
                                            && rule.AccessControlType == accessRule.AccessControlType)
                                        {
                                            ItemApplyOnto applyOnto_now = ItemApplyOntoSpec.GetItemApplyOnto_FromFlags(
                                                editingFileInfo.IsDirectory, rule.InheritanceFlags, rule.PropagationFlags);
                                            ItemApplyOnto applyOnto_new = ItemApplyOntoSpec.GetItemApplyOnto_FromFlags(
                                                editingFileInfo.IsDirectory, accessRule.InheritanceFlags, accessRule.PropagationFlags);
                                            if (applyOnto_now.m_nApplyOntoIndex == applyOnto_new.m_nApplyOntoIndex)
                                            {
                                                bAdd = false;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (bAdd)
                                {
                                    // The wrapper builds the rule from the edited values. It is
                                    // added to the in-memory security and reaches disk only with
                                    // the SetAccessControl call below.
                                    fileSystemSecurity.AddAccessRule(
                                        fileSystem.CreateFileSystemAccessRule(accessRule.Identity, accessRule.FileSystemRights, accessRule.InheritanceFlags, accessRule.PropagationFlags, accessRule.AccessControlType));
                                }
                            }
                        }

                        //----------
                        //コピー
                        //----------
                        string strID = string.Empty;

                        // The OK/NG label reflects errors counted before the write, while the
                        // callback message below checks the count again after SetAccessControl.
                        if (fileSystemSecurity._nErrorCount == 0)
                        {
                            strID = "OK\r\n";
                        }
                        else
                        {
                            strID = "NG\r\n";
                        }

                        // One write carries all removals and additions for this node; together
                        // with the Overwrite_Check inheritance write above, that mode makes two
                        // writes.
                        fileSystemInfo.SetAccessControl(fileSystemSecurity);
                        if (fileSystemSecurity._nErrorCount != 0)
                        {
                            logout(pathLog + " : " + fileSystemSecurity.LogInfo.ToString().Trim());
                        }

                        //----------
                        //ログ
                        //----------
                        logbuf = strID + //
                          pathLog + "\r\n" + //
                          "Excel Cell : " + editingFileInfo.CellPosition + "\r\n" + //
                          "Mode : " + mode + "\r\n" + //
                          "LogInfo" + "\r\n" + //
                          fileSystemSecurity.LogInfo.ToString() + "\r\n";
                    }
                    else
                    {
                        logbuf = string.Empty;
                    }
                }
                catch (Exception bufException)
                {
                    // On any failure inside, the entry is labelled NG with the exception text;
                    // LogInfo is appended only if the security had been read before the failure.
                    logbuf = "NG\r\n" + //
                      pathLog + "\r\n" + //
                      "Error : " + bufException.Message + "\r\n" + //
                      "Excel Cell : " + editingFileInfo.CellPosition + "\r\n" + //
                      "Mode : " + mode + "\r\n" + //
                      "LogInfo" + "\r\n\r\n";

                    if (fileSystemSecurity != null)
                        logbuf = logbuf + fileSystemSecurity.LogInfo.ToString() + "\r\n";
                    else
                        logbuf += "\r\n";

                    logout(bufException.Message);
                }
                finally
                {
                    // Every processed node gets an event entry, success or failure, while skipped
                    // nodes leave logbuf empty and write nothing.
                    if (logbuf != string.Empty)
                    {
                        FADEventLog.WriteEventLog(FADEventLog.EventID.Information, logbuf);
                    }
                }

            }
            catch (Exception e)
            {
                logout(e.Message);
            }
        }

        /// <summary>
        /// Prefers SID equality when both SIDs are known; otherwise it compares the identities as
        /// strings, and any null identity gives false.
        /// </summary>
        internal static bool IsSameAccount(object? editingIdentity, System.Security.Principal.SecurityIdentifier? editingSid,
            object? currentIdentity, System.Security.Principal.SecurityIdentifier? currentSid)
        {
            if (editingSid != null && currentSid != null)
            {
                return editingSid.Equals(currentSid);
            }
            return editingIdentity != null && currentIdentity != null
                && editingIdentity.ToString() == currentIdentity.ToString();
        }

        /// <summary>
        /// Reads the SID from the underlying .NET FileSystemAccessRule held in Core; a null rule,
        /// or a Core of another type, gives null.
        /// </summary>
        internal static System.Security.Principal.SecurityIdentifier? SidOf(IFileSystemAccessRule rule)
        {
            var core = rule?.Core as System.Security.AccessControl.FileSystemAccessRule;
            return core == null ? null : SidOf(core.IdentityReference);
        }

        /// <summary>
        /// Resolves an identity of any form to a SID. IdentityReference values are converted
        /// directly; anything else goes through a throwaway Read/Allow rule built by the wrapper,
        /// whose SID is then read. A rule that cannot be built gives null instead of an exception.
        /// </summary>
        internal static System.Security.Principal.SecurityIdentifier? SidOf(IFileSystem fileSystem, object? identity)
        {
            if (identity == null)
            {
                return null;
            }
            var reference = identity as System.Security.Principal.IdentityReference;
            if (reference != null)
            {
                return SidOf(reference);
            }
            // 規則を作成して IdentityReference へ解決する(作成できなければ null)
            try
            {
                return SidOf(fileSystem.CreateFileSystemAccessRule(identity,
                    System.Security.AccessControl.FileSystemRights.Read,
                    System.Security.AccessControl.InheritanceFlags.None,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static System.Security.Principal.SecurityIdentifier? SidOf(System.Security.Principal.IdentityReference reference)
        {
            // A SID is returned as is, and other references such as account names are translated;
            // a failed translation, for example for an unmapped account, gives null.
            if (reference is System.Security.Principal.SecurityIdentifier sid)
            {
                return sid;
            }
            try
            {
                return (System.Security.Principal.SecurityIdentifier)reference.Translate(
                    typeof(System.Security.Principal.SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }

        //--------------------------------
        //配下の権限を継承のみに置換
        //--------------------------------
        private static void ExecuteReplace(IFileSystem fileSystem, string path, Action<string> logout, Func<bool> isCancel)
        {
            // Resets one path and, for a directory, everything beneath it by recursion. Once
            // cancelled, each call still left in a parent's list returns here without touching its
            // entry.
            if (IsCancelled(isCancel))
            {
                return;
            }

            bool isDirectory = false;
            try
            {
                // If any step throws, the error is logged and isDirectory keeps the value it had
                // reached. A failure in IsDirectory therefore skips the subtree, while a later
                // failure still lets the recursion run.
                isDirectory = fileSystem.IsDirectory(path);
                var fileSsteamInfo = fileSystem.GetCurrentFileSystemInfo(path);
                // Writes a new security object from CreateEmptySystemSecurity with protection
                // switched off, so the entry accepts inherited entries from its parent.
                var accessControl = fileSystem.CreateEmptySystemSecurity(path);
                accessControl.SetAccessRuleProtection(false, false);
                fileSsteamInfo.SetAccessControl(accessControl);
            }
            catch (Exception e)
            {
                logout(e.Message);
            }

            if (isDirectory)
            {
                // Listing a subdirectory is not guarded here. An exception from it propagates to
                // the caller, and in ExecuteCore it is logged and stops the remaining reset.
                fileSystem.GetFilesAndDirectories(path).ToList().ForEach(e => ExecuteReplace(fileSystem, e, logout, isCancel));
            }
        }

    }
}
