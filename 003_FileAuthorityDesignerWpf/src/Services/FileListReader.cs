/*
 * Lists the direct entries of one folder as FileItem rows, reads an item's owner separately, and
 * builds the sort comparison for the list. Read first probes the folder so an unreadable folder
 * raises an error, then skips entries it cannot access and checks for cancellation before each
 * entry. Read does not set Owner; ReadOwner fills it per item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using FileAuthorityDesigner.Lib;
using FileAuthorityDesigner.Wpf.ViewModels;

namespace FileAuthorityDesigner.Wpf.Services
{
    // フォルダ内のファイル一覧を読む。1 件ごとに中止要求を確認する。
    internal static class FileListReader
    {
        public static List<FileItem> Read(string strFolder, CancellationToken cancel)
        {
            // Throws when the folder cannot be opened, a case the enumeration below would silently
            // skip.
            FolderListCheck.EnsureListable(strFolder);

            var list = new List<FileItem>();
            var opts = new EnumerationOptions()
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = false,
            };

            var di = new DirectoryInfo(strFolder);
            foreach (var info in di.EnumerateFileSystemInfos("*", opts))
            {
                // A cancel leaves the loop as OperationCanceledException and discards the partial
                // list.
                cancel.ThrowIfCancellationRequested();

                bool bDirectory = (info.Attributes & FileAttributes.Directory) != 0;

                // Owner は読み取りには含めない（ReadOwner で別に読む）。
                var item = new FileItem
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    IsDirectory = bDirectory,
                    Size = bDirectory ? 0 : ((FileInfo)info).Length,
                    Created = info.CreationTime,
                    Modified = info.LastWriteTime,
                    Tone = bDirectory && FolderNode.ColorTones
                        ? FolderNode.ToneText(Core.InheritanceTone.Of(info.FullName, isDirectory: true)) : "",
                };
                list.Add(item);
            }
            return list;
        }

        public static string ReadOwner(FileItem item)
        {
            try
            {
                string strOwner = new AccessFile(LongPath.GetFullPathFix(item.FullPath, item.IsDirectory), item.IsDirectory).Owner;
                // Null, Unknown and any exception all give an empty owner.
                return strOwner == null || strOwner == "Unknown" ? "" : OwnerText.ToWindowsStyle(strOwner);
            }
            catch (Exception) { return ""; }
        }

        public static Comparison<FileItem> Comparer(string strKey, bool IsDescending)
        {
            Comparison<FileItem> core;
            // Any key not listed, including null, sorts by name.
            switch (strKey)
            {
                case "Size":
                    core = (a, b) => a.Size.CompareTo(b.Size);
                    break;
                case "Created":
                    core = (a, b) => a.Created.CompareTo(b.Created);
                    break;
                case "Modified":
                    core = (a, b) => a.Modified.CompareTo(b.Modified);
                    break;
                case "Owner":
                    core = (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Owner, b.Owner);
                    break;
                default: // Name
                    core = (a, b) => ExplorerNameComparer.Instance.Compare(a.Name, b.Name);
                    break;
            }

            // Folders stay ahead of files even in descending order, because that test runs before
            // the sign flip. A tie on any other key falls back to name, and descending reverses
            // that tie-break too: files a and b of equal size sort a, b ascending and b, a
            // descending.
            return (a, b) =>
            {
                // フォルダから先。タイ時は名前順で並びを安定にする。
                if (a.IsDirectory != b.IsDirectory)
                    return a.IsDirectory ? -1 : 1;
                int nResult = core(a, b);
                if (nResult == 0 && strKey != "Name")
                    nResult = ExplorerNameComparer.Instance.Compare(a.Name, b.Name);
                return IsDescending ? -nResult : nResult;
            };
        }
    }
}
